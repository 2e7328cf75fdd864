/*
 * Copies a fixed sequence of tables from a SQL Server database into the SQLite database whose
 * connection string CriaDBVeba returns. It also builds the images that the SQLite side stores next
 * to the rows. SQLToSQLite opens the SQL Server connection, gets the SQLite connection string and
 * output path, and then works through the tables one by one. A single SqlCommand reads each source
 * query, and a single SQLiteCommand writes the rows; its parameter list is cleared and rebuilt for
 * each table. User photos, product photos or drawn caption buttons, and a set of keyed auxiliary
 * images are each stored together with a brightened copy. The result is either "relative path|file
 * length" or a string starting with "exp_" that names the failing step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Text;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Returns "exp_invalid" unless i_pp equals a fixed literal. i_ser, i_db, i_l and i_p go to
        /// MainMod.ConnStrManual to build the SQL Server connection string. i_db, i_l and the open
        /// connection also go to CriaDBVeba. imgSize, ftSize and usaFichasCli arrive as text and
        /// are parsed below with fallbacks. On success the result is the output file's path
        /// relative to MainMod.GetServerBasePath, a '|', and the value of GetFileLength for that
        /// file. On failure the result starts with "exp_".
        /// </summary>
        public string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli)
        {
            // Edge length in pixels, passed as both width and height wherever user, product and
            // table images are scaled or drawn.
            int iImgSize;
            // Font-size setting. It enlarges the auxiliary text buttons, and it is passed to
            // getFontSize and to CopiaTabelaCodDesc.
            int iFtSize;
            // Chooses which clients are copied: 0 keeps only clients with Diversos='1', and any
            // other value keeps every client with NumRegisto > 0. Only the exact value 1 adds the
            // PESQCLIENTES button to ImgAux.
            int iusaFichasCli;
            // Checked before any connection is opened, so a mismatch returns without touching
            // either database.
            if (i_pp != "142536")
                return "exp_invalid";

            // A null imgSize becomes "0", which the later zero check turns into 120. A null ftSize
            // becomes "1". usaFichasCli gets no such default: int.Parse(null) throws, the empty
            // catch absorbs it, and the value stays 0.
            if (imgSize == null) imgSize = "0"; if (ftSize == null) ftSize = "1";

            // The defaults are assigned before parsing, so any text that fails to parse or
            // overflows int keeps them. For example, imgSize "abc" gives 120 and ftSize "x" gives
            // 1.
            iImgSize = 120; iFtSize = 1; iusaFichasCli = 0;
            // Each parse has its own empty catch, so one bad argument does not stop the other two
            // from being read.
            try { iImgSize = int.Parse(imgSize); } catch { }
            try { iFtSize = int.Parse(ftSize); } catch { }
            try { iusaFichasCli = int.Parse(usaFichasCli); } catch { }

            // A parsed 0 and a null imgSize both end up here and become 120. Scaling and
            // DrawButton calls therefore never receive 0 from the defaults.
            if (iImgSize == 0) iImgSize = 120;
            // Base size of the text buttons drawn for ImgAux (Favoritos, Produtos do Dia, the
            // blank button and Pesquisa de Clientes), before font scaling.
            double dLarguraBotao = 240d;
            double dAltBotao = 80d;
            double dLarguraBotaoEscala = 1;
            // The scale is 1 + iFtSize/10, applied only when iFtSize is above 1. For example,
            // iFtSize 5 gives 1.5, so the buttons become 360 by 120. Values 1, 0 or below leave
            // them at 240 by 80. Dividing by 10d keeps the division in floating point; 5/10 in
            // integers would be 0.
            if (iFtSize > 1) { dLarguraBotaoEscala = iFtSize / 10d; dLarguraBotaoEscala = dLarguraBotaoEscala + 1; }
            // Width and height are multiplied by the same factor, so the 3:1 proportion of the
            // button is kept at every font size.
            dLarguraBotao = dLarguraBotao * dLarguraBotaoEscala;
            dAltBotao = dAltBotao * dLarguraBotaoEscala;

            // Holds the value finally returned: the success text built at the end, or an error
            // text from CopiaTabelaCodDesc.
            string msgOut = "";
            SqlConnection cn;
            cn = new SqlConnection();
            // The SQL Server connection stays open for the whole copy and is passed to CriaDBVeba
            // and CopiaTabelaCodDesc, so it must be opened before the loop.
            cn.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            try
            {
                // If opening fails, the exception message is returned with the "exp_" prefix, and
                // none of the SQLite objects have been created yet.
                cn.Open();
            }
            catch (Exception Ex)
            {
                return string.Format("exp_{0}", Ex.Message);
            }
            // Colours shared by every MainMod.DrawButton call below: a background with alpha 200
            // and RGB 55,55,55, and an opaque margin and text colour of RGB 169,169,169. Products
            // without a photo and the ImgAux text buttons therefore all look alike.
            Color corFundo, corMargem, corTexto;
            corFundo = Color.FromArgb(200, 55, 55, 55);
            corMargem = Color.FromArgb(255, 169, 169, 169);
            corTexto = Color.FromArgb(255, 169, 169, 169);

            // The body runs through once and ends with break after a full copy. It starts over
            // only when CriaDBVeba reports "exp_exists"; any other failure returns from inside the
            // body.
            while (true)
            {
                // Cleared at the start of each attempt, so a retried pass begins with an empty
                // result.
                msgOut = "";


                // Reset before each call because CriaDBVeba fills it by reference with the path of
                // the SQLite file. That path later becomes the relative path in the success text.
                string outFile = "";
                // The result is either a SQLite connection string or an error text starting with
                // "exp_". The open SQL Server connection is handed over as well.
                string strConnSQLite = CriaDBVeba(i_db, i_l, ref outFile, cn);
                if (strConnSQLite.StartsWith("exp_"))
                {
                    // The comparison lower-cases the result first, so any casing of "exp_exists"
                    // leads to another call to CriaDBVeba with cn still open.
                    if (strConnSQLite.ToLower() == "exp_exists")
                        continue;

                    // Any other error releases the SQL Server connection and returns the
                    // CriaDBVeba text unchanged as the method's result.
                    cn.Close();
                    cn.Dispose();
                    return strConnSQLite;
                }

                // One command object serves every source query. Only its CommandText, and for
                // ProdutosDia its Parameters, change between tables.
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = cn;

                // Built from the string CriaDBVeba returned. Failure to open is handled just below
                // by releasing the SQL Server side.
                SQLiteConnection cnSQLite = new SQLiteConnection(strConnSQLite);
                try
                {
                    cnSQLite.Open();
                }
                catch (Exception Ex)
                {
                    // Release goes command first, then connection, matching the reverse order in
                    // which they were set up. The same order is repeated in every later catch
                    // block.
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0}", Ex.Message);
                }

                // One SQLiteCommand performs all inserts. Its Parameters collection is cleared and
                // rebuilt per table because names such as @Codigo, @Foto or @Ordem recur with
                // different DbTypes.
                SQLiteCommand insertCommand = new SQLiteCommand();
                insertCommand.Connection = cnSQLite;

                try
                {
                    // SQLite's journal_mode OFF disables the rollback journal, and synchronous 0
                    // stops it waiting for writes to reach disk. This speeds up the many
                    // single-row autocommit inserts below. The trade-off is that an interruption
                    // mid-write can leave the SQLite file damaged.
                    insertCommand.CommandText = "PRAGMA journal_mode = OFF";
                    insertCommand.ExecuteNonQuery();
                    insertCommand.CommandText = "PRAGMA synchronous = 0";
                    insertCommand.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0}", Ex.Message);
                }

                StringBuilder SQL, SQLc;
                SqlDataReader dr;
                // These three flags come from ParamGeralDiv but are written into the SQLite
                // ParamGeral row. They stay 0 if that table has no row or the query fails.
                int iDocCliRapid2Linhas = 0; int iDocCliRapid_ConfImpDescAlt = 0;
                int iClassificaRGPD_FT = 0;
                try
                {
                    // Only the first row is read. The columns are converted with MainMod.drint,
                    // the helper used for every integer column in this method.
                    selectCommand.CommandText = "Select DocCliRapid2Linhas, DocCliRapid_ConfImpDescAlt, ClassificaRGPD_FT from ParamGeralDiv";
                    // The surrounding catch is empty, so a missing table or column here only
                    // leaves the three flags at 0. The copy then continues with ParamGeral.
                    System.Data.SqlClient.SqlDataReader drPar = selectCommand.ExecuteReader();
                    if (drPar.Read())
                    {
                        iDocCliRapid2Linhas = MainMod.drint(drPar["DocCliRapid2Linhas"]);
                        iDocCliRapid_ConfImpDescAlt = MainMod.drint(drPar["DocCliRapid_ConfImpDescAlt"]);
                        iClassificaRGPD_FT = MainMod.drint(drPar["ClassificaRGPD_FT"]);
                    }
                    drPar.Close();
                    drPar.Dispose();

                }
                catch (Exception Ex) { ;     }

                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // The left join keeps ParamGeral even when its postal code has no match in
                // v_TabPostal. IsNull then turns the missing description into '' so
                // CodPostEmpresaDesc is never NULL.
                SQL.Append("Select ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
                SQL.Append("ParamGeral.ContribuinteEmpresa , ParamGeral.MoradaEmpresa, ParamGeral.LocalidadeEmpresa , ");
                SQL.Append("ParamGeral.CodPostEmpresa, IsNull(v_TabPostal.Descricao, '') as CodPostEmpresaDesc, ");
                SQL.Append("PaisEmpresa, CapitalSocial , RegistoComercial , Certificacao , LocalCarga , LocalDescarga, ");
                SQL.Append("RodapeObserva, NomeEmpresaPrint, DocCliRapidImpObsLinha, ZerarClientes, ");
                SQL.Append("DocCliRapidSubsContribDiv, DocCliRapidSubsContribDiv_TxtImp ");
                SQL.Append("From ParamGeral ");
                SQL.Append("Left Outer Join v_TabPostal on v_TabPostal.Codigo = ParamGeral.CodPostEmpresa ");
                selectCommand.CommandText = SQL.ToString();

                try
                {
                    // Only the first ParamGeral row is copied. With no row, nothing is inserted
                    // and no error is raised, and the copy moves on to the users.
                    dr = selectCommand.ExecuteReader();
                    if (dr.Read())
                    {
                        // The parameters are added and valued in one pass here because only a
                        // single row is inserted. Later tables add names once and set values per
                        // row.
                        insertCommand.Parameters.Clear();
                        insertCommand.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(dr["CasaDec"]);
                        insertCommand.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(dr["CasaDecPreco"]);
                        insertCommand.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(dr["CasaDecQuant"]);
                        // ToString on a DBNull column yields an empty string, so NULL text columns
                        // arrive in SQLite as '' rather than NULL. The same holds for every
                        // ToString-bound column below.
                        insertCommand.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                        insertCommand.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                        insertCommand.Parameters.Add("@MoradaEmpresa", DbType.String).Value = dr["MoradaEmpresa"].ToString();
                        insertCommand.Parameters.Add("@LocalidadeEmpresa", DbType.String).Value = dr["LocalidadeEmpresa"].ToString();
                        insertCommand.Parameters.Add("@CodPostEmpresa", DbType.String).Value = dr["CodPostEmpresa"].ToString();
                        insertCommand.Parameters.Add("@CodPostEmpresaDesc", DbType.String).Value = dr["CodPostEmpresaDesc"].ToString();
                        insertCommand.Parameters.Add("@PaisEmpresa", DbType.String).Value = dr["PaisEmpresa"].ToString();
                        // CapitalSocial is converted to text before MainMod.drdouble. Most other
                        // numeric columns pass the raw column value to the helper.
                        insertCommand.Parameters.Add("@CapitalSocial", DbType.Double).Value = MainMod.drdouble(dr["CapitalSocial"].ToString());
                        insertCommand.Parameters.Add("@RegistoComercial", DbType.String).Value = dr["RegistoComercial"].ToString();
                        insertCommand.Parameters.Add("@Certificacao", DbType.String).Value = dr["Certificacao"].ToString();
                        insertCommand.Parameters.Add("@LocalCarga", DbType.String).Value = dr["LocalCarga"].ToString();
                        insertCommand.Parameters.Add("@LocalDescarga", DbType.String).Value = dr["LocalDescarga"].ToString();
                        insertCommand.Parameters.Add("@RodapeObserva", DbType.String).Value = dr["RodapeObserva"].ToString();
                        insertCommand.Parameters.Add("@NomeEmpresaPrint", DbType.String).Value = dr["NomeEmpresaPrint"].ToString();
                        // Filled from the ParamGeralDiv flags read earlier rather than from this
                        // reader, so the single SQLite row combines values from two source tables.
                        insertCommand.Parameters.Add("@DocCliRapid2Linhas", DbType.Int16).Value = iDocCliRapid2Linhas;
                        insertCommand.Parameters.Add("@DocCliRapidImpObsLinha", DbType.Int16).Value = MainMod.drint(dr["DocCliRapidImpObsLinha"]);
                        insertCommand.Parameters.Add("@ZerarClientes", DbType.Int16).Value = MainMod.drint(dr["ZerarClientes"]);
                        insertCommand.Parameters.Add("@DocCliRapid_ConfImpDescAlt", DbType.Int16).Value = iDocCliRapid_ConfImpDescAlt;
                        insertCommand.Parameters.Add("@ClassificaRGPD_FT", DbType.Int16).Value = iClassificaRGPD_FT;
                        insertCommand.Parameters.Add("@DocCliRapidSubsContribDiv", DbType.Int16).Value = MainMod.drint(dr["DocCliRapidSubsContribDiv"]);
                        insertCommand.Parameters.Add("@DocCliRapidSubsContribDiv_TxtImp", DbType.String).Value = dr["DocCliRapidSubsContribDiv_TxtImp"].ToString();

                        // The column list, the values list and the Parameters.Add calls above must
                        // name the same fields in the same order. Adding a column means changing
                        // all three.
                        SQLc.Append("Insert Into ParamGeral (");
                        SQLc.Append("CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                        SQLc.Append("ContribuinteEmpresa, MoradaEmpresa, LocalidadeEmpresa, ");
                        SQLc.Append("CodPostEmpresa, CodPostEmpresaDesc, ");
                        SQLc.Append("PaisEmpresa, CapitalSocial , RegistoComercial , Certificacao , LocalCarga , LocalDescarga , RodapeObserva, NomeEmpresaPrint, DocCliRapid2Linhas, ");
                        SQLc.Append("DocCliRapidImpObsLinha, ZerarClientes, DocCliRapid_ConfImpDescAlt, ClassificaRGPD_FT, DocCliRapidSubsContribDiv, DocCliRapidSubsContribDiv_TxtImp ");
                        SQLc.Append(") values (");
                        SQLc.Append("@CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                        SQLc.Append("@ContribuinteEmpresa, @MoradaEmpresa, @LocalidadeEmpresa, ");
                        SQLc.Append("@CodPostEmpresa, @CodPostEmpresaDesc, ");
                        SQLc.Append("@PaisEmpresa, @CapitalSocial , @RegistoComercial , @Certificacao , @LocalCarga , @LocalDescarga , @RodapeObserva, @NomeEmpresaPrint, @DocCliRapid2Linhas, ");
                        SQLc.Append("@DocCliRapidImpObsLinha, @ZerarClientes, @DocCliRapid_ConfImpDescAlt, @ClassificaRGPD_FT, @DocCliRapidSubsContribDiv, @DocCliRapidSubsContribDiv_TxtImp ");
                        SQLc.Append(")");

                        insertCommand.CommandText = SQLc.ToString();
                        try
                        {
                            // The insert failure closes the reader before releasing the rest, then
                            // reports "exp_ParamGeral" followed by the message.
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "ParamGeral", Ex.Message);
                        }
                    }
                    // The reader must be closed before selectCommand runs ExecuteReader again.
                    // Without MARS, SqlClient allows only one open reader per connection.
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    // Reached when ExecuteReader or Read fails. The error text uses the same
                    // "exp_ParamGeral" prefix as the insert failure, so the text alone does not
                    // tell which step failed.
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "ParamGeral", Ex.Message);
                }

                // Collects each copied user's code and raw ClientesDiv text while the reader is
                // open. The list is expanded into UtilConfGeralCliDiv rows after the reader
                // closes.
                List<UtilizadorCliDiv> utilizadoresCliDiv = new List<UtilizadorCliDiv>();

                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // Utilizador is joined with a left outer join, so a UtilConfGeral row without a
                // matching user still comes back. IsNull turns its missing Login and Password into
                // ''.
                SQL.AppendLine("Select Utilizador,  IsNull(Utilizador.Login,'') as Login, IsNull(Utilizador.Password,'') as Password,");
                SQL.AppendLine("Caixa, AltCaixa, VendaPronto, ");
                SQL.AppendLine("VendaProntoB, VendaCredito, VendaCreditoB, DVendaPronto, DVendaCredito, GuiaTransp, ParaPreco, ");
                SQL.AppendLine("ParaQuant, Precario, PVP, Descontos, Desconto1, ParaDesc1, Desconto2, ParaDesc2, Desconto3, ParaDesc3, ");
                SQL.AppendLine("ClientesDiv, ParaObsLinha, AltDescritPro, PedePassEncerra, Foto, RestUsaFav, ClientesDiv, Pin, POS_FiltroPro, Rest_UsaOutraDescPro, ");
                SQL.AppendLine("AlbeTor_FechaDoc,  AlbeTor_ImpConsulta, AlbeTor_AddPro, AlbeTor_AltPro, AlbeTor_DelPro ");
                SQL.AppendLine("From UtilConfGeral ");
                SQL.AppendLine("Left Outer Join Utilizador on Utilizador.Codigo = UtilConfGeral.Utilizador ");
                // User '01' is always included. Any other user needs at least one Acessos row with
                // Form frmRest_Main or frmRest2, an empty Ctrl and Value 1. For example, one
                // matching frmRest2 row gives 0 + 1 > 0 and the user is copied; no matching row
                // excludes it.
                SQL.AppendLine("Where (Utilizador='01' or ");
                SQL.AppendLine("(Select Count(NumRegisto) from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form = 'frmRest_Main' and Ctrl='' and Value=1) + ");
                SQL.AppendLine("(Select Count(NumRegisto) from Acessos Where Utilizador=UtilConfGeral.Utilizador and Form = 'frmRest2' and Ctrl='' and Value=1)  >0 ");
                SQL.AppendLine(")");
                selectCommand.CommandText = SQL.ToString();


                // Every parameter is declared once, without a value, and then set by name for each
                // row. @Foto, @FotoHi and @PoeCaption are computed in code rather than read from a
                // column.
                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Utilizador", DbType.String);
                insertCommand.Parameters.Add("@Login", DbType.String);
                insertCommand.Parameters.Add("@Password", DbType.String);
                insertCommand.Parameters.Add("@Caixa", DbType.String);
                insertCommand.Parameters.Add("@AltCaixa", DbType.String);
                insertCommand.Parameters.Add("@VendaPronto", DbType.String);
                insertCommand.Parameters.Add("@VendaProntoB", DbType.String);
                insertCommand.Parameters.Add("@VendaCredito", DbType.String);
                insertCommand.Parameters.Add("@VendaCreditoB", DbType.String);
                insertCommand.Parameters.Add("@DVendaPronto", DbType.String);
                insertCommand.Parameters.Add("@DVendaCredito", DbType.String);
                insertCommand.Parameters.Add("@GuiaTransp", DbType.String);
                insertCommand.Parameters.Add("@ParaPreco", DbType.String);
                insertCommand.Parameters.Add("@ParaQuant", DbType.String);
                insertCommand.Parameters.Add("@Precario", DbType.String);
                insertCommand.Parameters.Add("@PVP", DbType.String);
                insertCommand.Parameters.Add("@Descontos", DbType.String);
                insertCommand.Parameters.Add("@Desconto1", DbType.String);
                insertCommand.Parameters.Add("@ParaDesc1", DbType.String);
                insertCommand.Parameters.Add("@Desconto2", DbType.String);
                insertCommand.Parameters.Add("@ParaDesc2", DbType.String);
                insertCommand.Parameters.Add("@Desconto3", DbType.String);
                insertCommand.Parameters.Add("@ParaDesc3", DbType.String);
                insertCommand.Parameters.Add("@ClientesDiv", DbType.String);
                insertCommand.Parameters.Add("@ParaObsLinha", DbType.String);
                insertCommand.Parameters.Add("@AltDescritPro", DbType.String);
                insertCommand.Parameters.Add("@PedePassEncerra", DbType.Int16);
                insertCommand.Parameters.Add("@Foto", DbType.Object);
                insertCommand.Parameters.Add("@FotoHi", DbType.Object);
                insertCommand.Parameters.Add("@RestUsaFav", DbType.Int16);
                insertCommand.Parameters.Add("@PoeCaption", DbType.Int16);
                insertCommand.Parameters.Add("@Pin", DbType.String);
                insertCommand.Parameters.Add("@POS_FiltroPro", DbType.String);
                insertCommand.Parameters.Add("@Rest_UsaOutraDescPro", DbType.Int16);
                insertCommand.Parameters.Add("@AlbeTor_FechaDoc", DbType.Int16);
                insertCommand.Parameters.Add("@AlbeTor_ImpConsulta", DbType.Int16);
                insertCommand.Parameters.Add("@AlbeTor_AddPro", DbType.Int16);
                insertCommand.Parameters.Add("@AlbeTor_AltPro", DbType.Int16);
                insertCommand.Parameters.Add("@AlbeTor_DelPro", DbType.Int16);

                // FotoHi and PoeCaption have no source column; they are filled from the images
                // generated per user below.
                SQLc.Append("Insert Into UtilConfGeral (");
                SQLc.Append("Utilizador,  Login, Password, Caixa, AltCaixa, VendaPronto, VendaProntoB, VendaCredito,");
                SQLc.Append("VendaCreditoB, DVendaPronto, DVendaCredito, GuiaTransp, ParaPreco, ParaQuant, Precario, PVP, ");
                SQLc.Append("Descontos, Desconto1, ParaDesc1, Desconto2, ParaDesc2, Desconto3, ParaDesc3, ");
                SQLc.Append("ClientesDiv, ParaObsLinha, AltDescritPro, PedePassEncerra, Foto, FotoHi, RestUsaFav, PoeCaption, Pin, POS_FiltroPro, Rest_UsaOutraDescPro, ");
                SQLc.Append("AlbeTor_FechaDoc, AlbeTor_ImpConsulta, AlbeTor_AddPro, AlbeTor_AltPro, AlbeTor_DelPro ");
                SQLc.Append(") Values (");
                SQLc.Append("@Utilizador,  @Login, @Password, @Caixa, @AltCaixa, @VendaPronto, @VendaProntoB, @VendaCredito,");
                SQLc.Append("@VendaCreditoB, @DVendaPronto, @DVendaCredito, @GuiaTransp, @ParaPreco, @ParaQuant, @Precario, @PVP, ");
                SQLc.Append("@Descontos, @Desconto1, @ParaDesc1, @Desconto2, @ParaDesc2, @Desconto3, @ParaDesc3, ");
                SQLc.Append("@ClientesDiv, @ParaObsLinha, @AltDescritPro, @PedePassEncerra, @Foto, @FotoHi, @RestUsaFav, @PoeCaption, @Pin, @POS_FiltroPro, @Rest_UsaOutraDescPro, ");
                SQLc.Append("@AlbeTor_FechaDoc, @AlbeTor_ImpConsulta, @AlbeTor_AddPro, @AlbeTor_AltPro, @AlbeTor_DelPro ");
                SQLc.Append(")");
                insertCommand.CommandText = SQLc.ToString();

                try
                {
                    // Each user row produces one UtilConfGeral insert plus, later, one
                    // UtilConfGeralCliDiv row per entry in its ClientesDiv list.
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // The list entry is added before the insert runs. If the insert fails,
                            // the method returns at once and the list is never used.
                            UtilizadorCliDiv novoUtilizadorCliDiv = new UtilizadorCliDiv();
                            novoUtilizadorCliDiv.Utilizador = dr["Utilizador"].ToString();
                            novoUtilizadorCliDiv.ListaCliDiv = dr["ClientesDiv"].ToString();
                            utilizadoresCliDiv.Add(novoUtilizadorCliDiv);

                            insertCommand.Parameters["@Utilizador"].Value = dr["Utilizador"].ToString();
                            insertCommand.Parameters["@Login"].Value = dr["Login"].ToString();
                            insertCommand.Parameters["@Password"].Value = dr["Password"].ToString();
                            insertCommand.Parameters["@Caixa"].Value = dr["Caixa"].ToString();
                            insertCommand.Parameters["@AltCaixa"].Value = dr["AltCaixa"].ToString();
                            insertCommand.Parameters["@VendaPronto"].Value = dr["VendaPronto"].ToString();
                            insertCommand.Parameters["@VendaProntoB"].Value = dr["VendaProntoB"].ToString();
                            insertCommand.Parameters["@VendaCredito"].Value = dr["VendaCredito"].ToString();
                            insertCommand.Parameters["@VendaCreditoB"].Value = dr["VendaCreditoB"].ToString();
                            insertCommand.Parameters["@DVendaPronto"].Value = dr["DVendaPronto"].ToString();
                            insertCommand.Parameters["@DVendaCredito"].Value = dr["DVendaCredito"].ToString();
                            insertCommand.Parameters["@GuiaTransp"].Value = dr["GuiaTransp"].ToString();
                            insertCommand.Parameters["@ParaPreco"].Value = dr["ParaPreco"].ToString();
                            insertCommand.Parameters["@ParaQuant"].Value = dr["ParaQuant"].ToString();
                            insertCommand.Parameters["@Precario"].Value = dr["Precario"].ToString();
                            insertCommand.Parameters["@PVP"].Value = dr["PVP"].ToString();
                            insertCommand.Parameters["@Descontos"].Value = dr["Descontos"].ToString();
                            insertCommand.Parameters["@Desconto1"].Value = dr["Desconto1"].ToString();
                            insertCommand.Parameters["@ParaDesc1"].Value = dr["ParaDesc1"].ToString();
                            insertCommand.Parameters["@Desconto2"].Value = dr["Desconto2"].ToString();
                            insertCommand.Parameters["@ParaDesc2"].Value = dr["ParaDesc2"].ToString();
                            insertCommand.Parameters["@Desconto3"].Value = dr["Desconto3"].ToString();
                            insertCommand.Parameters["@ParaDesc3"].Value = dr["ParaDesc3"].ToString();
                            insertCommand.Parameters["@ClientesDiv"].Value = dr["ClientesDiv"].ToString();
                            insertCommand.Parameters["@ParaObsLinha"].Value = dr["ParaObsLinha"].ToString();
                            insertCommand.Parameters["@AltDescritPro"].Value = dr["AltDescritPro"].ToString();
                            // PedePassEncerra goes through ToString before MainMod.drint, while
                            // the neighbouring integer columns pass the raw value.
                            insertCommand.Parameters["@PedePassEncerra"].Value = MainMod.drint(dr["PedePassEncerra"].ToString());
                            insertCommand.Parameters["@RestUsaFav"].Value = MainMod.drint(dr["RestUsaFav"]);
                            insertCommand.Parameters["@Pin"].Value = dr["Pin"].ToString();
                            insertCommand.Parameters["@POS_FiltroPro"].Value = dr["POS_FiltroPro"].ToString();
                            insertCommand.Parameters["@Rest_UsaOutraDescPro"].Value = MainMod.drint(dr["Rest_UsaOutraDescPro"]);
                            insertCommand.Parameters["@AlbeTor_FechaDoc"].Value = MainMod.drint(dr["AlbeTor_FechaDoc"]);
                            insertCommand.Parameters["@AlbeTor_ImpConsulta"].Value = MainMod.drint(dr["AlbeTor_ImpConsulta"]);
                            insertCommand.Parameters["@AlbeTor_AddPro"].Value = MainMod.drint(dr["AlbeTor_AddPro"]);
                            insertCommand.Parameters["@AlbeTor_AltPro"].Value = MainMod.drint(dr["AlbeTor_AltPro"]);
                            insertCommand.Parameters["@AlbeTor_DelPro"].Value = MainMod.drint(dr["AlbeTor_DelPro"]);

                            Image img = null;
                            // Any exception while decoding the stored photo is swallowed, leaving
                            // img null so the fallback image is used.
                            try { img = MainMod.DBToImage(dr["Foto"]); } catch { }
                            Font fnt = new Font("Arial", getFontSize(22f, iFtSize));

                            int iHasPic = 0;
                            // A decoded photo and the no_picture resource are both scaled to
                            // iImgSize square, so every copied user ends up with a Foto image.
                            if (img != null)
                            {
                                img = MainMod.ScaleImage(img, iImgSize, iImgSize);
                                iHasPic = 1;
                            }
                            else
                            {
                                img = MelneFen.Properties.Resources.no_picture;
                                img = MainMod.ScaleImage(img, iImgSize, iImgSize);
                                iHasPic = 1;
                            }
                            // Foto holds the scaled image. FotoHi holds a copy from
                            // MainMod.ImageBrightAndContrast with 1.3f and 1f, the factors also
                            // used for the table images in ImgAux; product images and text buttons
                            // use 1.5f.
                            insertCommand.Parameters["@Foto"].Value = MainMod.ImageToDB(img);
                            insertCommand.Parameters["@FotoHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(img, 1.3f, 1f));
                            insertCommand.Parameters["@PoeCaption"].Value = iHasPic;
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            // An insert failure for a user closes the reader, releases everything
                            // and reports "exp_UtilConfGeral" with the message.
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "UtilConfGeral", Ex.Message);
                        }
                    }
                    // The reader is closed before the per-user client list is written. From here
                    // the loop works only from the in-memory list.
                    dr.Close();


                    // The command is rebuilt for the link table, so none of the UtilConfGeral
                    // parameters linger on it.
                    insertCommand.Parameters.Clear();
                    insertCommand.CommandText = "Insert Into UtilConfGeralCliDiv (Utilizador, Cliente, Ordem) Values (@Utilizador, @Cliente, @Ordem)";
                    insertCommand.Parameters.Add("@Utilizador", DbType.String);
                    insertCommand.Parameters.Add("@Cliente", DbType.String);
                    insertCommand.Parameters.Add("@Ordem", DbType.Int16);
                    foreach (UtilizadorCliDiv utilizadorCliDiv in utilizadoresCliDiv)
                    {
                        insertCommand.Parameters["@Utilizador"].Value = utilizadorCliDiv.Utilizador;
                        // The list is split on '£', and empty pieces are dropped. For example,
                        // "C01££C07£" gives C01 with Ordem 0 and C07 with Ordem 1. An empty list,
                        // or one made only of separators, inserts nothing. Ordem here counts from
                        // 0, unlike Clientes.Ordem, which starts at 1.
                        string[] clientesDiv = utilizadorCliDiv.ListaCliDiv.Split("£".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < clientesDiv.Length; i++)
                        {
                            insertCommand.Parameters["@Cliente"].Value = clientesDiv[i];
                            insertCommand.Parameters["@Ordem"].Value = i;
                            insertCommand.ExecuteNonQuery();
                        }

                    }
                }
                catch (Exception Ex)
                {
                    // Failures in the reader or in the link-table inserts are both reported as
                    // "exp_UtilConfGeral".
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "UtilConfGeral", Ex.Message);
                }

                // Each of the seven code and description tables is copied by CopiaTabelaCodDesc,
                // in a fixed order. Any non-empty result is returned at once as the method's
                // result. Both connections are passed by ref, so the helper is able to replace
                // them.
                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabGrupoCli", true, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabFamCli", true, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                // The fourth argument is false for the subfamily tables and TabPais, and true for
                // the group and family tables on both the client and product sides.
                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabSubFamCli", false, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                // Product-side tables repeat the client-side pattern: group, family, then
                // subfamily.
                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabGrupoPro", true, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabFamPro", true, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabSubFamPro", false, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                // TabPais is the last table handled by the helper. The remaining tables are copied
                // inline, with their own readers.
                msgOut = CopiaTabelaCodDesc(ref cn, ref cnSQLite, "TabPais", false, "", "", iFtSize);
                if (msgOut != "")
                { return msgOut; }

                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // All PagaComo rows are copied, with no filter.
                SQL.Append("Select Codigo, Descricao, Foto ");
                SQL.Append("From PagaComo ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Descricao", DbType.String);
                insertCommand.Parameters.Add("@Foto", DbType.Object);
                SQLc.Append("Insert Into PagaComo (");
                SQLc.Append("Codigo, Descricao, Foto ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Descricao, @Foto");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            // Foto is bound as the raw column value, with no decoding or scaling.
                            // Payment images keep their stored size, and a NULL passes through as
                            // NULL.
                            insertCommand.Parameters["@Foto"].Value = dr["Foto"];
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // Row-level failures report "exp_PagaComo" with the message after
                            // closing the reader.
                            return string.Format("exp_{0} {1}", "PagaComo", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "PagaComo", Ex.Message);
                }


                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                SQL.Append("Select Codigo, Descricao, AfectaCaixa ");
                // Only movement types whose Modulo is 'FC' are copied.
                SQL.Append("From TabTipoMov Where Modulo='FC' ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Descricao", DbType.String);
                insertCommand.Parameters.Add("@AfectaCaixa", DbType.String);
                SQLc.Append("Insert Into TabTipoMov (");
                SQLc.Append("Codigo, Descricao, AfectaCaixa ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Descricao, @AfectaCaixa ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            // AfectaCaixa is bound as the raw column value, although the parameter
                            // is declared as a string.
                            insertCommand.Parameters["@AfectaCaixa"].Value = dr["AfectaCaixa"];
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "TabTipoMov", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "TabTipoMov", Ex.Message);
                }


                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // TabSituacao is copied in full. The Clientes query below also joins against the
                // source copy of it to choose which clients to copy.
                SQL.Append("Select Codigo, Descricao, Movimenta, NotaBloqueio ");
                SQL.Append("From TabSituacao ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Descricao", DbType.String);
                insertCommand.Parameters.Add("@Movimenta", DbType.Int16);
                insertCommand.Parameters.Add("@NotaBloqueio", DbType.String);
                SQLc.Append("Insert Into TabSituacao (");
                SQLc.Append("Codigo, Descricao, Movimenta, NotaBloqueio ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Descricao, @Movimenta, @NotaBloqueio ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            // Movimenta is normalised with MainMod.drint. The Clientes filter
                            // depends on this flag being 1 in the source.
                            insertCommand.Parameters["@Movimenta"].Value = MainMod.drint(dr["Movimenta"]);
                            insertCommand.Parameters["@NotaBloqueio"].Value = dr["NotaBloqueio"].ToString();
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "TabSituacao", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "TabSituacao", Ex.Message);
                }

                // Running position of copied clients, written to Clientes.Ordem.
                int iOrdemCli = 0;

                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // The inner join drops clients whose Situacao has no TabSituacao row, and
                // Movimenta=1 drops clients in any other situation. The postal description uses a
                // left join with IsNull, so a missing match gives ''.
                SQL.Append("Select ");
                SQL.Append("Clientes.Codigo, Clientes.Descricao, Clientes.Situacao, Clientes.Grupo, Clientes.Familia, Clientes.Diversos, ");
                SQL.Append("Clientes.Subfamilia, Clientes.Deferencia, Clientes.Morada, Clientes.Local, Clientes.CodPost, IsNull(v_TabPostal.Descricao,'') as CodPostDesc, ");
                SQL.Append("Clientes.Contribuinte, Clientes.Telefone, Clientes.Fax, Clientes.PrecoStock, Clientes.Vendedor, Clientes.LimiteCredito, ");
                SQL.Append("Clientes.CondPag, Clientes.Desconto1, Clientes.Desconto2, Clientes.Desconto3, ");
                SQL.Append("Clientes.Email, Clientes.Site, Clientes.TipoCli, Clientes.Observa, Clientes.ArreValor, Clientes.ArreIva, Clientes.ArreDesc, ");
                SQL.Append("Clientes.ArreMerLin, Clientes.ArreDescLin, Clientes.ArreIvaLin, Clientes.ArreMerGeral, ");
                SQL.Append("Clientes.ArreDescGeral, Clientes.ArreIvaGeral, Clientes.ArreTotalGeral, Clientes.DecValor, Clientes.DecIva, ");
                SQL.Append("Clientes.DecDesc, Clientes.DecMerLin, Clientes.DecDescLin, Clientes.DecIvaLin, Clientes.DecMerGeral, ");
                SQL.Append("Clientes.DecDescGeral, Clientes.DecIvaGeral, Clientes.DecTotalGeral, Clientes.CliVendedor, Clientes.Vendedores, ");
                SQL.Append("Clientes.PagaComo, Clientes.ClienteIRS, Clientes.Telemovel, Clientes.DocVencDiasControlo, ");
                SQL.Append("Clientes.DocVencRecebeAviso, Clientes.DocVencBloqueiaFacturas, Clientes.DocVencBloqueiaDevolucoes, ");
                SQL.Append("Clientes.DocVencVPronto_NA, Clientes.DocVencRecebimentos, ");
                SQL.Append("Clientes.DocVencUtilizador, Clientes.FormulaIVA, Clientes.Impostos, Clientes.DescricaoOutra, Clientes.Policia, ");
                SQL.Append("Clientes.Rua, Clientes.Distrito, Clientes.Pais, Clientes.DescontoPP, Clientes.DataCriacao, ");
                SQL.Append("Clientes.DescontoFinanceiroPerc, Clientes.TaxaAgravamento, Clientes.DescontoTabelado, Clientes.DataNascimento, ");
                SQL.Append("Clientes.DocVencBloqueiaGuias, Clientes.SujeitoPassivo, Clientes.RGPD ");
                SQL.Append("From Clientes ");
                SQL.Append("Left Outer Join v_TabPostal on v_TabPostal.Codigo = Clientes.CodPost ");
                SQL.Append("Inner Join TabSituacao on TabSituacao.Codigo = Clientes.Situacao ");
                // With iusaFichasCli 0, only Diversos='1' clients are copied. Any other value
                // copies every client with NumRegisto > 0 instead.
                if (iusaFichasCli == 0) SQL.Append("Where TabSituacao.Movimenta=1 and Clientes.Diversos='1' ");
                else SQL.Append("Where TabSituacao.Movimenta=1 and Clientes.NumRegisto > 0 ");
                selectCommand.CommandText = SQL.ToString();

                // @Ordem is the only parameter with no matching source column; it receives
                // iOrdemCli.
                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Descricao", DbType.String);
                insertCommand.Parameters.Add("@Situacao", DbType.String);
                insertCommand.Parameters.Add("@Grupo", DbType.String);
                insertCommand.Parameters.Add("@Familia", DbType.String);
                insertCommand.Parameters.Add("@Diversos", DbType.String);
                insertCommand.Parameters.Add("@Subfamilia", DbType.String);
                insertCommand.Parameters.Add("@Deferencia", DbType.String);
                insertCommand.Parameters.Add("@Morada", DbType.String);
                insertCommand.Parameters.Add("@Local", DbType.String);
                insertCommand.Parameters.Add("@CodPost", DbType.String);
                insertCommand.Parameters.Add("@CodPostDesc", DbType.String);
                insertCommand.Parameters.Add("@Contribuinte", DbType.String);
                insertCommand.Parameters.Add("@Telefone", DbType.String);
                insertCommand.Parameters.Add("@Fax", DbType.String);
                insertCommand.Parameters.Add("@PrecoStock", DbType.String);
                insertCommand.Parameters.Add("@Vendedor", DbType.String);
                insertCommand.Parameters.Add("@LimiteCredito", DbType.Double);
                insertCommand.Parameters.Add("@CondPag", DbType.Double);
                insertCommand.Parameters.Add("@Desconto1", DbType.Double);
                insertCommand.Parameters.Add("@Desconto2", DbType.Double);
                insertCommand.Parameters.Add("@Desconto3", DbType.Double);
                insertCommand.Parameters.Add("@Email", DbType.String);
                insertCommand.Parameters.Add("@Site", DbType.String);
                insertCommand.Parameters.Add("@TipoCli", DbType.String);
                insertCommand.Parameters.Add("@Observa", DbType.String);
                insertCommand.Parameters.Add("@ArreValor", DbType.Int16);
                insertCommand.Parameters.Add("@ArreIva", DbType.Int16);
                insertCommand.Parameters.Add("@ArreDesc", DbType.Int16);
                insertCommand.Parameters.Add("@ArreMerLin", DbType.Int16);
                insertCommand.Parameters.Add("@ArreDescLin", DbType.Int16);
                insertCommand.Parameters.Add("@ArreIvaLin", DbType.Int16);
                insertCommand.Parameters.Add("@ArreMerGeral", DbType.Int16);
                insertCommand.Parameters.Add("@ArreDescGeral", DbType.Int16);
                insertCommand.Parameters.Add("@ArreIvaGeral", DbType.Int16);
                insertCommand.Parameters.Add("@ArreTotalGeral", DbType.Int16);
                insertCommand.Parameters.Add("@DecValor", DbType.Int16);
                insertCommand.Parameters.Add("@DecIva", DbType.Int16);
                insertCommand.Parameters.Add("@DecDesc", DbType.Int16);
                insertCommand.Parameters.Add("@DecMerLin", DbType.Int16);
                insertCommand.Parameters.Add("@DecDescLin", DbType.Int16);
                insertCommand.Parameters.Add("@DecIvaLin", DbType.Int16);
                insertCommand.Parameters.Add("@DecMerGeral", DbType.Int16);
                insertCommand.Parameters.Add("@DecDescGeral", DbType.Int16);
                insertCommand.Parameters.Add("@DecIvaGeral", DbType.Int16);
                insertCommand.Parameters.Add("@DecTotalGeral", DbType.Int16);
                insertCommand.Parameters.Add("@CliVendedor", DbType.Int16);
                insertCommand.Parameters.Add("@Vendedores", DbType.String);
                insertCommand.Parameters.Add("@PagaComo", DbType.String);
                insertCommand.Parameters.Add("@ClienteIRS", DbType.Int16);
                insertCommand.Parameters.Add("@Telemovel", DbType.String);
                insertCommand.Parameters.Add("@DocVencDiasControlo", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencRecebeAviso", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencBloqueiaFacturas", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencBloqueiaDevolucoes", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencVPronto_NA", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencRecebimentos", DbType.Int16);
                insertCommand.Parameters.Add("@DocVencUtilizador", DbType.String);
                insertCommand.Parameters.Add("@FormulaIVA", DbType.String);
                insertCommand.Parameters.Add("@Impostos", DbType.String);
                insertCommand.Parameters.Add("@DescricaoOutra", DbType.String);
                insertCommand.Parameters.Add("@Policia", DbType.String);
                insertCommand.Parameters.Add("@Rua", DbType.String);
                insertCommand.Parameters.Add("@Distrito", DbType.String);
                insertCommand.Parameters.Add("@Pais", DbType.String);
                insertCommand.Parameters.Add("@DescontoPP", DbType.Double);
                insertCommand.Parameters.Add("@DataCriacao", DbType.String);
                insertCommand.Parameters.Add("@DescontoFinanceiroPerc", DbType.Double);
                insertCommand.Parameters.Add("@TaxaAgravamento", DbType.Double);
                insertCommand.Parameters.Add("@DescontoTabelado", DbType.String);
                insertCommand.Parameters.Add("@DataNascimento", DbType.String);
                insertCommand.Parameters.Add("@DocVencBloqueiaGuias", DbType.Int16);
                insertCommand.Parameters.Add("@SujeitoPassivo", DbType.Int16);
                insertCommand.Parameters.Add("@Ordem", DbType.Int16);
                insertCommand.Parameters.Add("@RGPD", DbType.Int16);

                // The insert lists the columns in the same order as the values list below. Both
                // must be changed together with the Parameters.Add block.
                SQLc.Append("Insert Into Clientes (");
                SQLc.Append("Codigo, Descricao, Situacao, Grupo, Familia, Diversos, Subfamilia, Deferencia, Morada, Local, CodPost, CodPostDesc, ");
                SQLc.Append("Contribuinte, Telefone, Fax, PrecoStock, Vendedor, LimiteCredito, CondPag, Desconto1, Desconto2, Desconto3, ");
                SQLc.Append("Email, Site, TipoCli, Observa, ArreValor, ArreIva, ArreDesc, ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ");
                SQLc.Append("ArreDescGeral, ArreIvaGeral, ArreTotalGeral, DecValor, DecIva, DecDesc, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                SQLc.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, CliVendedor, Vendedores, PagaComo, ClienteIRS, Telemovel, DocVencDiasControlo, ");
                SQLc.Append("DocVencRecebeAviso, DocVencBloqueiaFacturas, DocVencBloqueiaDevolucoes, DocVencVPronto_NA, DocVencRecebimentos, ");
                SQLc.Append("DocVencUtilizador, FormulaIVA, Impostos, DescricaoOutra, Policia, Rua, Distrito, Pais, DescontoPP, DataCriacao, ");
                SQLc.Append("DescontoFinanceiroPerc, TaxaAgravamento, DescontoTabelado, DataNascimento, DocVencBloqueiaGuias, SujeitoPassivo, Ordem, RGPD ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Descricao, @Situacao, @Grupo, @Familia, @Diversos, @Subfamilia, @Deferencia, @Morada, @Local, @CodPost, @CodPostDesc, ");
                SQLc.Append("@Contribuinte, @Telefone, @Fax, @PrecoStock, @Vendedor, @LimiteCredito, @CondPag, @Desconto1, @Desconto2, @Desconto3, ");
                SQLc.Append("@Email, @Site, @TipoCli, @Observa, @ArreValor, @ArreIva, @ArreDesc, @ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, ");
                SQLc.Append("@ArreDescGeral, @ArreIvaGeral, @ArreTotalGeral, @DecValor, @DecIva, @DecDesc, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                SQLc.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @CliVendedor, @Vendedores, @PagaComo, @ClienteIRS, @Telemovel, @DocVencDiasControlo, ");
                SQLc.Append("@DocVencRecebeAviso, @DocVencBloqueiaFacturas, @DocVencBloqueiaDevolucoes, @DocVencVPronto_NA, @DocVencRecebimentos, ");
                SQLc.Append("@DocVencUtilizador, @FormulaIVA, @Impostos, @DescricaoOutra, @Policia, @Rua, @Distrito, @Pais, @DescontoPP, @DataCriacao, ");
                SQLc.Append("@DescontoFinanceiroPerc, @TaxaAgravamento, @DescontoTabelado, @DataNascimento, @DocVencBloqueiaGuias, @SujeitoPassivo, @Ordem, @RGPD ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // The counter is increased before use, so the first copied client gets
                            // Ordem 1 and the third gets 3. There is no ORDER BY, so the numbering
                            // follows the order SQL Server returns the rows.
                            iOrdemCli++;
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            insertCommand.Parameters["@Situacao"].Value = dr["Situacao"].ToString();
                            insertCommand.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                            insertCommand.Parameters["@Familia"].Value = dr["Familia"].ToString();
                            insertCommand.Parameters["@Diversos"].Value = dr["Diversos"].ToString();
                            insertCommand.Parameters["@Subfamilia"].Value = dr["Subfamilia"].ToString();
                            insertCommand.Parameters["@Deferencia"].Value = dr["Deferencia"].ToString();
                            insertCommand.Parameters["@Morada"].Value = dr["Morada"].ToString();
                            insertCommand.Parameters["@Local"].Value = dr["Local"].ToString();
                            insertCommand.Parameters["@CodPost"].Value = dr["CodPost"].ToString();
                            insertCommand.Parameters["@CodPostDesc"].Value = dr["CodPostDesc"].ToString();
                            insertCommand.Parameters["@Contribuinte"].Value = dr["Contribuinte"].ToString();
                            insertCommand.Parameters["@Telefone"].Value = dr["Telefone"].ToString();
                            insertCommand.Parameters["@Fax"].Value = dr["Fax"].ToString();
                            insertCommand.Parameters["@PrecoStock"].Value = dr["PrecoStock"].ToString();
                            insertCommand.Parameters["@Vendedor"].Value = dr["Vendedor"].ToString();
                            // Money and percentage columns go through MainMod.drdouble, and flag
                            // and decimal-count columns through MainMod.drint. The parameter
                            // DbTypes above mirror this split.
                            insertCommand.Parameters["@LimiteCredito"].Value = MainMod.drdouble(dr["LimiteCredito"]);
                            insertCommand.Parameters["@CondPag"].Value = MainMod.drdouble(dr["CondPag"]);
                            insertCommand.Parameters["@Desconto1"].Value = MainMod.drdouble(dr["Desconto1"]);
                            insertCommand.Parameters["@Desconto2"].Value = MainMod.drdouble(dr["Desconto2"]);
                            insertCommand.Parameters["@Desconto3"].Value = MainMod.drdouble(dr["Desconto3"]);
                            insertCommand.Parameters["@Email"].Value = dr["Email"].ToString();
                            insertCommand.Parameters["@Site"].Value = dr["Site"].ToString();
                            insertCommand.Parameters["@TipoCli"].Value = dr["TipoCli"].ToString();
                            insertCommand.Parameters["@Observa"].Value = dr["Observa"].ToString();
                            insertCommand.Parameters["@ArreValor"].Value = MainMod.drint(dr["ArreValor"]);
                            insertCommand.Parameters["@ArreIva"].Value = MainMod.drint(dr["ArreIva"]);
                            insertCommand.Parameters["@ArreDesc"].Value = MainMod.drint(dr["ArreDesc"]);
                            insertCommand.Parameters["@ArreMerLin"].Value = MainMod.drint(dr["ArreMerLin"]);
                            insertCommand.Parameters["@ArreDescLin"].Value = MainMod.drint(dr["ArreDescLin"]);
                            insertCommand.Parameters["@ArreIvaLin"].Value = MainMod.drint(dr["ArreIvaLin"]);
                            insertCommand.Parameters["@ArreMerGeral"].Value = MainMod.drint(dr["ArreMerGeral"]);
                            insertCommand.Parameters["@ArreDescGeral"].Value = MainMod.drint(dr["ArreDescGeral"]);
                            insertCommand.Parameters["@ArreIvaGeral"].Value = MainMod.drint(dr["ArreIvaGeral"]);
                            insertCommand.Parameters["@ArreTotalGeral"].Value = MainMod.drint(dr["ArreTotalGeral"]);
                            insertCommand.Parameters["@DecValor"].Value = MainMod.drint(dr["DecValor"]);
                            insertCommand.Parameters["@DecIva"].Value = MainMod.drint(dr["DecIva"]);
                            insertCommand.Parameters["@DecDesc"].Value = MainMod.drint(dr["DecDesc"]);
                            insertCommand.Parameters["@DecMerLin"].Value = MainMod.drint(dr["DecMerLin"]);
                            insertCommand.Parameters["@DecDescLin"].Value = MainMod.drint(dr["DecDescLin"]);
                            insertCommand.Parameters["@DecIvaLin"].Value = MainMod.drint(dr["DecIvaLin"]);
                            insertCommand.Parameters["@DecMerGeral"].Value = MainMod.drint(dr["DecMerGeral"]);
                            insertCommand.Parameters["@DecDescGeral"].Value = MainMod.drint(dr["DecDescGeral"]);
                            insertCommand.Parameters["@DecIvaGeral"].Value = MainMod.drint(dr["DecIvaGeral"]);
                            insertCommand.Parameters["@DecTotalGeral"].Value = MainMod.drint(dr["DecTotalGeral"]);
                            insertCommand.Parameters["@CliVendedor"].Value = MainMod.drint(dr["CliVendedor"]);
                            insertCommand.Parameters["@Vendedores"].Value = dr["Vendedores"].ToString();
                            insertCommand.Parameters["@PagaComo"].Value = dr["PagaComo"].ToString();
                            insertCommand.Parameters["@ClienteIRS"].Value = MainMod.drint(dr["ClienteIRS"]);
                            insertCommand.Parameters["@Telemovel"].Value = dr["Telemovel"].ToString();
                            insertCommand.Parameters["@DocVencDiasControlo"].Value = MainMod.drint(dr["DocVencDiasControlo"]);
                            insertCommand.Parameters["@DocVencRecebeAviso"].Value = MainMod.drint(dr["DocVencRecebeAviso"]);
                            insertCommand.Parameters["@DocVencBloqueiaFacturas"].Value = MainMod.drint(dr["DocVencBloqueiaFacturas"]);
                            insertCommand.Parameters["@DocVencBloqueiaDevolucoes"].Value = MainMod.drint(dr["DocVencBloqueiaDevolucoes"]);
                            insertCommand.Parameters["@DocVencVPronto_NA"].Value = MainMod.drint(dr["DocVencVPronto_NA"]);
                            insertCommand.Parameters["@DocVencRecebimentos"].Value = MainMod.drint(dr["DocVencRecebimentos"]);
                            insertCommand.Parameters["@DocVencUtilizador"].Value = dr["DocVencUtilizador"].ToString();
                            insertCommand.Parameters["@FormulaIVA"].Value = dr["FormulaIVA"].ToString();
                            insertCommand.Parameters["@Impostos"].Value = dr["Impostos"].ToString();
                            insertCommand.Parameters["@DescricaoOutra"].Value = dr["DescricaoOutra"].ToString();
                            insertCommand.Parameters["@Policia"].Value = dr["Policia"].ToString();
                            insertCommand.Parameters["@Rua"].Value = dr["Rua"].ToString();
                            insertCommand.Parameters["@Distrito"].Value = dr["Distrito"].ToString();
                            insertCommand.Parameters["@Pais"].Value = dr["Pais"].ToString();
                            insertCommand.Parameters["@DescontoPP"].Value = MainMod.drdouble(dr["DescontoPP"]);
                            // DataCriacao and DataNascimento are bound as the ToString text of the
                            // column value, and a NULL becomes an empty string.
                            insertCommand.Parameters["@DataCriacao"].Value = dr["DataCriacao"].ToString();
                            insertCommand.Parameters["@DescontoFinanceiroPerc"].Value = MainMod.drdouble(dr["DescontoFinanceiroPerc"]);
                            insertCommand.Parameters["@TaxaAgravamento"].Value = MainMod.drdouble(dr["TaxaAgravamento"]);
                            insertCommand.Parameters["@DescontoTabelado"].Value = dr["DescontoTabelado"].ToString();
                            insertCommand.Parameters["@DataNascimento"].Value = dr["DataNascimento"].ToString();
                            insertCommand.Parameters["@DocVencBloqueiaGuias"].Value = MainMod.drint(dr["DocVencBloqueiaGuias"]);
                            insertCommand.Parameters["@SujeitoPassivo"].Value = MainMod.drint(dr["SujeitoPassivo"]);
                            insertCommand.Parameters["@Ordem"].Value = iOrdemCli;
                            insertCommand.Parameters["@RGPD"].Value = MainMod.drint(dr["RGPD"]);
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            // A failure on any client row ends the whole copy with "exp_Clientes"
                            // and the message; later clients are not attempted.
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "Clientes", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Clientes", Ex.Message);
                }



                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // Rows whose TipoProduto is 'S' are excluded. Under SQL comparison rules, rows
                // where TipoProduto is NULL are excluded as well.
                SQL.Append("Select Codigo, Descricao, Situacao, Servico, Portes, Especial, Grupo, Familia, SubFamilia, ForneceExterno, ");
                SQL.Append("CodigoProForneceExterno, UltPrecoCompra, UltPrecoCusto, UltPrecoFactura, PrecoMedioCusto, UnidadeCompra, ");
                SQL.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, Margem1, Margem2, Margem3, Margem4, ");
                SQL.Append("DescontoCompra1, DescontoCompra2, DescontoCompra3, DescontoVenda1, DescontoVenda2, DescontoVenda3, ");
                SQL.Append("IvaTabVenda, IvaTaxaVenda, IvaTabCompra, IvaTaxaCompra, ActualizaPreco, ActualizaTudo, ");
                SQL.Append("StkMaximo, StkMinimo, StkPontoEncomenda, VendedorHabitual, DespesaUnidade, Observa, CtrlExistencia, ");
                SQL.Append("PropoeDespesa, DespesaUnidadePerc, DespValor, DespPercent, ActualizaPorUPCusto, ActualizaPorPMC, ");
                SQL.Append("ConverteUnidade, ConverteUnidadeVal, Foto, QtyConverteEtiquetas, UltPrecoCompraCIva, DataUltCompra, ");
                SQL.Append("DataUltVenda, TaxaIRS, ImpCopa, DescricaoAgeMar, OrderEtiquetas, DataCriacao, LocalizacaoVirtual, ");
                SQL.Append("AdicionaOutrosImpostosAoValorDasVendas, PrecoActualizado, Template, TemplateDescricao, ValorImposto, ");
                SQL.Append("Pesagem, DescontoTabelado, ActualizaPorUPCompra, FormulaEncomenda, FormulaEncomenda_Percent, ");
                SQL.Append("FormulaEncomenda_Meses, PesagemFAF, Rest_Ordena, ControloRef, OutUnidades ");
                SQL.Append("From Produtos ");
                SQL.Append("Where Produtos.TipoProduto <> 'S' ");
                // The select command carries no parameters at this point; clearing makes that
                // explicit before the product query runs.
                selectCommand.Parameters.Clear();
                selectCommand.CommandText = SQL.ToString();

                // @Foto, @LvwImg, @LvwImgHi and @PoeCaption are produced from images built per
                // row, not copied from columns.
                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Descricao", DbType.String);
                insertCommand.Parameters.Add("@Situacao", DbType.String);
                insertCommand.Parameters.Add("@Servico", DbType.String);
                insertCommand.Parameters.Add("@Portes", DbType.String);
                insertCommand.Parameters.Add("@Especial", DbType.String);
                insertCommand.Parameters.Add("@Grupo", DbType.String);
                insertCommand.Parameters.Add("@Familia", DbType.String);
                insertCommand.Parameters.Add("@SubFamilia", DbType.String);
                insertCommand.Parameters.Add("@ForneceExterno", DbType.String);
                insertCommand.Parameters.Add("@CodigoProForneceExterno", DbType.String);
                insertCommand.Parameters.Add("@UltPrecoCompra", DbType.Double);
                insertCommand.Parameters.Add("@UltPrecoCusto", DbType.Double);
                insertCommand.Parameters.Add("@UltPrecoFactura", DbType.Double);
                insertCommand.Parameters.Add("@PrecoMedioCusto", DbType.Double);
                insertCommand.Parameters.Add("@UnidadeCompra", DbType.String);
                insertCommand.Parameters.Add("@UnidadeVenda", DbType.String);
                insertCommand.Parameters.Add("@PrecoVenda1", DbType.Double);
                insertCommand.Parameters.Add("@PrecoVenda2", DbType.Double);
                insertCommand.Parameters.Add("@PrecoVenda3", DbType.Double);
                insertCommand.Parameters.Add("@PrecoVenda4", DbType.Double);
                insertCommand.Parameters.Add("@Margem1", DbType.Double);
                insertCommand.Parameters.Add("@Margem2", DbType.Double);
                insertCommand.Parameters.Add("@Margem3", DbType.Double);
                insertCommand.Parameters.Add("@Margem4", DbType.Double);
                insertCommand.Parameters.Add("@DescontoCompra1", DbType.Double);
                insertCommand.Parameters.Add("@DescontoCompra2", DbType.Double);
                insertCommand.Parameters.Add("@DescontoCompra3", DbType.Double);
                insertCommand.Parameters.Add("@DescontoVenda1", DbType.Double);
                insertCommand.Parameters.Add("@DescontoVenda2", DbType.Double);
                insertCommand.Parameters.Add("@DescontoVenda3", DbType.Double);
                insertCommand.Parameters.Add("@IvaTabVenda", DbType.String);
                insertCommand.Parameters.Add("@IvaTaxaVenda", DbType.Double);
                insertCommand.Parameters.Add("@IvaTabCompra", DbType.String);
                insertCommand.Parameters.Add("@IvaTaxaCompra", DbType.Double);
                insertCommand.Parameters.Add("@ActualizaPreco", DbType.String);
                insertCommand.Parameters.Add("@ActualizaTudo", DbType.String);
                insertCommand.Parameters.Add("@StkMaximo", DbType.Double);
                insertCommand.Parameters.Add("@StkMinimo", DbType.Double);
                insertCommand.Parameters.Add("@StkPontoEncomenda", DbType.Double);
                insertCommand.Parameters.Add("@VendedorHabitual", DbType.String);
                insertCommand.Parameters.Add("@DespesaUnidade", DbType.Double);
                insertCommand.Parameters.Add("@Observa", DbType.String);
                insertCommand.Parameters.Add("@CtrlExistencia", DbType.String);
                insertCommand.Parameters.Add("@PropoeDespesa", DbType.String);
                insertCommand.Parameters.Add("@DespesaUnidadePerc", DbType.Double);
                insertCommand.Parameters.Add("@DespValor", DbType.String);
                insertCommand.Parameters.Add("@DespPercent", DbType.String);
                insertCommand.Parameters.Add("@ActualizaPorUPCusto", DbType.Int16);
                insertCommand.Parameters.Add("@ActualizaPorPMC", DbType.Int16);
                insertCommand.Parameters.Add("@ConverteUnidade", DbType.Int16);
                insertCommand.Parameters.Add("@ConverteUnidadeVal", DbType.Double);
                insertCommand.Parameters.Add("@QtyConverteEtiquetas", DbType.Double);
                insertCommand.Parameters.Add("@UltPrecoCompraCIva", DbType.Double);
                insertCommand.Parameters.Add("@DataUltCompra", DbType.String);
                insertCommand.Parameters.Add("@DataUltVenda", DbType.String);
                insertCommand.Parameters.Add("@TaxaIRS", DbType.Double);
                insertCommand.Parameters.Add("@ImpCopa", DbType.Int16);
                insertCommand.Parameters.Add("@DescricaoAgeMar", DbType.String);
                insertCommand.Parameters.Add("@OrderEtiquetas", DbType.String);
                insertCommand.Parameters.Add("@DataCriacao", DbType.String);
                insertCommand.Parameters.Add("@LocalizacaoVirtual", DbType.String);
                insertCommand.Parameters.Add("@AdicionaOutrosImpostosAoValorDasVendas", DbType.Int16);
                insertCommand.Parameters.Add("@PrecoActualizado", DbType.Int16);
                insertCommand.Parameters.Add("@Template", DbType.Int16);
                insertCommand.Parameters.Add("@TemplateDescricao", DbType.String);
                insertCommand.Parameters.Add("@ValorImposto", DbType.Double);
                insertCommand.Parameters.Add("@Pesagem", DbType.Int16);
                insertCommand.Parameters.Add("@DescontoTabelado", DbType.String);
                insertCommand.Parameters.Add("@ActualizaPorUPCompra", DbType.Int16);
                insertCommand.Parameters.Add("@FormulaEncomenda", DbType.Int16);
                insertCommand.Parameters.Add("@FormulaEncomenda_Percent", DbType.Double);
                insertCommand.Parameters.Add("@FormulaEncomenda_Meses", DbType.Int16);
                insertCommand.Parameters.Add("@PesagemFAF", DbType.Int16);
                insertCommand.Parameters.Add("@Rest_Ordena", DbType.Int16);
                insertCommand.Parameters.Add("@Foto", DbType.Object);
                insertCommand.Parameters.Add("@LvwImg", DbType.Object);
                insertCommand.Parameters.Add("@LvwImgHi", DbType.Object);
                insertCommand.Parameters.Add("@ControloRef", DbType.Int16);
                insertCommand.Parameters.Add("@OutUnidades", DbType.Int16);
                insertCommand.Parameters.Add("@PoeCaption", DbType.Int16);

                // Template and TemplateDescricao appear in the source query but not in this
                // insert.
                SQLc.Append("Insert Into Produtos (");
                SQLc.Append("Codigo, Descricao, Situacao, Servico, Portes, Especial, Grupo, Familia, SubFamilia, ForneceExterno, ");
                SQLc.Append("CodigoProForneceExterno, UltPrecoCompra, UltPrecoCusto, UltPrecoFactura, PrecoMedioCusto, UnidadeCompra, ");
                SQLc.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, Margem1, Margem2, Margem3, Margem4, ");
                SQLc.Append("DescontoCompra1, DescontoCompra2, DescontoCompra3, DescontoVenda1, DescontoVenda2, DescontoVenda3, ");
                SQLc.Append("IvaTabVenda, IvaTaxaVenda, IvaTabCompra, IvaTaxaCompra, ActualizaPreco, ActualizaTudo, ");
                SQLc.Append("StkMaximo, StkMinimo, StkPontoEncomenda, VendedorHabitual, DespesaUnidade, Observa, CtrlExistencia, ");
                SQLc.Append("PropoeDespesa, DespesaUnidadePerc, DespValor, DespPercent, ActualizaPorUPCusto, ActualizaPorPMC, ");
                SQLc.Append("ConverteUnidade, ConverteUnidadeVal, QtyConverteEtiquetas, UltPrecoCompraCIva, DataUltCompra, ");
                SQLc.Append("DataUltVenda, TaxaIRS, ImpCopa, DescricaoAgeMar, OrderEtiquetas, DataCriacao, LocalizacaoVirtual, ");
                SQLc.Append("AdicionaOutrosImpostosAoValorDasVendas, PrecoActualizado, ValorImposto, ");
                SQLc.Append("Pesagem, DescontoTabelado, ActualizaPorUPCompra, FormulaEncomenda, FormulaEncomenda_Percent, ");
                SQLc.Append("FormulaEncomenda_Meses, PesagemFAF, Rest_Ordena, Foto, LvwImg, LvwImgHi, ControloRef, OutUnidades, PoeCaption ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Descricao, @Situacao, @Servico, @Portes, @Especial, @Grupo, @Familia, @SubFamilia, @ForneceExterno, ");
                SQLc.Append("@CodigoProForneceExterno, @UltPrecoCompra, @UltPrecoCusto, @UltPrecoFactura, @PrecoMedioCusto, @UnidadeCompra, ");
                SQLc.Append("@UnidadeVenda, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @Margem1, @Margem2, @Margem3, @Margem4, ");
                SQLc.Append("@DescontoCompra1, @DescontoCompra2, @DescontoCompra3, @DescontoVenda1, @DescontoVenda2, @DescontoVenda3, ");
                SQLc.Append("@IvaTabVenda, @IvaTaxaVenda, @IvaTabCompra, @IvaTaxaCompra, @ActualizaPreco, @ActualizaTudo, ");
                SQLc.Append("@StkMaximo, @StkMinimo, @StkPontoEncomenda, @VendedorHabitual, @DespesaUnidade, @Observa, @CtrlExistencia, ");
                SQLc.Append("@PropoeDespesa, @DespesaUnidadePerc, @DespValor, @DespPercent, @ActualizaPorUPCusto, @ActualizaPorPMC, ");
                SQLc.Append("@ConverteUnidade, @ConverteUnidadeVal, @QtyConverteEtiquetas, @UltPrecoCompraCIva, @DataUltCompra, ");
                SQLc.Append("@DataUltVenda, @TaxaIRS, @ImpCopa, @DescricaoAgeMar, @OrderEtiquetas, @DataCriacao, @LocalizacaoVirtual, ");
                SQLc.Append("@AdicionaOutrosImpostosAoValorDasVendas, @PrecoActualizado, @ValorImposto, ");
                SQLc.Append("@Pesagem, @DescontoTabelado, @ActualizaPorUPCompra, @FormulaEncomenda, @FormulaEncomenda_Percent, ");
                SQLc.Append("@FormulaEncomenda_Meses, @PesagemFAF, @Rest_Ordena, @Foto, @LvwImg, @LvwImgHi, @ControloRef, @OutUnidades, @PoeCaption");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                            insertCommand.Parameters["@Situacao"].Value = dr["Situacao"].ToString();
                            insertCommand.Parameters["@Servico"].Value = dr["Servico"].ToString();
                            insertCommand.Parameters["@Portes"].Value = dr["Portes"].ToString();
                            insertCommand.Parameters["@Especial"].Value = dr["Especial"].ToString();
                            insertCommand.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                            insertCommand.Parameters["@Familia"].Value = dr["Familia"].ToString();
                            insertCommand.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();
                            insertCommand.Parameters["@ForneceExterno"].Value = dr["ForneceExterno"].ToString();
                            insertCommand.Parameters["@CodigoProForneceExterno"].Value = dr["CodigoProForneceExterno"].ToString();
                            insertCommand.Parameters["@UltPrecoCompra"].Value = MainMod.drdouble(dr["UltPrecoCompra"]);
                            insertCommand.Parameters["@UltPrecoCusto"].Value = MainMod.drdouble(dr["UltPrecoCusto"]);
                            insertCommand.Parameters["@UltPrecoFactura"].Value = MainMod.drdouble(dr["UltPrecoFactura"]);
                            insertCommand.Parameters["@PrecoMedioCusto"].Value = MainMod.drdouble(dr["PrecoMedioCusto"]);
                            insertCommand.Parameters["@UnidadeCompra"].Value = dr["UnidadeCompra"].ToString();
                            insertCommand.Parameters["@UnidadeVenda"].Value = dr["UnidadeVenda"].ToString();
                            insertCommand.Parameters["@PrecoVenda1"].Value = MainMod.drdouble(dr["PrecoVenda1"]);
                            insertCommand.Parameters["@PrecoVenda2"].Value = MainMod.drdouble(dr["PrecoVenda2"]);
                            insertCommand.Parameters["@PrecoVenda3"].Value = MainMod.drdouble(dr["PrecoVenda3"]);
                            insertCommand.Parameters["@PrecoVenda4"].Value = MainMod.drdouble(dr["PrecoVenda4"]);
                            insertCommand.Parameters["@Margem1"].Value = MainMod.drdouble(dr["Margem1"]);
                            insertCommand.Parameters["@Margem2"].Value = MainMod.drdouble(dr["Margem2"]);
                            insertCommand.Parameters["@Margem3"].Value = MainMod.drdouble(dr["Margem3"]);
                            insertCommand.Parameters["@Margem4"].Value = MainMod.drdouble(dr["Margem4"]);
                            insertCommand.Parameters["@DescontoCompra1"].Value = MainMod.drdouble(dr["DescontoCompra1"]);
                            insertCommand.Parameters["@DescontoCompra2"].Value = MainMod.drdouble(dr["DescontoCompra2"]);
                            insertCommand.Parameters["@DescontoCompra3"].Value = MainMod.drdouble(dr["DescontoCompra3"]);
                            insertCommand.Parameters["@DescontoVenda1"].Value = MainMod.drdouble(dr["DescontoVenda1"]);
                            insertCommand.Parameters["@DescontoVenda2"].Value = MainMod.drdouble(dr["DescontoVenda2"]);
                            insertCommand.Parameters["@DescontoVenda3"].Value = MainMod.drdouble(dr["DescontoVenda3"]);
                            insertCommand.Parameters["@IvaTabVenda"].Value = dr["IvaTabVenda"].ToString();
                            insertCommand.Parameters["@IvaTaxaVenda"].Value = MainMod.drdouble(dr["IvaTaxaVenda"]);
                            insertCommand.Parameters["@IvaTabCompra"].Value = dr["IvaTabCompra"].ToString();
                            insertCommand.Parameters["@IvaTaxaCompra"].Value = MainMod.drdouble(dr["IvaTaxaCompra"]);
                            insertCommand.Parameters["@ActualizaPreco"].Value = dr["ActualizaPreco"].ToString();
                            insertCommand.Parameters["@ActualizaTudo"].Value = dr["ActualizaTudo"].ToString();
                            insertCommand.Parameters["@StkMaximo"].Value = MainMod.drdouble(dr["StkMaximo"]);
                            insertCommand.Parameters["@StkMinimo"].Value = MainMod.drdouble(dr["StkMinimo"]);
                            insertCommand.Parameters["@StkPontoEncomenda"].Value = MainMod.drdouble(dr["StkPontoEncomenda"]);
                            insertCommand.Parameters["@VendedorHabitual"].Value = dr["VendedorHabitual"].ToString();
                            insertCommand.Parameters["@DespesaUnidade"].Value = MainMod.drdouble(dr["DespesaUnidade"]);
                            insertCommand.Parameters["@Observa"].Value = dr["Observa"].ToString();
                            insertCommand.Parameters["@CtrlExistencia"].Value = dr["CtrlExistencia"].ToString();
                            insertCommand.Parameters["@PropoeDespesa"].Value = dr["PropoeDespesa"].ToString();
                            insertCommand.Parameters["@DespesaUnidadePerc"].Value = MainMod.drdouble(dr["DespesaUnidadePerc"]);
                            insertCommand.Parameters["@DespValor"].Value = dr["DespValor"].ToString();
                            insertCommand.Parameters["@DespPercent"].Value = dr["DespPercent"].ToString();
                            insertCommand.Parameters["@ActualizaPorUPCusto"].Value = MainMod.drint(dr["ActualizaPorUPCusto"]);
                            insertCommand.Parameters["@ActualizaPorPMC"].Value = MainMod.drint(dr["ActualizaPorPMC"]);
                            insertCommand.Parameters["@ConverteUnidade"].Value = MainMod.drint(dr["ConverteUnidade"]);
                            insertCommand.Parameters["@ConverteUnidadeVal"].Value = MainMod.drdouble(dr["ConverteUnidadeVal"]);
                            insertCommand.Parameters["@QtyConverteEtiquetas"].Value = MainMod.drdouble(dr["QtyConverteEtiquetas"]);
                            insertCommand.Parameters["@UltPrecoCompraCIva"].Value = MainMod.drdouble(dr["UltPrecoCompraCIva"]);
                            insertCommand.Parameters["@DataUltCompra"].Value = dr["DataUltCompra"].ToString();
                            insertCommand.Parameters["@DataUltVenda"].Value = dr["DataUltVenda"].ToString();
                            insertCommand.Parameters["@TaxaIRS"].Value = MainMod.drdouble(dr["TaxaIRS"]);
                            insertCommand.Parameters["@ImpCopa"].Value = MainMod.drint(dr["ImpCopa"]);
                            insertCommand.Parameters["@DescricaoAgeMar"].Value = dr["DescricaoAgeMar"].ToString();
                            insertCommand.Parameters["@OrderEtiquetas"].Value = dr["OrderEtiquetas"].ToString();
                            insertCommand.Parameters["@DataCriacao"].Value = dr["DataCriacao"].ToString();
                            insertCommand.Parameters["@LocalizacaoVirtual"].Value = dr["LocalizacaoVirtual"].ToString();
                            insertCommand.Parameters["@AdicionaOutrosImpostosAoValorDasVendas"].Value = MainMod.drint(dr["AdicionaOutrosImpostosAoValorDasVendas"]);
                            insertCommand.Parameters["@PrecoActualizado"].Value = MainMod.drint(dr["PrecoActualizado"]);
                            insertCommand.Parameters["@ValorImposto"].Value = MainMod.drdouble(dr["ValorImposto"]);
                            insertCommand.Parameters["@Pesagem"].Value = MainMod.drint(dr["Pesagem"]);
                            insertCommand.Parameters["@DescontoTabelado"].Value = dr["DescontoTabelado"].ToString();
                            insertCommand.Parameters["@ActualizaPorUPCompra"].Value = MainMod.drint(dr["ActualizaPorUPCompra"]);
                            insertCommand.Parameters["@FormulaEncomenda"].Value = MainMod.drint(dr["FormulaEncomenda"]);
                            insertCommand.Parameters["@FormulaEncomenda_Percent"].Value = MainMod.drdouble(dr["FormulaEncomenda_Percent"]);
                            insertCommand.Parameters["@FormulaEncomenda_Meses"].Value = MainMod.drint(dr["FormulaEncomenda_Meses"]);
                            insertCommand.Parameters["@PesagemFAF"].Value = MainMod.drint(dr["PesagemFAF"]);
                            insertCommand.Parameters["@Rest_Ordena"].Value = MainMod.drint(dr["Rest_Ordena"]);
                            insertCommand.Parameters["@ControloRef"].Value = MainMod.drint(dr["ControloRef"]);
                            insertCommand.Parameters["@OutUnidades"].Value = MainMod.drint(dr["OutUnidades"]);

                            // Decode failures are swallowed, so a product with an unreadable photo
                            // is handled like one without a photo.
                            Image img = null;
                            try { img = MainMod.DBToImage(dr["Foto"]); } catch { }
                            // A new font is created for each product row and disposed after the
                            // image work.
                            Font fnt = new Font("Arial", getFontSize(22f, iFtSize));
                            // The button caption is DescricaoAgeMar trimmed. If that is empty,
                            // Descricao is used as is. For example, a DescricaoAgeMar of only
                            // spaces falls back to Descricao.
                            string cap = dr["DescricaoAgeMar"].ToString().Trim();
                            if (cap.Length == 0) cap = dr["Descricao"].ToString();

                            // With a photo, the image is scaled to iImgSize square and PoeCaption
                            // is 1. Without one, DrawButton draws the caption at that size in the
                            // shared colours and PoeCaption is 0.
                            if (img != null)
                            {
                                Image foto = img;
                                img = MainMod.ScaleImage(foto, iImgSize, iImgSize);
                                // The decoded original is disposed only after ScaleImage has
                                // returned the scaled copy.
                                foto.Dispose();
                                insertCommand.Parameters["@Foto"].Value = MainMod.ImageToDB(img);
                                insertCommand.Parameters["@PoeCaption"].Value = 1;
                            }
                            else
                            {
                                img = MainMod.DrawButton(iImgSize, iImgSize, fnt, cap, corFundo, corMargem, corTexto);
                                insertCommand.Parameters["@Foto"].Value = MainMod.ImageToDB(img);
                                insertCommand.Parameters["@PoeCaption"].Value = 0;
                            }
                            // Disposed only after DrawButton has used it.
                            fnt.Dispose();
                            // LvwImg stores the same image as Foto. Only LvwImgHi differs, being
                            // brightened by ImageBrightAndContrast with 1.5f and 1f.
                            insertCommand.Parameters["@LvwImg"].Value = MainMod.ImageToDB(img);
                            // The using block disposes the brightened copy as soon as it has been
                            // converted for the parameter.
                            using (Image imgHi = MainMod.ImageBrightAndContrast(img, 1.5f, 1f))
                            {
                                insertCommand.Parameters["@LvwImgHi"].Value = MainMod.ImageToDB(imgHi);
                            }
                            // img is disposed last, after both conversions, because the brightened
                            // copy was derived from it.
                            img.Dispose();

                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // Any failure while reading a product, building its image or inserting
                            // it reports "exp_Produtos" and stops the copy.
                            return string.Format("exp_{0} {1}", "Produtos", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Produtos", Ex.Message);
                }

                try
                {
                    SQL = new StringBuilder();
                    SQLc = new StringBuilder();
                    SQL.Append("Select Produto, Data from ProdutosDia Where Data=@Data");
                    selectCommand.Parameters.Clear();
                    // The parameter is today's local date as a ten-character year-month-day text
                    // with dashes, so only rows whose Data matches today are copied.
                    selectCommand.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = System.DateTime.Now.ToString("yyyy-MM-dd");
                    selectCommand.CommandText = SQL.ToString();

                    insertCommand.Parameters.Clear();
                    insertCommand.Parameters.Add("@Produto", DbType.String);
                    insertCommand.Parameters.Add("@Data", DbType.String);
                    insertCommand.CommandText = "Insert Into ProdutosDia (Produto, Data) values (@Produto, @Data)";

                    // Unlike most tables, this loop has no per-row catch. Any insert error reaches
                    // the outer catch, which reports "exp_ProdutosDia".
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                        insertCommand.Parameters["@Data"].Value = dr["Data"].ToString();
                        insertCommand.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "ProdutosDia", Ex.Message);
                }


                try
                {
                    SQL = new StringBuilder();
                    SQLc = new StringBuilder();
                    SQL.Append("Select Produto, Ordem from ProdutosFav ");
                    // Clearing removes the @Data parameter of the previous query so it is not sent
                    // with this or later statements.
                    selectCommand.Parameters.Clear();
                    selectCommand.CommandText = SQL.ToString();

                    insertCommand.Parameters.Clear();
                    insertCommand.Parameters.Add("@Produto", DbType.String);
                    insertCommand.Parameters.Add("@Ordem", DbType.Int16);
                    insertCommand.CommandText = "Insert Into ProdutosFav (Produto, Ordem) values (@Produto, @Ordem)";

                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                        // Ordem is normalised with MainMod.drint before being stored as Int16.
                        insertCommand.Parameters["@Ordem"].Value = MainMod.drint(dr["Ordem"]);
                        insertCommand.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "ProdutosFav", Ex.Message);
                }


                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // HistoricoObs rows are copied in full, one insert per row.
                SQL.Append("Select Codigo, Observa, Produto ");
                SQL.Append("From HistoricoObs");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Observa", DbType.String);
                insertCommand.Parameters.Add("@Produto", DbType.String);
                SQLc.Append("Insert Into HistoricoObs (");
                SQLc.Append("Codigo, Observa, Produto ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo, @Observa, @Produto ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Observa"].Value = dr["Observa"].ToString();
                            insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "HistoricoObs", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "HistoricoObs", Ex.Message);
                }


                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                SQL.Append("Select Codigo, Produto ");
                // HistoricoObsPro rows are copied in full, one insert per row.
                SQL.Append("From HistoricoObsPro");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Produto", DbType.String);
                SQLc.Append("Insert Into HistoricoObsPro (");
                SQLc.Append("Codigo, Produto ");
                SQLc.Append(") Values (");
                SQLc.Append("@Codigo,  @Produto ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "HistoricoObsPro", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "HistoricoObsPro", Ex.Message);
                }

                // All ImgAux images are generated and inserted inside one try block. Any failure
                // in any of them reports "exp_ImgAux".
                try
                {
                    // Same size rule as the per-product font: 22f passed with iFtSize to
                    // getFontSize.
                    Font fnt = new Font("Arial", getFontSize(22f, iFtSize));
                    selectCommand.CommandText = SQL.ToString();
                    insertCommand.Parameters.Clear();
                    insertCommand.Parameters.Add("@Chave", DbType.String);
                    insertCommand.Parameters.Add("@Img", DbType.Object);
                    insertCommand.Parameters.Add("@ImgHi", DbType.Object);
                    // Each ImgAux row stores a key, an image and its brightened copy.
                    insertCommand.CommandText = "Insert Into ImgAux (Chave, Img, ImgHi) values (@Chave, @Img, @ImgHi)";

                    Image imgc;
                    // Text buttons use the font-scaled size, truncated to int by the casts, with
                    // the shared colours. Their highlight copies use 1.5f.
                    imgc = MainMod.DrawButton((int)dLarguraBotao, (int)dAltBotao, fnt, "Favoritos", corFundo, corMargem, corTexto);
                    insertCommand.Parameters["@Chave"].Value = "PROFAV";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.5f, 1f));
                    insertCommand.ExecuteNonQuery();

                    imgc = MainMod.DrawButton((int)dLarguraBotao, (int)dAltBotao, fnt, "Produtos do Dia", corFundo, corMargem, corTexto);
                    insertCommand.Parameters["@Chave"].Value = "PRODIA";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.5f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // A button with an empty caption, stored under an empty key.
                    imgc = MainMod.DrawButton((int)dLarguraBotao, (int)dAltBotao, fnt, "", corFundo, corMargem, corTexto);
                    insertCommand.Parameters["@Chave"].Value = "";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.5f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // Stored resource images are scaled to iImgSize square, and their highlight
                    // copies use 1.3f, like the user photos.
                    imgc = MelneFen.Properties.Resources.Mesa_Green_256;
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "ML";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();


                    // For MLR the date overlay is drawn onto the full-size resource before
                    // scaling, aligned to the top right: x = base width minus overlay width, y =
                    // 0. The overlay shrinks in proportion with the base.
                    imgc = MelneFen.Properties.Resources.Mesa_Green_256;
                    Graphics g;
                    g = Graphics.FromImage(imgc);
                    Image tmpImg = MelneFen.Properties.Resources.Datetime_Overlay_256;
                    g.DrawImage(tmpImg, new Point(imgc.Width - tmpImg.Width, 0));
                    // The Graphics object is disposed before the image is scaled and converted, so
                    // the drawing is complete when ScaleImage reads it.
                    g.Dispose();
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "MLR";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();


                    // MO uses the red table image with no overlay, mirroring ML for the green one.
                    imgc = MelneFen.Properties.Resources.Mesa_red_256;
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "MO";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // MOR adds the date overlay to the red image at the top right, in the same way
                    // as MLR.
                    imgc = MelneFen.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgc);
                    tmpImg = MelneFen.Properties.Resources.Datetime_Overlay_256;
                    g.DrawImage(tmpImg, new Point(imgc.Width - tmpImg.Width, 0));
                    g.Dispose();
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "MOR";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // MOC places the cashier overlay at the bottom right: x = base width minus
                    // overlay width, y = base height minus overlay height.
                    imgc = MelneFen.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgc);
                    tmpImg = MelneFen.Properties.Resources.Cashier_Overlay_256;
                    g.DrawImage(tmpImg, new Point(imgc.Width - tmpImg.Width, imgc.Height - tmpImg.Height));
                    g.Dispose();
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "MOC";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // MORC draws both overlays on one red image through one Graphics object: the
                    // date overlay at the top right and the cashier overlay at the bottom right.
                    imgc = MelneFen.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgc);
                    tmpImg = MelneFen.Properties.Resources.Datetime_Overlay_256;
                    g.DrawImage(tmpImg, new Point(imgc.Width - tmpImg.Width, 0));
                    tmpImg = MelneFen.Properties.Resources.Cashier_Overlay_256;
                    g.DrawImage(tmpImg, new Point(imgc.Width - tmpImg.Width, imgc.Height - tmpImg.Height));
                    g.Dispose();
                    imgc = MainMod.ScaleImage(imgc, iImgSize, iImgSize);
                    insertCommand.Parameters["@Chave"].Value = "MORC";
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.3f, 1f));
                    insertCommand.ExecuteNonQuery();

                    // Only the exact value 1 adds this button. A value such as 2 still switches
                    // the Clientes query to all clients, but produces no PESQCLIENTES image.
                    if (iusaFichasCli == 1)
                    {
                        // This button alone uses a bold version of the shared font.
                        Font fnt_b = new Font(fnt, FontStyle.Bold);
                        imgc = MainMod.DrawButton((int)dLarguraBotao, (int)dAltBotao, fnt_b, "Pesquisa de Clientes", corFundo, corMargem, corTexto);
                        insertCommand.Parameters["@Chave"].Value = "PESQCLIENTES";
                        insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(imgc);
                        insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgc, 1.5f, 1f));
                        insertCommand.ExecuteNonQuery();
                    }



                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "ImgAux", Ex.Message);
                }



                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // Composicao rows are copied in full, including the grouping and maximum-selection
                // columns.
                SQL.Append("Select Produto, ProdutoComp, Quantidade, Preco, PrecoValor, ValorFinal, PrecoVigora, ");
                SQL.Append("InibirMensagemAviso, PrecoVigora_Comp, DataInicial, DataFinal, QtyCtrl, ");
                SQL.Append("ProdutoCompOp, ProdutoCompAgrup, ProdutoCompAgrupBackCor, ProdutoCompAgrupForeCor, ProdutoCompNumMaxSel  ");
                SQL.Append("from Composicao ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Produto", DbType.String);
                insertCommand.Parameters.Add("@ProdutoComp", DbType.String);
                insertCommand.Parameters.Add("@Quantidade", DbType.Double);
                insertCommand.Parameters.Add("@Preco", DbType.String);
                insertCommand.Parameters.Add("@PrecoValor", DbType.Double);
                insertCommand.Parameters.Add("@ValorFinal", DbType.Double);
                insertCommand.Parameters.Add("@PrecoVigora", DbType.Int16);
                insertCommand.Parameters.Add("@InibirMensagemAviso", DbType.Int16);
                insertCommand.Parameters.Add("@PrecoVigora_Comp", DbType.Int16);
                insertCommand.Parameters.Add("@DataInicial", DbType.String);
                insertCommand.Parameters.Add("@DataFinal", DbType.String);
                insertCommand.Parameters.Add("@QtyCtrl", DbType.Double);
                insertCommand.Parameters.Add("@ProdutoCompOp", DbType.Int16);
                insertCommand.Parameters.Add("@ProdutoCompAgrup", DbType.String);
                // The two colour columns are Int32 parameters filled through MainMod.drint.
                insertCommand.Parameters.Add("@ProdutoCompAgrupBackCor", DbType.Int32);
                insertCommand.Parameters.Add("@ProdutoCompAgrupForeCor", DbType.Int32);
                insertCommand.Parameters.Add("@ProdutoCompNumMaxSel", DbType.Int16);

                SQLc.Append("Insert Into Composicao (");
                SQLc.Append("Produto, ProdutoComp, Quantidade, Preco, PrecoValor, ValorFinal, PrecoVigora, ");
                SQLc.Append("InibirMensagemAviso, PrecoVigora_Comp, DataInicial, DataFinal, QtyCtrl, ");
                SQLc.Append("ProdutoCompOp, ProdutoCompAgrup, ProdutoCompAgrupBackCor, ProdutoCompAgrupForeCor, ProdutoCompNumMaxSel ");
                SQLc.Append(") values (");
                SQLc.Append("@Produto, @ProdutoComp, @Quantidade, @Preco, @PrecoValor, @ValorFinal, @PrecoVigora, ");
                SQLc.Append("@InibirMensagemAviso, @PrecoVigora_Comp, @DataInicial, @DataFinal, @QtyCtrl, ");
                SQLc.Append("@ProdutoCompOp, @ProdutoCompAgrup, @ProdutoCompAgrupBackCor, @ProdutoCompAgrupForeCor, @ProdutoCompNumMaxSel ");
                SQLc.Append(")");

                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                            insertCommand.Parameters["@ProdutoComp"].Value = dr["ProdutoComp"].ToString();
                            insertCommand.Parameters["@Quantidade"].Value = MainMod.drdouble(dr["Quantidade"]);
                            insertCommand.Parameters["@Preco"].Value = dr["Preco"].ToString();
                            insertCommand.Parameters["@PrecoValor"].Value = MainMod.drdouble(dr["PrecoValor"]);
                            insertCommand.Parameters["@ValorFinal"].Value = MainMod.drdouble(dr["ValorFinal"]);
                            insertCommand.Parameters["@PrecoVigora"].Value = MainMod.drint(dr["PrecoVigora"]);
                            insertCommand.Parameters["@InibirMensagemAviso"].Value = MainMod.drint(dr["InibirMensagemAviso"]);
                            insertCommand.Parameters["@PrecoVigora_Comp"].Value = MainMod.drint(dr["PrecoVigora_Comp"]);
                            insertCommand.Parameters["@DataInicial"].Value = dr["DataInicial"].ToString();
                            insertCommand.Parameters["@DataFinal"].Value = dr["DataFinal"].ToString();
                            insertCommand.Parameters["@QtyCtrl"].Value = MainMod.drdouble(dr["QtyCtrl"]);
                            insertCommand.Parameters["@ProdutoCompOp"].Value = MainMod.drint(dr["ProdutoCompOp"]);
                            insertCommand.Parameters["@ProdutoCompAgrup"].Value = dr["ProdutoCompAgrup"].ToString();
                            insertCommand.Parameters["@ProdutoCompAgrupBackCor"].Value = MainMod.drint(dr["ProdutoCompAgrupBackCor"]);
                            insertCommand.Parameters["@ProdutoCompAgrupForeCor"].Value = MainMod.drint(dr["ProdutoCompAgrupForeCor"]);
                            insertCommand.Parameters["@ProdutoCompNumMaxSel"].Value = MainMod.drint(dr["ProdutoCompNumMaxSel"]);

                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            // A failure on any Composicao row reports "exp_Composicao" and stops
                            // the copy.
                            return string.Format("exp_{0} {1}", "Composicao", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Composicao", Ex.Message);
                }


                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // Config_POSProdutosGFS rows are copied as three text columns.
                SQL.Append("Select Codigo, ChaveTab, ChaveCodigo From Config_POSProdutosGFS ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@ChaveTab", DbType.String);
                insertCommand.Parameters.Add("@ChaveCodigo", DbType.String);
                SQLc.Append("Insert Into Config_POSProdutosGFS (");
                SQLc.Append("Codigo, ChaveTab, ChaveCodigo");
                SQLc.Append(") values (");
                SQLc.Append("@Codigo, @ChaveTab, @ChaveCodigo");
                SQLc.Append(")");
                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@ChaveTab"].Value = dr["ChaveTab"].ToString();
                            insertCommand.Parameters["@ChaveCodigo"].Value = dr["ChaveCodigo"].ToString();

                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "Config_POSProdutosGFS", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Config_POSProdutosGFS", Ex.Message);
                }



                SQL = new StringBuilder();
                SQLc = new StringBuilder();
                // Config_POSProdutosFAV rows are copied with Ordem normalised through
                // MainMod.drint.
                SQL.Append("Select Codigo, Produto, Ordem From Config_POSProdutosFAV ");
                selectCommand.CommandText = SQL.ToString();

                insertCommand.Parameters.Clear();
                insertCommand.Parameters.Add("@Codigo", DbType.String);
                insertCommand.Parameters.Add("@Produto", DbType.String);
                insertCommand.Parameters.Add("@Ordem", DbType.Int16);
                SQLc.Append("Insert Into Config_POSProdutosFAV (");
                SQLc.Append("Codigo, Produto, Ordem ");
                SQLc.Append(") values (");
                SQLc.Append("@Codigo, @Produto, @Ordem ");
                SQLc.Append(")");
                insertCommand.CommandText = SQLc.ToString();
                try
                {
                    dr = selectCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            insertCommand.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                            insertCommand.Parameters["@Produto"].Value = dr["Produto"].ToString();
                            insertCommand.Parameters["@Ordem"].Value = MainMod.drint(dr["Ordem"]);

                            insertCommand.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            dr.Close();
                            insertCommand.Dispose();
                            cnSQLite.Close();
                            cnSQLite.Dispose();
                            selectCommand.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return string.Format("exp_{0} {1}", "Config_POSProdutosFAV", Ex.Message);
                        }
                    }
                    dr.Close();
                }
                catch (Exception Ex)
                {
                    insertCommand.Dispose();
                    cnSQLite.Close();
                    cnSQLite.Dispose();
                    selectCommand.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Config_POSProdutosFAV", Ex.Message);
                }

                // On the success path everything is released in the same order as in the catch
                // blocks, before the file length is measured.
                insertCommand.Dispose();
                cnSQLite.Close();
                cnSQLite.Dispose();
                selectCommand.Dispose();
                cn.Close();
                cn.Dispose();

                // Drops the server base path plus one separator character, which assumes outFile
                // begins with that base path. For example, a base of "D:\Data" (7 characters) and
                // an outFile of "D:\Data\out\f.db" give Substring(8) = "out\f.db".
                string relFile = outFile.Substring(MainMod.GetServerBasePath().Length + 1);
                // The success text is the relative path, a '|', and the result of GetFileLength
                // for the file. This lets the caller tell it apart from the "exp_" error texts.
                msgOut = string.Format("{0}|{1}", relFile, GetFileLength(outFile));
                // Leaves the retry loop after the one complete pass.
                break;
            }

            // Only reached through the break above, so it returns the success text built just
            // before it.
            return msgOut;
        }
    }
}
