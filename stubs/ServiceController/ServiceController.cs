// Stand-in for System.ServiceProcess.ServiceController, compiled into the settings window in place
// of the framework's: under Mono there is no service control manager and the framework's class
// throws NotImplementedException. It reports, starts and stops the service that mono-service runs:
// the service is running while its lock file names a live process; Start runs mono-service and Stop
// sends SIGTERM to that process. The settings MELNEFEN_SERVICE_DIR (folder of the service's exe) and
// MELNEFEN_LOCK_FILE come from the window's .config file or the environment variables of the same
// names; the lock file defaults to {temp}/{ServiceName}.lock.
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController : Component
    {
        private bool m_aIniciar = false;
        private bool m_aParar = false;

        public string ServiceName { get; set; } = "";

        private static string Definicao(string nome, string omissao)
        {
            string valor = Environment.GetEnvironmentVariable(nome);
            if (string.IsNullOrEmpty(valor))
            {
                valor = ConfigurationManager.AppSettings[nome];
            }
            return string.IsNullOrEmpty(valor) ? omissao : valor;
        }

        private string LockFile
        {
            get { return Definicao("MELNEFEN_LOCK_FILE", Path.Combine(Path.GetTempPath(), string.Format("{0}.lock", ServiceName))); }
        }

        private string ServiceDir
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Definicao("MELNEFEN_SERVICE_DIR", "."))); }
        }

        /// <summary>
        /// The pid in the lock file when that process is alive, else 0.
        /// </summary>
        private int PidActivo()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return Directory.Exists(string.Format("/proc/{0}", pid)) ? pid : 0;
            }
            catch
            {
                return 0;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                bool activo = PidActivo() != 0;
                if (m_aIniciar && !activo)
                {
                    return ServiceControllerStatus.StartPending;
                }
                if (m_aParar && activo)
                {
                    return ServiceControllerStatus.StopPending;
                }
                return activo ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Refresh()
        {
            ServiceControllerStatus s = Status;
            if (s == ServiceControllerStatus.Running || s == ServiceControllerStatus.Stopped)
            {
                m_aIniciar = false;
                m_aParar = false;
            }
        }

        public void Start()
        {
            if (PidActivo() != 0)
            {
                throw new InvalidOperationException(string.Format("O serviço {0} já está a correr.", ServiceName));
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" {2}.exe", LockFile, ServiceDir, ServiceName));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(psi).WaitForExit();
            m_aIniciar = true;
            m_aParar = false;
        }

        public void Stop()
        {
            int pid = PidActivo();
            if (pid == 0)
            {
                throw new InvalidOperationException(string.Format("O serviço {0} não está a correr.", ServiceName));
            }
            Process.Start("kill", string.Format("-TERM {0}", pid)).WaitForExit();
            m_aParar = true;
            m_aIniciar = false;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime limite = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > limite)
                {
                    throw new System.ServiceProcess.TimeoutException(string.Format("O serviço {0} não chegou ao estado {1}.", ServiceName, desiredStatus));
                }
                Threading.Thread.Sleep(250);
            }
            Refresh();
        }
    }
}
