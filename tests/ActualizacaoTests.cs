using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ActualizacoesStandIn;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The service's update check (OnStart runs tmrUpdate_Elapsed) against the updates web service
    /// stand-in, the SQL Server stand-in and the WebServiceUpdater stand-in.
    /// </summary>
    public class ActualizacaoTests : IDisposable
    {
        // The update check reads only names of 9 characters ("Dalnefen" and one more), which
        // NovaBase's "Dalnefen<n>" stops giving after the ninth database of the run.
        private static readonly Lazy<string> s_base = new Lazy<string>(() =>
        {
            SqlEmTeste.Instancia.Executa("master", "Create Database DalnefenU");
            return "DalnefenU";
        });

        private readonly string m_dados = Path.Combine(Path.GetTempPath(), "actualizacoes_" + Guid.NewGuid().ToString("N"));
        private readonly string m_url = string.Format("http://127.0.0.1:{0}/pda/Android", ServicoEmTeste.PortoLivre());
        private readonly string m_setup;
        private readonly string m_local;
        private readonly string m_registo;
        private readonly Dictionary<string, UpdateSQLServer> m_servidores = new Dictionary<string, UpdateSQLServer>();

        public ActualizacaoTests()
        {
            m_setup = Path.Combine(m_dados, "pda", "Android", "MelneFen", "SetupMelneFen-Silent.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(m_setup));
            File.WriteAllBytes(m_setup, Guid.NewGuid().ToByteArray());
            m_registo = Path.Combine(m_dados, "WebServiceUpdater.log");
            Environment.SetEnvironmentVariable("WEBSERVICEUPDATER_REGISTO", m_registo);
            m_local = Path.Combine(Definicoes("dir"), "ServiceUpdate", "SetupMelneFen-Silent.exe");
            File.Delete(m_local);
            m_servidores.Add("sql", new UpdateSQLServer { Server = SqlEmTeste.Instancia.Servidor, Login = SqlEmTeste.Login, Pwd = MainMod.EncryptData(SqlEmTeste.Password, MainMod.P.ToString()) });
        }

        private static string Definicoes(string qual)
        {
            string dir = "", host = "", path = "", url = "", versao = "";
            int porto = 0;
            Dictionary<string, UpdateSQLServer> servidores = null;
            ServiceConfig.ReadConfig(ref dir, ref host, ref porto, ref path, ref url, ref servidores, ref versao);
            return qual == "dir" ? dir : versao;
        }

        private ServicoEmTeste Inicia(string versaoServico, string versaoPai, string versaoBase)
        {
            File.WriteAllText(Path.Combine(m_dados, "ServiceVersions.txt"), "MelneFen|" + versaoServico);
            // Only the package pt.jalridor.albetor and a parent named Dalnefen count.
            File.WriteAllLines(Path.Combine(m_dados, "DVersions.txt"), new[] { "pt.jalridor.albetor|Dalnefen|" + versaoPai, "outro.pacote|Dalnefen|9.9.99", "pt.jalridor.albetor|Outro|9.9.99" });
            SqlEmTeste.Instancia.Executa(s_base.Value, "Delete From Actualiza");
            SqlEmTeste.Instancia.Executa(s_base.Value, "Insert Into Actualiza (Versao) Values (@Versao)", "@Versao", versaoBase);
            return new ServicoEmTeste(m_url, m_servidores);
        }

        private static bool Espera(Func<bool> condicao)
        {
            for (int i = 0; i < 100 && !condicao(); i++)
            {
                Thread.Sleep(100);
            }
            return condicao();
        }

        [Fact]
        public void ServicoNovoEBasesEmDiaTransfereGravaVersaoEIniciaUpdater()
        {
            using (new ServidorActualizacoes(m_dados, m_url))
            using (ServicoEmTeste s = Inicia("99.0.0.0", "0.0.2", "000000000002"))
            {
                Assert.Equal(File.ReadAllBytes(m_setup), File.ReadAllBytes(m_local));
                Assert.Equal(File.GetLastWriteTimeUtc(m_setup).ToString("s"), File.GetLastWriteTimeUtc(m_local).ToString("s"));
                Assert.Equal("0.0.2", Definicoes("versao"));
                Assert.True(Espera(() => File.Exists(m_registo)));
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
                Assert.False(File.Exists(m_local));
            }
        }

        [Fact]
        public void BaseAbaixoDaVersaoNaoActualiza()
        {
            using (new ServidorActualizacoes(m_dados, m_url))
            using (ServicoEmTeste s = Inicia("99.0.0.0", "9.9.9", "000900090008"))
            {
                Assert.Equal("9.9.9", Definicoes("versao"));
                Assert.Equal(new AlbeTorSrv().ServiceVersion(), s.Cliente.ServiceVersion());
                Assert.False(File.Exists(m_registo));
            }
        }

        [Fact]
        public void WebServiceInacessivelAvisaETimerContinua()
        {
            string eventos = Path.Combine(m_dados, "eventos");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventos);
            try
            {
                using (Inicia("99.0.0.0", "0.0.2", "000000000002"))
                {
                    // Each run of the timer writes one warning.
                    Assert.True(Espera(() => Directory.Exists(eventos) && Directory.GetFiles(eventos, "*.log", SearchOption.AllDirectories)
                        .Count(f => File.ReadAllText(f).Contains("Falha no acesso ao webservice de actualizações")) >= 2));
                    Assert.False(File.Exists(m_local));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WEBSERVICEUPDATER_REGISTO", null);
            File.Delete(m_local);
            try { Directory.Delete(m_dados, true); } catch { }
        }
    }
}
