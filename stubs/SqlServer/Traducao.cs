// Part of the stand-in for Microsoft SQL Server: translates the T-SQL this project sends into SQLite SQL,
// and registers on each SQLite connection the collation and functions the translated SQL calls.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace SqlServerStandIn
{
    public static class Traducao
    {
        public static List<string> Traduz(string tsql)
        {
            var lista = new List<string>();
            foreach (string s in tsql.Split(';'))
            {
                if (s.Trim().Length > 0)
                {
                    lista.Add(s.Trim());
                }
            }
            return lista;
        }

        public static void Prepara(SQLiteConnection c)
        {
            c.BindFunction(new SQLiteFunctionAttribute("TSQL", 0, FunctionType.Collation), new ColacaoTSQL());
            c.BindFunction(new SQLiteFunctionAttribute("getdate", 0, FunctionType.Scalar), new Funcao(a => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
        }

        sealed class ColacaoTSQL : SQLiteFunction
        {
            public override int Compare(string a, string b)
            {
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
