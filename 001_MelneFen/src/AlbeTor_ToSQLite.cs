/*
 * Copies selected tables from a SQL Server database into a newly created SQLite file and returns
 * that file as Base64 text. GetTabelas opens the SQL Server connection, gets a SQLite file and
 * connection string from CriaDBVebaTransf, then walks a semicolon-separated table list and passes
 * each known name to a copy routine. Each copy routine reads through the SQL Server connection and
 * writes through the SQLite one. Both connections are shared by every routine for the whole call.
 * Most failures come back as a returned string starting with "exp_" rather than as an exception.
 * When every table is copied, the connections are closed and the file is read, encoded and
 * deleted.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.SQLite;
namespace MelneFen
{
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Returns either the Base64 text of the filled SQLite file or an error string starting
        /// with "exp_". The standard Base64 alphabet has no underscore, so a successful result can
        /// never begin with "exp_", and callers can tell the two apart by that prefix. ListaTabelas
        /// and Pars are both split on ';'. mvNum is used only in the licence check for movproduto.
        /// </summary>
        public string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string ftSize, int mvNum)
        {
            // Holds the return value of the latest copy routine; the routines shown return "" when
            // they succeed.
            string Result = "";
            // Font-size level passed to the postal-code copy. It stays 1 when ftSize is empty
            // or not an integer, because the parse failure is swallowed.
            int nivelLetra = 1;
            try
            {
                nivelLetra = int.Parse(ftSize);
            }
            catch { }
            // MainMod.ConnStrManual builds the connection string from the four server arguments.
            // This connection is the source for every copy routine below and is closed on each
            // return path that follows a successful open.
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                // Nothing else has been created yet, so the error text is returned at once.
                return "exp_" + ex.Message;
            }
            // The loop body ends in a return on every path except the "exp_exists" answer from
            // CriaDBVebaTransf. That answer is the only case that starts another pass, and there
            // is no counter, so passes repeat for as long as that answer comes back.
            while (true)
            {
                // Receives, through the ref argument, the path of the SQLite file; it is read and
                // deleted at the end of the method.
                string pFile = "";
                string connStringSQLite = CriaDBVebaTransf(dbName, uid, ref pFile, connSQL);
                if (connStringSQLite.StartsWith("exp_"))
                {
                    // Lowercasing makes "EXP_EXISTS" or any other casing count as the retry case.
                    if (connStringSQLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    else
                    {
                        // Any other "exp_" answer is returned unchanged, after the SQL Server
                        // connection is released.
                        connSQL.Close();
                        connSQL.Dispose();
                        return connStringSQLite;
                    }
                }
                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                // Opened on the string from CriaDBVebaTransf; this is the target connection shared
                // by every copy routine below.
                SQLiteConnection connSQLite_ = new SQLiteConnection(connStringSQLite);
                try
                {
                    connSQLite_.Open();
                }
                catch (Exception ex)
                {
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return "exp_" + ex.Message;
                }
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = connSQLite_;
                try
                {
                    // journal_mode OFF drops the rollback journal, and synchronous 0 stops SQLite
                    // from waiting for each write to reach disk. CopiaMovCliente inserts one row
                    // per statement without a transaction, so every row is its own commit and
                    // these settings make each commit cheap. The file is only read once at the end
                    // and then deleted.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdSQLite.Dispose();
                    connSQLite_.Close();
                    connSQLite_.Dispose();
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return "exp_" + ex.Message;
                }
                // An empty value means "no filter" to CopiaMovCliente, which adds a WHERE
                // condition only for non-empty values.
                string cliente = "", fechado = "", tipo = "", numero = "", data = "";
                string utilizador = "", tabCod = "", tabDesc = "";
                // Each entry is lowercased and trimmed before matching, so keys are
                // case-insensitive but the values are lowercased as well. Unknown keys are
                // ignored, and a repeated key keeps its last value. Example: "Cliente=AB1;
                // Tipo=FT" sets cliente to "ab1" and tipo to "ft".
                string[] pars = Pars.Split(";".ToCharArray());
                for (int i = 0; i < pars.Length; i++)
                {
                    string pars2 = pars[i].ToLower().Trim();
                    if (pars2.StartsWith("cliente="))
                    {
                        cliente = pars2.Substring("cliente=".Length);
                    }
                    else if (pars2.StartsWith("fechado="))
                    {
                        fechado = pars2.Substring("fechado=".Length);
                    }
                    else if (pars2.StartsWith("tipo="))
                    {
                        tipo = pars2.Substring("tipo=".Length);
                    }
                    else if (pars2.StartsWith("numero="))
                    {
                        numero = pars2.Substring("numero=".Length);
                    }
                    else if (pars2.StartsWith("data="))
                    {
                        data = pars2.Substring("data=".Length);
                    }
                    else if (pars2.StartsWith("utilizador="))
                    {
                        utilizador = pars2.Substring("utilizador=".Length);
                    }
                    else if (pars2.StartsWith("tabcodigo="))
                    {
                        tabCod = pars2.Substring("tabcodigo=".Length);
                    }
                    else if (pars2.StartsWith("tabdescricao="))
                    {
                        tabDesc = pars2.Substring("tabdescricao=".Length);
                    }
                }
                // Names are trimmed and lowercased. Empty entries from ";;" or a trailing ';' are
                // skipped, and names with no branch below are ignored. Tables are copied in list
                // order, and a name listed twice is copied twice.
                string[] tabelas = ListaTabelas.Split(";".ToCharArray());
                for (int i = 0; i < tabelas.Length; i++)
                {
                    string tab = tabelas[i].Trim().ToLower();
                    if (tab == "")
                    {
                        continue;
                    }
                    if (tab == "movproduto")
                    {
                        // Decides whether ECU4_EPagamentos_Configura is copied before the
                        // movproduto data.
                        bool UpdateMvProd = false;
                        // fechado was lowercased during parsing, so ToUpper turns "n" into "N".
                        // Any other value, including empty, skips both the licence check and the
                        // extra table.
                        if (fechado.ToUpper().Equals("N"))
                        {
                            // Loads key material from the first entry that CAlbeTorLic reads from
                            // MainMod.assembly into CDalnefenLicModulos. Init_CheckOnly then runs
                            // with the connection details, mvNum and "MBA".
                            CAlbeTorLic vbLic = new CAlbeTorLic();
                            vbLic.LoadAss(MainMod.assembly);
                            CAlbeTorLic.ass ass_ = vbLic.getAss(0);
                            CDalnefenLicModulos vbMds = new CDalnefenLicModulos();
                            vbMds.LoadAss(ass_.Modulus, ass_.Esponent, ass_.P, ass_.Q, ass_.DP, ass_.DQ, ass_.InverseQ, ass_.D);
                            int res__ = vbMds.Init_CheckOnly(sqlServer, dbName, uid, pwd, mvNum, "MBA");
                            // Only a return of 1 passes. The contract date is then compared as
                            // text (string.CompareTo) with the string made by
                            // MainMod.DateTimeToAMD for fifteen days before now. The date must
                            // sort after that string. As text, this orders dates correctly only
                            // when both strings share one fixed-width, most-significant-first
                            // format.
                            if (res__ == 1)
                            {
                                string aDate__ = MainMod.DateTimeToAMD(DateTime.Now.AddDays(-15));
                                if (vbMds.getDataExpiraContrato().CompareTo(aDate__) > 0)
                                {
                                    UpdateMvProd = true;
                                }
                            }
                        }
                        if (UpdateMvProd)
                        {
                            // Selects every row with the nolock hint, so the read takes no shared
                            // locks and may see uncommitted changes. The rows are bulk-inserted
                            // into a SQLite table of the same name.
                            StringBuilder sql__ = new StringBuilder();
                            sql__.Append("Select * ");
                            sql__.Append(" From ECU4_EPagamentos_Configura with (nolock) ");
                            try
                            {
                                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite_, sql__.ToString(), "ECU4_EPagamentos_Configura", "", "");
                            }
                            catch (Exception ex)
                            {
                                // A failed bulk insert ends the whole export; both connections are
                                // released before the error is returned.
                                cmdSQLite.Dispose();
                                connSQL.Close();
                                connSQL.Dispose();
                                connSQLite_.Close();
                                connSQLite_.Dispose();
                                return "exp_" + ex.Message;
                            }
                        }
                        // CopiaMovProduto receives all filters, including fechado. A non-blank
                        // return ends the export and is passed straight to the caller instead of
                        // the file.
                        Result = CopiaMovProduto(connSQL, connSQLite_, cliente, fechado, tipo, numero, data);
                        if (Result.Trim() != "")
                        {
                            // The SQLite connection is only disposed here, not closed first;
                            // disposing a DbConnection also closes it.
                            cmdSQLite.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            connSQLite_.Dispose();
                            return Result;
                        }
                    }
                    else if (tab == "movcliente")
                    {
                        // CopiaMovCliente closes and disposes both connections itself when it
                        // fails. The cleanup below therefore only disposes them again (Close
                        // on a disposed SQLite connection throws).
                        Result = CopiaMovCliente(connSQL, connSQLite_, cliente, tipo, numero, data);
                        if (Result.Trim() != "")
                        {
                            cmdSQLite.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            connSQLite_.Dispose();
                            return Result;
                        }
                    }
                    else if (tab == "v_tabpostal")
                    {
                        // The connections go by ref. The fixed false argument, tabCod, tabDesc and
                        // nivelLetra are passed through. Unlike the two branches above, the
                        // returned string is not examined before the loop moves on, and it is
                        // never returned by the method.
                        Result = CopiaTabelaCodDesc(ref connSQL, ref connSQLite_, "v_tabpostal", false, tabCod, tabDesc, nivelLetra);
                    }
                    else if (tab == "printers")
                    {
                        // Passes the last four characters of dbName, for example "Loja0001" gives
                        // "0001". A name shorter than four characters makes Substring throw
                        // ArgumentOutOfRangeException, which is not caught in this method.
                        Result = CopiaPrinters(ref connSQL, ref connSQLite_, dbName.Substring(dbName.Length - 4));
                    }
                }
                // Both connections are released before the file is opened, because an open SQLite
                // connection still holds the database file. Without this step the read or the
                // delete below could fail.
                connSQL.Close();
                connSQL.Dispose();
                cmdSQLite.Dispose();
                connSQLite_.Close();
                connSQLite_.Dispose();
                string retVal = "";
                // Reads the whole file into memory in one Read call and encodes it. Base64 turns
                // every 3 bytes into 4 characters, so a 3,000-byte file becomes 4,000 characters.
                // File.Open is outside any try block, so a missing or locked file throws out of
                // the method.
                using (System.IO.FileStream fs = System.IO.File.Open(pFile, System.IO.FileMode.Open))
                {
                    byte[] fileBuffer = new byte[fs.Length];
                    fs.Read(fileBuffer, 0, (int)fs.Length);
                    retVal = System.Convert.ToBase64String(fileBuffer);
                }
                try
                {
                    // The encoded result is already built, so a failed delete is ignored and only
                    // leaves the file on disk.
                    System.IO.File.Delete(pFile);
                }
                catch (Exception)
                {

                }
                // This return always ends the while loop on the first pass that gets this far.
                return retVal;
            }
        }
        // ******************************************** CopiaMovCliente  ******************************************** 
        private string CopiaMovCliente(SqlConnection connSQL, SQLiteConnection connSQLite,
                                    string Cliente, string Tipo, string Numero, string Data)
        {
            // Copies the MovCliente documents that match the filters into the SQLite MovCliente
            // table, one INSERT per source row. Returns "" on success, or "exp_MovCliente "
            // followed by the exception message on failure. On failure it also closes and disposes
            // both connections it was given, so the caller must not use them afterwards.
            StringBuilder sql = new StringBuilder();
            StringBuilder sqlIn = new StringBuilder();
            // Besides MovCliente's own columns, the select brings description text from the joined
            // tables, so the SQLite copy holds postal, type, seller and exemption descriptions
            // next to their codes.
            sql.Append("Select MovCliente.NumRegisto, MovCliente.Codigo, MovCliente.Descricao, MovCliente.Deferencia, MovCliente.Morada, MovCliente.Local, ");
            sql.Append("MovCliente.CodPostal, TabPostal.Descricao as CodPostalDesc, ");
            sql.Append("MovCliente.Contribuinte, MovCliente.Tipo, TabTipoMov.Descricao as TipoDesc, ");
            sql.Append("MovCliente.Data, MovCliente.Tipo, MovCliente.Numero, IsNull(MovCliente.Vendedor,'') as Vendedor, MovCliente.DataSys, MovCliente.TipoMovClassifica, ");
            sql.Append("ISNULL(TabVendedor.Descricao,'') as VendedorDesc, ");
            sql.Append("MovCliente.Tabiva1, MovCliente.Tabiva2, MovCliente.Tabiva3, MovCliente.Tabiva4, MovCliente.Tabiva5,MovCliente.Tabiva6,  ");
            sql.Append("IsNull(MotivoIse1.Mencao,'') as TabIva1MotivoIse, IsNull(MotivoIse2.Mencao,'') as TabIva2MotivoIse, ");
            sql.Append("IsNull(MotivoIse3.Mencao,'') as TabIva3MotivoIse, IsNull(MotivoIse4.Mencao,'') as TabIva4MotivoIse, IsNull(MotivoIse5.Mencao,'') as TabIva5MotivoIse, IsNull(MotivoIse6.Mencao,'') as TabIva6MotivoIse,");
            sql.Append("MovCliente.TaxIva1, MovCliente.TaxIva2, MovCliente.TaxIva3, MovCliente.TaxIva4, MovCliente.TaxIva5, MovCliente.TaxIva6, ");
            sql.Append("MovCliente.Valor1, MovCliente.Valor2, MovCliente.Valor3, MovCliente.Valor4, MovCliente.Valor5, MovCliente.Valor6, ");
            sql.Append("MovCliente.ValIva1, MovCliente.ValIva2, MovCliente.ValIva3, MovCliente.ValIva4, MovCliente.ValIva5, MovCliente.ValIva6, ");
            sql.Append("MovCliente.Desconto1, MovCliente.Desconto2, MovCliente.Desconto3, MovCliente.Desconto4, MovCliente.Desconto5, MovCliente.Desconto6, ");
            sql.Append("MovCliente.Valor, MovCliente.Iva, MovCliente.Desconto, MovCliente.TotalDoc, ");
            sql.Append("MovCliente.NotaCertificacao, MovCliente.Observa, MovCliente.ValorIRS, MovCliente.TipoRetencao, ");
            // OutrosImp adds up, for each document, Imposto minus the six IncidIVA amounts over
            // the ImpostosMovTerceiro rows with the same Tipo, Numero and Ano. IsNull turns "no
            // such rows" into 0. Example: one row with Imposto 12.5, IncidIVA1 10 and the rest 0
            // gives 2.5.
            sql.Append("IsNull((Select  Sum(IMTerc.Imposto - (IMTerc.IncidIVA1 + IMTerc.IncidIVA2 + IMTerc.IncidIVA3 + IMTerc.IncidIVA4 + IMTerc.IncidIVA5 + IMTerc.IncidIVA6)) from ImpostosMovTerceiro as IMTerc Where IMTerc.Tipo = MovCliente.Tipo and IMTerc.Numero = MovCliente.Numero and IMTerc.Ano = MovCliente.Ano ),0) as OutrosImp ");
            sql.Append(",NumDocAT, QRCode, ATCUD ");
            sql.Append("From MovCliente ");
            // These two inner joins leave out any document whose CodPostal has no row in
            // v_TabPostal or whose Tipo has no row in TabTipoMov. The left joins below keep
            // documents whose exemption reasons or seller are missing, and IsNull turns that
            // missing text into ''.
            sql.Append("Inner Join v_TabPostal as TabPostal on TabPostal.Codigo = MovCliente.CodPostal ");
            sql.Append("Inner Join TabTipoMov on TabTipoMov.Codigo = MovCliente.Tipo ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse1 on MotivoIse1.Codigo = MovCliente.TabIva1MotivoIse ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse2 on MotivoIse2.Codigo = MovCliente.TabIva2MotivoIse ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse3 on MotivoIse3.Codigo = MovCliente.TabIva3MotivoIse ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse4 on MotivoIse4.Codigo = MovCliente.TabIva4MotivoIse ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse5 on MotivoIse5.Codigo = MovCliente.TabIva5MotivoIse ");
            sql.Append("Left Outer Join TabMotivosIseIva as MotivoIse6 on MotivoIse6.Codigo = MovCliente.TabIva6MotivoIse ");
            sql.Append("Left Outer Join TabVendedor on TabVendedor.Codigo = MovCliente.Vendedor ");
            // Keeps only rows with NumRegisto above 0. It also gives a fixed first condition, so
            // each optional filter below can simply start with "and".
            sql.Append("Where MovCliente.NumRegisto > 0 ");
            // Each filter is added only when its value is non-blank after trimming; with all four
            // blank, every document with a positive NumRegisto is copied.
            if (Tipo.Trim() != "")
            {
                sql.Append("and MovCliente.Tipo=@Tipo ");
            }
            if (Numero.Trim() != "")
            {
                sql.Append("and MovCliente.Numero=@Numero ");
            }
            if (Data.Trim() != "")
            {
                sql.Append("and MovCliente.Data=@Data ");
            }
            if (Cliente.Trim() != "")
            {
                sql.Append("and MovCliente.Codigo=@Cliente ");
            }
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // All four parameters are always declared, even when the text above does not refer to
            // them. SQL Server accepts declared but unreferenced parameters, so the command text
            // alone decides which filters apply.
            cmdSQL.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = Cliente;
            cmdSQL.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmdSQL.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            cmdSQL.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = Data;
            cmdSQL.CommandText = sql.ToString();
            // One insert command is built once with typed parameters and refilled for each row.
            // Each parameter name matches the column it fills.
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@NumRegisto", System.Data.DbType.Int32);
            cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Deferencia", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Morada", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Local", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@CodPostal", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@CodPostalDesc", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Contribuinte", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Data", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Tipo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TipoDesc", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Numero", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Vendedor", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@VendedorDesc", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva1", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva2", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva3", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva4", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva5", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva6", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva1MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva2MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva3MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva4MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva5MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TabIva6MotivoIse", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TaxIva1", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva2", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva3", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva4", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva5", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva6", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor1", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor2", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor3", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor4", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor5", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor6", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva1", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva2", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva3", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva4", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva5", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva6", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto1", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto2", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto3", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto4", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto5", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto6", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Valor", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Iva", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TotalDoc", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@OutrosImp", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@NotaCertificacao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Observa", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@ValorIRS", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@TipoRetencao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@DataSys", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TipoMovClassifica", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@NumDocAT", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@QRCode", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@ATCUD", System.Data.DbType.String);
            // The column list and the Values list must stay in the same order, one placeholder per
            // column, when either is edited.
            sqlIn.Append("Insert Into MovCliente (");
            sqlIn.Append("NumRegisto, Codigo, Descricao, Deferencia, Morada, Local, ");
            sqlIn.Append("CodPostal, CodPostalDesc, ");
            sqlIn.Append("Contribuinte, Tipo, TipoDesc, ");
            sqlIn.Append("Data, Tipo, Numero, Vendedor, ");
            sqlIn.Append("VendedorDesc, ");
            sqlIn.Append("Tabiva1, Tabiva2, Tabiva3, Tabiva4, Tabiva5, Tabiva6,  ");
            sqlIn.Append("Tabiva1MotivoIse, Tabiva2MotivoIse, Tabiva3MotivoIse, Tabiva4MotivoIse, Tabiva5MotivoIse, Tabiva6MotivoIse,");
            sqlIn.Append("TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, ");
            sqlIn.Append("Valor1, Valor2, Valor3, Valor4, Valor5, Valor6,");
            sqlIn.Append("ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6,");
            sqlIn.Append("Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6,");
            sqlIn.Append("Valor, Iva, Desconto, TotalDoc, OutrosImp, ");
            sqlIn.Append("NotaCertificacao, Observa, ValorIRS, TipoRetencao, DataSys, TipoMovClassifica, NumDocAT, QRCode, ATCUD ");
            sqlIn.Append(") Values (");
            sqlIn.Append("@NumRegisto, @Codigo, @Descricao, @Deferencia, @Morada, @Local, ");
            sqlIn.Append("@CodPostal, @CodPostalDesc, ");
            sqlIn.Append("@Contribuinte, @Tipo, @TipoDesc, ");
            sqlIn.Append("@Data, @Tipo, @Numero, @Vendedor, ");
            sqlIn.Append("@VendedorDesc, ");
            sqlIn.Append("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, ");
            sqlIn.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, ");
            sqlIn.Append("@TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, ");
            sqlIn.Append("@Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, ");
            sqlIn.Append("@ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, ");
            sqlIn.Append("@Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, ");
            sqlIn.Append("@Valor, @Iva, @Desconto, @TotalDoc, @OutrosImp, ");
            sqlIn.Append("@NotaCertificacao, @Observa, @ValorIRS, @TipoRetencao, @DataSys, @TipoMovClassifica, @NumDocAT, @QRCode, @ATCUD ");
            sqlIn.Append(")");
            cmdSQLite.CommandText = sqlIn.ToString();
            // One try covers the read and every insert. A failure on any row stops the copy, and
            // rows already inserted stay in the SQLite file, because no transaction wraps them.
            try
            {
                // The reader runs on the caller's SQL Server connection. It must be closed before
                // that connection can run another command for the next table.
                SqlDataReader drSQL = cmdSQL.ExecuteReader();
                while (drSQL.Read())
                {
                    // MainMod.drint, drdouble and drDateTime convert the raw reader values. Text
                    // columns go through ToString, so a database NULL becomes an empty string.
                    cmdSQLite.Parameters["@NumRegisto"].Value = MainMod.drint(drSQL["NumRegisto"]);
                    cmdSQLite.Parameters["@Codigo"].Value = drSQL["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = drSQL["Descricao"].ToString();
                    cmdSQLite.Parameters["@Deferencia"].Value = drSQL["Deferencia"].ToString();
                    cmdSQLite.Parameters["@Morada"].Value = drSQL["Morada"].ToString();
                    cmdSQLite.Parameters["@Local"].Value = drSQL["Local"].ToString();
                    cmdSQLite.Parameters["@CodPostal"].Value = drSQL["CodPostal"].ToString();
                    cmdSQLite.Parameters["@CodPostalDesc"].Value = drSQL["CodPostalDesc"].ToString();
                    cmdSQLite.Parameters["@Contribuinte"].Value = drSQL["Contribuinte"].ToString();
                    cmdSQLite.Parameters["@Data"].Value = drSQL["Data"].ToString();
                    cmdSQLite.Parameters["@Tipo"].Value = drSQL["Tipo"].ToString();
                    cmdSQLite.Parameters["@TipoDesc"].Value = drSQL["TipoDesc"].ToString();
                    cmdSQLite.Parameters["@Numero"].Value = drSQL["Numero"].ToString();
                    cmdSQLite.Parameters["@Vendedor"].Value = drSQL["Vendedor"].ToString();
                    cmdSQLite.Parameters["@VendedorDesc"].Value = drSQL["VendedorDesc"].ToString();
                    cmdSQLite.Parameters["@TabIva1"].Value = drSQL["TabIva1"].ToString();
                    cmdSQLite.Parameters["@TabIva2"].Value = drSQL["TabIva2"].ToString();
                    cmdSQLite.Parameters["@TabIva3"].Value = drSQL["TabIva3"].ToString();
                    cmdSQLite.Parameters["@TabIva4"].Value = drSQL["TabIva4"].ToString();
                    cmdSQLite.Parameters["@TabIva5"].Value = drSQL["TabIva5"].ToString();
                    cmdSQLite.Parameters["@TabIva6"].Value = drSQL["TabIva6"].ToString();
                    cmdSQLite.Parameters["@TabIva1MotivoIse"].Value = drSQL["TabIva1MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva2MotivoIse"].Value = drSQL["TabIva2MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva3MotivoIse"].Value = drSQL["TabIva3MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva4MotivoIse"].Value = drSQL["TabIva4MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva5MotivoIse"].Value = drSQL["TabIva5MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva6MotivoIse"].Value = drSQL["TabIva6MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TaxIva1"].Value = MainMod.drdouble(drSQL["TaxIva1"]);
                    cmdSQLite.Parameters["@TaxIva2"].Value = MainMod.drdouble(drSQL["TaxIva2"]);
                    cmdSQLite.Parameters["@TaxIva3"].Value = MainMod.drdouble(drSQL["TaxIva3"]);
                    cmdSQLite.Parameters["@TaxIva4"].Value = MainMod.drdouble(drSQL["TaxIva4"]);
                    cmdSQLite.Parameters["@TaxIva5"].Value = MainMod.drdouble(drSQL["TaxIva5"]);
                    cmdSQLite.Parameters["@TaxIva6"].Value = MainMod.drdouble(drSQL["TaxIva6"]);
                    cmdSQLite.Parameters["@Valor1"].Value = MainMod.drdouble(drSQL["Valor1"]);
                    cmdSQLite.Parameters["@Valor2"].Value = MainMod.drdouble(drSQL["Valor2"]);
                    cmdSQLite.Parameters["@Valor3"].Value = MainMod.drdouble(drSQL["Valor3"]);
                    cmdSQLite.Parameters["@Valor4"].Value = MainMod.drdouble(drSQL["Valor4"]);
                    cmdSQLite.Parameters["@Valor5"].Value = MainMod.drdouble(drSQL["Valor5"]);
                    cmdSQLite.Parameters["@Valor6"].Value = MainMod.drdouble(drSQL["Valor6"]);
                    cmdSQLite.Parameters["@ValIva1"].Value = MainMod.drdouble(drSQL["ValIva1"]);
                    cmdSQLite.Parameters["@ValIva2"].Value = MainMod.drdouble(drSQL["ValIva2"]);
                    cmdSQLite.Parameters["@ValIva3"].Value = MainMod.drdouble(drSQL["ValIva3"]);
                    cmdSQLite.Parameters["@ValIva4"].Value = MainMod.drdouble(drSQL["ValIva4"]);
                    cmdSQLite.Parameters["@ValIva5"].Value = MainMod.drdouble(drSQL["ValIva5"]);
                    cmdSQLite.Parameters["@ValIva6"].Value = MainMod.drdouble(drSQL["ValIva6"]);
                    cmdSQLite.Parameters["@Desconto1"].Value = MainMod.drdouble(drSQL["Desconto1"]);
                    cmdSQLite.Parameters["@Desconto2"].Value = MainMod.drdouble(drSQL["Desconto2"]);
                    cmdSQLite.Parameters["@Desconto3"].Value = MainMod.drdouble(drSQL["Desconto3"]);
                    cmdSQLite.Parameters["@Desconto4"].Value = MainMod.drdouble(drSQL["Desconto4"]);
                    cmdSQLite.Parameters["@Desconto5"].Value = MainMod.drdouble(drSQL["Desconto5"]);
                    cmdSQLite.Parameters["@Desconto6"].Value = MainMod.drdouble(drSQL["Desconto6"]);
                    cmdSQLite.Parameters["@Valor"].Value = MainMod.drdouble(drSQL["Valor"]);
                    cmdSQLite.Parameters["@Iva"].Value = MainMod.drdouble(drSQL["Iva"]);
                    cmdSQLite.Parameters["@Desconto"].Value = MainMod.drdouble(drSQL["Desconto"]);
                    cmdSQLite.Parameters["@TotalDoc"].Value = MainMod.drdouble(drSQL["TotalDoc"]);
                    cmdSQLite.Parameters["@OutrosImp"].Value = MainMod.drdouble(drSQL["OutrosImp"]);
                    cmdSQLite.Parameters["@NotaCertificacao"].Value = drSQL["NotaCertificacao"].ToString();
                    cmdSQLite.Parameters["@Observa"].Value = drSQL["Observa"].ToString();
                    cmdSQLite.Parameters["@ValorIRS"].Value = MainMod.drdouble(drSQL["ValorIRS"]);
                    cmdSQLite.Parameters["@TipoRetencao"].Value = drSQL["TipoRetencao"].ToString();
                    // DataSys is stored as text in "year-month-day hour:minute:second" form. Zerar
                    // pads each part except the year to two characters with "0": month 3, hour 9
                    // and minute 5 become "03", "09" and "05".
                    DateTime dSys = MainMod.drDateTime(drSQL["DataSys"]);
                    string dStr = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dSys.Year.ToString(), MainMod.Zerar(dSys.Month.ToString(), 2, "0"), MainMod.Zerar(dSys.Day.ToString(), 2, "0"), MainMod.Zerar(dSys.Hour.ToString(), 2, "0"), MainMod.Zerar(dSys.Minute.ToString(), 2, "0"), MainMod.Zerar(dSys.Second.ToString(), 2, "0"));
                    cmdSQLite.Parameters["@DataSys"].Value = dStr;
                    cmdSQLite.Parameters["@TipoMovClassifica"].Value = drSQL["TipoMovClassifica"].ToString();
                    cmdSQLite.Parameters["@NumDocAT"].Value = drSQL["NumDocAT"].ToString();
                    cmdSQLite.Parameters["@QRCode"].Value = drSQL["QRCode"].ToString();
                    cmdSQLite.Parameters["@ATCUD"].Value = drSQL["ATCUD"].ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
                // Closing the reader frees the SQL Server connection for the copy routines that
                // GetTabelas calls after this one.
                drSQL.Close();
                drSQL.Dispose();
            }
            catch (Exception ex)
            {
                // Both connections are closed and disposed here; this is the state the caller's
                // movcliente branch then cleans up after.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // The table name is put after the "exp_" prefix, so the caller can tell which copy
                // failed.
                return "exp_" + string.Format("{0} {1}", "MovCliente", ex.Message);
            }
            // On success only the two commands are disposed; both connections stay open for the
            // rest of GetTabelas.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }
    }
}
