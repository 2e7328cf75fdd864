using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using MelneFen;

namespace MelneFen.Tests
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer), one for the whole test run: started in this process
    /// on 127.0.0.1, a free port and a temporary data folder, with the login below.
    /// </summary>
    public sealed class SqlEmTeste
    {
        public const string Login = "sa";
        public const string Password = "Teste#2026";
        // Started on a thread of its own: a SOAP call leaves a finished transaction scope on the
        // calling thread, which the stand-in's first SQLite connection would try to join.
        private static readonly Lazy<SqlEmTeste> s_instancia = new Lazy<SqlEmTeste>(() =>
        {
            SqlEmTeste s = null;
            Thread t = new Thread(() => s = new SqlEmTeste());
            t.Start();
            t.Join();
            return s;
        });
        private static int s_bases;
        private readonly string m_pasta;

        public static SqlEmTeste Instancia { get { return s_instancia.Value; } }

        /// <summary>"127.0.0.1,PORT", the value to pass as sqlServer.</summary>
        public string Servidor { get; private set; }

        private SqlEmTeste()
        {
            m_pasta = Path.Combine(Path.GetTempPath(), "sqlemteste_" + Guid.NewGuid().ToString("N"));
            Dictionary<string, string> logins = new Dictionary<string, string>();
            logins[Login] = Password;
            SqlServerStandIn.Servidor srv = new SqlServerStandIn.Servidor(0, m_pasta, logins);
            srv.Inicia();
            Servidor = "127.0.0.1," + srv.Porto;
            AppDomain.CurrentDomain.DomainUnload += delegate { try { Directory.Delete(m_pasta, true); } catch { } };
        }

        /// <summary>CREATE DATABASE "Dalnefen&lt;n&gt;" (from 001_MelneFen/sql/Dalnefen.sql); returns the name.</summary>
        public string NovaBase()
        {
            string nome = "Dalnefen" + Interlocked.Increment(ref s_bases);
            Executa("master", "Create Database " + nome);
            return nome;
        }

        /// <summary>ExecuteNonQuery; pares = "@Nome", valor, "@Outro", valor...</summary>
        public int Executa(string db, string sql, params object[] pares)
        {
            using (SqlConnection c = Abre(db))
            {
                return Comando(c, sql, pares).ExecuteNonQuery();
            }
        }

        /// <summary>ExecuteScalar; pares as in Executa.</summary>
        public object Escalar(string db, string sql, params object[] pares)
        {
            using (SqlConnection c = Abre(db))
            {
                return Comando(c, sql, pares).ExecuteScalar();
            }
        }

        /// <summary>
        /// An open connection to db. Enlist=false: after a SOAP call Mono's WCF client leaves a
        /// System.Transactions transaction on the calling thread, which SqlClient would try to join.
        /// </summary>
        public SqlConnection Abre(string db)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(MainMod.ConnStrManual(Servidor, db, Login, Password));
            csb.Enlist = false;
            SqlConnection c = new SqlConnection(csb.ConnectionString);
            c.Open();
            return c;
        }

        private static SqlCommand Comando(SqlConnection c, string sql, object[] pares)
        {
            SqlCommand cmd = new SqlCommand(sql, c);
            for (int i = 0; i + 1 < pares.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)pares[i], pares[i + 1] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
