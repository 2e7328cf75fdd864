// Part of the stand-in for Microsoft SQL Server: the T-SQL CREATE TABLE translation, and the TSQL
// collation and functions registered on each SQLite connection for the translated SQL.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace SqlServerStandIn
{
    public static partial class Traducao
    {
        // CREATE TABLE: each column keeps its T-SQL type text as the SQLite declared type, text columns
        // get COLLATE TSQL, and an IDENTITY column becomes integer primary key autoincrement.
        static string Tabela(List<No> l)
        {
            Prefixos(l);
            int g = l.FindIndex(n => n.K == Grupo);
            if (g < 0)
            {
                throw new Exception("Incorrect syntax near the table name.");
            }
            List<List<No>> defs = Args(l[g].F);
            bool identidade = defs.Exists(d => d.Exists(n => E(n, "IDENTITY")));
            var colunas = new List<string>();
            foreach (List<No> d in defs)
            {
                d.RemoveAll(n => E(n, "CLUSTERED") || E(n, "NONCLUSTERED"));
                if (d.Count == 0)
                {
                    continue;
                }
                if (E(d[0], "CONSTRAINT") || E(d[0], "PRIMARY") || E(d[0], "UNIQUE") || E(d[0], "FOREIGN") || E(d[0], "CHECK"))
                {
                    // SQLite allows one primary key, which the IDENTITY column already is.
                    int k = d.FindIndex(n => E(n, "PRIMARY"));
                    if (identidade && k >= 0)
                    {
                        d[k].T = "UNIQUE";
                        d.RemoveAt(k + 1);
                    }
                    colunas.Add(Escreve(d));
                    continue;
                }
                int r = d.Count > 2 && d[2].K == Grupo ? 3 : 2;
                string tipo = d.Count > 1 ? d[1].T + (r == 3 ? "(" + Escreve(d[2].F).Replace(" ", "") + ")" : "") : "";
                List<No> resto = d.GetRange(Math.Min(r, d.Count), d.Count - Math.Min(r, d.Count));
                int id = resto.FindIndex(n => E(n, "IDENTITY"));
                if (id >= 0)
                {
                    resto.RemoveRange(id, id + 1 < resto.Count && resto[id + 1].K == Grupo ? 2 : 1);
                    int pk = resto.FindIndex(n => E(n, "PRIMARY"));
                    if (pk >= 0)
                    {
                        resto.RemoveRange(pk, 2);
                    }
                    colunas.Add(string.Format("{0} integer primary key autoincrement {1}", Escreve(d.GetRange(0, 1)), Escreve(resto)).TrimEnd());
                    continue;
                }
                int df = resto.FindIndex(n => E(n, "DEFAULT"));
                if (df >= 0 && df + 1 < resto.Count && resto[df + 1].K == Palavra && !E(resto[df + 1], "NULL"))
                {
                    // DEFAULT getdate() needs parentheses in SQLite.
                    int fim = df + 2 < resto.Count && resto[df + 2].K == Grupo ? df + 3 : df + 2;
                    var expr = new No(Grupo, "", resto.GetRange(df + 1, fim - df - 1));
                    resto.RemoveRange(df + 1, fim - df - 1);
                    resto.Insert(df + 1, expr);
                }
                if (tipo.ToLowerInvariant().Contains("(max)"))
                {
                    tipo = "\"" + tipo + "\"";
                }
                string t = tipo.ToLowerInvariant();
                int co = resto.FindIndex(n => E(n, "COLLATE"));
                if (co >= 0)
                {
                    resto.RemoveRange(co, 2);
                }
                bool texto = t.Contains("char") || t.Contains("text") || t == "sysname";
                colunas.Add(string.Format("{0} {1} {2}{3}", Escreve(d.GetRange(0, 1)), tipo, Escreve(resto), texto ? " COLLATE TSQL" : "").Replace("  ", " ").TrimEnd());
            }
            return string.Format("CREATE TABLE {0} ({1})", Escreve(l.GetRange(2, g - 2)), string.Join(", ", colunas));
        }

        /// <summary>
        /// Registers on a newly opened connection the TSQL collation (case-insensitive, trailing spaces
        /// ignored) and the functions the translated SQL calls.
        /// </summary>
        public static void Prepara(SQLiteConnection c)
        {
            c.BindFunction(new SQLiteFunctionAttribute("TSQL", 0, FunctionType.Collation), new ColacaoTSQL());
            // getdate gives the local time as text with milliseconds, where SQL Server returns a
            // datetime value; this text form is the one style 126 in Varchar below parses.
            Regista(c, "getdate", 0, a => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            Regista(c, "charindex", -1, CharIndex);
            Regista(c, "tsql_mais", 2, Mais);
            Regista(c, "tsql_varchar", -1, Varchar);
        }

        static void Regista(SQLiteConnection c, string nome, int args, Func<object[], object> corpo)
        {
            c.BindFunction(new SQLiteFunctionAttribute(nome, args, FunctionType.Scalar), new Funcao(corpo));
        }

        static bool Nulo(object v)
        {
            return v == null || v is DBNull;
        }

        static string Txt(object v)
        {
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // CharIndex(procura, texto[, inicio]): 1-based position, case-insensitive; 0 when absent.
        static object CharIndex(object[] a)
        {
            if (a.Length < 2 || Nulo(a[0]) || Nulo(a[1]))
            {
                return DBNull.Value;
            }
            string procura = Txt(a[0]);
            string texto = Txt(a[1]);
            int inicio = a.Length > 2 && !Nulo(a[2]) ? Math.Max(Convert.ToInt32(a[2]) - 1, 0) : 0;
            if (procura.Length == 0 || inicio >= texto.Length)
            {
                return 0L;
            }
            // The search here always ignores case, while SQL Server's CHARINDEX follows the
            // collation of its arguments.
            return (long)texto.IndexOf(procura, inicio, StringComparison.OrdinalIgnoreCase) + 1;
        }

        // T-SQL '+': NULL gives NULL, two strings join, otherwise both are numbers and add up.
        static object Mais(object[] a)
        {
            if (Nulo(a[0]) || Nulo(a[1]))
            {
                return DBNull.Value;
            }
            if (a[0] is string && a[1] is string)
            {
                return (string)a[0] + (string)a[1];
            }
            object x = ValorNumerico(a[0]);
            object y = ValorNumerico(a[1]);
            if (x is long && y is long)
            {
                // Two whole numbers add as C# long in the default unchecked context, so an
                // overflow wraps around, where SQL Server raises an arithmetic overflow error.
                return (long)x + (long)y;
            }
            return Convert.ToDouble(x, CultureInfo.InvariantCulture) + Convert.ToDouble(y, CultureInfo.InvariantCulture);
        }

        static object ValorNumerico(object v)
        {
            if (!(v is string))
            {
                return v is long || v is double ? v : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            long l;
            double d;
            string s = ((string)v).Trim();
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
            {
                return l;
            }
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            throw new Exception(string.Format("Conversion failed when converting the varchar value '{0}' to a number.", v));
        }

        // Convert(varchar(n), x[, style]); style 126 turns the stored datetime text into ISO 8601.
        static object Varchar(object[] a)
        {
            if (Nulo(a[0]))
            {
                return DBNull.Value;
            }
            string s = Txt(a[0]);
            long n = a.Length > 1 && !Nulo(a[1]) ? Convert.ToInt64(a[1]) : 30;
            DateTime dt;
            // Only style 126 on text in the stored getdate form is honoured; any other style
            // leaves the text as it is, unlike SQL Server, which formats the value by each style.
            if (a.Length > 2 && !Nulo(a[2]) && Convert.ToInt32(a[2]) == 126 && a[0] is string
                && DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                s = dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd'T'HH:mm:ss" : "yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return n > 0 && s.Length > n ? s.Substring(0, (int)n) : s;
        }

        sealed class ColacaoTSQL : SQLiteFunction
        {
            public override int Compare(string a, string b)
            {
                // Ordering is by ordinal code units with case ignored, not the linguistic order of
                // a SQL Server collation.
                return string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            }
        }

        sealed class Funcao : SQLiteFunction
        {
            readonly Func<object[], object> corpo;

            public Funcao(Func<object[], object> corpo)
            {
                this.corpo = corpo;
            }

            public override object Invoke(object[] args)
            {
                return corpo(args);
            }
        }
    }
}
