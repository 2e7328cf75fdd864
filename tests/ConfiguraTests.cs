/*
 * Tests the settings window by creating frmConfigura on an STA thread, reaching its private
 * controls and click handlers through reflection, and checking the results in ServiceConfig and in
 * the running service. Each test gets a temporary folder that holds both the settings' path and
 * the lock file. The constructor saves settings that point at it with a free port, and Dispose
 * kills the process the lock file names. Mensagem closes message boxes from a timer so handlers
 * that show one can return, and Espera pumps messages so the window's timers run while a test
 * waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Windows.Forms;
using MelneFen;
using MelneFenConfig;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The settings window's jobs, driven through its own handlers under Xvfb.
    /// </summary>
    public class ConfiguraTests : IDisposable
    {
        private readonly string m_pasta = Path.Combine(Path.GetTempPath(), "melnefencfg_" + Guid.NewGuid().ToString("N"));
        private readonly int m_porto = ServicoEmTeste.PortoLivre();

        public ConfiguraTests()
        {
            Directory.CreateDirectory(m_pasta);
            // Keeping the lock file in this folder lets Dispose find the service process a test
            // started.
            Environment.SetEnvironmentVariable("MELNEFEN_LOCK_FILE", Path.Combine(m_pasta, "AlbeTorWinSrv.lock"));
            ServiceConfig.SaveConfigura("127.0.0.1", m_porto, m_pasta, "", new Dictionary<string, UpdateSQLServer>(), "");
        }

        public void Dispose()
        {
            // Reads the process id from the lock file and kills that process; any failure, such as
            // no lock file because no service was started, is ignored.
            try { System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(m_pasta, "AlbeTorWinSrv.lock")))).Kill(); } catch { }
            try { Directory.Delete(m_pasta, true); } catch { }
        }

        private static T Campo<T>(object o, string nome)
        {
            // Finds only non-public instance fields declared on the object's runtime type; an
            // unknown name makes GetField return null and the call throw.
            return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Clica(object o, string metodo)
        {
            // Calls the handler as a click would, with a null sender; an exception inside it
            // arrives wrapped in TargetInvocationException.
            o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Runs acao and closes the MessageBox it opens, returning its text ("" when none opened).
        /// </summary>
        private static string Mensagem(Action acao)
        {
            string texto = "";
            // A Windows Forms timer ticks on this thread's message loop, which MessageBox.Show
            // keeps pumping while modal, so the tick runs while acao is blocked.
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                // Copied first because closing a form changes Application.OpenForms during the
                // loop.
                foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
                {
                    // Matches the message box by its form's type name and reads the text from its
                    // private msgbox_text field.
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        texto = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                        f.Close();
                        t.Stop();
                        return;
                    }
                }
            };
            t.Start();
            acao();
            // Also stops the timer when acao showed no box, leaving texto empty.
            t.Stop();
            t.Dispose();
            return texto;
        }

        /// <summary>
        /// Pumps the window's messages until condicao holds or the time runs out.
        /// </summary>
        private static bool Espera(Func<bool> condicao, int segundos)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                if (DateTime.Now > limite)
                {
                    return false;
                }
                // DoEvents lets the window's own timers and handlers run on this thread between
                // checks.
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// True once the service on this port answers ServiceVersion (it opens its endpoint a moment
        /// after mono-service has written the lock file).
        /// </summary>
        private static bool Responde(int porto)
        {
            return Espera(delegate
            {
                // A new factory for each attempt; Abort in finally releases it without a closing
                // exchange, even after a failed call.
                ChannelFactory<IMelneFen> fabrica = ServicoEmTeste.Fabrica(porto);
                // Caps each attempt at five seconds, so one hung call does not use up the
                // 30-second limit.
                fabrica.Endpoint.Binding.SendTimeout = TimeSpan.FromSeconds(5);
                try
                {
                    // Compares against a fresh AlbeTorSrv's version, so only a service of this
                    // build counts.
                    return fabrica.CreateChannel().ServiceVersion() == new AlbeTorSrv().ServiceVersion();
                }
                catch (CommunicationException)
                {
                    // A refused or broken connection means the endpoint is not open yet; Espera
                    // tries again.
                    return false;
                }
                catch (TimeoutException)
                {
                    return false;
                }
                finally
                {
                    fabrica.Abort();
                }
            }, 30);
        }

        /// <summary>
        /// Opens the window on a thread of its own, as the program does, and runs corpo there; the
        /// window is closed at the end and its service poll stopped (it would otherwise start or
        /// stop the service of a later test).
        /// </summary>
        private static void NaJanela(Action<frmConfigura> corpo)
        {
            Exception erro = null;
            // The window is created, used and closed on this thread; an assertion failing in corpo
            // is caught here and carried back in erro.
            System.Threading.Thread t = new System.Threading.Thread(delegate ()
            {
                frmConfigura f = new frmConfigura();
                try
                {
                    f.Show();
                    // Processes the messages queued by Show before corpo touches the controls.
                    Application.DoEvents();
                    corpo(f);
                }
                catch (Exception ex)
                {
                    erro = ex;
                }
                // Runs after corpo even when it threw, so the poll never outlives the test.
                Campo<Timer>(f, "tmrRefreshService").Stop();
                // corpo may have closed the window already, as FicheiroDeSaidaFechaAJanela does
                // through the exit file.
                if (!f.IsDisposed)
                {
                    f.Close();
                }
            });
            // Windows Forms needs a single-threaded apartment for the window's thread.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join();
            if (erro != null)
            {
                // Rethrows on the test thread with the original stack, so an assertion inside
                // corpo fails the test with its own message.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(erro).Throw();
            }
        }

        [Fact]
        public void GravarEscreveAsDefinicoes()
        {
            NaJanela(delegate (frmConfigura f)
            {
                // The window shows the port the constructor saved.
                Assert.Equal(m_porto.ToString(), Campo<TextBox>(f, "txtPortNumber").Text);
                Campo<TextBox>(f, "txtHostName").Text = "localhost";
                Campo<TextBox>(f, "txtPortNumber").Text = "8123";
                Campo<TextBox>(f, "txtJalridorURL").Text = "http://localhost:9/upd";
                // An empty text means no message box opened, so the save passed validation.
                Assert.Equal("", Mensagem(() => Clica(f, "butGravar_Click")));

                string dir = "", host = "", path = "", url = "", versao = "";
                int porto = 0;
                Dictionary<string, UpdateSQLServer> lidos = null;
                Assert.True(ServiceConfig.ReadConfig(ref dir, ref host, ref porto, ref path, ref url, ref lidos, ref versao));
                Assert.Equal("localhost", host);
                Assert.Equal(8123, porto);
                // The path was not edited, so it stays the constructor's folder.
                Assert.Equal(m_pasta, path);
                Assert.Equal("http://localhost:9/upd/", url);
            });
        }

        /// <summary>
        /// Each row makes one field invalid (a blank host, a port with a letter, a missing folder)
        /// while the other fields keep the constructor's valid values.
        /// </summary>
        [Theory]
        [InlineData("txtHostName", " ", "O nome do anfitrião não pode ser vazio!")]
        [InlineData("txtPortNumber", "80a", "Porto inválido!")]
        [InlineData("txtFilePath", "/nao/existe", "Directório de Envio / Recepção Inválido!")]
        public void GravarRecusaCampoInvalido(string campo, string valor, string esperada)
        {
            NaJanela(delegate (frmConfigura f)
            {
                TextBox txt = Campo<TextBox>(f, campo);
                txt.Text = valor;
                Assert.Equal(esperada, Mensagem(() => Clica(f, "butGravar_Click")));
                // Focus changes arrive as messages, so they must be pumped before Focused is
                // checked.
                Application.DoEvents();
                Assert.True(txt.Focused);
            });
        }

        [Fact]
        public void ServidorDeActualizacoesETestadoEGravadoCifrado()
        {
            NaJanela(delegate (frmConfigura f)
            {
                ListView lista = Campo<ListView>(f, "lvwUpdServers");
                frmConfiguraIns ins = new frmConfiguraIns(lista, "N", "PT", true);
                Campo<TextBox>(ins, "txtSQLServer").Text = SqlEmTeste.Instancia.Servidor;
                Campo<TextBox>(ins, "txtLogin").Text = SqlEmTeste.Login;
                Campo<TextBox>(ins, "txtPassword").Text = "errada";
                // The server is checked by connecting before the entry is added; a failed
                // connection leaves the list empty.
                Assert.StartsWith("Não foi possível estabelecer a ligação ao servidor indicado!", Mensagem(() => Clica(ins, "butOk_Click")));
                Assert.Equal(0, lista.Items.Count);

                Campo<TextBox>(ins, "txtPassword").Text = SqlEmTeste.Password;
                Assert.Equal("", Mensagem(() => Clica(ins, "butOk_Click")));
                Assert.Equal(1, lista.Items.Count);
                // Column 3 does not show the typed password.
                Assert.NotEqual(SqlEmTeste.Password, lista.Items[0].SubItems[3].Text);

                // The same server again is refused.
                ins = new frmConfiguraIns(lista, "N", "PT", true);
                // The upper-cased name still counts as the same server, so the comparison ignores
                // case.
                Campo<TextBox>(ins, "txtSQLServer").Text = SqlEmTeste.Instancia.Servidor.ToUpper();
                Campo<TextBox>(ins, "txtLogin").Text = SqlEmTeste.Login;
                Campo<TextBox>(ins, "txtPassword").Text = SqlEmTeste.Password;
                Assert.Equal("Já existe uma configuração para este servidor!", Mensagem(() => Clica(ins, "butOk_Click")));

                Assert.Equal("", Mensagem(() => Clica(f, "butGravar_Click")));
                string dir = "", host = "", path = "", url = "", versao = "";
                int porto = 0;
                Dictionary<string, UpdateSQLServer> lidos = null;
                ServiceConfig.ReadConfig(ref dir, ref host, ref porto, ref path, ref url, ref lidos, ref versao);
                // Saved servers are keyed by the lower-cased server name.
                UpdateSQLServer lido = lidos[SqlEmTeste.Instancia.Servidor.ToLower()];
                // Decrypting with ChavePasswords gives back the typed password.
                Assert.Equal(SqlEmTeste.Password, MainMod.DecryptData(lido.Pwd, MainMod.ChavePasswords));
            });
        }

        [Fact]
        public void IniciarEPararSeguemOEstadoDoServico()
        {
            NaJanela(delegate (frmConfigura f)
            {
                RadioButton iniciar = Campo<RadioButton>(f, "optServiceStart");
                RadioButton parar = Campo<RadioButton>(f, "optServiceStop");
                // With no service running, the poll checks Stop, disables it and leaves Start
                // enabled.
                Assert.True(Espera(() => parar.Checked && iniciar.Enabled && !parar.Enabled, 5));

                // Checking the option starts the service; the poll then enables Stop, and Responde
                // confirms the service listens on the saved port.
                iniciar.Checked = true;
                Assert.True(Espera(() => iniciar.Checked && parar.Enabled, 30));
                Assert.True(Responde(m_porto));

                // A save restarts the running service, which then listens on the new port.
                int novoPorto = ServicoEmTeste.PortoLivre();
                Campo<TextBox>(f, "txtPortNumber").Text = novoPorto.ToString();
                Assert.Equal("", Mensagem(() => Clica(f, "butGravar_Click")));
                // Responde waits up to 30 seconds for the restarted service on the new port.
                Assert.True(Responde(novoPorto));

                parar.Checked = true;
                // Start is enabled again once the poll sees the service stopped.
                Assert.True(Espera(() => iniciar.Enabled && parar.Checked, 30));
            });
        }

        [Fact]
        public void FicheiroDeSaidaFechaAJanela()
        {
            NaJanela(delegate (frmConfigura f)
            {
                // The exit file goes in the window's settings folder.
                string saida = Path.Combine(Campo<string>(f, "m_settingsdir"), MainMod.SCMExitFileName);
                File.WriteAllText(saida, "");
                // The window notices the file, removes it and closes itself within 15 seconds.
                Assert.True(Espera(() => f.IsDisposed, 15));
                Assert.False(File.Exists(saida));
            });
        }
    }
}
