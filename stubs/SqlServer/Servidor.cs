// Stand-in for Microsoft SQL Server: the listener, the logins and the databases (one SQLite file each
// in the data folder; master lists them in its sysdatabases table).
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// One database: one SQLite file and one shared connection. Every request runs under a lock on
    /// this object, so a second connection sees what an open transaction has written (as NoLock does).
    /// </summary>
    public sealed class Base
    {
        public readonly string Nome;
        public readonly string Ficheiro;
        public readonly SQLiteConnection Con;
        public Sessao Dono;     // the session whose transaction is open on Con

        public Base(string nome, string ficheiro)
        {
            Nome = nome;
            Ficheiro = ficheiro;
            SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder();
            csb.DataSource = ficheiro;
            csb.Enlist = false;     // never join a System.Transactions transaction of the calling thread
            Con = new SQLiteConnection(csb.ToString());
            Con.Flags |= SQLiteConnectionFlags.NoVerifyTypeAffinity | SQLiteConnectionFlags.NoVerifyTextAffinity;
            Con.Open();
            Traducao.Prepara(Con);
            Corre("PRAGMA synchronous=OFF", null);
        }

        /// <summary>
        /// Runs one SQLite statement with the parameters it names (looked up case-insensitively) and reads
        /// its whole result, each value as its SQLite storage class (long, double, string, byte[] or null).
        /// </summary>
        public Resultado Corre(string sql, Dictionary<string, object> pares)
        {
            Resultado res = new Resultado();
            using (SQLiteCommand cmd = new SQLiteCommand(sql, Con))
            {
                if (pares != null)
                {
                    foreach (Match m in Regex.Matches(sql, @"@[\w#$]+"))
                    {
                        object v;
                        if (pares.TryGetValue(m.Value.ToLowerInvariant(), out v) && !cmd.Parameters.Contains(m.Value))
                        {
                            cmd.Parameters.Add(new SQLiteParameter(m.Value, v ?? DBNull.Value));
                        }
                    }
                }
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    if (n > 0)
                    {
                        res.Nomes = new string[n];
                        res.Declarados = new string[n];
                        for (int i = 0; i < n; i++)
                        {
                            res.Nomes[i] = r.GetName(i);
                            res.Declarados[i] = (r.GetDataTypeName(i) ?? "").ToLowerInvariant();
                        }
                        while (r.Read())
                        {
                            object[] linha = new object[n];
                            for (int i = 0; i < n; i++)
                            {
                                linha[i] = Valor(r, i);
                            }
                            res.Linhas.Add(linha);
                        }
                    }
                }
                res.Alteradas = Con.Changes;
            }
            return res;
        }

        private static object Valor(SQLiteDataReader r, int i)
        {
            switch (r.GetFieldAffinity(i))
            {
                case TypeAffinity.Int64:
                    return r.GetInt64(i);
                case TypeAffinity.Double:
                    return r.GetDouble(i);
                case TypeAffinity.Text:
                    return r.GetString(i);
                case TypeAffinity.Blob:
                    byte[] b = new byte[r.GetBytes(i, 0, null, 0, 0)];
                    r.GetBytes(i, 0, b, 0, b.Length);
                    return b;
                default:
                    return null;
            }
        }
    }

    /// <summary>What one statement gave: columns and rows (Nomes is null when it returns none).</summary>
    public sealed class Resultado
    {
        public string[] Nomes;
        public string[] Declarados;
        public List<object[]> Linhas = new List<object[]>();
        public int Alteradas;
    }

    /// <summary>The listener on 127.0.0.1, its logins and the databases of its data folder.</summary>
    public sealed class Servidor
    {
        public int Porto;
        public readonly string Pasta;
        public string Esquema;      // the company schema (T-SQL, batches split by GO) run by CREATE DATABASE
        private readonly Dictionary<string, string> m_logins;
        private readonly Dictionary<string, Base> m_bases = new Dictionary<string, Base>(StringComparer.OrdinalIgnoreCase);
        private TcpListener m_escuta;

        public Servidor(int porto, string pasta, Dictionary<string, string> logins)
        {
            Porto = porto;
            Pasta = Path.GetFullPath(pasta);
            m_logins = logins;
            Esquema = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Servidor).Assembly.CodeBase).LocalPath), "Dalnefen.sql");
        }

        /// <summary>Opens the databases of the data folder and starts listening (port 0: a free one).</summary>
        public void Inicia()
        {
            Directory.CreateDirectory(Pasta);
            Base master = new Base("master", Path.Combine(Pasta, "master.sqlite"));
            master.Corre("create table if not exists sysdatabases (name varchar(128) collate nocase)", null);
            master.Corre("delete from sysdatabases", null);
            m_bases["master"] = master;
            foreach (string f in Directory.GetFiles(Pasta, "*.sqlite"))
            {
                string nome = Path.GetFileNameWithoutExtension(f);
                if (!m_bases.ContainsKey(nome))
                {
                    m_bases[nome] = new Base(nome, f);
                }
            }
            foreach (string nome in m_bases.Keys)
            {
                Lista(nome);
            }
            m_escuta = new TcpListener(IPAddress.Loopback, Porto);
            m_escuta.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_escuta.Start();
            Porto = ((IPEndPoint)m_escuta.LocalEndpoint).Port;
            Thread t = new Thread(Aceita);
            t.IsBackground = true;
            t.Start();
        }

        private void Aceita()
        {
            while (true)
            {
                TcpClient c = m_escuta.AcceptTcpClient();
                c.NoDelay = true;
                Thread t = new Thread(new Sessao(this, c).Corre);
                t.IsBackground = true;
                t.Start();
            }
        }

        public bool LoginValido(string utilizador, string senha)
        {
            string s;
            return m_logins.TryGetValue(utilizador, out s) && s == senha;
        }

        public Base Procura(string nome)
        {
            lock (m_bases)
            {
                Base b;
                return m_bases.TryGetValue(nome, out b) ? b : null;
            }
        }

        private void Lista(string nome)
        {
            Base master = m_bases["master"];
            lock (master)
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["@n"] = nome;
                master.Corre("insert into sysdatabases (name) values (@n)", p);
            }
        }

        /// <summary>CREATE DATABASE: a new SQLite file built from the company schema; null or the error.</summary>
        public string CriaBase(string nome)
        {
            lock (m_bases)
            {
                if (m_bases.ContainsKey(nome))
                {
                    return string.Format("Database '{0}' already exists. Choose a different database name.", nome);
                }
                string f = Path.Combine(Pasta, nome + ".sqlite");
                Base b = new Base(nome, f);
                try
                {
                    b.Corre("BEGIN", null);
                    string[] lotes = Regex.Split(File.ReadAllText(Esquema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    foreach (string lote in lotes)
                    {
                        foreach (string s in Traducao.Traduz(lote))
                        {
                            b.Corre(s, null);
                        }
                    }
                    b.Corre("COMMIT", null);
                }
                catch (Exception e)
                {
                    b.Con.Dispose();
                    File.Delete(f);
                    return e.Message;
                }
                m_bases[nome] = b;
                Lista(nome);
                return null;
            }
        }
    }
}
