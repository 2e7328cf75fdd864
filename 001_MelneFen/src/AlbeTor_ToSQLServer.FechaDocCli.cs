/*
 * Closes a customer's open sale lines into one numbered, hashed customer document, all inside a
 * single SQL Server transaction. FechaDocCli checks the series, the SAF-T classification and the
 * settings, then either retypes the open lines or copies them for a transport-guide type. It then
 * sums them by VAT table, picks a free document number and marks the lines as closed. Finally it
 * writes the header through MeteNoMovCli and commits. Two connections are used: Trans carries the
 * transaction and every write, and Conn does reads outside it. Every exit returns a string;
 * failures start with "exp_".
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {

        /// <summary>
        /// Returns "Tipo;Numero;Date" on success, or an "exp_" message on any failure. The caller's
        /// strings stand for every value, so Entregou and iSujeitoPassivo are parsed here. Blank
        /// customer fields are filled from Clientes, and blank load or unload places from
        /// ParamGeral. CliFecha is the customer the document is issued to, and Cliente is the
        /// customer whose open lines are closed; CliFecha falls back to Cliente when blank.
        /// ListaNumRegFechar, when not blank, limits the lines to those listed as
        /// "N&lt;NumRegisto&gt;;".
        /// </summary>
        public string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador,
                        string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere,
                        string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes,
                        string ListaNumRegFechar, string iSujeitoPassivo)
        {
            // Stays empty unless the transaction commits. The single success return reads it after
            // both connections are closed.
            string CodRetorno = "";

            // The caller sends line breaks in the notes as the "<@rn>" marker, and they are turned
            // back into CRLF here before the notes are stored.
            Observacoes = Observacoes.Replace("<@rn>", "\r\n");

            // Fills CliFecha from Cliente before the blank check, so the error below fires only
            // when both are blank.
            if (CliFecha.Trim() == "") { CliFecha = Cliente; }
            if (CliFecha.Trim() == "") { return "exp_Não definiu o Cliente"; }

            // Parsed once here and passed by ref to CheckLimitesFS, which may change it before it
            // is stored in the header.
            int SujeitoPassivo = MainMod.drint(iSujeitoPassivo);

            // Trans carries the transaction and every write. Conn reads outside the transaction,
            // so its readers can stay open while Trans writes.
            SqlConnection Trans = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection Conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                // Both connections must open before any check runs. A failure here returns at once
                // and no transaction is started.
                Trans.Open();
                Conn.Open();
            }
            catch (Exception ex)
            {
                // The first connection may be open when the second one fails.
                Trans.Close();
                return string.Format("exp_{0}", ex.Message);
            }

            // Ver se Serie com Utilizador/Sujeito Passivo de IVA preenchido
            bool PedeSujeitoPassivo = false;
            // When VerSePedeSujeitoPassivo returns true, the caller must have sent a VAT
            // taxable-person value; drint giving -1 counts as not sent. PedeSujeitoPassivo, set by
            // ref, later decides whether CheckLimitesFS runs.
            if(MainMod.VerSePedeSujeitoPassivo(Trans,TipoMov,ref PedeSujeitoPassivo))
            {
                // Each early return before BeginTransaction only has to close the two connections,
                // because there is nothing to roll back yet.
                if (MainMod.drint(iSujeitoPassivo) == -1)
                {
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();
                    return "exp_Sujeito Passivo de IVA não definido;";
                }
            }

            // Validar Tipo Documento para SAF-T
            string MsgErro = "";
            string SAFT_Classif = "";
            // The type is checked for the year taken from the server date (first four characters).
            // Both MsgErro and SAFT_Classif come back by ref.
            if (!MainMod.ValidaTipoClassifica(Trans, TipoMov, MainMod.GetServerData(Conn, false).Substring(0, 4), ref MsgErro, ref SAFT_Classif))
            {
                Trans.Close(); Trans.Dispose();
                Conn.Close(); Conn.Dispose();
                return string.Format("exp_{0}", MsgErro); 
            }
            // An empty classification or the "@@@" value blocks the closing here, before any
            // transaction exists.
            if (SAFT_Classif.Equals("") || SAFT_Classif.Equals("@@@"))
            {
                Trans.Close(); Trans.Dispose();
                Conn.Close(); Conn.Dispose();
                return "exp_Documentos sem classificação para SAF-T PT não podem ser encerrados pelo Verb@ Pad.\r\nEncerre o documento no Verb@.";
            }

            // Stays null until BeginTransaction succeeds, which is why the outer catch checks for
            // null before rolling back.
            SqlTransaction CtrlTrans = null;
      
         
            try
            {
                // From here on every failure path must roll back CtrlTrans as well as close both
                // connections.
                CtrlTrans = Trans.BeginTransaction();

                string Vendedor = "";
                string DestData = "";
                string DestDataDoc = "";
                string DestPeriodo = "";
                string DestTipoDoc = "";

                int Diversos = 0;
                int FormulaIva = 0;
                int CondPagamento = 0;
                string DataPag = "";
                string TipoRetencao = "";
                string MotivoRetencao = "";
                string stsCae = "";
                string SaftIvaIseRegiao = "";

                string Versao = "";
                string QRCode_AnoIniValidaSeries = "";
                string QRCode_AnoIniQRCode = "";

                decimal ValorDadoPago = new decimal(0);
                // Entregou comes in as text with the caller's decimal separator. It is converted
                // to the system separator, then parsed; zero is later replaced by the document
                // total.
                ValorDadoPago = MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(Entregou));

                // All dates come from the server clock, not the client. DestDataDoc is the first 10
                // characters (the date), DestPeriodo the first 4 (the year).
                DestData = MainMod.GetServerData(Conn, true);
                // With a server value such as "YYYY-MM-DD hh:mm:ss", DestDataDoc gets the date
                // part and DestPeriodo the year. The year becomes the Ano column of the document
                // and its lines.
                DestDataDoc = DestData.Substring(0, 10);
                DestPeriodo = DestData.Substring(0, 4);
                DestTipoDoc = DestData.Substring(11, 0);

                // An empty date means the server value could not be read. The message includes
                // DestData so the bad value can be seen.
                if (DestDataDoc.Trim() == "")
                {
                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return string.Format("exp_Não foi possível recolher a data {0}", DestData);
                }

                // Cliente is checked again here, even though CliFecha already fell back to it: the
                // open lines are looked up by Cliente, so it must not be blank.
                if (Cliente.Trim() == "")
                {
                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();
                    
                    return "exp_Cliente não definido!";
                }

                if (CliFecha.Trim() == "") { CliFecha = Cliente; }

                // VerDatas checks the document date against the server before any line is touched,
                // so a refused date leaves nothing to undo.
                if (!MainMod.VerDatas(Conn, DestDataDoc))
                {
                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return string.Format("exp_Data inválida {0}", DestData);
                }

                int CasaDecimal = 0;
                string gCambioD = "";
                bool TipoGuiaTransporte = false;
                string GuiaTransp = "";
                int FormulaCalcCambioB = 0;
                string ContribuinteEmpresa = "";



                // ParamGeral holds the company-wide settings: the decimal places used for every
                // rounding below, the default currency, the default load and unload places, the
                // CAE, the VAT-exemption region and the company tax number.
                SqlCommand comm = new SqlCommand();
                comm.Connection = Conn;
                comm.CommandText = "Select CasaDec, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE, FormulaCalcCambioB, ContribuinteEmpresa " +
                                " from ParamGeral";

                SqlDataReader Dr;
                try
                {
                    Dr = comm.ExecuteReader();
                    // A missing ParamGeral row is fatal, while the Actualiza and ParamGeralDiv
                    // reads below just leave their values empty.
                    if (Dr.Read())
                    {
                        CasaDecimal = MainMod.drint(Dr["CasaDec"]);
                        gCambioD = Dr["cambiodef"].ToString();
                        // The caller's load and unload places win. The ParamGeral defaults are
                        // used only when the caller sent blanks.
                        if (LocalCarga.Trim().Length == 0) { LocalCarga = Dr["LocalCarga"].ToString(); }
                        if (LocalDescarga.Trim().Length == 0) { LocalDescarga = Dr["LocalDescarga"].ToString(); }

                        SaftIvaIseRegiao = Dr["Saft_IvaIseRegiao"].ToString();
                        stsCae = Dr["Cae"].ToString();
                        FormulaCalcCambioB = MainMod.drint(Dr["FormulaCalcCambioB"]);
                        ContribuinteEmpresa = Dr["ContribuinteEmpresa"].ToString();
                    }
                    else
                    {
                        CtrlTrans.Rollback();
                        Dr.Close(); Dr.Dispose();
                        comm.Dispose();

                        Trans.Close(); Trans.Dispose();
                        Conn.Close(); Conn.Dispose();

                        return "exp_Falha ao Ler Configurações";
                    }
                    Dr.Close();
                    // The same command object is reused for the three reads. Each reader is closed
                    // before the next ExecuteReader, because Conn allows only one open reader
                    // here.
                    comm.Parameters.Clear();
                    comm.CommandText = "Select Versao from Actualiza";
                    Dr = comm.ExecuteReader();
                    if (Dr.Read())
                    {
                        Versao = Dr["Versao"].ToString();
                    }
                    Dr.Close();

                    comm.Parameters.Clear();
                    comm.CommandText = "Select QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode from ParamGeralDiv";
                    Dr = comm.ExecuteReader();
                    if (Dr.Read())
                    {
                        QRCode_AnoIniValidaSeries = Dr["QRCode_AnoIniValidaSeries"].ToString();
                        QRCode_AnoIniQRCode = Dr["QRCode_AnoIniQRCode"].ToString();
                    }
                    // Versao ends up in the header, and QRCode_AnoIniValidaSeries feeds
                    // GetNumDocAT when the AT document number is built.
                    Dr.Close(); Dr.Dispose();
                }
                catch (Exception ex)
                {
                    comm.Dispose();

                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return string.Format("exp_{0}", ex.Message);
                }
                comm.Dispose();

                // Ler se o Caixa tem Guia Transporte


                string CaixaUtil = "";
                SqlCommand CmdCaixa = new SqlCommand();
                CmdCaixa.Connection = Conn;
                try
                {

                    // The user code is sent as VarChar(2), so only its first two characters reach
                    // the query.
                    CmdCaixa.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    CmdCaixa.CommandText = "Select GuiaTransp, Caixa from UtilConfGeral Where Utilizador=@Utilizador";
                    Dr = CmdCaixa.ExecuteReader();
                    // The user must have a UtilConfGeral row. Its GuiaTransp type decides the
                    // copy-or-retype branch, and its Caixa is stored in the header.
                    if (Dr.Read())
                    {
                        GuiaTransp = Dr["GuiaTransp"].ToString();
                        CaixaUtil = Dr["Caixa"].ToString();
                    }
                    else
                    {
                        Dr.Close();
                        Dr.Dispose();

                        CtrlTrans.Rollback();
                        CmdCaixa.Dispose();

                        Trans.Close(); Trans.Dispose();
                        Conn.Close(); Conn.Dispose();

                        return "exp_Falha ao Ler Configurações do Utilizador";
                    }
                    Dr.Close();
                    Dr.Dispose();

                }
                catch (Exception ex)
                {
                    CmdCaixa.Dispose();

                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return string.Format("exp_{0}", ex.Message);
                }
                // When the type being issued is the user's transport-guide type, open lines are
                // copied instead of retyped. The search below then also skips the AfectaCli
                // filter.
                if (TipoMov == GuiaTransp)
                {
                    TipoGuiaTransporte = true;
                }


                SqlCommand CmCli = new SqlCommand();
                CmCli.Connection = Conn;

                // This lookup is by CliFecha, the customer the document is issued to. A missing
                // row leaves the caller's fields unchanged rather than failing.
                CmCli.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                StringBuilder StrCli = new StringBuilder();
                StrCli.Append("Select Codigo, Descricao, Deferencia, Morada, Local, CodPost, Diversos, ");
                StrCli.Append("Clientes.FormulaIva, Clientes.CondPag, Clientes.PagaComo, Clientes.Contribuinte, Clientes.TipoRetencao, Clientes.MotivoRetencao ");
                StrCli.Append("from Clientes Where Codigo=@Cliente");
                CmCli.CommandText = StrCli.ToString();
                SqlDataReader DrCli = CmCli.ExecuteReader();
                if (DrCli.Read())
                {
                    // FormulaIva later decides whether VAT is recomputed per rate, and CondPag
                    // gives the number of days to the due date.
                    Diversos = MainMod.drint(DrCli["Diversos"]);
                    FormulaIva = MainMod.drint(DrCli["FormulaIva"]);
                    CondPagamento = MainMod.drint(DrCli["CondPag"]);
                    TipoRetencao = DrCli["TipoRetencao"].ToString();
                    MotivoRetencao = DrCli["MotivoRetencao"].ToString();
                    if (CliPagaComo.Trim() == "") { CliPagaComo = DrCli["PagaComo"].ToString(); }

                    // For a sundry customer (Diversos 1), the name, address and tax number typed
                    // by the caller are kept, and only blanks are filled from the record. For any
                    // other customer, the record always overwrites them.
                    if (Diversos == 1)
                    {
                        if (CliFechaDesc.Trim() == "") { CliFechaDesc = DrCli["Descricao"].ToString(); }
                        if (CliFechaMorada.Trim() == "") { CliFechaMorada = DrCli["Morada"].ToString(); }
                        if (CliFechaLocal.Trim() == "") { CliFechaLocal = DrCli["Local"].ToString(); }
                        if (CliFechaCodPostal.Trim() == "") { CliFechaCodPostal = DrCli["CodPost"].ToString(); }
                        if (CliFechaDefere.Trim() == "") { CliFechaDefere = DrCli["Deferencia"].ToString(); }
                        if (CliFechaContrib.Trim() == "") { CliFechaContrib = DrCli["Contribuinte"].ToString(); }
                    }
                    else
                    {
                        CliFechaDesc = DrCli["Descricao"].ToString();
                        CliFechaMorada = DrCli["Morada"].ToString();
                        CliFechaLocal = DrCli["Local"].ToString();
                        CliFechaCodPostal = DrCli["CodPost"].ToString();
                        CliFechaDefere = DrCli["Deferencia"].ToString();
                        CliFechaContrib = DrCli["Contribuinte"].ToString();
                    }
                }
                DrCli.Close();
                DrCli.Dispose();
                CmCli.Dispose();

                // A tax number is required. It comes from the record or, for a sundry or unknown
                // customer, from the caller.
                if (CliFechaContrib.Trim() == "")
                {
                    CtrlTrans.Rollback();
                    Conn.Close(); Conn.Dispose();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_Contribuinte não definido para o Cliente {0}", CliFechaDesc);
                }

                // Configuração do tipo de movimento
                string TipoAnterior = "";
                string Modulo = "";
                string AfectaCli = "";
                string AfectaCaixa = "";
                string AfectaBan = "";
                string AfectaStk = "";
                string TipoMovClassifica = "";

                // Finds the type of any one open sale line of Cliente. Outside the guide case,
                // only lines with AfectaCli 'S+' count. Top 1 has no Order By, so with several
                // open types which one is picked is not fixed.
                SqlCommand CmdTipo = new SqlCommand();
                CmdTipo.Connection = Conn;
                CmdTipo.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                StringBuilder StrTipo = new StringBuilder();
                StrTipo.Append("Select Top 1 Tipo ");
                StrTipo.Append("from MovProduto With (NoLock) ");
                StrTipo.Append("Where Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                if (!TipoGuiaTransporte)
                {
                    StrTipo.Append("and AfectaCli='S+' ");
                }
                CmdTipo.CommandText = StrTipo.ToString();
                SqlDataReader DrTipo = CmdTipo.ExecuteReader();
                // No open line means there is nothing to close. The transaction is rolled back
                // before any change.
                if (DrTipo.Read())
                {
                    TipoAnterior = DrTipo["tipo"].ToString();
                }
                else
                {
                    CtrlTrans.Rollback();
                    DrTipo.Close();
                    CmdTipo.Dispose();

                    Conn.Close(); Conn.Dispose();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_Não foram encontrados lançamentos para este cliente {0}", Cliente);
                }
                DrTipo.Close();

                CmdTipo.Parameters.Clear();
                // The same command is reused, with new parameters, to read how the target type
                // affects customer, cash, bank and stock. Those flags go to every line and to the
                // header.
                CmdTipo.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                CmdTipo.CommandText = "Select Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica from TabTipoMov Where Codigo=@TipoMov";
                DrTipo = CmdTipo.ExecuteReader();
                if (DrTipo.Read())
                {
                    Modulo = DrTipo["Modulo"].ToString();
                    AfectaCli = DrTipo["AfectaCli"].ToString();
                    AfectaCaixa = DrTipo["AfectaCaixa"].ToString();
                    AfectaBan = DrTipo["AfectaBan"].ToString();
                    AfectaStk = DrTipo["AfectaStk"].ToString();
                    TipoMovClassifica = DrTipo["TipoMovClassifica"].ToString();
                }
                else
                {
                    DrTipo.Close();
                    DrTipo.Dispose();
                    CmdTipo.Dispose();

                    Conn.Close(); Conn.Dispose();
                    CtrlTrans.Rollback();
                    CtrlTrans.Dispose();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_Não foi possível ler a configuração do tipo {0}", TipoMov);
                }
                DrTipo.Close();
                CmdTipo.Dispose();

                // Guide case: each open 'S+' line of Cliente is copied into a new line of the new
                // type for CliFecha. The list of lines to close is then replaced by the copies'
                // own numbers, so the totals and the close steps below work only on the copies.
                if (TipoGuiaTransporte)
                {
                    // Copiar as linhas das guias para o novo documento
                    StringBuilder ListaNovosReg = new StringBuilder();
                    SqlCommand CmdMov = new SqlCommand();
                    CmdMov.Connection = Conn;
                    CmdMov.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    // The list parameter is added only when a list was sent, and the Where clause
                    // below uses it only in that case.
                    if (ListaNumRegFechar.Length != 0)
                    {
                        CmdMov.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;
                    }
                    StringBuilder StrMov = new StringBuilder();
                    StrMov.AppendLine("Select MovProduto.*, IsNull(MovProdutoOutrosDados.SAFT_SerialNumber, '') as SAFT_SerialNumber, IsNull(MovProdutoOutrosDados.SAFT_ArcNo,'') as SAFT_ArcNo, isnull(MovProduto.RestNumeroPedido,'') as RestNumPed ");
                    StrMov.AppendLine("from MovProduto ");
                    StrMov.AppendLine("Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                    StrMov.AppendLine("Where MovProduto.Fechado='N' and MovProduto.AfectaCli='S+' and MovProduto.CliFor='C' ");
                    StrMov.AppendLine("and MovProduto.Terceiro=@Cliente ");
                    if (ListaNumRegFechar.Trim().Length != 0)
                    {
                        // The list holds entries such as "N12;N15;". Wrapping each NumRegisto as
                        // 'N' + number + ';' makes 12 match "N12;" while 1 does not, because "N1;"
                        // is not in the text.
                        StrMov.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                    }
                    CmdMov.CommandText = StrMov.ToString();
                    SqlDataReader DrMov = CmdMov.ExecuteReader();
                    while (DrMov.Read())
                    {
                        SqlCommand CmdNovo = new SqlCommand();
                        // Each new line is written through Trans inside the transaction, while
                        // DrMov stays open on Conn. That is why two connections are needed. The
                        // copies belong to the closing customer, whose lines the totals below read.
                        CmdNovo.Connection = Trans;
                        CmdNovo.Transaction = CtrlTrans;
                        // Each copy gets a new Identifica GUID, which ties it to its
                        // ImpostosMovProduto and MovProdutoOutrosDados rows.
                        string Identifica = Guid.NewGuid().ToString();
                        int NumRegNovo = MeteNoMovPro(CmdNovo, DrMov["Codigo"].ToString(), DrMov["Descricao"].ToString(), TipoMov, "", DestPeriodo, DestDataDoc,
                            MainMod.drDecimal(DrMov["preco"]), MainMod.drDecimal(DrMov["QuantNormal"]), DrMov["IvaTabela"].ToString(),
                            MainMod.drDecimal(DrMov["IvaTaxa"]), MainMod.drDecimal(DrMov["ValorIva"]),
                            MainMod.drDecimal(DrMov["DescontoPer1"]), MainMod.drDecimal(DrMov["DescontoPer2"]), MainMod.drDecimal(DrMov["DescontoPer3"]),
                            MainMod.drDecimal(DrMov["DescontoPerGeral"]), MainMod.drDecimal(DrMov["ValDescontoGeral"]),
                            MainMod.drDecimal(DrMov["ValDesconto1"]), MainMod.drDecimal(DrMov["ValDesconto2"]), MainMod.drDecimal(DrMov["ValDesconto3"]),
                            MainMod.drDecimal(DrMov["TotalDesconto"]), MainMod.drDecimal(DrMov["ValDespesa"]), MainMod.drDecimal(DrMov["DespesaPer"]),
                            DrMov["PVPAplicado"].ToString(), MainMod.drDecimal(DrMov["PrecoAplicado"]), MainMod.drDecimal(DrMov["PMCusto"]),
                            MainMod.drDecimal(DrMov["UPCompra"]), MainMod.drDecimal(DrMov["UPCusto"]), MainMod.drDecimal(DrMov["Portes"]),
                            CliFecha, DrMov["CliFor"].ToString(), DrMov["Unidade"].ToString(), DrMov["Vendedor"].ToString(),
                            AfectaCli, "", AfectaStk, AfectaCaixa, Modulo,
                            DrMov["TipoGuia"].ToString(), DrMov["NumGuia"].ToString(), DrMov["DataGuia"].ToString(), DrMov["ObsLinha"].ToString(),
                            DrMov["Fechado"].ToString(), DrMov["ProdDiversos"].ToString(), DrMov["Localizacao"].ToString(), DrMov["Cambio"].ToString(),
                            MainMod.drDecimal(DrMov["ValCambio"]), MainMod.drint(DrMov["Sinal"]), Utilizador, DestData,
                            DrMov["NumOrdemGuias"].ToString(), MainMod.drDecimal(DrMov["QtyBase"]), MainMod.drDecimal(DrMov["ValorIliq"]),
                            MainMod.drDecimal(DrMov["TaxaIRS"]), MainMod.drDecimal(DrMov["IncidIRS"]), MainMod.drDecimal(DrMov["ValorIRS"]),
                            MainMod.drint(DrMov["SelecFecha"]), Identifica, MainMod.drDecimal(DrMov["CalculoFacturaDesconto"]),
                            DrMov["Promocao"].ToString(), MainMod.drDecimal(DrMov["IvaCustos_Taxa"]), MainMod.drDecimal(DrMov["IvaCustos_Valor"]),
                            DrMov["IdentificaRelacionado"].ToString(), DestTipoDoc, 0, "",
                            DrMov["SAFT_SerialNumber"].ToString(), DrMov["SAFT_ArcNo"].ToString(), DrMov["RestNumPed"].ToString());
                        // Builds the replacement list in the same "N<number>;" form the CharIndex
                        // filters expect.
                        ListaNovosReg.AppendFormat("N{0};", NumRegNovo.ToString());
                    }
                    DrMov.Close();
                    // If the reader returned no lines, the list becomes empty. The totals query
                    // then drops its list filter and picks every open line of CliFecha of this
                    // type and user.
                    ListaNumRegFechar = ListaNovosReg.ToString();
                }
                else
                {
                    // Passar os movimentos para o tipo e cliente do fecho
                    SqlCommand CmdUpd = new SqlCommand();
                    // Non-guide case: the open lines are retyped in place inside the transaction.
                    // Only lines whose type equals the one picked above are moved to the new type,
                    // to CliFecha and to the current user.
                    CmdUpd.Connection = Trans;
                    CmdUpd.Transaction = CtrlTrans;
                    CmdUpd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    CmdUpd.Parameters.Add("@CliFecha", SqlDbType.VarChar, 10).Value = CliFecha;
                    CmdUpd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                    CmdUpd.Parameters.Add("@TipoOld", SqlDbType.VarChar, 3).Value = TipoAnterior;
                    CmdUpd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    // The Utilizador set here is what lets the totals query, which filters by
                    // user, find these lines.
                    if (ListaNumRegFechar.Length != 0)
                    {
                        CmdUpd.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;
                    }
                    StringBuilder StrUpd = new StringBuilder();
                    StrUpd.Append("Update MovProduto Set Tipo=@Tipo, ");
                    StrUpd.Append("Utilizador=@Utilizador, ");
                    StrUpd.Append("Terceiro=@CliFecha ");
                    StrUpd.Append("Where MovProduto.Fechado='N' and ");
                    StrUpd.Append("MovProduto.CliFor='C' ");
                    StrUpd.Append("and MovProduto.Terceiro=@Cliente and MovProduto.Tipo=@TipoOld ");
                    if (ListaNumRegFechar.Trim().Length != 0)
                    {
                        StrUpd.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");
                    }
                    CmdUpd.CommandText = StrUpd.ToString();
                    CmdUpd.ExecuteNonQuery();
                    CmdUpd.Dispose();
                }


                // Runs on Conn, outside the transaction; it reads with NoLock, so it sees the lines
                // as retyped above.
                if (!MainMod.VerLancamentosNegDoc(Conn, TipoMov, "", "C", CliFecha, true, ref MsgErro))
                {
                    Conn.Close(); Conn.Dispose();

                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_{0}", MsgErro);
                }


                // Reads with NoLock on Conn, so it sees the lines already moved to CliFecha inside
                // the uncommitted transaction. The first line's salesperson becomes the document's
                // salesperson.
                SqlCommand CSql = new SqlCommand();
                CSql.Connection = Conn;
                CSql.CommandText = @"Select Top 1 Vendedor from MovProduto With (NoLock) Where Fechado='N' and CliFor='C' and Terceiro=@Cliente";
                CSql.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                SqlDataReader DRead = CSql.ExecuteReader();
                if (DRead.Read())
                {
                    Vendedor = DRead["vendedor"].ToString();

                }
                DRead.Close();
                DRead.Dispose();
                CSql.Dispose();

                // A blank salesperson stops the closing, even though the lines have already been
                // moved; the rollback undoes that move.
                if (Vendedor.Trim() == "")
                {
                    CtrlTrans.Rollback();
                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return "exp_Não foi possível ler o vendedor dos movimentos!";
                }


                string Numero = "";
                SqlCommand CmdControl;
                SqlDataReader DrControl;

                // Takes the next number for the type and year, then checks that no MovCliente row
                // already uses it for this year. If one does, ActTipoMov advances the counter and
                // the loop tries again. It ends only when a free number is found.
                while (true)
                {


                    Numero = MainMod.ProximoNumTabTipoMov(Trans, CtrlTrans, TipoMov, DestDataDoc);

                    CmdControl = new SqlCommand();
                    CmdControl.Connection = Conn;
                    CmdControl.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                    CmdControl.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    CmdControl.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = DestPeriodo;
                    CmdControl.CommandText = "Select NumRegisto from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    DrControl = CmdControl.ExecuteReader();
                    if (!DrControl.Read())
                    {
                        break;
                    }
                    DrControl.Close();
                    DrControl.Dispose();
                    MainMod.ActTipoMov(Trans, CtrlTrans, TipoMov, Numero);
                }
                // The loop leaves the last reader open through break, so it is closed here, once a
                // free number is held.
                DrControl.Close();
                DrControl.Dispose();


                // This update runs inside the transaction, so its lock on lockfaccli is held until
                // commit or rollback. Another closing that runs the same update waits until this
                // one ends.
                SqlCommand CmdTmp = new SqlCommand();
                CmdTmp.CommandText = "update lockfaccli set tmp=1";
                CmdTmp.Connection = Trans;
                CmdTmp.Transaction = CtrlTrans;
                CmdTmp.ExecuteNonQuery();



                decimal TotalIRS = new decimal(0);
                decimal ValorIRS = new decimal(0);

                decimal TotalOutrosImpFicamDoc = new decimal(0);
                // One entry per VAT table found on the lines. The header has six rate slots, so
                // the list is later padded to six or rejected above six.
                List<MainMod.TotaisIva> TotlTxiva = new List<MainMod.TotaisIva>();
                List<int> NumRegistos = new List<int>();

                // Leitura total movimentos e update Doc
                SqlCommand CmdTotals = new SqlCommand();
                CmdTotals.Connection = Trans;
                CmdTotals.Transaction = CtrlTrans;

                StringBuilder StrCmdTotals = new StringBuilder();
                // Per line, four subqueries over ImpostosMovProduto give other taxes: those with a
                // VAT table, the VAT charged on them, those with no VAT table, and those under the
                // line's own VAT table. The last group adds to the VAT base, and the no-table
                // group adds to the document total outside VAT.
                StrCmdTotals.AppendLine("Select MovProduto.NumRegisto, MovProduto.QuantNormal, MovProduto.Preco, MovProduto.TotalDesconto, MovProduto.IvaTaxa, MovProduto.IvaTabela, ");
                StrCmdTotals.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.Identifica, MovProduto.IncidIRS, MovProduto.ValorIRS, IsNull(TabIva.MotivoIseIva,'') as MotivoIseIva, ");
                StrCmdTotals.AppendLine("IsNull((Select SUM(Imposto) ");
                StrCmdTotals.AppendLine("From ImpostosMovProduto With (NoLock) ");
                StrCmdTotals.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                StrCmdTotals.AppendLine("and ImpostosMovProduto.TabIva <> ''),0) as OutrosImpostos_ComIVA, ");
                StrCmdTotals.AppendLine("IsNull((Select SUM(ValorIva) ");
                StrCmdTotals.AppendLine("From ImpostosMovProduto With (NoLock) ");
                StrCmdTotals.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica),0) as OutrosImpostos_ValorIVA, ");
                StrCmdTotals.AppendLine("IsNull((Select SUM(Imposto) ");
                StrCmdTotals.AppendLine("From ImpostosMovProduto With (NoLock) ");
                StrCmdTotals.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                StrCmdTotals.AppendLine("and ImpostosMovProduto.TabIva = ''),0) as OutrosImpostos_SemIVA, ");
                StrCmdTotals.AppendLine("IsNull((Select SUM(Imposto) ");
                StrCmdTotals.AppendLine("From ImpostosMovProduto With (NoLock) ");
                StrCmdTotals.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                StrCmdTotals.AppendLine("and ImpostosMovProduto.TabIva = MovProduto.IvaTabela),0) as OutrosImp_IncideIva");
                StrCmdTotals.AppendLine("From MovProduto ");
                StrCmdTotals.AppendLine("Left Outer Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
                // The lines are picked by CliFecha, user, type and not closed. Both branches above
                // leave the lines they handle with exactly these values.
                StrCmdTotals.AppendLine("Where MovProduto.Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                StrCmdTotals.AppendLine("and MovProduto.Utilizador=@Utilizador ");
                StrCmdTotals.AppendLine("and MovProduto.Tipo=@Tipo ");
                if (ListaNumRegFechar.Trim() != "")
                {
                    StrCmdTotals.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                }

                CmdTotals.CommandText = StrCmdTotals.ToString();
                CmdTotals.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                CmdTotals.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;

                CmdTotals.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                // Always added, even when empty. The query refers to it only when the list filter
                // was appended.
                CmdTotals.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;

                SqlDataReader DRTot = CmdTotals.ExecuteReader();
                bool TabelaEncontrada;
                int PosTaxa;
                // Groups the lines by VAT table with a linear search; a new table gets a fresh
                // entry at the end. Rate and exemption reason are overwritten by each line, so the
                // last line of a table sets them. For example, two lines under one table with
                // ValorIliq 100 and 50 and no other taxes give Incidencia 150.
                while (DRTot.Read())
                {
                    TabelaEncontrada = false;


                    // IRS base and IRS value are summed over all lines, regardless of VAT table.
                    // ValorIRS is later taken off the document total.
                    TotalIRS += MainMod.drDecimal(DRTot["IncidIRS"]);
                    ValorIRS += MainMod.drDecimal(DRTot["ValorIRS"]);

                    PosTaxa = 0;
                    for (PosTaxa = 0; PosTaxa < TotlTxiva.Count; PosTaxa++)
                    {
                        if (TotlTxiva[PosTaxa].Tabela == DRTot["IvaTabela"].ToString())
                        {
                            TabelaEncontrada = true; break;
                        }
                    }

                    if (!TabelaEncontrada)
                    {
                        MainMod.TotaisIva NovoIva = new MainMod.TotaisIva();
                        TotlTxiva.Add(NovoIva);
                        PosTaxa = TotlTxiva.Count - 1;
                    }
                    TotlTxiva[PosTaxa].Tabela = DRTot["IvaTabela"].ToString();
                    TotlTxiva[PosTaxa].MotivoIse = DRTot["MotivoIseIva"].ToString();
                    TotlTxiva[PosTaxa].Taxa = MainMod.drDecimal(DRTot["IvaTaxa"]);

                    TotlTxiva[PosTaxa].Incidencia = TotlTxiva[PosTaxa].Incidencia + MainMod.drDecimal(DRTot["ValorIliq"]) + MainMod.drDecimal(DRTot["OutrosImp_IncideIva"]);
                    TotlTxiva[PosTaxa].Desconto = TotlTxiva[PosTaxa].Desconto + MainMod.drDecimal(DRTot["TotalDesconto"]);
                    TotlTxiva[PosTaxa].Valor = TotlTxiva[PosTaxa].Valor + MainMod.drDecimal(DRTot["ValorIva"]) + MainMod.drDecimal(DRTot["OutrosImpostos_ValorIVA"]); 
                    // The line numbers are collected here because the updates that close them run
                    // only after DRTot, open on the same Trans connection, is closed.
                    NumRegistos.Add(MainMod.drint(DRTot["NumRegisto"]));

                    TotalOutrosImpFicamDoc += MainMod.drDecimal(DRTot["OutrosImpostos_SemIVA"]);
                }
                DRTot.Close();
                DRTot.Dispose();


                // Any table with a zero rate must carry an exemption reason. Entries with an empty
                // table code are skipped.
                for (PosTaxa = 0; PosTaxa < TotlTxiva.Count; PosTaxa++)
                {
                    if (!TotlTxiva[PosTaxa].Tabela.Equals(""))
                    {
                        if (TotlTxiva[PosTaxa].Taxa == new decimal(0))
                        {
                            if (TotlTxiva[PosTaxa].MotivoIse.Trim().Equals(""))
                            {
                                CtrlTrans.Rollback();
                                CmdTmp.Dispose();

                                Conn.Close(); Conn.Dispose();
                                Trans.Close(); Trans.Dispose();

                                return string.Format("exp_Motivo de Isenção não preechido!\r\nFeche o documento no computador que tem o Dalnefen em Execução!");
                            }
                        }
                    }
                }



                CmdTotals.Parameters.Clear();
                CmdTotals.Transaction = CtrlTrans;
                CmdTotals.Parameters.Add("@NumRegisto", SqlDbType.Int);
                CmdTotals.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                CmdTotals.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DestDataDoc;
                CmdTotals.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = DestPeriodo;
                CmdTotals.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                CmdTotals.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                // One round per collected line: the line is marked closed ('S') and gets the
                // document number, date and year. Its other-taxes and extra-data rows, found
                // through the line's Identifica, get the same type, number and year.
                foreach (int iNumRegisto in NumRegistos)
                {
                    CmdTotals.Parameters["@NumRegisto"].Value = iNumRegisto;
                    CmdTotals.CommandText = "Update MovProduto Set Utilizador=@Utilizador, Tipo=@Tipo, Fechado='S', Numero=@Numero, Data=@Data, Ano=@Ano Where NumRegisto=@NumRegisto";
                    CmdTotals.ExecuteNonQuery();
                    CmdTotals.CommandText = "Update ImpostosMovProduto Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where Identifica = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    CmdTotals.ExecuteNonQuery();
                    CmdTotals.CommandText = "Update MovProdutoOutrosDados Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where IdentificaMP = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    CmdTotals.ExecuteNonQuery();
                }

                // Completa com taxas e bases de IVA vazias as necessárias
                if (TotlTxiva.Count < 6)
                {
                    int TotNumTx = TotlTxiva.Count;

                    for (PosTaxa = 0; PosTaxa < 6 - TotNumTx; PosTaxa++)
                    {
                        TotlTxiva.Add(new MainMod.TotaisIva());
                    }
                }

                // Only a document with more than six distinct VAT tables gets here, since padding
                // adds entries only below six. The lines already marked closed are undone by the
                // rollback.
                if (TotlTxiva.Count > 6)
                {
                    CtrlTrans.Rollback();
                    CmdTmp.Dispose();

                    Conn.Close(); Conn.Dispose();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_Documento com mais do que seis taxas de IVA!\r\nPara poder encerrar tem que separar os produtos por vários documentos!");
                }

                if (!CheckMudaIva(CmdTotals, DestDataDoc, TipoMov, Numero, Cliente, Utilizador,  ListaNumRegFechar, false))
                {
                    CtrlTrans.Rollback();
                    CmdTotals.Dispose();

                    Conn.Close(); Conn.Dispose();
                    Trans.Close(); Trans.Dispose();

                    return string.Format("exp_Existem alterações do IVA pendentes\r\nFeche o documento no Verb@!");
                }


                // With FormulaIva 1, VAT is recomputed per table from the summed base instead of
                // the sum of line VAT. For example, base 100, discount 10 and rate 23 give (100 −
                // 10) × 0.23 = 20.70 before rounding.
                if (FormulaIva == 1)
                {
                    for (PosTaxa = 0; PosTaxa < TotlTxiva.Count; PosTaxa++)
                    {
                        TotlTxiva[PosTaxa].Valor = (TotlTxiva[PosTaxa].Incidencia - TotlTxiva[PosTaxa].Desconto) *
                            (TotlTxiva[PosTaxa].Taxa / 100);

                        TotlTxiva[PosTaxa].Valor = MainMod.Arredonda_Valores(Conn, "C", CliFecha,
                            TotlTxiva[PosTaxa].Valor, MainMod.TipoArredondamento.Valor_IVA, CasaDecimal, false);
                    }
                }

                decimal TotalDocumento = new decimal(0);
                decimal TotalIliquido = new decimal(0);
                decimal TotalIva = new decimal(0);
                decimal TotalDesconto = new decimal(0);
                decimal ValCarregado = new decimal(0);
                DateTime DataVenc;
                // Sums all six slots. Padded slots hold TotaisIva's default values.
                for (PosTaxa = 0; PosTaxa < TotlTxiva.Count; PosTaxa++)
                {
                    TotalIliquido += TotlTxiva[PosTaxa].Incidencia;
                    TotalDesconto += TotlTxiva[PosTaxa].Desconto;
                    TotalIva += TotlTxiva[PosTaxa].Valor;
                }

                // Each total is rounded on its own, with the customer's rounding rule for that
                // kind of total and the decimal places from ParamGeral.
                TotalIliquido = MainMod.Arredonda_Valores(Conn, "C", CliFecha, TotalIliquido, MainMod.TipoArredondamento.Total_Iliquido, CasaDecimal, false);
                TotalDesconto = MainMod.Arredonda_Valores(Conn, "C", CliFecha, TotalDesconto, MainMod.TipoArredondamento.Total_Desconto, CasaDecimal, false);
                TotalIva = MainMod.Arredonda_Valores(Conn, "C", CliFecha, TotalIva, MainMod.TipoArredondamento.Total_IVA, CasaDecimal, false);


                // Base minus discount, plus VAT, minus IRS withheld, plus taxes with no VAT table.
                // For example, 100 − 10 + 20.70 − 0 + 0 = 110.70, which is then rounded again as a
                // grand total.
                TotalDocumento = (TotalIliquido - TotalDesconto) + TotalIva - ValorIRS + TotalOutrosImpFicamDoc;
                TotalDocumento = MainMod.Arredonda_Valores(Conn, "C", CliFecha, TotalDocumento, MainMod.TipoArredondamento.Total_Total, CasaDecimal, false);

                // When AfectaCli does not start with "S", the whole total is carried to the
                // customer's account and falls due CondPagamento days after the document date.
                // With CondPag 30, the due date is 30 days later, stored as yyyy-MM-dd.
                if (AfectaCli.Substring(0, 1) != "S")
                {
                    ValCarregado = TotalDocumento;
                    DataVenc = DateTime.Parse(DestDataDoc);
                    DataPag = DataVenc.AddDays(CondPagamento).ToString("yyyy-MM-dd");
                }
                else
                {
                    CondPagamento = 0;
                    DataPag = "";
                }

                // Runs only when the series asked for a taxable-person value. It checks the series
                // limits against the six VAT tables and the total, and may rewrite SujeitoPassivo
                // and MsgErro.
                if (PedeSujeitoPassivo)
                {
                    // Ver se pode gravar na série
                    if (!MainMod.CheckLimitesFS(Conn, TipoMov, CliFecha, TotlTxiva[0].Tabela,
                        TotlTxiva[1].Tabela, TotlTxiva[2].Tabela, TotlTxiva[3].Tabela, TotlTxiva[4].Tabela,
                        TotlTxiva[5].Tabela, TotalDocumento, ref SujeitoPassivo, ref MsgErro))
                    {
                        CtrlTrans.Rollback();

                        Trans.Close(); Trans.Dispose();
                        Conn.Close(); Conn.Dispose();

                        return string.Format("exp_{0}", MsgErro);
                    }
                }

                    // A zero total is refused after every total and limit check, so no number or
                    // hash is spent on an empty document.
                    if (TotalDocumento == new decimal(0))
                {
                    CtrlTrans.Rollback();

                    Trans.Close(); Trans.Dispose();
                    Conn.Close(); Conn.Dispose();

                    return string.Format("exp_Total Documento Igual a Zero!");
                }


                // Hash
                string Hash = "";
                string HashChar = "";
                int KeyVersion = 0;
                string NumDocAT = "";
                // The AT document number and the hash are built only now, because both depend on
                // the final number, the date and the total. The hash also takes the full server
                // timestamp and the key passed as keyp.
                NumDocAT = MainMod.GetNumDocAT(SAFT_Classif, TipoMov, Numero, DestDataDoc, QRCode_AnoIniValidaSeries);
                MainMod.GeraHash(Trans, CtrlTrans, keyp, TipoMov, Numero, DestDataDoc, DestData, TotalDocumento, ValorIRS, "C", "",
                    "", out Hash, out KeyVersion, out HashChar, NumDocAT);

                // When AfectaCli starts with "S", the due date becomes the document date with zero
                // days. ValCarregado stays zero, so nothing is carried to the account.
                if (AfectaCli.StartsWith("S"))
                {
                    DataPag = DestDataDoc;
                    CondPagamento = 0;
                }

                // A zero or empty amount from the caller is read as payment of the full total.
                if (ValorDadoPago == new decimal(0)) { ValorDadoPago = TotalDocumento; }
                // Writes the document header inside the transaction. Slots one to four are passed
                // in one group and slots five and six near the end, each with base, discount, VAT,
                // rate, table and exemption reason.
                MeteNoMovCli(Trans, CtrlTrans, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal,
                    CliFechaCodPostal, CliFechaDefere, CliFechaContrib, DestDataDoc, TipoMov, Numero, DestPeriodo,
                    Vendedor, CondPagamento, DataPag, new decimal(0), new decimal(0), TotalIliquido, TotalIva, TotalDocumento,
                    ValCarregado, ValorDadoPago, AfectaCli, Modulo, CliPagaComo, TotlTxiva[0].Incidencia,
                    TotlTxiva[1].Incidencia, TotlTxiva[2].Incidencia, TotlTxiva[3].Incidencia,
                    TotlTxiva[0].Desconto, TotlTxiva[1].Desconto, TotlTxiva[2].Desconto, TotlTxiva[3].Desconto,
                    TotlTxiva[0].Valor, TotlTxiva[1].Valor, TotlTxiva[2].Valor, TotlTxiva[3].Valor,
                    TotlTxiva[0].Taxa, TotlTxiva[1].Taxa, TotlTxiva[2].Taxa, TotlTxiva[3].Taxa,
                    TotlTxiva[0].Tabela, TotlTxiva[1].Tabela, TotlTxiva[2].Tabela, TotlTxiva[3].Tabela, "",
                    Observacoes, gCambioD, new decimal(1), Utilizador, DestData, TotalDesconto,
                    LocalCarga, LocalDescarga, new decimal(0), "", "", "", TotalIRS, ValorIRS, CaixaUtil,
                    new decimal(0), new decimal(0), new decimal(0), new decimal(0), "000", "",
                    CliFechaPais, new decimal(0), new decimal(0), new decimal(0), Hash, KeyVersion, HashChar,
                    Versao, "", new decimal(0),
                    TotlTxiva[0].MotivoIse, TotlTxiva[1].MotivoIse, TotlTxiva[2].MotivoIse, TotlTxiva[3].MotivoIse,
                    SujeitoPassivo, TipoRetencao, MotivoRetencao, stsCae, SaftIvaIseRegiao, AfectaCaixa, TipoMovClassifica, NumDocAT,
                    FormulaCalcCambioB, keyp,
                    ContribuinteEmpresa, TotlTxiva[4].Incidencia, TotlTxiva[4].Desconto, TotlTxiva[4].Valor, TotlTxiva[4].Taxa, TotlTxiva[4].Tabela, new decimal(0), TotlTxiva[4].MotivoIse,
                    TotlTxiva[5].Incidencia, TotlTxiva[5].Desconto, TotlTxiva[5].Valor, TotlTxiva[5].Taxa, TotlTxiva[5].Tabela, new decimal(0), TotlTxiva[5].MotivoIse, "");

                
                // The result is not used, but the call writes inside the transaction and
                // comes after the movement row exists.
                MainMod.GeraHashElsif(Trans, CtrlTrans, sqlServer, dbName, uid, pwd, TipoMov, Numero, DestPeriodo, Versao, true);

                // Advances the type's counter past the number just used, so the next closing
                // starts after it.
                MainMod.ActTipoMov(Trans, CtrlTrans, TipoMov, Numero);

                // Resets the flag before commit. The lock taken by the earlier update is released
                // only at commit.
                CmdTmp.CommandText = "update lockfaccli set tmp=0";
                CmdTmp.ExecuteNonQuery();

                // Until this point every write is undone by the rollbacks above. After it, the
                // lines, the header, the counter and the hash chain are all stored together.
                CtrlTrans.Commit();

                // For example, type "FT", number "15" and the document date give "FT;15;" followed
                // by the date in the server's format. The caller can tell this from an error
                // because it does not start with "exp_".
                CodRetorno = string.Format("{0};{1};{2}", TipoMov, Numero, DestDataDoc);
            }
            catch (Exception ex)
            {
                // Catches anything thrown after BeginTransaction, including failed reads and
                // writes in the helpers. The error text is returned with the "exp_" prefix like
                // the other failures.
                if (CtrlTrans != null) { CtrlTrans.Rollback(); }

                Trans.Close(); Trans.Dispose();
                Conn.Close(); Conn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            // Reached only after a commit. Both connections are released before the result is
            // returned.
            Trans.Close(); Trans.Dispose();
            Conn.Close(); Conn.Dispose();

            return CodRetorno;
        }
        
    }
}
