using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;

namespace MelneFen
{
    /// <summary>
    /// Copies from SQL Server into the SQLite files sent to the pads.
    /// </summary>
    public static class CSQLSQLite
    {
        /// <summary>
        /// Copies every row of sqlSelect, run on connSQL, into the SQLite table tabela. When the table
        /// does not exist it is created with the query's columns (chavePrimaria, if given, is its
        /// primary key; indice, if given, the columns of an index). Errors are thrown.
        /// </summary>
        public static void SQLiteBulkInsert(SqlConnection connSQL, SQLiteConnection connSQLite, string sqlSelect, string tabela, string chavePrimaria, string indice)
        {
            using (SqlCommand cmdSQL = new SqlCommand(sqlSelect, connSQL))
            using (SqlDataReader dr = cmdSQL.ExecuteReader())
            using (SQLiteCommand cmdSQLite = new SQLiteCommand(connSQLite))
            {
                StringBuilder cria = new StringBuilder(), colunas = new StringBuilder(), valores = new StringBuilder();
                DbType[] tipos = new DbType[dr.FieldCount];
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string nome = dr.GetName(i);
                    string tipoSQLite;
                    tipos[i] = TipoColuna(dr.GetFieldType(i), out tipoSQLite);
                    string separador = i == 0 ? "" : ", ";
                    cria.Append(string.Format("{0}\"{1}\" {2}", separador, nome, tipoSQLite));
                    if (nome.Equals(chavePrimaria, StringComparison.OrdinalIgnoreCase))
                    {
                        cria.Append(" primary key");
                    }
                    colunas.Append(string.Format("{0}\"{1}\"", separador, nome));
                    valores.Append(string.Format("{0}@p{1}", separador, i));
                }
                cmdSQLite.CommandText = string.Format("Create Table If Not Exists {0} ({1})", tabela, cria);
                cmdSQLite.ExecuteNonQuery();
                if (indice.Trim() != "")
                {
                    cmdSQLite.CommandText = string.Format("Create Index If Not Exists {0}0 On {0} ({1})", tabela, indice);
                    cmdSQLite.ExecuteNonQuery();
                }

                cmdSQLite.CommandText = string.Format("Insert Into {0} ({1}) Values ({2})", tabela, colunas, valores);
                for (int i = 0; i < tipos.Length; i++)
                {
                    cmdSQLite.Parameters.Add(string.Format("@p{0}", i), tipos[i]);
                }
                while (dr.Read())
                {
                    for (int i = 0; i < tipos.Length; i++)
                    {
                        object v = dr.GetValue(i);
                        // SQLite has no decimal type: money and decimal values go in as real.
                        if (v is decimal)
                        {
                            v = Convert.ToDouble(v);
                        }
                        cmdSQLite.Parameters[i].Value = v;
                    }
                    cmdSQLite.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The parameter type and the SQLite column type of a .NET column type.
        /// </summary>
        private static DbType TipoColuna(Type t, out string tipoSQLite)
        {
            if (t == typeof(string))
            {
                tipoSQLite = "text null COLLATE NOCASE";
                return DbType.String;
            }
            if (t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(byte) || t == typeof(bool))
            {
                tipoSQLite = "integer null";
                return t == typeof(bool) ? DbType.Boolean : DbType.Int64;
            }
            if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
            {
                tipoSQLite = "real null";
                return DbType.Double;
            }
            if (t == typeof(DateTime))
            {
                tipoSQLite = "datetime null";
                return DbType.DateTime;
            }
            if (t == typeof(byte[]))
            {
                tipoSQLite = "BLOB null";
                return DbType.Binary;
            }
            tipoSQLite = "text null";
            return DbType.String;
        }
    }
}
