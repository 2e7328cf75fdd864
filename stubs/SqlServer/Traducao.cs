// Part of the stand-in for Microsoft SQL Server: translates the T-SQL this project sends into SQLite SQL,
// and registers on each SQLite connection the TSQL collation and the functions the translated SQL calls.
// The batch is cut into tokens, parentheses become nested groups, and a few rewriting passes run on
// each group: prefixes and table hints, functions, Top n, '+' and comparisons.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    public static partial class Traducao
    {
        const int Palavra = 0, Variavel = 1, Numero = 2, Texto = 3, Simbolo = 4, Grupo = 5;

        sealed class No
        {
            public int K;
            public string T;
            public List<No> F;

            public No(int k, string t, List<No> f = null)
            {
                K = k;
                T = t;
                F = f;
            }
        }

        // Words that end an operand or start a clause; anything else followed by '(' is a function.
        static readonly HashSet<string> Chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "as", "on", "join", "inner", "left", "right", "outer",
            "cross", "full", "when", "then", "else", "end", "is", "in", "like", "between", "order", "group", "by",
            "having", "union", "all", "except", "intersect", "desc", "asc", "distinct", "top", "set", "values",
            "into", "insert", "update", "delete", "exists", "escape", "collate", "limit", "with", "use", "create",
            "table", "view", "default", "primary", "key", "identity", "constraint", "unique", "case", "null"
        };

        static readonly string[] Inicios = { "SELECT", "INSERT", "UPDATE", "DELETE", "USE", "CREATE", "DROP", "ALTER" };

        /// <summary>
        /// Splits a T-SQL batch into statements and translates each one to SQLite SQL.
        /// </summary>
        public static List<string> Traduz(string tsql)
        {
            var lista = new List<string>();
            foreach (List<No> instrucao in Divide(Lexico(tsql)))
            {
                lista.Add(Instrucao(instrucao));
            }
            return lista;
        }

        static bool E(No n, string t)
        {
            return n != null && n.K != Texto && n.K != Grupo && string.Equals(n.T, t, StringComparison.OrdinalIgnoreCase);
        }

        static List<No> Lexico(string s)
        {
            var pilha = new Stack<List<No>>();
            var atual = new List<No>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                char d = i + 1 < s.Length ? s[i + 1] : '\0';
                int j = i + 1;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && d == '-')
                {
                    while (j < s.Length && s[j] != '\n')
                    {
                        j++;
                    }
                }
                else if (c == '/' && d == '*')
                {
                    j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = j < 0 ? s.Length : j + 2;
                }
                else if (c == '(')
                {
                    pilha.Push(atual);
                    atual = new List<No>();
                }
                else if (c == ')')
                {
                    if (pilha.Count == 0)
                    {
                        throw new Exception("Incorrect syntax near ')'.");
                    }
                    var g = new No(Grupo, "", atual);
                    atual = pilha.Pop();
                    atual.Add(g);
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && d == '\''))
                {
                    var sb = new StringBuilder();
                    j = c == '\'' ? i + 1 : i + 2;
                    while (true)
                    {
                        if (j >= s.Length)
                        {
                            throw new Exception("Unclosed quotation mark after the character string.");
                        }
                        if (s[j] == '\'' && j + 1 < s.Length && s[j + 1] == '\'')
                        {
                            sb.Append('\'');
                            j += 2;
                        }
                        else if (s[j] == '\'')
                        {
                            break;
                        }
                        else
                        {
                            sb.Append(s[j++]);
                        }
                    }
                    atual.Add(new No(Texto, sb.ToString()));
                    j++;
                }
                else if (c == '[' || c == '"')
                {
                    char fim = c == '[' ? ']' : '"';
                    // The first closing bracket or quote ends the name, whereas SQL Server reads a
                    // doubled ']' (or a doubled '"' in a quoted name) as one character inside it.
                    j = s.IndexOf(fim, i + 1);
                    if (j < 0)
                    {
                        throw new Exception("Unclosed identifier.");
                    }
                    atual.Add(new No(Palavra, s.Substring(i + 1, j - i - 1)));
                    j++;
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$'))
                    {
                        j++;
                    }
                    string w = s.Substring(i, j - i);
                    if (string.Equals(w, "@@identity", StringComparison.OrdinalIgnoreCase))
                    {
                        atual.Add(new No(Palavra, "last_insert_rowid"));
                        atual.Add(new No(Grupo, "", new List<No>()));
                    }
                    else if (string.Equals(w, "@@rowcount", StringComparison.OrdinalIgnoreCase))
                    {
                        // changes() counts only rows touched by the last Insert, Update or Delete,
                        // while SQL Server's @@ROWCOUNT is also set by a Select.
                        atual.Add(new No(Palavra, "changes"));
                        atual.Add(new No(Grupo, "", new List<No>()));
                    }
                    else
                    {
                        atual.Add(c == '@' ? new No(Variavel, w.ToLowerInvariant()) : new No(Palavra, w));
                    }
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
                {
                    // Only digits and dots are read, so an exponent literal such as 1e5, which SQL
                    // Server accepts as a float, splits into a number and a word.
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.'))
                    {
                        j++;
                    }
                    atual.Add(new No(Numero, s.Substring(i, j - i)));
                }
                else
                {
                    string op = c.ToString() + d;
                    if (op == "<>" || op == "<=" || op == ">=" || op == "!=" || op == "||")
                    {
                        j++;
                    }
                    else
                    {
                        op = c.ToString();
                    }
                    atual.Add(new No(Simbolo, op));
                }
                i = j;
            }
            if (pilha.Count > 0)
            {
                throw new Exception("Incorrect syntax: a '(' is not closed.");
            }
            return atual;
        }

        static List<List<No>> Divide(List<No> l)
        {
            var res = new List<List<No>>();
            var cur = new List<No>();
            foreach (No n in l)
            {
                if (cur.Count > 0 && (E(n, ";") || (n.K == Palavra && Inicia(cur, n))))
                {
                    res.Add(cur);
                    cur = new List<No>();
                }
                if (!E(n, ";"))
                {
                    cur.Add(n);
                }
            }
            if (cur.Count > 0)
            {
                res.Add(cur);
            }
            return res;
        }

        // Whether the word n starts a new statement after the statement cur.
        static bool Inicia(List<No> cur, No n)
        {
            if (!E(n, "SELECT"))
            {
                return Array.Exists(Inicios, p => E(n, p));
            }
            No ant = cur[cur.Count - 1];
            if (E(ant, "UNION") || E(ant, "ALL") || E(ant, "EXCEPT") || E(ant, "INTERSECT") || E(ant, "AS"))
            {
                return false;
            }
            return !E(cur[0], "INSERT") || cur.Exists(x => E(x, "VALUES") || E(x, "SELECT"));
        }

        static string Instrucao(List<No> l)
        {
            if (E(l[0], "USE") && l.Count > 1)
            {
                return "USE " + l[1].T;
            }
            if (E(l[0], "CREATE") && l.Count > 1 && E(l[1], "DATABASE"))
            {
                return Escreve(l);
            }
            if (E(l[0], "CREATE"))
            {
                l.RemoveAll(n => E(n, "CLUSTERED") || E(n, "NONCLUSTERED"));
            }
            if (E(l[0], "CREATE") && l.Count > 2 && E(l[1], "TABLE"))
            {
                return Tabela(l);
            }
            Nivel(l);
            return Escreve(l);
        }

        // Rewrites one level of the statement (the inner groups first).
        static void Nivel(List<No> l)
        {
            foreach (No n in l)
            {
                if (n.K == Grupo)
                {
                    Nivel(n.F);
                }
            }
            Prefixos(l);
            Funcoes(l);
            Dictionary<int, No> limites = TiraTop(l);
            Somas(l);
            Comparacoes(l);
            PoeLimites(l, limites);
            if (l.Count > 0 && E(l[0], "INSERT"))
            {
                // Insert Into T (…) (Select …): SQLite takes the Select without the parentheses.
                int g = l.FindIndex(1, n => n.K == Grupo && n.F.Count > 0 && E(n.F[0], "SELECT"));
                if (g > 0)
                {
                    List<No> sel = l[g].F;
                    l.RemoveAt(g);
                    l.InsertRange(g, sel);
                }
            }
        }

        // Drops master.. / dbo. prefixes and With (NoLock) table hints.
        static void Prefixos(List<No> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if ((E(l[i], "master") || E(l[i], "dbo")) && i + 1 < l.Count && E(l[i + 1], "."))
                {
                    int j = i + 1;
                    while (j < l.Count && E(l[j], "."))
                    {
                        j++;
                    }
                    l.RemoveRange(i, j - i);
                    i--;
                }
                else if (E(l[i], "WITH") && i + 1 < l.Count && l[i + 1].K == Grupo && l[i + 1].F.Count > 0
                    && l[i + 1].F.TrueForAll(n => n.K == Palavra || E(n, ",")))
                {
                    // Table hints such as NoLock are dropped rather than honoured as in SQL
                    // Server, so reads follow SQLite's own locking.
                    l.RemoveRange(i, 2);
                    i--;
                }
            }
        }

        static List<List<No>> Args(List<No> l)
        {
            var res = new List<List<No>> { new List<No>() };
            foreach (No n in l)
            {
                if (E(n, ","))
                {
                    res.Add(new List<No>());
                }
                else
                {
                    res[res.Count - 1].Add(n);
                }
            }
            return res;
        }

        static List<No> Junta(params object[] partes)
        {
            var res = new List<No>();
            for (int i = 0; i < partes.Length; i++)
            {
                if (i > 0)
                {
                    res.Add(new No(Simbolo, ","));
                }
                if (partes[i] is No)
                {
                    res.Add((No)partes[i]);
                }
                else
                {
                    res.AddRange((List<No>)partes[i]);
                }
            }
            return res;
        }

        static void Funcoes(List<No> l)
        {
            for (int i = 0; i + 1 < l.Count; i++)
            {
                if (l[i].K != Palavra || l[i + 1].K != Grupo || (i > 0 && E(l[i - 1], ".")))
                {
                    continue;
                }
                List<List<No>> a = Args(l[i + 1].F);
                string nome = l[i].T.ToLowerInvariant();
                if (nome == "isnull")
                {
                    l[i].T = "ifnull";
                }
                else if (nome == "substring")
                {
                    l[i].T = "substr";
                }
                else if (nome == "left" && a.Count == 2)
                {
                    l[i].T = "substr";
                    l[i + 1].F = Junta(a[0], new No(Numero, "1"), a[1]);
                }
                else if (nome == "right" && a.Count == 2)
                {
                    l[i].T = "substr";
                    l[i + 1].F = Junta(a[0], new List<No> { new No(Simbolo, "-"), new No(Grupo, "", a[1]) });
                }
                else if (nome == "len")
                {
                    l[i].T = "length";
                    l[i + 1].F = new List<No> { new No(Palavra, "rtrim"), new No(Grupo, "", a[0]) };
                }
                else if (nome == "datepart" && a.Count == 2 && a[0].Count == 1)
                {
                    l[i].T = "cast";
                    var f = new List<No> { new No(Palavra, "strftime"), new No(Grupo, "", Junta(new No(Texto, Parte(a[0][0].T)), a[1])) };
                    f.Add(new No(Palavra, "as"));
                    f.Add(new No(Palavra, "integer"));
                    l[i + 1].F = f;
                }
                else if (nome == "convert" && a.Count >= 2 && a[0].Count > 0)
                {
                    Converte(l, i, a);
                }
            }
        }

        static string Parte(string p)
        {
            switch (p.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "%Y";
                case "month": case "mm": case "m": return "%m";
                case "day": case "dd": case "d": return "%d";
                case "hour": case "hh": return "%H";
                case "minute": case "mi": case "n": return "%M";
                case "second": case "ss": case "s": return "%S";
            }
            // Only year through second are known here; SQL Server also accepts parts such as
            // quarter, dayofyear, week, weekday and millisecond, which throw in this stub.
            throw new Exception(string.Format("'{0}' is not a recognized datepart option.", p));
        }

        // Convert(type, x[, style]): text types go to tsql_varchar(x, length[, style]); numbers to cast.
        static void Converte(List<No> l, int i, List<List<No>> a)
        {
            string tipo = a[0][0].T.ToLowerInvariant();
            string tam = a[0].Count > 1 && a[0][1].K == Grupo ? Escreve(a[0][1].F) : "30";
            if (tipo.Contains("char") || tipo.Contains("text"))
            {
                l[i].T = "tsql_varchar";
                var f = Junta(a[1], new No(Numero, tam.ToLowerInvariant() == "max" ? "-1" : tam));
                if (a.Count > 2)
                {
                    f = Junta(f, a[2]);
                }
                l[i + 1].F = f;
                return;
            }
            bool inteiro = tipo.Contains("int") || tipo == "bit";
            bool real = tipo.Contains("money") || tipo == "decimal" || tipo == "numeric" || tipo == "float" || tipo == "real";
            if (inteiro || real)
            {
                l[i].T = "cast";
                // SQLite's cast turns text that is not a number into 0 or its leading numeric part
                // instead of raising SQL Server's conversion error, and decimal, numeric and money
                // become real, so their scale is not kept.
                l[i + 1].F = new List<No>(a[1]) { new No(Palavra, "as"), new No(Palavra, inteiro ? "integer" : "real") };
                return;
            }
            // datetime and the rest keep the value as it is stored.
            l.RemoveAt(i);
            l[i].F = a[1];
        }

        // Select [Distinct] Top n …: n moves to a LIMIT at the end of that Select; in a Union each
        // branch with Top becomes Select * From (branch LIMIT n).
        static Dictionary<int, No> TiraTop(List<No> l)
        {
            var limites = new Dictionary<int, No>();
            int seg = 0;
            for (int i = 0; i < l.Count; i++)
            {
                if (E(l[i], "UNION") || E(l[i], "EXCEPT") || E(l[i], "INTERSECT"))
                {
                    seg++;
                }
                if (!E(l[i], "SELECT"))
                {
                    continue;
                }
                int k = i + 1 < l.Count && (E(l[i + 1], "DISTINCT") || E(l[i + 1], "ALL")) ? i + 2 : i + 1;
                if (k + 1 < l.Count && E(l[k], "TOP"))
                {
                    // Only the token right after Top is kept as the limit, so Top n Percent and
                    // With Ties are not applied as SQL Server applies them.
                    limites[seg] = l[k + 1];
                    l.RemoveRange(k, 2);
                }
            }
            return limites;
        }

        static void PoeLimites(List<No> l, Dictionary<int, No> limites)
        {
            if (limites.Count == 0)
            {
                return;
            }
            if (!l.Exists(n => E(n, "UNION") || E(n, "EXCEPT") || E(n, "INTERSECT")))
            {
                l.Add(new No(Palavra, "LIMIT"));
                l.Add(limites[0]);
                return;
            }
            var res = new List<No>();
            var ramo = new List<No>();
            int seg = 0;
            for (int i = 0; i <= l.Count; i++)
            {
                bool une = i < l.Count && (E(l[i], "UNION") || E(l[i], "EXCEPT") || E(l[i], "INTERSECT"));
                if (i == l.Count || une)
                {
                    if (limites.ContainsKey(seg))
                    {
                        ramo.Add(new No(Palavra, "LIMIT"));
                        ramo.Add(limites[seg]);
                        ramo = new List<No> { new No(Palavra, "SELECT"), new No(Simbolo, "*"), new No(Palavra, "FROM"), new No(Grupo, "", ramo) };
                    }
                    res.AddRange(ramo);
                    ramo = new List<No>();
                    seg++;
                    if (une)
                    {
                        res.Add(l[i]);
                        if (i + 1 < l.Count && E(l[i + 1], "ALL"))
                        {
                            res.Add(l[++i]);
                        }
                    }
                }
                else
                {
                    ramo.Add(l[i]);
                }
            }
            l.Clear();
            l.AddRange(res);
        }

        // Whether n ends an operand (so a following '-' or '+' is binary).
        static bool FimOperando(No n)
        {
            return n.K == Numero || n.K == Texto || n.K == Variavel || n.K == Grupo || (n.K == Palavra && (!Chaves.Contains(n.T) || E(n, "END") || E(n, "NULL")));
        }

        // End (exclusive) of the primary operand starting at i, or -1.
        static int FimPrimario(List<No> l, int i)
        {
            if (i >= l.Count)
            {
                return -1;
            }
            No n = l[i];
            int j;
            if (E(n, "-") || E(n, "+") || E(n, "~"))
            {
                return FimPrimario(l, i + 1);
            }
            if (E(n, "CASE"))
            {
                int nivel = 0;
                for (j = i; j < l.Count; j++)
                {
                    nivel += E(l[j], "CASE") ? 1 : E(l[j], "END") ? -1 : 0;
                    if (nivel == 0)
                    {
                        break;
                    }
                }
                j = j < l.Count ? j + 1 : -1;
            }
            else if (n.K == Numero || n.K == Texto || n.K == Variavel || n.K == Grupo || E(n, "NULL"))
            {
                j = i + 1;
            }
            else if (n.K == Palavra && !Chaves.Contains(n.T))
            {
                j = i + 1;
                while (j + 1 < l.Count && E(l[j], ".") && (l[j + 1].K == Palavra || E(l[j + 1], "*")))
                {
                    j += 2;
                }
                if (j < l.Count && l[j].K == Grupo)
                {
                    j++;
                }
            }
            else
            {
                return -1;
            }
            if (j > 0 && j + 1 < l.Count && E(l[j], "COLLATE"))
            {
                j += 2;
            }
            return j;
        }

        // End of a term (primaries joined by * / %), or -1.
        static int FimTermo(List<No> l, int i)
        {
            int j = FimPrimario(l, i);
            while (j > 0 && j < l.Count && (E(l[j], "*") || E(l[j], "/") || E(l[j], "%")))
            {
                int k = FimPrimario(l, j + 1);
                if (k < 0)
                {
                    break;
                }
                j = k;
            }
            return j;
        }

        // '+' is addition on numbers and concatenation on strings in T-SQL, which only the values
        // tell apart: a '+' with a number literal stays, two string literals join with '||', and
        // anything else calls tsql_mais(a, b) at run time.
        static void Somas(List<No> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (i > 0 && (FimOperando(l[i - 1]) || E(l[i - 1], ".")))
                {
                    continue;
                }
                int fim = FimTermo(l, i);
                if (fim < 0 || fim >= l.Count || !(E(l[fim], "+") || E(l[fim], "-")))
                {
                    continue;
                }
                var acc = l.GetRange(i, fim - i);
                bool mudou = false;
                while (fim < l.Count && (E(l[fim], "+") || E(l[fim], "-")))
                {
                    int prox = FimTermo(l, fim + 1);
                    if (prox < 0)
                    {
                        break;
                    }
                    var termo = l.GetRange(fim + 1, prox - fim - 1);
                    if (E(l[fim], "-") || Literal(acc, Numero) || Literal(termo, Numero))
                    {
                        // With a number literal on either side '+' stays SQLite addition, which
                        // reads text that is not a number as 0, while SQL Server raises a
                        // conversion error; '-' is always left to SQLite.
                        acc.Add(l[fim]);
                        acc.AddRange(termo);
                    }
                    else if (Literal(acc, Texto) && Literal(termo, Texto))
                    {
                        acc = new List<No> { new No(Texto, acc[0].T + termo[0].T) };
                        mudou = true;
                    }
                    else
                    {
                        acc = new List<No> { new No(Palavra, "tsql_mais"), new No(Grupo, "", Junta(acc, termo)) };
                        mudou = true;
                    }
                    fim = prox;
                }
                if (mudou)
                {
                    l.RemoveRange(i, fim - i);
                    l.InsertRange(i, acc);
                }
                i += acc.Count - 1;
            }
        }

        static bool Literal(List<No> l, int k)
        {
            return (l.Count == 1 && l[0].K == k) || (k == Numero && l.Count == 2 && E(l[0], "-") && l[1].K == Numero);
        }

        // SQL Server compares text case-insensitively and ignoring trailing spaces: the right side of
        // each comparison gets COLLATE TSQL (harmless between numbers). Assignments in Update Set are left.
        static void Comparacoes(List<No> l)
        {
            bool set = false;
            for (int i = 0; i < l.Count; i++)
            {
                if (E(l[i], "SET") || E(l[i], "WHERE") || E(l[i], "FROM"))
                {
                    set = E(l[i], "SET") && E(l[0], "UPDATE");
                }
                if (set || !(E(l[i], "=") || E(l[i], "<>") || E(l[i], "!=") || E(l[i], "<") || E(l[i], ">") || E(l[i], "<=") || E(l[i], ">=")))
                {
                    continue;
                }
                int fim = FimTermo(l, i + 1);
                while (fim > 0 && fim < l.Count && (E(l[fim], "+") || E(l[fim], "-") || E(l[fim], "||")))
                {
                    int k = FimTermo(l, fim + 1);
                    if (k < 0)
                    {
                        break;
                    }
                    fim = k;
                }
                if (fim < 0)
                {
                    continue;
                }
                if (FimPrimario(l, i + 1) != fim)
                {
                    var g = new No(Grupo, "", l.GetRange(i + 1, fim - i - 1));
                    l.RemoveRange(i + 1, fim - i - 1);
                    l.Insert(i + 1, g);
                    fim = i + 2;
                }
                if (E(l[fim - 2], "COLLATE"))
                {
                    continue;
                }
                // Every comparison gets the case-insensitive TSQL collation whatever the collation
                // of the compared columns would be in SQL Server.
                l.Insert(fim, new No(Palavra, "COLLATE"));
                l.Insert(fim + 1, new No(Palavra, "TSQL"));
            }
        }

        static string Escreve(List<No> l)
        {
            var sb = new StringBuilder();
            No ant = null;
            foreach (No n in l)
            {
                if (ant != null && !E(ant, ".") && !E(n, ".") && !E(n, ",") && !(n.K == Grupo && ant.K == Palavra && !Chaves.Contains(ant.T)))
                {
                    sb.Append(' ');
                }
                if (n.K == Grupo)
                {
                    sb.Append('(').Append(Escreve(n.F)).Append(')');
                }
                else if (n.K == Texto)
                {
                    sb.Append('\'').Append(n.T.Replace("'", "''")).Append('\'');
                }
                else if (n.K == Palavra && !Simples(n.T))
                {
                    sb.Append('"').Append(n.T.Replace("\"", "\"\"")).Append('"');
                }
                else
                {
                    sb.Append(n.T);
                }
                ant = n;
            }
            return sb.ToString();
        }

        static bool Simples(string t)
        {
            if (t.Length == 0 || char.IsDigit(t[0]))
            {
                return false;
            }
            foreach (char c in t)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '#')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
