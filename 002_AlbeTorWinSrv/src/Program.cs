using System.ServiceProcess;

namespace AlbeTorWinSrv
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Below runs a service
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new AlbeTorWinService() 
			};
            // Blocks until the service stops, then Main returns.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
