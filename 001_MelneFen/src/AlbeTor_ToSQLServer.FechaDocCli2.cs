/*
 * Closes a client's open product lines into one numbered document of type TipoMov and writes its
 * header through MeteNoMovCli. It returns "TipoMov;Numero;Date" on success, or a text starting
 * with "exp_" on any refusal or error. Three connections are used: con holds the single
 * transaction and the writes made here, con2 does reads and lookups outside it, and con3 is only
 * handed to UpdateValoresNaLinha. Checks on the licence, date, settings, user, client and movement
 * type run first. Then the requested lines are split or retyped, totalled per VAT table, closed,
 * numbered, hashed and committed, and every exit after BeginTransaction rolls back unless the
 * commit is reached.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        /// <summary>
        /// The four connection arguments build each connection string and are also passed to the
        /// licence, hash-check and payment helpers. ListaNumRegQuantFechar holds entries separated
        /// by ';', each being a one-character prefix, a line number, ':' and a quantity. Entregou,
        /// iSujeitoPassivo and iRGPD_Value arrive as text and are parsed inside. Observacoes,
        /// CliFecha, Cliente and the other text arguments are used without a null test, so they
        /// must not be null; only iMbWayTlm and iSetRGPD are tested for null.
        /// </summary>
        public string FechaDocCli2(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegQuantFechar, string iSujeitoPassivo, string iSetRGPD, string iRGPD_Value, string iMbWayTlm)
        {
            // result stays empty until the commit sets it; every refusal returns its own message
            // early instead of going through it.
            string result = "";
            //
            Observacoes = Observacoes.Replace("<@rn>", "\r\n");
            //
            if (iMbWayTlm == null) iMbWayTlm = "";
            //
            if (CliFecha.Trim() == "") CliFecha = Cliente;
            if (CliFecha.Trim() == "") return "exp_Não definiu o Cliente";
            //
            int sujeitoPassivo = MainMod.drint(iSujeitoPassivo);
            //
            SqlConnection con = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection con2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection con3 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                // If any open fails, the message of the exception is returned with the exp_ prefix
                // and nothing has been read or written yet.
                con.Open();
                con2.Open();
                con3.Open();
            }
            catch (Exception ex)
            {
                con.Close();
                con2.Close();
                return string.Format("exp_{0}", ex.Message);
            }
            // pedeSujeitoPassivo is filled by reference and kept until after the totals, where it
            // decides whether CheckLimitesFS runs; the return value gates the -1 check just below.
            bool pedeSujeitoPassivo = false;
            if (MainMod.VerSePedeSujeitoPassivo(con, TipoMov, ref pedeSujeitoPassivo))
            {
                if (MainMod.drint(iSujeitoPassivo) == -1)
                {
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return "exp_Sujeito Passivo de IVA não definido;";
                }
            }
            // msgErro is reused by several helpers below as the text returned after exp_ when they
            // fail.
            string msgErro = "";
            string saftClassifica = "";
            // The year passed is the first four characters of the server date read on con2.
            // ValidaTipoClassifica fills msgErro on failure and saftClassifica on success, and the
            // classification is later handed to GetNumDocAT.
            if (!MainMod.ValidaTipoClassifica(con, TipoMov, MainMod.GetServerData(con2, false).Substring(0, 4), ref msgErro, ref saftClassifica))
            {
                con.Close();
                con.Dispose();
                con2.Close();
                con2.Dispose();
                con3.Close();
                con3.Dispose();
                return string.Format("exp_{0}", msgErro);
            }
            // An empty classification or "@@@" means the type has none, and such documents
            // cannot be closed here.
            if (saftClassifica.Equals("") || saftClassifica.Equals("@@@"))
            {
                con.Close();
                con.Dispose();
                con2.Close();
                con2.Dispose();
                con3.Close();
                con3.Dispose();
                return "exp_Documentos sem classificação para SAF-T PT não podem ser encerrados pelo Verb@ Pad.\r\nEncerre o documento no Verb@.";
            }

            // The licence is loaded from MainMod.assembly and read with Init_NaoGasta, which must
            // return exactly 1; any other value ends the call before the transaction starts.
            CAlbeTorLic cAlbeTorLic = new CAlbeTorLic();
            cAlbeTorLic.LoadAss(MainMod.assembly);
            int licResult = cAlbeTorLic.Init_NaoGasta(sqlServer, dbName, uid, pwd);
            if (licResult != 1)
            {
                con2.Close();
                con2.Dispose();
                result = "exp_Falha na Leitura do Licenciamento.";
                return result;
            }
            // The contract end date is read by position as year (characters 0 to 3), month (5 and
            // 6) and day (8 and 9). Forty-five days are added, and the result is written back zero
            // padded so that the plain string comparison with dataDoc below orders dates
            // correctly: month 3 becomes "03", because "3" would sort after "10".
            string data = cAlbeTorLic.getDataExpiraContrato();
            DateTime dtData = new DateTime(MainMod.drint(data.Substring(0, 4)), MainMod.drint(data.Substring(5, 2)), MainMod.drint(data.Substring(8, 2)));
            dtData = dtData.AddDays(45.0);
            data = string.Format("{0}-{1}-{2}", dtData.Year, MainMod.Zerar(dtData.Month.ToString(), 2, "0"), MainMod.Zerar(dtData.Day.ToString(), 2, "0"));
            // Kept null until BeginTransaction succeeds, so the outer catch only rolls back a
            // transaction that exists.
            SqlTransaction sqlTransaction = null;
            try
            {
                // The transaction belongs to con only; anything read on con2 or con3 runs outside
                // it.
                sqlTransaction = con.BeginTransaction();
                SqlDataReader sqlDataReader;
                string vendedor = "";
                string dataHoraServidor = "";
                string dataDoc = "";
                string anoDoc = "";
                string horaServidor = "";
                int diversos = 0;
                int formulaIva = 0;
                int condPag = 0;
                string dataVencimento = "";
                string tipoRetencao = "";
                string motivoRetencao = "";
                string empCAE = "";
                string ivaIseRegiao = "";
                string anoIniValidaSeries = "";
                string anoIniQRCode = "";
                // A zero amount delivered, including a blank or unparsable Entregou, is replaced
                // by the document total just before the header is written.
                decimal valorEntregue = 0m;
                valorEntregue = MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(Entregou));
                // The document date and year are cut from the server's date and time text, so the
                // caller cannot choose the document date. The date is handled as text of the form
                // year-month-day in every comparison below.
                dataHoraServidor = MainMod.GetServerData(con2, true);
                dataDoc = dataHoraServidor.Substring(0, 10);
                anoDoc = dataHoraServidor.Substring(0, 4);
                horaServidor = dataHoraServidor.Substring(11, 0);
                if (dataDoc.Trim() == "")
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não foi possível recolher a data {0}", dataHoraServidor);
                }
                // A document date past the contract end plus 45 days is refused, using the padded
                // text built above.
                if (dataDoc.CompareTo(data) > 0)
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    result = string.Format("exp_Não pode emitir documentos após a data de expiração do contrato {0}", dataHoraServidor);
                    return result;
                }
                // A blank Cliente gets past the first test when CliFecha was given, and is refused
                // here instead.
                if (Cliente.Trim() == "")
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return "exp_Cliente não definido!";
                }
                if (CliFecha.Trim() == "") CliFecha = Cliente;
                // VerDatas on con2 must accept the server date; a false result is refused with the
                // date and time in the message.
                if (!MainMod.VerDatas(con2, dataDoc))
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Data inválida {0}", dataHoraServidor);
                }
                int casaDec = 0;
                int casaDecPreco = 0;
                string guiaTransp = "N";
                string cambiodef = "";
                int permiteDocZero = 0;
                bool tipoGuiaTransporte = false;
                string empVersao = "";
                int empFormulaCalcCambioB = 0;
                string empContribuinte = "";
                // cmdParam reads three setting tables in turn on con2, reusing one command and one
                // reader variable. A missing ParamGeral row stops the call, while missing
                // Actualiza or ParamGeralDiv rows only leave empVersao, anoIniValidaSeries and
                // anoIniQRCode empty.
                SqlCommand cmdParam = new SqlCommand();
                cmdParam.Connection = con2;
                cmdParam.CommandText = "Select CasaDec, CasaDecPreco, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE, FormulaCalcCambioB, ContribuinteEmpresa from ParamGeral";
                try
                {
                    sqlDataReader = cmdParam.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        casaDec = MainMod.drint(sqlDataReader["CasaDec"]);
                        casaDecPreco = MainMod.drint(sqlDataReader["CasaDecPreco"]);
                        cambiodef = sqlDataReader["cambiodef"].ToString();
                        // Loading and unloading places given by the caller win; blank ones take
                        // the defaults stored in ParamGeral.
                        if (LocalCarga.Trim().Length == 0) LocalCarga = sqlDataReader["LocalCarga"].ToString();
                        if (LocalDescarga.Trim().Length == 0) LocalDescarga = sqlDataReader["LocalDescarga"].ToString();
                        ivaIseRegiao = sqlDataReader["Saft_IvaIseRegiao"].ToString();
                        empCAE = sqlDataReader["Cae"].ToString();
                        empFormulaCalcCambioB = MainMod.drint(sqlDataReader["FormulaCalcCambioB"]);
                        empContribuinte = sqlDataReader["ContribuinteEmpresa"].ToString();
                    }
                    else
                    {
                        sqlTransaction.Rollback();
                        sqlDataReader.Close();
                        sqlDataReader.Dispose();
                        cmdParam.Dispose();
                        con.Close();
                        con.Dispose();
                        con2.Close();
                        con2.Dispose();
                        con3.Close();
                        con3.Dispose();
                        return "exp_Falha ao Ler Configurações";
                    }
                    // Each reader is closed before the command runs again, because a SqlConnection
                    // allows only one open data reader at a time unless multiple active result
                    // sets are enabled.
                    sqlDataReader.Close();
                    cmdParam.Parameters.Clear();
                    cmdParam.CommandText = "Select Versao from Actualiza";
                    sqlDataReader = cmdParam.ExecuteReader();
                    if (sqlDataReader.Read()) empVersao = sqlDataReader["Versao"].ToString();
                    sqlDataReader.Close();
                    cmdParam.Parameters.Clear();
                    cmdParam.CommandText = "Select QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode from ParamGeralDiv";
                    sqlDataReader = cmdParam.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        anoIniValidaSeries = sqlDataReader["QRCode_AnoIniValidaSeries"].ToString();
                        anoIniQRCode = sqlDataReader["QRCode_AnoIniQRCode"].ToString();
                    }
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                }
                catch (Exception ex)
                {
                    cmdParam.Dispose();
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_{0}", ex.Message);
                }
                cmdParam.Dispose();
                // The user's row gives GuiaTransp, a movement type code compared with TipoMov
                // below, Caixa, passed on to MeteNoMovCli, and PermiteDocZero, which decides
                // whether a zero total may be closed. A user without a row is refused.
                string caixaUtil = "";
                SqlCommand cmdUtil = new SqlCommand();
                cmdUtil.Connection = con2;
                try
                {
                    // The user code parameter is two characters wide, the same size used for every
                    // later Utilizador parameter.
                    cmdUtil.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmdUtil.CommandText = "Select GuiaTransp, Caixa, PermiteDocZero from UtilConfGeral Where Utilizador=@Utilizador";
                    sqlDataReader = cmdUtil.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        guiaTransp = sqlDataReader["GuiaTransp"].ToString();
                        caixaUtil = sqlDataReader["Caixa"].ToString();
                        permiteDocZero = MainMod.drint(sqlDataReader["PermiteDocZero"]);
                    }
                    else
                    {
                        sqlDataReader.Close();
                        sqlDataReader.Dispose();
                        sqlTransaction.Rollback();
                        cmdUtil.Dispose();
                        con.Close();
                        con.Dispose();
                        con2.Close();
                        con2.Dispose();
                        con3.Close();
                        con3.Dispose();
                        return "exp_Falha ao Ler Configurações do Utilizador";
                    }
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                }
                catch (Exception ex)
                {
                    cmdUtil.Dispose();
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_{0}", ex.Message);
                }
                // tipoGuiaTransporte is set only when the movement type equals the user's
                // GuiaTransp type. This changes how lines are found and split.
                if (TipoMov == guiaTransp)
                {
                    tipoGuiaTransporte = true;
                }
                // The client record is read for CliFecha, the issuing client, not for Cliente.
                // When no row exists, the caller's values stay as given, and the taxpayer number
                // test below decides whether the call goes on.
                SqlCommand cmdCliente = new SqlCommand();
                cmdCliente.Connection = con2;
                cmdCliente.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                StringBuilder sqlCliente = new StringBuilder();
                sqlCliente.Append("Select Codigo, Descricao, Deferencia, Morada, Local, CodPost, Diversos, ");
                sqlCliente.Append("Clientes.FormulaIva, Clientes.CondPag, Clientes.PagaComo, Clientes.Contribuinte, Clientes.TipoRetencao, Clientes.MotivoRetencao ");
                sqlCliente.Append("from Clientes Where Codigo=@Cliente");
                cmdCliente.CommandText = sqlCliente.ToString();
                sqlDataReader = cmdCliente.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    // Diversos, FormulaIva, CondPag and the withholding fields come only from the
                    // record; PagaComo from the record fills a blank caller value.
                    diversos = MainMod.drint(sqlDataReader["Diversos"]);
                    formulaIva = MainMod.drint(sqlDataReader["FormulaIva"]);
                    condPag = MainMod.drint(sqlDataReader["CondPag"]);
                    tipoRetencao = sqlDataReader["TipoRetencao"].ToString();
                    motivoRetencao = sqlDataReader["MotivoRetencao"].ToString();
                    if (CliPagaComo.Trim() == "") CliPagaComo = sqlDataReader["PagaComo"].ToString();
                    // With Diversos equal to 1, caller values win and only blank ones are filled
                    // from the record. Otherwise the record always replaces them, so an address
                    // typed by the caller for an ordinary client is ignored.
                    if (diversos == 1)
                    {
                        if (CliFechaDesc.Trim() == "") CliFechaDesc = sqlDataReader["Descricao"].ToString();
                        if (CliFechaMorada.Trim() == "") CliFechaMorada = sqlDataReader["Morada"].ToString();
                        if (CliFechaLocal.Trim() == "") CliFechaLocal = sqlDataReader["Local"].ToString();
                        if (CliFechaCodPostal.Trim() == "") CliFechaCodPostal = sqlDataReader["CodPost"].ToString();
                        if (CliFechaDefere.Trim() == "") CliFechaDefere = sqlDataReader["Deferencia"].ToString();
                        if (CliFechaContrib.Trim() == "") CliFechaContrib = sqlDataReader["Contribuinte"].ToString();
                    }
                    else
                    {
                        CliFechaDesc = sqlDataReader["Descricao"].ToString();
                        CliFechaMorada = sqlDataReader["Morada"].ToString();
                        CliFechaLocal = sqlDataReader["Local"].ToString();
                        CliFechaCodPostal = sqlDataReader["CodPost"].ToString();
                        CliFechaDefere = sqlDataReader["Deferencia"].ToString();
                        CliFechaContrib = sqlDataReader["Contribuinte"].ToString();
                    }
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                // The taxpayer number is the only client field that must be filled; the blank
                // name, address and locality get "Desconhecido" below, and a blank postal code
                // gets ten zeros.
                if (CliFechaContrib.Trim() == "")
                {
                    sqlTransaction.Rollback();
                    con2.Close();
                    con2.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Contribuinte não definido para o Cliente {0}", CliFechaDesc);
                }
                if (CliFechaDesc.Trim().Length == 0) CliFechaDesc = "Desconhecido";
                if (CliFechaMorada.Trim().Length == 0) CliFechaMorada = "Desconhecido";
                if (CliFechaLocal.Trim().Length == 0) CliFechaLocal = "Desconhecido";
                if (CliFechaCodPostal.Trim().Length == 0) CliFechaCodPostal = "0000000000";
                // TipoAnt becomes the type of one open line of Cliente. The retyping update
                // further down only touches lines whose type equals TipoAnt, so open lines of any
                // other type are left out of the document.
                string TipoAnt = "";
                string modulo = "";
                string AfectaCli = "";
                string AfectaCaixa = "";
                string AfectaBan = "";
                string afectaStk = "";
                string tipoMovClassifica = "";
                SqlCommand cmdTipo = new SqlCommand();
                cmdTipo.Connection = con2;
                cmdTipo.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                StringBuilder sqlTipo = new StringBuilder();
                sqlTipo.Append("Select Top 1 Tipo ");
                sqlTipo.Append("from MovProduto With (NoLock) ");
                sqlTipo.Append("Where Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                // Except for the transport-guide type, only open lines marked S+ are considered.
                if (!tipoGuiaTransporte) sqlTipo.Append("and AfectaCli='S+' ");
                cmdTipo.CommandText = sqlTipo.ToString();
                sqlDataReader = cmdTipo.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    TipoAnt = sqlDataReader["tipo"].ToString();
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    cmdTipo.Dispose();
                    con2.Close();
                    con2.Dispose();
                    sqlTransaction.Rollback();
                    sqlTransaction.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não foram encontrados lançamentos para este cliente {0}", Cliente);
                }
                sqlDataReader.Close();
                cmdTipo.Parameters.Clear();
                // The TabTipoMov row supplies the module, the Afecta flags and the classification.
                // The first character of AfectaCli later decides the due date and the pending
                // value, and AfectaCaixa and the classification are passed to MeteNoMovCli.
                cmdTipo.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                cmdTipo.CommandText = "Select Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica from TabTipoMov Where Codigo=@TipoMov";
                sqlDataReader = cmdTipo.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    modulo = sqlDataReader["Modulo"].ToString();
                    AfectaCli = sqlDataReader["AfectaCli"].ToString();
                    AfectaCaixa = sqlDataReader["AfectaCaixa"].ToString();
                    AfectaBan = sqlDataReader["AfectaBan"].ToString();
                    afectaStk = sqlDataReader["AfectaStk"].ToString();
                    tipoMovClassifica = sqlDataReader["TipoMovClassifica"].ToString();
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    cmdTipo.Dispose();
                    con2.Close();
                    con2.Dispose();
                    sqlTransaction.Rollback();
                    sqlTransaction.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não foi possível ler a configuração do tipo {0}", TipoMov);
                }
                sqlDataReader.Close();
                cmdTipo.Dispose();
                // dataDoc is compared as text against fixed cutoffs: classification DC is refused
                // from one cutoff on, and the classifications CM, CC, FO, NE, OU, OR and PF are
                // refused up to an earlier one.
                if (dataDoc.CompareTo("2017-07-01") >= 0 && tipoMovClassifica.Equals("DC"))
                {
                    con2.Close();
                    con2.Dispose();
                    sqlTransaction.Rollback();
                    sqlTransaction.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não pode encerrar documentos de conferência com data posterior a 01/07/2017.\r\nTipo de Movimento: {0}", TipoMov);
                }
                if (dataDoc.CompareTo("2016-12-31") <= 0 && (tipoMovClassifica.Equals("CM") || tipoMovClassifica.Equals("CC") || tipoMovClassifica.Equals("FO") || tipoMovClassifica.Equals("NE") || tipoMovClassifica.Equals("OU") || tipoMovClassifica.Equals("OR") || tipoMovClassifica.Equals("PF")))
                {
                    con2.Close();
                    con2.Dispose();
                    sqlTransaction.Rollback();
                    sqlTransaction.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Este documento só é válido a partir de 01/01/2017.\r\nTipo de Movimento: {0}", TipoMov);
                }
                List<NrQuant> listaNrQuant = new List<NrQuant>();
                StringBuilder listaNumReg = new StringBuilder();
                string[] linhasFechar = ListaNumRegQuantFechar.Split(";".ToCharArray());
                for (int idx = 0; idx < linhasFechar.Length; idx++)
                {
                    if (linhasFechar[idx].Trim().Length != 0)
                    {
                        string[] campos = linhasFechar[idx].Split(":".ToCharArray());
                        decimal quant = MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(campos[1]));
                        if (quant != 0m)
                        {
                            NrQuant nrQuant = new NrQuant();
                            nrQuant.numRegisto = MainMod.drint(campos[0].Substring(1));
                            nrQuant.quantNormal = quant;
                            listaNrQuant.Add(nrQuant);
                            listaNumReg.AppendFormat("N{0};", nrQuant.numRegisto.ToString());
                        }
                    }
                }
                StringBuilder sqlLinhas = new StringBuilder();
                sqlLinhas.Append("Select NumRegisto, QuantNormal from MovProduto ");
                sqlLinhas.Append("Where Fechado='N' and AfectaCli='S+' and CliFor='C' ");
                sqlLinhas.Append("and Terceiro=@Cliente ");
                sqlLinhas.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");
                SqlCommand cmdLinhas = new SqlCommand();
                cmdLinhas.Connection = con2;
                cmdLinhas.CommandText = sqlLinhas.ToString();
                cmdLinhas.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                cmdLinhas.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = listaNumReg.ToString();
                // The reader runs on con2 outside the transaction and only marks duplica on
                // entries of listaNrQuant; nothing is written here.
                sqlDataReader = cmdLinhas.ExecuteReader();
                // This decides which requested lines must be split. For the transport-guide type,
                // every found line is copied. Otherwise a line is copied only when the requested
                // quantity differs from its open quantity. Requested numbers that are not open,
                // not S+ or not this client's are never marked.
                while (sqlDataReader.Read())
                {
                    foreach (NrQuant nrQuant in listaNrQuant)
                    {
                        if (nrQuant.numRegisto == MainMod.drint(sqlDataReader["NumRegisto"]))
                        {
                            if (tipoGuiaTransporte)
                            {
                                nrQuant.duplica = true;
                            }
                            else if (MainMod.drDecimal(sqlDataReader["QuantNormal"]) != nrQuant.quantNormal)
                            {
                                nrQuant.duplica = true;
                            }
                            break;
                        }
                    }
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                // The column lists of both tables are read once and reused by DuplicateRecord for
                // every copied line.
                string colunasMovProduto = MainMod.getColumnNamesFromTable(con2, "MovProduto");
                string colunasOutrosDados = MainMod.getColumnNamesFromTable(con2, "MovProdutoOutrosDados");
                // Both copy commands run on con inside the transaction. Their parameter objects
                // are created once and get new values for each line that is copied.
                SqlCommand cmdDuplica = new SqlCommand();
                cmdDuplica.Connection = con;
                cmdDuplica.Parameters.Add("@NumRegisto", SqlDbType.BigInt);
                cmdDuplica.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
                cmdDuplica.Parameters.Add("@IdentificaRelacionado", SqlDbType.VarChar, 50);
                cmdDuplica.Transaction = sqlTransaction;
                SqlCommand cmdDuplicaOutros = new SqlCommand();
                cmdDuplicaOutros.Connection = con;
                cmdDuplicaOutros.Parameters.Add("@NumRegisto", SqlDbType.BigInt);
                cmdDuplicaOutros.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
                cmdDuplicaOutros.Parameters.Add("@IdentificaNew", SqlDbType.VarChar, 50);
                cmdDuplicaOutros.Transaction = sqlTransaction;
                // CarregaValoresDaLinha loads the values of the requested lines named in the list
                // string, using the decimal places read earlier. listaNumReg is then rebuilt to
                // hold only the numbers that will really be closed, with a copy's number taking
                // the place of a split original.
                List<ValoresDaLinha> linhas = CarregaValoresDaLinha(con2, con, sqlTransaction, listaNumReg.ToString(), casaDec, casaDecPreco);
                listaNumReg = new StringBuilder();
                // Worked case: an open line with quantity 10 and a request of 4, for a type other
                // than the transport guide. The original is reduced to 6, recalculated and written
                // back, and a copy with quantity 4 is created and recalculated, and its number
                // enters the list. The copy is closed and the original stays open with 6. For the
                // transport-guide type, the original keeps 10 and the copy with 4 is closed.
                for (int idx = 0; idx < linhas.Count; idx++)
                {
                    foreach (NrQuant nrQuant in listaNrQuant)
                    {
                        if (nrQuant.numRegisto == linhas[idx].NumRegisto)
                        {
                            if (nrQuant.duplica)
                            {
                                // For the transport-guide type the original line is left as it is.
                                // The copy points back to it through IdentificaRelacionado
                                // instead.
                                if (!tipoGuiaTransporte)
                                {
                                    ValoresDaLinha linhaOriginal = linhas[idx];
                                    linhaOriginal.QuantNormal -= nrQuant.quantNormal;
                                    linhaOriginal = CalculaValoresLinha(con2, linhaOriginal, casaDecPreco, casaDec);
                                    UpdateValoresNaLinha(con2, con3, con, sqlTransaction, linhaOriginal, casaDec, casaDecPreco, cambiodef, linhaOriginal.Utilizador, tipoGuiaTransporte, Utilizador, true, true);
                                }
                                cmdDuplica.Parameters["@Identifica"].Value = Guid.NewGuid().ToString();
                                cmdDuplica.Parameters["@NumRegisto"].Value = linhas[idx].NumRegisto;
                                cmdDuplica.Parameters["@IdentificaRelacionado"].Value = "";
                                // DuplicateRecord copies the row selected by the where clause and
                                // returns the new row's NumRegisto, which the following update and
                                // the later value update both target.
                                int novoNumRegisto = MainMod.DuplicateRecord(cmdDuplica, "MovProduto", colunasMovProduto, "Where NumRegisto=@NumRegisto");
                                // The copy then gets its own Identifica. The value used is the
                                // GUID assigned just before ExecuteNonQuery, not the one assigned
                                // before DuplicateRecord, and for the transport-guide type the
                                // copy also stores the original's Identifica in
                                // IdentificaRelacionado.
                                StringBuilder sqlUpdDuplica = new StringBuilder();
                                sqlUpdDuplica.AppendLine("Update MovProduto Set ");
                                sqlUpdDuplica.AppendLine("Identifica=@Identifica");
                                if (tipoGuiaTransporte)
                                {
                                    sqlUpdDuplica.AppendLine(", IdentificaRelacionado=@IdentificaRelacionado");
                                    cmdDuplica.Parameters["@IdentificaRelacionado"].Value = linhas[idx].Identifica;
                                }
                                sqlUpdDuplica.AppendLine("Where NumRegisto=@NumRegisto");
                                cmdDuplica.Parameters["@Identifica"].Value = Guid.NewGuid().ToString();
                                cmdDuplica.Parameters["@NumRegisto"].Value = novoNumRegisto;
                                cmdDuplica.CommandText = sqlUpdDuplica.ToString();
                                cmdDuplica.ExecuteNonQuery();
                                // The original line's MovProdutoOutrosDados row, found by its
                                // IdentificaMP, is copied the same way. The copy is then pointed
                                // at the new line, whose Identifica is read back from cmdDuplica's
                                // parameter, so this step must come after that parameter was set
                                // for the update above.
                                cmdDuplicaOutros.Parameters["@Identifica"].Value = linhas[idx].Identifica;
                                cmdDuplicaOutros.Parameters["@NumRegisto"].Value = 0;
                                cmdDuplicaOutros.Parameters["@IdentificaNew"].Value = cmdDuplica.Parameters["@Identifica"].Value;
                                int novoNumRegistoOutros = MainMod.DuplicateRecord(cmdDuplicaOutros, "MovProdutoOutrosDados", colunasOutrosDados, "Where IdentificaMP=@Identifica");
                                StringBuilder sqlUpdOutros = new StringBuilder();
                                sqlUpdOutros.AppendLine("Update MovProdutoOutrosDados Set ");
                                sqlUpdOutros.AppendLine("IdentificaMp=@IdentificaNew");
                                sqlUpdOutros.AppendLine("Where NumRegisto=@NumRegisto");
                                cmdDuplicaOutros.Parameters["@NumRegisto"].Value = novoNumRegistoOutros;
                                cmdDuplicaOutros.CommandText = sqlUpdOutros.ToString();
                                cmdDuplicaOutros.ExecuteNonQuery();
                                // The copy's values start from the loaded line and get the
                                // requested quantity. NumRegisto is switched to the copy's number
                                // before UpdateValoresNaLinha, so the recalculated values are
                                // passed for the copy rather than for the original.
                                ValoresDaLinha linhaNova = linhas[idx];
                                linhaNova.QuantNormal = nrQuant.quantNormal;
                                linhaNova = CalculaValoresLinha(con2, linhaNova, casaDecPreco, casaDec);
                                linhaNova.NumRegisto = novoNumRegisto;
                                UpdateValoresNaLinha(con2, con3, con, sqlTransaction, linhaNova, casaDec, casaDecPreco, cambiodef, linhaNova.Utilizador, tipoGuiaTransporte, Utilizador, true, false);
                                listaNumReg.AppendFormat("N{0};", linhaNova.NumRegisto.ToString());
                                linhas[idx] = linhaNova;
                            }
                            else
                            {
                                // A requested line whose quantity matched its open quantity is
                                // closed whole, under its own number.
                                listaNumReg.AppendFormat("N{0};", linhas[idx].NumRegisto.ToString());
                            }
                            break;
                        }
                    }
                }
                cmdDuplica.Dispose();
                // Lines were asked for, but none is open with a quantity to close, so nothing is
                // closed: an empty list would otherwise take every open line of the client, which
                // only an empty request asks for.
                if (listaNumReg.Length == 0 && ListaNumRegQuantFechar.Replace(";", "").Trim().Length != 0)
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não foram encontrados lançamentos para este cliente {0}", Cliente);
                }
                // The update moves the chosen open lines of Cliente with type TipoAnt to the new
                // type, the calling user and the issuing client CliFecha. From here on the lines
                // are found by CliFecha, TipoMov and Utilizador, not by Cliente.
                SqlCommand cmdUpdate = new SqlCommand();
                cmdUpdate.Connection = con;
                cmdUpdate.Transaction = sqlTransaction;
                cmdUpdate.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                cmdUpdate.Parameters.Add("@CliFecha", SqlDbType.VarChar, 10).Value = CliFecha;
                cmdUpdate.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmdUpdate.Parameters.Add("@TipoOld", SqlDbType.VarChar, 3).Value = TipoAnt;
                cmdUpdate.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                // When the request is empty, listaNumReg is empty too, and this parameter and the
                // CharIndex filter are both left out. The update then retypes every open line of
                // this client that has the previous type.
                if (listaNumReg.Length != 0) cmdUpdate.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = listaNumReg.ToString();
                StringBuilder sqlUpdate = new StringBuilder();
                sqlUpdate.Append("Update MovProduto Set Tipo=@Tipo, ");
                sqlUpdate.Append("Utilizador=@Utilizador, ");
                sqlUpdate.Append("Terceiro=@CliFecha ");
                sqlUpdate.Append("Where MovProduto.Fechado='N' and ");
                sqlUpdate.Append("MovProduto.CliFor='C' ");
                sqlUpdate.Append("and MovProduto.Terceiro=@Cliente and MovProduto.Tipo=@TipoOld ");
                if (listaNumReg.Length != 0)
                {
                    sqlUpdate.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");
                }
                cmdUpdate.CommandText = sqlUpdate.ToString();
                cmdUpdate.ExecuteNonQuery();
                cmdUpdate.Dispose();
                // VerLancamentosNegDoc checks the issuing client's lines of this type on con2; a
                // false result returns the message it put in msgErro.
                if (!MainMod.VerLancamentosNegDoc(con2, TipoMov, "", "C", CliFecha, true, ref msgErro))
                {
                    con2.Close();
                    con2.Dispose();
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_{0}", msgErro);
                }
                SqlCommand cmdVendedor = new SqlCommand();
                cmdVendedor.Connection = con2;
                // The seller is taken from any open line of CliFecha, which is the owner after the
                // update of Terceiro above.
                cmdVendedor.CommandText = "Select Top 1 Vendedor from MovProduto With (NoLock) Where Fechado='N' and CliFor='C' and Terceiro=@Cliente";
                cmdVendedor.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                // With NoLock the read on con2 sees rows changed by con's open transaction,
                // including the Terceiro just set, so the seller can be found under CliFecha
                // before the commit.
                sqlDataReader = cmdVendedor.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    vendedor = sqlDataReader["vendedor"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                cmdVendedor.Dispose();
                // A blank seller, whether no open line was found or the field was empty, refuses
                // the document.
                if (vendedor.Trim() == "")
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return "exp_Não foi possível ler o vendedor dos movimentos!";
                }
                // ProximoNumTabTipoMov proposes a number for this type and date. If MovCliente
                // already has a document with that type, number and year, ActTipoMov is called
                // with the taken number and a number is asked for again. The loop only ends when
                // no such document exists, and the reader left open by the break is closed after
                // the loop.
                string numeroDoc = "";
                SqlCommand cmdNumero;
                while (true)
                {
                    numeroDoc = MainMod.ProximoNumTabTipoMov(con, sqlTransaction, TipoMov, dataDoc);
                    cmdNumero = new SqlCommand();
                    cmdNumero.Connection = con2;
                    cmdNumero.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                    cmdNumero.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numeroDoc;
                    cmdNumero.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = anoDoc;
                    cmdNumero.CommandText = "Select NumRegisto from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    sqlDataReader = cmdNumero.ExecuteReader();
                    if (!sqlDataReader.Read())
                        break;
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    MainMod.ActTipoMov(con, sqlTransaction, TipoMov, numeroDoc);
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                // Writing the lockfaccli row inside the transaction holds its lock until commit or
                // rollback, so another closing that runs the same update on this table waits until
                // this one finishes.
                SqlCommand cmdLOCK = new SqlCommand();
                cmdLOCK.CommandText = "update lockfaccli set tmp=1";
                cmdLOCK.Connection = con;
                cmdLOCK.Transaction = sqlTransaction;
                cmdLOCK.ExecuteNonQuery();
                // These totals are summed over the lines to close. totaisIva gets one group per
                // VAT table, and numRegistos collects each line read so it can be closed
                // afterwards.
                decimal incidIRS = 0m;
                decimal valorIRS = 0m;
                decimal totalIliquido = 0m;
                decimal totalIva = 0m;
                decimal totalDesconto = 0m;
                decimal outrosImpSemIva = 0m;
                decimal valorPendente = 0m;
                List<MainMod.TotaisIva> totaisIva = new List<MainMod.TotaisIva>();
                List<int> numRegistos = new List<int>();
                // The query runs on con inside the transaction, so it sees the retyped and split
                // lines. The ImpostosMovProduto subqueries add taxes of the line's own VAT table
                // to the taxable base, all taxes' VAT to the VAT total, and taxes with a blank
                // table to the document total outside VAT.
                SqlCommand cmdLinhasDoc = new SqlCommand();
                cmdLinhasDoc.Connection = con;
                cmdLinhasDoc.Transaction = sqlTransaction;
                StringBuilder sqlLinhasDoc = new StringBuilder();
                sqlLinhasDoc.AppendLine("Select MovProduto.NumRegisto, MovProduto.QuantNormal, MovProduto.Preco, MovProduto.TotalDesconto, MovProduto.IvaTaxa, MovProduto.IvaTabela, ");
                sqlLinhasDoc.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.Identifica, MovProduto.IncidIRS, MovProduto.ValorIRS, ");
                sqlLinhasDoc.AppendLine("IsNull(TabIva.MotivoIseIva,'') as MotivoIseIva, TabIva.Incluido, ");
                sqlLinhasDoc.AppendLine("IsNull((Select SUM(Imposto) ");
                sqlLinhasDoc.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sqlLinhasDoc.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sqlLinhasDoc.AppendLine("and ImpostosMovProduto.TabIva <> ''),0) as OutrosImpostos_ComIVA, ");
                sqlLinhasDoc.AppendLine("IsNull((Select SUM(ValorIva) ");
                sqlLinhasDoc.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sqlLinhasDoc.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica),0) as OutrosImpostos_ValorIVA, ");
                sqlLinhasDoc.AppendLine("IsNull((Select SUM(Imposto) ");
                sqlLinhasDoc.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sqlLinhasDoc.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sqlLinhasDoc.AppendLine("and ImpostosMovProduto.TabIva = ''),0) as OutrosImpostos_SemIVA, ");
                sqlLinhasDoc.AppendLine("IsNull((Select SUM(Imposto) ");
                sqlLinhasDoc.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sqlLinhasDoc.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sqlLinhasDoc.AppendLine("and ImpostosMovProduto.TabIva = MovProduto.IvaTabela),0) as OutrosImp_IncideIva");
                sqlLinhasDoc.AppendLine("From MovProduto ");
                sqlLinhasDoc.AppendLine("Left Outer Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
                sqlLinhasDoc.AppendLine("Where MovProduto.Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                sqlLinhasDoc.AppendLine("and MovProduto.Utilizador=@Utilizador ");
                sqlLinhasDoc.AppendLine("and MovProduto.Tipo=@Tipo ");
                // With an empty list, the CharIndex filter is left out and every open line of
                // CliFecha with this type and user is taken.
                if (listaNumReg.Length != 0) sqlLinhasDoc.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                cmdLinhasDoc.CommandText = sqlLinhasDoc.ToString();
                cmdLinhasDoc.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                cmdLinhasDoc.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmdLinhasDoc.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmdLinhasDoc.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = listaNumReg.ToString();
                // Debug.Print writes the query text only in builds where DEBUG is defined.
                Debug.Print(sqlLinhasDoc.ToString());
                sqlDataReader = cmdLinhasDoc.ExecuteReader();
                while (sqlDataReader.Read())
                {
                    // Grouping example: lines with tables A, B and A give two groups, with A
                    // summing the first and third lines. Taxa and Incluido of a group come from
                    // the last line read for it, while base, discount and VAT are summed.
                    bool encontrado = false;
                    incidIRS += MainMod.drDecimal(sqlDataReader["IncidIRS"]);
                    valorIRS += MainMod.drDecimal(sqlDataReader["ValorIRS"]);
                    totalIliquido += MainMod.drDecimal(sqlDataReader["ValorIliq"]) + MainMod.drDecimal(sqlDataReader["OutrosImp_IncideIva"]);
                    totalIva += MainMod.drDecimal(sqlDataReader["ValorIva"]) + MainMod.drDecimal(sqlDataReader["OutrosImpostos_ValorIVA"]);
                    totalDesconto += MainMod.drDecimal(sqlDataReader["TotalDesconto"]);
                    int indice = 0;
                    for (indice = 0; indice < totaisIva.Count; indice++)
                    {
                        if (totaisIva[indice].Tabela == sqlDataReader["IvaTabela"].ToString())
                        {
                            encontrado = true;
                            break;
                        }
                    }
                    if (!encontrado)
                    {
                        MainMod.TotaisIva novoIva = new MainMod.TotaisIva();
                        totaisIva.Add(novoIva);
                        indice = totaisIva.Count - 1;
                    }
                    totaisIva[indice].Tabela = sqlDataReader["IvaTabela"].ToString();
                    totaisIva[indice].Taxa = MainMod.drDecimal(sqlDataReader["IvaTaxa"]);
                    // A zero rate takes its exemption reason from the line. The check after the
                    // loop refuses a zero-rate group that has no reason.
                    if (totaisIva[indice].Taxa == 0m) totaisIva[indice].MotivoIse = sqlDataReader["MotivoIseIva"].ToString();
                    totaisIva[indice].Incidencia = totaisIva[indice].Incidencia + MainMod.drDecimal(sqlDataReader["ValorIliq"]) + MainMod.drDecimal(sqlDataReader["OutrosImp_IncideIva"]);
                    totaisIva[indice].Desconto = totaisIva[indice].Desconto + MainMod.drDecimal(sqlDataReader["TotalDesconto"]);
                    totaisIva[indice].Valor = totaisIva[indice].Valor + MainMod.drDecimal(sqlDataReader["ValorIva"]) + MainMod.drDecimal(sqlDataReader["OutrosImpostos_ValorIVA"]);
                    totaisIva[indice].Incluido = MainMod.drint(sqlDataReader["Incluido"]);
                    numRegistos.Add(MainMod.drint(sqlDataReader["NumRegisto"]));
                    outrosImpSemIva += MainMod.drDecimal(sqlDataReader["OutrosImpostos_SemIVA"]);
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                // A group with a table, a zero rate and a blank exemption reason refuses the
                // document, and everything written so far is rolled back.
                for (int idx = 0; idx < totaisIva.Count; idx++)
                {
                    if (!totaisIva[idx].Tabela.Equals("") && totaisIva[idx].Taxa == 0m && totaisIva[idx].MotivoIse.Trim().Equals(""))
                    {
                        sqlTransaction.Rollback();
                        cmdLOCK.Dispose();
                        con2.Close();
                        con2.Dispose();
                        con.Close();
                        con.Dispose();
                        con3.Close();
                        con3.Dispose();
                        return string.Format("exp_Motivo de Isenção não preechido!\r\nFeche o documento no computador que tem o Dalnefen em Execução!");
                    }
                }
                // cmdLinhasDoc is reused for closing. Each line read above is marked closed with
                // the number, the date and the year, and its ImpostosMovProduto and
                // MovProdutoOutrosDados rows, linked through the line's Identifica, get the same
                // type, number and year.
                cmdLinhasDoc.Parameters.Clear();
                cmdLinhasDoc.Transaction = sqlTransaction;
                cmdLinhasDoc.Parameters.Add("@NumRegisto", SqlDbType.Int);
                cmdLinhasDoc.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numeroDoc;
                cmdLinhasDoc.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = dataDoc;
                cmdLinhasDoc.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = anoDoc;
                cmdLinhasDoc.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                foreach (int numRegisto in numRegistos)
                {
                    cmdLinhasDoc.Parameters["@NumRegisto"].Value = numRegisto;
                    cmdLinhasDoc.CommandText = "Update MovProduto Set Tipo=@Tipo, Fechado='S', Numero=@Numero, Data=@Data, Ano=@Ano Where NumRegisto=@NumRegisto";
                    cmdLinhasDoc.ExecuteNonQuery();
                    cmdLinhasDoc.CommandText = "Update ImpostosMovProduto Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where Identifica = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    cmdLinhasDoc.ExecuteNonQuery();
                    cmdLinhasDoc.CommandText = "Update MovProdutoOutrosDados Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where IdentificaMp = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    cmdLinhasDoc.ExecuteNonQuery();
                }
                // The list is padded with empty groups up to six so that indexes 0 to 5 are valid
                // for CheckLimitesFS, TabIVA_VerificaRegioesIva and MeteNoMovCli. Only seven or
                // more real groups reach the refusal below.
                if (totaisIva.Count < 6)
                {
                    int count = totaisIva.Count;
                    for (int idx = 0; idx < 6 - count; idx++)
                    {
                        totaisIva.Add(new MainMod.TotaisIva());
                    }
                }
                if (totaisIva.Count > 6)
                {
                    sqlTransaction.Rollback();
                    cmdLOCK.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con.Close();
                    con.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Documento com mais do que seis taxas de IVA!\r\nPara poder encerrar tem que separar os produtos por vários documentos!");
                }
                // With FormulaIva 1, the group values are rebuilt from the group sums. A
                // VAT-included group without discount splits its gross amount: 123.00 at 23% gives
                // a base of 123 / 1.23 = 100.00 and VAT of 23.00. Any other group gets VAT on base
                // minus discount: (100 - 10) × 0.23 = 20.70, rounded through Arredonda_Valores.
                // The three totals are then summed again from the groups.
                if (formulaIva == 1)
                {
                    totalIliquido = 0m;
                    totalDesconto = 0m;
                    totalIva = 0m;
                    for (int j = 0; j < totaisIva.Count; j++)
                    {
                        if (totaisIva[j].Incluido == 1 && totaisIva[j].Desconto == 0m)
                        {
                            decimal valorComIva = totaisIva[j].Incidencia + totaisIva[j].Valor;
                            totaisIva[j].Incidencia = valorComIva / (totaisIva[j].Taxa / 100m + 1m);
                            totaisIva[j].Incidencia = MainMod.Arredonda_Valores(con2, "C", CliFecha, totaisIva[j].Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, casaDec, false);
                            totaisIva[j].Valor = valorComIva - totaisIva[j].Incidencia;
                            totaisIva[j].Valor = MainMod.Arredonda_Valores(con2, "C", CliFecha, totaisIva[j].Valor, MainMod.TipoArredondamento.Valor_IVA, casaDec, false);
                        }
                        else
                        {
                            totaisIva[j].Valor = (totaisIva[j].Incidencia - totaisIva[j].Desconto) * (totaisIva[j].Taxa / 100m);
                            totaisIva[j].Valor = MainMod.Arredonda_Valores(con2, "C", CliFecha, totaisIva[j].Valor, MainMod.TipoArredondamento.Valor_IVA, casaDec, false);
                        }
                    }
                    for (int j = 0; j < totaisIva.Count; j++)
                    {
                        totalIliquido += totaisIva[j].Incidencia;
                        totalDesconto += totaisIva[j].Desconto;
                        totalIva += totaisIva[j].Valor;
                    }
                }
                // Each total is rounded with its own rounding kind for the issuing client.
                // Example: base 100.00, discount 10.00, VAT 20.70, IRS 0 and 2.00 of taxes outside
                // VAT give a document total of 112.70.
                totalIliquido = MainMod.Arredonda_Valores(con2, "C", CliFecha, totalIliquido, MainMod.TipoArredondamento.Total_Iliquido, casaDec, false);
                totalDesconto = MainMod.Arredonda_Valores(con2, "C", CliFecha, totalDesconto, MainMod.TipoArredondamento.Total_Desconto, casaDec, false);
                totalIva = MainMod.Arredonda_Valores(con2, "C", CliFecha, totalIva, MainMod.TipoArredondamento.Total_IVA, casaDec, false);
                decimal totalDocumento = totalIliquido - totalDesconto + totalIva - valorIRS + outrosImpSemIva;
                totalDocumento = MainMod.Arredonda_Valores(con2, "C", CliFecha, totalDocumento, MainMod.TipoArredondamento.Total_Total, casaDec, false);
                DateTime dateTime;
                // When AfectaCli does not start with S, the whole total is pending and due after
                // CondPag days: with a CondPag of 30, the due date is the document date plus 30
                // days. Otherwise the term is cleared here.
                if (AfectaCli.Substring(0, 1) != "S")
                {
                    valorPendente = totalDocumento;
                    dateTime = DateTime.Parse(dataDoc);
                    dataVencimento = dateTime.AddDays(condPag).ToString("yyyy-MM-dd");
                }
                else
                {
                    condPag = 0;
                    dataVencimento = "";
                }
                // Only when the type asks for it, CheckLimitesFS checks the six tables and the
                // total for the issuing client, may change sujeitoPassivo, and refuses with
                // msgErro.
                if (pedeSujeitoPassivo)
                {
                    if (!MainMod.CheckLimitesFS(con2, TipoMov, CliFecha, totaisIva[0].Tabela, totaisIva[1].Tabela, totaisIva[2].Tabela, totaisIva[3].Tabela, totaisIva[4].Tabela, totaisIva[5].Tabela, totalDocumento, ref sujeitoPassivo, ref msgErro))
                    {
                        sqlTransaction.Rollback();
                        con.Close();
                        con.Dispose();
                        con2.Close();
                        con2.Dispose();
                        con3.Close();
                        con3.Dispose();
                        return string.Format("exp_{0}", msgErro);
                    }
                }
                // A zero total is refused unless the user's PermiteDocZero is non-zero.
                if (totalDocumento == 0m && permiteDocZero == 0)
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Não pode Encerrar Documentos com Total Igual a Zero!");
                }
                // CheckMudaIva works through cmdLinhasDoc, so inside the transaction, with the
                // document number and the final list; a false result refuses the document.
                if (!CheckMudaIva(cmdLinhasDoc, dataDoc, TipoMov, numeroDoc, Cliente, Utilizador, listaNumReg.ToString(), false))
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Existem alterações do IVA pendentes\r\nFeche o documento no Dalnefen!");
                }
                // GetNumDocAT builds a document identifier from the classification, type, number,
                // date and series start year. GeraHash then computes the document hash on con
                // inside the transaction from the total, the IRS value and the server date and
                // time, and returns the hash, its number and its info through out parameters for
                // the header.
                string hashInfo = "";
                string hashGerado = "";
                int hashNr = 0;
                string numDocAT = MainMod.GetNumDocAT(saftClassifica, TipoMov, numeroDoc, dataDoc, anoIniValidaSeries);
                MainMod.GeraHash(con, sqlTransaction, keyp, TipoMov, numeroDoc, dataDoc, dataHoraServidor, totalDocumento, valorIRS, "C", "", "", out hashGerado, out hashNr, out hashInfo, numDocAT);
                // Types starting with S are due on the document date with no payment term. This
                // overrides the empty date set above.
                if (AfectaCli.StartsWith("S"))
                {
                    dataVencimento = dataDoc;
                    condPag = 0;
                }
                if (valorEntregue == 0m) valorEntregue = totalDocumento;
                // TabIVA_VerificaRegioesIva must accept the six VAT tables; a false result refuses
                // the document.
                if (!MainMod.TabIVA_VerificaRegioesIva(totaisIva[0].Tabela, totaisIva[1].Tabela, totaisIva[2].Tabela, totaisIva[3].Tabela, totaisIva[4].Tabela, totaisIva[5].Tabela, con, sqlTransaction))
                {
                    sqlTransaction.Rollback();
                    con.Close();
                    con.Dispose();
                    con2.Close();
                    con2.Dispose();
                    con3.Close();
                    con3.Dispose();
                    return string.Format("exp_Documento com mais do que três regiões do IVA\r\nFeche o documento no Dalnefen!");
                }
                // A payment request is made only when a phone number was given, for the total
                // converted to double. A result below 1 rolls back and refuses the document; on
                // success the returned reference is stored in the header.
                string refMbWay = "";
                if (iMbWayTlm.Trim().Length > 0)
                {
                    cEPagamentos cEPagamentos = new cEPagamentos();
                    cEPagamentos.Init("", sqlServer, dbName, uid, pwd, MainMod.assembly, true);
                    int resultadoMbWay = cEPagamentos.Pagamento_MBWAY_WebS("", iMbWayTlm, (double)totalDocumento, ref refMbWay);
                    if (resultadoMbWay < 1)
                    {
                        refMbWay = "";
                        sqlTransaction.Rollback();
                        con.Close();
                        con.Dispose();
                        con2.Close();
                        con2.Dispose();
                        con3.Close();
                        con3.Dispose();
                        return string.Format("exp_Não foi possível efetuar o pagamento por MBWay!\r\nSelecione outra forma de pagamento ou tente novamente por favor!");
                    }
                }
                // The header gets the first four VAT groups in the middle of the argument list and
                // the fifth and sixth at the end, with an exchange factor of 1, the seller, the
                // due date, the hash results and the client data settled above.
                MeteNoMovCli(con, sqlTransaction, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib, dataDoc, TipoMov, numeroDoc, anoDoc, vendedor, condPag, dataVencimento, 0m, 0m, totalIliquido, totalIva, totalDocumento, valorPendente, valorEntregue, AfectaCli, modulo, CliPagaComo, totaisIva[0].Incidencia, totaisIva[1].Incidencia, totaisIva[2].Incidencia, totaisIva[3].Incidencia, totaisIva[0].Desconto, totaisIva[1].Desconto, totaisIva[2].Desconto, totaisIva[3].Desconto, totaisIva[0].Valor, totaisIva[1].Valor, totaisIva[2].Valor, totaisIva[3].Valor, totaisIva[0].Taxa, totaisIva[1].Taxa, totaisIva[2].Taxa, totaisIva[3].Taxa, totaisIva[0].Tabela, totaisIva[1].Tabela, totaisIva[2].Tabela, totaisIva[3].Tabela, "", Observacoes, cambiodef, 1m, Utilizador, dataHoraServidor, totalDesconto, LocalCarga, LocalDescarga, 0m, "", "", "", incidIRS, valorIRS, caixaUtil, 0m, 0m, 0m, 0m, "000", "", CliFechaPais, 0m, 0m, 0m, hashGerado, hashNr, hashInfo, empVersao, "", 0m, totaisIva[0].MotivoIse, totaisIva[1].MotivoIse, totaisIva[2].MotivoIse, totaisIva[3].MotivoIse, sujeitoPassivo, tipoRetencao, motivoRetencao, empCAE, ivaIseRegiao, AfectaCaixa, tipoMovClassifica, numDocAT, empFormulaCalcCambioB, keyp, empContribuinte, totaisIva[4].Incidencia, totaisIva[4].Desconto, totaisIva[4].Valor, totaisIva[4].Taxa, totaisIva[4].Tabela, 0m, totaisIva[4].MotivoIse, totaisIva[5].Incidencia, totaisIva[5].Desconto, totaisIva[5].Valor, totaisIva[5].Taxa, totaisIva[5].Tabela, 0m, totaisIva[5].MotivoIse, refMbWay);
                // The table's temporary description is cleared, except for the transport-guide type.
                if (!tipoGuiaTransporte)
                {
                    SqlCommand cmdDescCli = new SqlCommand();
                    cmdDescCli.Connection = con;
                    cmdDescCli.Transaction = sqlTransaction;
                    cmdDescCli.CommandText = "Delete from Rest_TempDescCli Where Cliente=@Cliente";
                    cmdDescCli.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                    cmdDescCli.ExecuteNonQuery();
                    cmdDescCli.Dispose();
                }
                // GeraHashElsif runs on con inside the transaction, and GeraHashElsif_Check, given
                // the connection details, must answer "ok". A failed check gets up to three more
                // attempts, and if none passes the exception thrown is caught below, which rolls
                // the whole document back.
                string hashElsif = MainMod.GeraHashElsif(con, sqlTransaction, sqlServer, dbName, uid, pwd, TipoMov, numeroDoc, anoDoc, empVersao, true);
                if (!MainMod.GeraHashElsif_Check(sqlServer, dbName, uid, pwd, TipoMov, numeroDoc, anoDoc, empVersao, hashElsif).Equals("ok"))
                {
                    bool hashOk = false;
                    for (int tentativa = 0; tentativa < 3; tentativa++)
                    {
                        hashElsif = MainMod.GeraHashElsif(con, sqlTransaction, sqlServer, dbName, uid, pwd, TipoMov, numeroDoc, anoDoc, empVersao, true);
                        if (MainMod.GeraHashElsif_Check(sqlServer, dbName, uid, pwd, TipoMov, numeroDoc, anoDoc, empVersao, hashElsif).Equals("ok"))
                        {
                            hashOk = true;
                            break;
                        }
                    }
                    if (!hashOk)
                        throw new Exception("Não foi possível fechar o documento\r\nPor favor tente novamente ou contate o fornecedor do software");
                }
                // After the header and hash, ActTipoMov is called with the number used, and the
                // lock row is set back to 0 inside the same transaction before the commit.
                MainMod.ActTipoMov(con, sqlTransaction, TipoMov, numeroDoc);
                cmdLOCK.CommandText = "update lockfaccli set tmp=0";
                cmdLOCK.ExecuteNonQuery();
                // The RGPD value is written only when iSetRGPD is "1". int.Parse throws on text
                // that is not a number, which rolls back the whole document, while numbers outside
                // -1 to 1 are skipped without error. Only a Cliente record whose RGPD is still 0
                // is changed.
                if (iSetRGPD != null && iSetRGPD.Equals("1"))
                {
                    int rgpd = int.Parse(iRGPD_Value);
                    if (rgpd >= -1 && rgpd <= 1)
                    {
                        SqlCommand cmdRGPD = new SqlCommand();
                        cmdRGPD.Connection = con;
                        cmdRGPD.Transaction = sqlTransaction;
                        cmdRGPD.CommandText = "Update Clientes Set RGPD=@RGPD Where Codigo=@Codigo and RGPD=0";
                        cmdRGPD.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Cliente;
                        cmdRGPD.Parameters.Add("@RGPD", SqlDbType.SmallInt).Value = rgpd;
                        cmdRGPD.ExecuteNonQuery();
                        cmdRGPD.Dispose();
                    }
                }
                // The commit makes the retyping, splits, closing, header, hash and numbering
                // permanent at once; the result then holds the type, number and date separated by
                // ';'.
                sqlTransaction.Commit();
                result = string.Format("{0};{1};{2}", TipoMov, numeroDoc, dataDoc);
            }
            catch (Exception ex)
            {
                // Any exception inside the transaction block, including a failed hash check or bad
                // input, ends here, rolls back when a transaction exists and returns the message
                // with the exp_ prefix.
                if (sqlTransaction != null)
                {
                    sqlTransaction.Rollback();
                }
                con.Close();
                con.Dispose();
                con2.Close();
                con2.Dispose();
                con3.Close();
                con3.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            // The success path closes and disposes all three connections before returning the
            // result.
            con.Close();
            con.Dispose();
            con2.Close();
            con2.Dispose();
            con3.Close();
            con3.Dispose();
            return result;
        }
    }
}
