// Stand-in for the updates web service and its download server (see ServidorActualizacoes.cs):
//   mono ActualizacoesStandIn.exe <data folder> <update URL>
// serves until it is stopped (SIGTERM, Ctrl+C).
using System;
using System.Threading;

namespace ActualizacoesStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: ActualizacoesStandIn.exe <pasta de dados> <url de actualizações>");
                return 1;
            }
            using (new ServidorActualizacoes(args[0], args[1]))
            {
                Console.WriteLine(string.Format("Actualizacoes: {0}Actualizacoes.asmx, dados em {1}", args[1].EndsWith("/") ? args[1] : args[1] + "/", args[0]));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
