/*
 * Drives the service's update check end to end. Each test writes the version files in a temporary
 * folder that ServidorActualizacoes is given with the update URL, resets the Actualiza table of
 * two shared databases, then starts the service with that URL and the SQL server list. It then
 * watches the file system and the settings for the result. The WebServiceUpdater program appends
 * its arguments to the file named by WEBSERVICEUPDATER_REGISTO, so that file appearing shows the
 * updater was launched. EsperaVerificacao uses the exit file to wait out whole checks before a
 * test asserts that nothing happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ActualizacoesStandIn;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The service's update check (its timer runs tmrUpdate_Elapsed just after OnStart) against the
    /// updates web service stand-in, the SQL Server stand-in and the WebServiceUpdater stand-in.
    /// </summary>
    public class ActualizacaoTests : IDisposable
    {
        // The update check reads only names of 9 characters ("Dalnefen" and one more), which
        // NovaBase's "Dalnefen<n>" stops giving after the ninth database of the run.
        private static readonly Lazy<string> s_base = new Lazy<string>(() =>
        {
            // Runs only on the first read of Value, so the database is created once per test run
            // and shared by every later test; Inicia clears and refills its Actualiza table each
            // time.
            SqlEmTeste.Instancia.Executa("master", "Create Database DalnefenU");
            return "DalnefenU";
        });
        private static readonly Lazy<string> s_outraBase = new Lazy<string>(() =>
        {
            // The second base keeps an empty Actualiza table unless a test passes versaoOutraBase.
            SqlEmTeste.Instancia.Executa("master", "Create Database DalnefenV");
            return "DalnefenV";
        });

        /// <summary>
        /// A fresh folder per test instance, so files left by one test never decide another;
        /// Dispose removes it.
        /// </summary>
        private readonly string m_dados = Path.Combine(Path.GetTempPath(), "actualizacoes_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Nothing answers on this port unless a test starts ServidorActualizacoes, so requests
        /// fail in WebServiceInacessivelAvisaETimerContinua.
        /// </summary>
        private readonly string m_url = string.Format("http://127.0.0.1:{0}/pda/Android", ServicoEmTeste.PortoLivre());
        private readonly string m_setup;
        private readonly string m_local;
        private readonly string m_registo;
        private readonly Dictionary<string, UpdateSQLServer> m_servidores = new Dictionary<string, UpdateSQLServer>();

        public ActualizacaoTests()
        {
            m_setup = Path.Combine(m_dados, "pda", "Android", "MelneFen", "SetupMelneFen-Silent.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(m_setup));
            // Sixteen random bytes per test, so comparing contents proves the service downloaded
            // this file and not a copy left from an earlier test.
            File.WriteAllBytes(m_setup, Guid.NewGuid().ToByteArray());
            m_registo = Path.Combine(m_dados, "WebServiceUpdater.log");
            // Sends the updater program's log into this test's folder, where the file appears only
            // once the service launches the updater.
            Environment.SetEnvironmentVariable("WEBSERVICEUPDATER_REGISTO", m_registo);
            m_local = Path.Combine(Definicoes("dir"), "ServiceUpdate", "SetupMelneFen-Silent.exe");
            // The download lands in the settings folder, outside m_dados, so any earlier copy is
            // removed here and again in Dispose.
            File.Delete(m_local);
            // The password is stored encrypted with MainMod.ChavePasswords, the key ConfiguraTests
            // uses with DecryptData to read saved passwords back.
            m_servidores.Add("sql", new UpdateSQLServer { Server = SqlEmTeste.Instancia.Servidor, Login = SqlEmTeste.Login, Pwd = MainMod.EncryptData(SqlEmTeste.Password, MainMod.ChavePasswords) });
        }

        private static string Definicoes(string qual)
        {
            string dir = "", host = "", path = "", url = "", versao = "";
            int porto = 0;
            Dictionary<string, UpdateSQLServer> servidores = null;
            ServiceConfig.ReadConfig(ref dir, ref host, ref porto, ref path, ref url, ref servidores, ref versao);
            // Any value other than "dir" returns the recorded version, which the update check
            // writes.
            return qual == "dir" ? dir : versao;
        }

        private ServicoEmTeste Inicia(string versaoServico, string versaoPai, string versaoBase, string versaoOutraBase = "")
        {
            File.WriteAllText(Path.Combine(m_dados, "ServiceVersions.txt"), "MelneFen|" + versaoServico);
            // Only the package pt.jalridor.albetor and a parent named Dalnefen count.
            File.WriteAllLines(Path.Combine(m_dados, "DVersions.txt"), new[] { "pt.jalridor.albetor|Dalnefen|" + versaoPai, "outro.pacote|Dalnefen|9.9.99", "pt.jalridor.albetor|Outro|9.9.99" });
            SqlEmTeste.Instancia.Executa(s_base.Value, "Delete From Actualiza");
            // The theory's comment reads 000100090000 as 1.9.0, so 000000000002 here matches
            // parent 0.0.2 and the base counts as up to date.
            SqlEmTeste.Instancia.Executa(s_base.Value, "Insert Into Actualiza (Versao) Values (@Versao)", "@Versao", versaoBase);
            SqlEmTeste.Instancia.Executa(s_outraBase.Value, "Delete From Actualiza");
            if (versaoOutraBase.Length > 0)
            {
                SqlEmTeste.Instancia.Executa(s_outraBase.Value, "Insert Into Actualiza (Versao) Values (@Versao)", "@Versao", versaoOutraBase);
            }
            // Built last, after every file and row is in place, because the first check runs right
            // after OnStart.
            return new ServicoEmTeste(m_url, m_servidores);
        }

        private static bool Espera(Func<bool> condicao)
        {
            // Up to 100 polls 100 ms apart, about ten seconds; the final evaluation of condicao
            // decides the result.
            for (int i = 0; i < 100 && !condicao(); i++)
            {
                Thread.Sleep(100);
            }
            return condicao();
        }

        /// <summary>
        /// Waits until a whole run of the update check has ended: each run first deletes the exit
        /// file, and a run starts only when the one before it has ended, so two deletions do.
        /// </summary>
        private static bool EsperaVerificacao()
        {
            string saida = Path.Combine(Definicoes("dir"), MainMod.SCMExitFileName);
            for (int i = 0; i < 2; i++)
            {
                // Returns false as soon as one deletion does not happen within Espera's limit, for
                // example when the timer has stopped running.
                File.WriteAllText(saida, "");
                if (!Espera(() => !File.Exists(saida)))
                {
                    return false;
                }
            }
            return true;
        }

        [Fact]
        public void ServicoNovoEBasesEmDiaTransfereGravaVersaoEIniciaUpdater()
        {
            using (new ServidorActualizacoes(m_dados, m_url))
            using (ServicoEmTeste s = Inicia("99.0.0.0", "0.0.2", "000000000002"))
            {
                // The updater's log appears last, after the download and the version record, so
                // the checks below can run at once.
                Assert.True(Espera(() => File.Exists(m_registo)));
                Assert.Equal(File.ReadAllBytes(m_setup), File.ReadAllBytes(m_local));
                // The download keeps the server file's modification time, compared to the second
                // through the sortable "s" format.
                Assert.Equal(File.GetLastWriteTimeUtc(m_setup).ToString("s"), File.GetLastWriteTimeUtc(m_local).ToString("s"));
                // The parent version from DVersions.txt is recorded, not the service version
                // 99.0.0.0.
                Assert.Equal("0.0.2", Definicoes("versao"));
                // Gives a second launch time to reach the log, so the single-line check below
                // would catch it.
                Thread.Sleep(500);
                Assert.Equal(new[] { string.Format("AlbeTorWinSrv|{0}|30|3", m_local) }, File.ReadAllLines(m_registo));
                // The service stopped: its endpoint no longer answers.
                Assert.ThrowsAny<Exception>(() => s.Cliente.ServiceVersion());
            }
        }

        [Fact]
        public void ServicoEmDiaNaoTransfere()
        {
            using (new ServidorActualizacoes(m_dados, m_url))
            using (Inicia(new AlbeTorSrv().ServiceVersion(), "0.0.2", "000000000002"))
            {
                // Two completed checks with nothing downloaded show an equal version is skipped,
                // not just slow to arrive.
                Assert.True(EsperaVerificacao());
                Assert.False(File.Exists(m_local));
            }
        }

        /// <summary>
        /// First row: a base at 9.9.8 against parent 9.9.9. Second row: one base at the parent
        /// version and another below it, which is enough to hold the update back.
        /// </summary>
        [Theory]
        [InlineData("9.9.9", "000900090008", "")]
        // Parts of different digit counts: the oldest base is 1.9.0, below 1.10.0.
        [InlineData("1.10.0", "000100100000", "000100090000")]
        public void BaseAbaixoDaVersaoNaoActualiza(string versaoPai, string versaoBase, string versaoOutraBase)
        {
            using (new ServidorActualizacoes(m_dados, m_url))
            using (ServicoEmTeste s = Inicia("99.0.0.0", versaoPai, versaoBase, versaoOutraBase))
            {
                // After a full check the parent version is still recorded, yet the service keeps
                // answering and the updater never starts.
                Assert.True(EsperaVerificacao());
                Assert.Equal(versaoPai, Definicoes("versao"));
                Assert.Equal(new AlbeTorSrv().ServiceVersion(), s.Cliente.ServiceVersion());
                Assert.False(File.Exists(m_registo));
            }
        }

        [Fact]
        public void BaseAbaixoNoutroServidorNaoActualiza()
        {
            // A second update server (a stand-in of its own, started on a fresh thread: a SOAP call
            // leaves a finished transaction scope on this one) whose one base is below the version.
            SqlServerStandIn.Servidor outro = null;
            // The Join below guarantees outro is assigned before it is read.
            Thread t = new Thread(() =>
            {
                string pasta = Path.Combine(m_dados, "sql");
                Directory.CreateDirectory(pasta);
                // Nine characters, like the shared bases, so the check reads it; its single
                // version row is below the parent version 0.0.2.
                SqlServerStandIn.Base b = new SqlServerStandIn.Base("DalnefenW", Path.Combine(pasta, "DalnefenW.sqlite"));
                b.Corre("Create Table Actualiza (Versao varchar(12))", null);
                b.Corre("Insert Into Actualiza (Versao) Values ('000000000001')", null);
                // The port actually taken is read from outro.Porto below.
                outro = new SqlServerStandIn.Servidor(0, pasta, new Dictionary<string, string> { { SqlEmTeste.Login, SqlEmTeste.Password } });
                outro.Inicia();
            });
            t.Start();
            t.Join();
            // Same login and password as the main server, so its encrypted password is reused.
            m_servidores.Add("outro", new UpdateSQLServer { Server = "127.0.0.1," + outro.Porto, Login = SqlEmTeste.Login, Pwd = m_servidores["sql"].Pwd });
            using (new ServidorActualizacoes(m_dados, m_url))
            using (Inicia("99.0.0.0", "0.0.2", "000000000002"))
            {
                Assert.True(EsperaVerificacao());
                // A base below the version on a second server holds the update back even though
                // the first server's bases are current.
                Assert.False(File.Exists(m_registo));
            }
        }

        [Fact]
        public void WebServiceInacessivelAvisaETimerContinua()
        {
            string eventos = Path.Combine(m_dados, "eventos");
            // Sends the runtime's event log to files under eventos, so the warnings can be read
            // back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventos);
            try
            {
                // No ServidorActualizacoes runs, so every request to m_url fails.
                using (Inicia("99.0.0.0", "0.0.2", "000000000002"))
                {
                    // Each run of the timer writes one warning.
                    Assert.True(Espera(() => Directory.Exists(eventos) && Directory.GetFiles(eventos, "*.log", SearchOption.AllDirectories)
                        .Count(f => File.ReadAllText(f).Contains("Falha no acesso ao webservice de actualizações")) >= 2));
                    // Failed runs download nothing.
                    Assert.False(File.Exists(m_local));
                }
            }
            finally
            {
                // Cleared in finally so later tests log normally even when an assertion fails.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void ArranqueNaoEsperaPeloWebService()
        {
            // A web service that takes the request and never answers.
            TcpListener mudo = new TcpListener(IPAddress.Loopback, 0);
            // The system completes connections into the listen backlog although nothing accepts
            // them, so the service's request connects and then waits for a reply that never comes.
            mudo.Start();
            try
            {
                DateTime inicio = DateTime.Now;
                // Port 0 above lets the system pick a port; the one chosen is read back from
                // LocalEndpoint.
                using (ServicoEmTeste s = new ServicoEmTeste(string.Format("http://127.0.0.1:{0}/pda/Android", ((IPEndPoint)mudo.LocalEndpoint).Port), m_servidores))
                {
                    // Construction includes OnStart; finishing in under ten seconds shows the
                    // first check does not hold startup back.
                    Assert.True(DateTime.Now - inicio < TimeSpan.FromSeconds(10), string.Format("OnStart took {0}", DateTime.Now - inicio));
                    Assert.Equal(new AlbeTorSrv().ServiceVersion(), s.Cliente.ServiceVersion());
                }
            }
            finally
            {
                mudo.Stop();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WEBSERVICEUPDATER_REGISTO", null);
            File.Delete(m_local);
            // Failures to delete are ignored, so cleanup never fails the test.
            try { Directory.Delete(m_dados, true); } catch { }
        }
    }
}
