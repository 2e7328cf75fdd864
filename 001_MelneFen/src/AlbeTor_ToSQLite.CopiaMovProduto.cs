/*
 * Copies customer sales document lines from the SQL Server MovProduto table into a SQLite
 * MovProduto table. CopiaMovProduto may first have MainMod prepare per-line tax text for one
 * document. It then reads the matching lines joined to that text and replays each row through one
 * parameterized SQLite insert. It returns an empty string on success. On failure it returns an
 * "exp_MovProduto" message after closing and disposing both connections, so callers must not reuse
 * them after an error result. getFontSize is an unrelated sizing helper.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Every string argument is trimmed, so none may be null. Blank Cliente, Tipo, Numero or
        /// Data remove that filter, while Fechado always filters.
        /// </summary>
        private string CopiaMovProduto(SqlConnection connSQL, SQLiteConnection connSQLite, string Cliente, string Fechado, string Tipo, string Numero, string Data)
        {
            StringBuilder sbSelect = new StringBuilder();
            StringBuilder sbInsert = new StringBuilder();

            // The tax text is prepared only when a document number is given, using the first four
            // characters of Data. Data must then be at least four characters long, and this call
            // sits outside the try block, so its exceptions reach the caller directly.
            if (Numero.Trim().Length != 0)
                MainMod.PrepImpDocImpostosMovProduto(connSQL, Tipo, Numero, Data.Substring(0, 4));

            sbSelect.Append("Select MovProduto.Tipo, MovProduto.Numero, MovProduto.Data, MovProduto.NumRegisto, MovProduto.Codigo, MovProduto.Descricao,  ");
            // TotalLinha is net of discount, plus VAT, minus IRS; for example ValorIliq 100,
            // TotalDesconto 10, ValorIva 20.70 and ValorIRS 0 give 110.70.
            sbSelect.Append("MovProduto.QuantNormal, MovProduto.ValorIliq - MovProduto.TotalDesconto + MovProduto.ValorIva - MovProduto.ValorIRS ");
            sbSelect.Append("as TotalLinha, ");
            sbSelect.Append("MovProduto.PrecoAplicado, MovProduto.ObsLinha, MovProduto.Preco as PrecoMov, ");
            sbSelect.Append("MovProduto.TotalDesconto, MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
            sbSelect.Append("MovProduto.ValDesconto1, MovProduto.ValDesconto2, MovProduto.ValDesconto3, ");
            sbSelect.Append("MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.IvaTabela, MovProduto.IvaTaxa , ");
            sbSelect.Append("MovProduto.LancadoObs, MovProduto.Identifica, MovProduto.IdentificaProPrinc, ");
            // The varchar(1000) conversion caps the tax text at 1000 characters, and IsNull turns
            // a missing joined row into an empty string.
            sbSelect.Append("IsNull(Convert(varchar (1000), ImpDocImpostosMovProduto.StringImprime),'') as OutrosImpLinha, MovProduto.Unidade, IsNull(RestNumeroPedido,'') as RestNumeroPedido ");
            sbSelect.Append("From MovProduto ");
            // The left join keeps lines that have no prepared tax row. The match needs all four of
            // Tipo, Numero, Ano and Identifica.
            sbSelect.Append("Left Outer Join ImpDocImpostosMovProduto on ImpDocImpostosMovProduto.Tipo = MovProduto.Tipo and ImpDocImpostosMovProduto.Numero = MovProduto.Numero and ImpDocImpostosMovProduto.Ano = MovProduto.Ano and ImpDocImpostosMovProduto.Identifica = MovProduto.Identifica ");
            sbSelect.Append("Where MovProduto.Fechado=@Fechado ");
            // Only customer-side movements are copied.
            sbSelect.Append("and MovProduto.CliFor='C' ");
            if (Cliente.Trim() != "")
                sbSelect.Append("and MovProduto.Terceiro=@Terceiro ");
            if (Tipo.Trim() != "")
                sbSelect.Append("and MovProduto.Tipo=@Tipo ");
            if (Numero.Trim() != "")
                sbSelect.Append("and MovProduto.Numero=@Numero ");
            if (Data.Trim() != "")
                sbSelect.Append("and MovProduto.Data=@Data ");
            // Ordering by NumRegisto makes the SQLite inserts follow the source register order.
            sbSelect.Append("Order by MovProduto.NumRegisto");

            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // All five parameters are added even when their clause was omitted; unused parameters
            // are ignored by the query. String values longer than the declared sizes are truncated
            // by SqlParameter.
            cmdSQL.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Cliente;
            cmdSQL.Parameters.Add("@Fechado", SqlDbType.VarChar, 1).Value = Fechado;
            cmdSQL.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmdSQL.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmdSQL.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
            cmdSQL.CommandText = sbSelect.ToString();

            // One command and one parameter set serve every row; each loop pass overwrites the
            // values before executing.
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            SQLiteParameterCollection par = cmdSQLite.Parameters;
            par.Clear();
            // Parameter names must match the placeholders in the insert text built below.
            par.Add("@NumRegisto", DbType.Int32);
            par.Add("@Tipo", DbType.String);
            par.Add("@Numero", DbType.String);
            par.Add("@Data", DbType.String);
            par.Add("@Codigo", DbType.String);
            par.Add("@Descricao", DbType.String);
            par.Add("@QuantNormal", DbType.Double);
            // @Preco is filled from PrecoAplicado, not from the source Preco column, which goes to
            // @PrecoMov instead.
            par.Add("@Preco", DbType.Double);
            par.Add("@TotalLinha", DbType.Double);
            par.Add("@ObsLinha", DbType.String);
            par.Add("@PrecoMov", DbType.Double);
            par.Add("@TotalDesconto", DbType.Double);
            par.Add("@DescontoPer1", DbType.Double);
            par.Add("@DescontoPer2", DbType.Double);
            par.Add("@DescontoPer3", DbType.Double);
            par.Add("@ValDesconto1", DbType.Double);
            par.Add("@ValDesconto2", DbType.Double);
            par.Add("@ValDesconto3", DbType.Double);
            par.Add("@PrecoAplicado", DbType.Double);
            par.Add("@ValorIliq", DbType.Double);
            par.Add("@ValorIva", DbType.Double);
            par.Add("@IvaTaxa", DbType.Double);
            par.Add("@IvaTabela", DbType.String);
            par.Add("@LancadoObs", DbType.Int32);
            par.Add("@Identifica", DbType.String);
            par.Add("@IdentificaProPrinc", DbType.String);
            // Named OutImpLinha here but fed from the OutrosImpLinha alias of the select.
            par.Add("@OutImpLinha", DbType.String);
            par.Add("@Unidade", DbType.String);
            par.Add("@RestNumeroPedido", DbType.String);

            sbInsert.Append("Insert Into MovProduto (");
            sbInsert.Append("NumRegisto, Tipo, Numero, Data, Codigo, Descricao, QuantNormal, Preco, TotalLinha, ObsLinha, ");
            sbInsert.Append("PrecoMov, TotalDesconto, DescontoPer1, DescontoPer2, DescontoPer3, ValDesconto1, ");
            sbInsert.Append("ValDesconto2, ValDesconto3, PrecoAplicado, ValorIliq ,ValorIva, IvaTaxa, IvaTabela, LancadoObs, Identifica, IdentificaProPrinc, OutImpLinha, Unidade, RestNumeroPedido ");
            sbInsert.Append(") Values (");
            sbInsert.Append("@NumRegisto, @Tipo, @Numero, @Data, @Codigo, @Descricao, @QuantNormal, @Preco, @TotalLinha, @ObsLinha, ");
            sbInsert.Append("@PrecoMov, @TotalDesconto, @DescontoPer1, @DescontoPer2, @DescontoPer3, @ValDesconto1, ");
            sbInsert.Append("@ValDesconto2, @ValDesconto3, @PrecoAplicado, @ValorIliq, @ValorIva, @IvaTaxa, @IvaTabela, @LancadoObs, @Identifica, @IdentificaProPrinc, @OutImpLinha, @Unidade, @RestNumeroPedido ");
            sbInsert.Append(")");
            cmdSQLite.CommandText = sbInsert.ToString();

            try
            {
                // No transaction wraps the inserts, so rows written before a failure remain in
                // SQLite.
                SqlDataReader dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    par["@NumRegisto"].Value = MainMod.drint(dr["NumRegisto"]);
                    // ToString on a database null yields an empty string, so null text columns
                    // arrive as "".
                    par["@Tipo"].Value = dr["Tipo"].ToString();
                    par["@Numero"].Value = dr["Numero"].ToString();
                    par["@Data"].Value = dr["Data"].ToString();
                    par["@Codigo"].Value = dr["Codigo"].ToString();
                    par["@Descricao"].Value = dr["Descricao"].ToString();
                    par["@QuantNormal"].Value = MainMod.drdouble(dr["QuantNormal"]);
                    // Preco and PrecoAplicado receive the same source value.
                    par["@Preco"].Value = MainMod.drdouble(dr["PrecoAplicado"]);
                    par["@TotalLinha"].Value = MainMod.drdouble(dr["TotalLinha"]);
                    par["@ObsLinha"].Value = dr["ObsLinha"].ToString();
                    par["@LancadoObs"].Value = MainMod.drint(dr["LancadoObs"]);
                    par["@Identifica"].Value = dr["Identifica"].ToString();
                    par["@IdentificaProPrinc"].Value = dr["IdentificaProPrinc"].ToString();
                    par["@PrecoMov"].Value = MainMod.drdouble(dr["PrecoMov"]);
                    par["@TotalDesconto"].Value = MainMod.drdouble(dr["TotalDesconto"]);
                    par["@DescontoPer1"].Value = MainMod.drdouble(dr["DescontoPer1"]);
                    par["@DescontoPer2"].Value = MainMod.drdouble(dr["DescontoPer2"]);
                    par["@DescontoPer3"].Value = MainMod.drdouble(dr["DescontoPer3"]);
                    par["@ValDesconto1"].Value = MainMod.drdouble(dr["ValDesconto1"]);
                    par["@ValDesconto2"].Value = MainMod.drdouble(dr["ValDesconto2"]);
                    par["@ValDesconto3"].Value = MainMod.drdouble(dr["ValDesconto3"]);
                    par["@PrecoAplicado"].Value = MainMod.drdouble(dr["PrecoAplicado"]);
                    par["@ValorIliq"].Value = MainMod.drdouble(dr["ValorIliq"]);
                    par["@ValorIva"].Value = MainMod.drdouble(dr["ValorIva"]);
                    par["@IvaTaxa"].Value = MainMod.drdouble(dr["IvaTaxa"]);
                    par["@IvaTabela"].Value = dr["IvaTabela"].ToString();
                    par["@OutImpLinha"].Value = dr["OutrosImpLinha"].ToString();
                    par["@Unidade"].Value = dr["Unidade"].ToString();
                    par["@RestNumeroPedido"].Value = dr["RestNumeroPedido"].ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception exp)
            {
                // On any failure both connections are closed and disposed here, so the caller must
                // open new ones before another copy.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // The message starts with "exp_" followed by the table name, e.g. "exp_MovProduto
                // " plus the exception text.
                return string.Format("exp_{0} {1}", "MovProduto", exp.Message);
            }

            // On success only the commands are disposed; both connections stay open for the
            // caller's next copy step.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// FtSize counts from 1, which maps to the base size; for example base 10 with FtSize 3
        /// gives 12, and FtSize 0 gives 9.
        /// </summary>
        private float getFontSize(float baseFontSize, int FtSize)
        {
            FtSize--;
            return baseFontSize + FtSize;
        }
    }
}
