// Stand-in for WebServiceUpdater.exe, the outside program that the service starts from its own
// folder to install an update, with the one argument "AlbeTorWinSrv|<setup file>|30|3". It installs
// nothing: it appends the arguments it was started with, as one line, to the file named by the
// environment variable WEBSERVICEUPDATER_REGISTO, or else to WebServiceUpdater.log beside itself.
using System;
using System.IO;

namespace WebServiceUpdater
{
    static class Program
    {
        static int Main(string[] args)
        {
            string registo = Environment.GetEnvironmentVariable("WEBSERVICEUPDATER_REGISTO");
            if (string.IsNullOrEmpty(registo))
            {
                registo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebServiceUpdater.log");
            }
            string linha = string.Join(" ", args);
            File.AppendAllText(registo, string.Format("{0}{1}", linha, Environment.NewLine));
            Console.WriteLine(string.Format("WebServiceUpdater: {0}", linha));
            return 0;
        }
    }
}
