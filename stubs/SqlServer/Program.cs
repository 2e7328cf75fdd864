// Stand-in for Microsoft SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps each database as one
// SQLite file and translates the T-SQL this project sends.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        /// <summary>
        /// SqlServerStandIn.exe --port 14330 --data /tmp/sqldata --login sa:Teste#2026 [--login u:p ...]
        /// [--create Dalnefen1 ...] [--schema Dalnefen.sql]
        /// </summary>
        static int Main(string[] args)
        {
            // Listens on 14330 unless --port is given, not on the 1433 of a default SQL Server
            // instance.
            int porto = 14330;
            string pasta = "sqldata", esquema = null;
            Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> criar = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": porto = int.Parse(v); break;
                    case "--data": pasta = v; break;
                    case "--schema": esquema = v; break;
                    case "--create": criar.Add(v); break;
                    case "--login":
                        int dp = v.IndexOf(':');
                        // Logins exist only as these command-line pairs, unlike SQL Server, which
                        // keeps its logins in the server.
                        logins[v.Substring(0, dp)] = v.Substring(dp + 1);
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            if (logins.Count == 0)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe --port N --data FOLDER --login user:password [--create DB] [--schema FILE]");
                return 2;
            }
            Servidor srv = new Servidor(porto, pasta, logins);
            if (esquema != null)
            {
                srv.Esquema = esquema;
            }
            srv.Inicia();
            foreach (string nome in criar)
            {
                if (srv.Procura(nome) == null)
                {
                    string erro = srv.CriaBase(nome);
                    if (erro != null)
                    {
                        Console.Error.WriteLine(string.Format("CREATE DATABASE {0}: {1}", nome, erro));
                        return 1;
                    }
                }
            }
            Console.WriteLine(string.Format("SQL Server stand-in listening on 127.0.0.1,{0} (data in {1})", srv.Porto, srv.Pasta));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
