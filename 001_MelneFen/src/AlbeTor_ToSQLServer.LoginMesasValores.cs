/*
 * Computes taxes and line values for sales documents and answers the mobile table-service app with
 * delimited text, all against SQL Server. The public methods for the mobile app each build and
 * open their own connection from the server name and credentials passed in. They report failure as
 * text starting with "exp_" rather than by throwing, except where an exception is left to
 * propagate after cleanup. The private helpers and CalculaValoresLinha take a connection the
 * caller has already opened and leave it open. CalculaImpostosVirtual and CalculaValoresLinha
 * apply the same per-product tax rules: a fixed amount per unit, a percentage of net value, or a
 * quantity multiplied by factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {




        #region Impostos

        //Calcula Impostos Virtual
        private void CalculaImpostosVirtual(SqlConnection conn, string CliFor, string Terceiro, string Produto, decimal QuantNormal, decimal ValorIliq, decimal IvaTaxa, decimal TotalDesconto, out decimal ValImpostosSujIva, out decimal ValIva, out decimal ValImpostosSemIva)
        {
            // The outputs start at zero because the method can return early, before any tax is
            // added, when the third party has no taxes configured; callers then receive three
            // zeros.
            ValImpostosSujIva = 0;
            ValIva = 0;
            ValImpostosSemIva = 0;

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            // One command object serves both queries, so its parameters are cleared before the
            // product query binds @Codigo again with a wider length.
            comm.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            //Cliente ou Fornecedor
            if (CliFor.Equals("C"))
            {
                // CliFor "C" reads the client table; any other value, not only a supplier code,
                // reads the supplier table.
                comm.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes Where Codigo=@Codigo";
            }
            else
            {
                comm.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Fornece Where Codigo=@Codigo";
            }

            string TerceiroImpostos = "";
            int ArredondaIva = 0;
            int ArredondaIvaDec = 0;

            // Only the first matching row is read. If the third party is not found, its taxes text
            // stays empty and the method returns below. The two rounding settings read here are
            // not used later in this method.
            SqlDataReader rd = comm.ExecuteReader();
            if (rd.Read())
            {
                TerceiroImpostos = rd["Impostos"].ToString();
                ArredondaIva = MainMod.drint(rd["ArreIvaLin"]);
                ArredondaIvaDec = MainMod.drint(rd["DecIvaLin"]);
            }
            rd.Close();
            rd.Dispose();

            if (TerceiroImpostos.Trim().Equals("")) return;

            comm.Parameters.Clear();
            comm.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;

            //Verifica se o produto tem impostos associados
            List<ProdutosImpostos> prodImp = new List<ProdutosImpostos>();
            // A product tax row is kept only when its Codigo occurs somewhere inside the third
            // party's Impostos text, so that text decides which of the product's taxes apply.
            comm.CommandText = "Select * from ProdutosImpostos Where Produto=@Codigo";
            SqlDataReader rd1 = comm.ExecuteReader();
            while (rd1.Read())
            {
                if (TerceiroImpostos.IndexOf(rd1["Codigo"].ToString()) >= 0)
                {
                    ProdutosImpostos pi = new ProdutosImpostos();
                    pi.Codigo = rd1["Codigo"].ToString();
                    pi.ValorUnitario = MainMod.drDecimal(rd1["ValorUnitario"]);
                    pi.Factor1 = MainMod.drDecimal(rd1["Factor1"]);
                    pi.Factor2 = MainMod.drDecimal(rd1["Factor2"]);
                    pi.Factor3 = MainMod.drDecimal(rd1["Factor3"]);
                    pi.Incid_Iliquido = MainMod.drint(rd1["Incid_Iliquido"]);
                    pi.Incid_Desconto = MainMod.drint(rd1["Incid_Desconto"]);
                    pi.ValorResulSujeitoIva = MainMod.drint(rd1["ValorResulSujeitoIVA"]);
                    pi.CalculaPrecoZero = MainMod.drint(rd1["CalculaPrecoZero"]);
                    pi.ConvertePV1 = MainMod.drDecimal(rd1["ConvertePV1"]);
                    pi.ConvertePV2 = MainMod.drDecimal(rd1["ConvertePV2"]);
                    pi.ConvertePV3 = MainMod.drDecimal(rd1["ConvertePV3"]);
                    pi.ConvertePV4 = MainMod.drDecimal(rd1["ConvertePV4"]);
                    prodImp.Add(pi);                    
                }
            }
            rd1.Close();
            rd1.Dispose();

            //Calcula Impostos
            decimal incidencia;
            decimal IvaImposto;
            decimal ValorImposto;

            decimal AuxVal;
            decimal AuxVal2;
            decimal AuxVal3;

            // Each tax starts from a fresh zero state and is then added to either the
            // subject-to-VAT total or the VAT-free total.
            foreach (var p in prodImp)
            {
                incidencia = 0;
                IvaImposto = 0;
                ValorImposto = 0;
                AuxVal = 0;
                AuxVal2 = 0;
                AuxVal3 = 0;

                //ValorUnitario?
                if (p.ValorUnitario > 0)
                {
                    // A positive unit value overrides every other setting: the tax is a fixed
                    // amount per unit, e.g. 0.50 with quantity 4 gives 2.00.
                    ValorImposto += p.ValorUnitario * QuantNormal;
                }
                else
                {
                    // Percentage mode: the base is the net value, less the line discount when
                    // Incid_Desconto is 1. Factor2 and Factor3 only scale what Factor1 produced,
                    // so with Factor1 at zero the tax stays zero. Example: base 200, Factor1 10,
                    // Factor2 50 gives 200×0.10 = 20, then 20×0.50 = 10.
                    if (p.Incid_Iliquido == 1 || p.Incid_Desconto == 1)//Incidencia sobre o Valor Ilíquido ou Incid desconto
                    {
                        if (p.Incid_Iliquido == 1)
                        {
                            incidencia = ValorIliq;
                        }
                        if (p.Incid_Desconto == 1)
                        {
                            incidencia -= TotalDesconto;
                        }
                        //Calcula Imposto
                        if (p.Factor1 > 0)//calcula factor1
                        {
                            ValorImposto = incidencia * (p.Factor1 / 100);
                        }
                        if (p.Factor2 > 0)//factor2
                        {
                            ValorImposto *= (p.Factor2 / 100);
                        }
                        if (p.Factor3 > 0)//fator3
                        {
                            ValorImposto *= (p.Factor3 / 100);
                        }
                    }
                    // Quantity mode applies when neither incidence flag is set. Zero factors count
                    // as 1 and the quantity is multiplied by all three, e.g. quantity 3, Factor1 2
                    // and the others 0 gives 6. With all three factors zero the tax is zero. Flag
                    // values other than 0 and 1 fall through both branches and leave the tax at
                    // zero.
                    if (p.Incid_Iliquido == 0 && p.Incid_Desconto == 0)
                    {
                        ValorImposto = 0;
                        if (p.Factor1 > 0 || p.Factor2 > 0 || p.Factor3 > 0)
                        {
                            //Factor1
                            AuxVal = p.Factor1;
                            AuxVal2 = p.Factor2;
                            AuxVal3 = p.Factor3;
                            if (AuxVal == 0)
                            {
                                AuxVal = 1;
                            }
                            if (AuxVal2 == 0)
                            {
                                AuxVal2 = 1;
                            }
                            if (AuxVal3 == 0)
                            {
                                AuxVal3 = 1;
                            }

                            ValorImposto = QuantNormal * AuxVal;
                            ValorImposto *= AuxVal2;
                            ValorImposto *= AuxVal3;
                        }
                    }
                }

                //Calcula Preço 0
                if (ValorIliq == 0)
                {
                    // This runs after the tax is computed, so it also cancels fixed per-unit
                    // taxes. On a line with zero net value, only taxes flagged with
                    // CalculaPrecoZero keep their amount.
                    if (p.CalculaPrecoZero == 0)
                    {
                        ValorImposto = 0;
                    }
                }

                //incide no iva ?
                if (p.ValorResulSujeitoIva == 1)
                {
                    // A tax subject to VAT also adds its own VAT at the line rate, e.g. a tax of
                    // 10 at 23% adds 2.30 to ValIva.
                    IvaImposto = ValorImposto * (IvaTaxa / 100);
                    ValIva += IvaImposto;
                    ValImpostosSujIva += ValorImposto;
                }
                else
                {
                    ValImpostosSemIva += ValorImposto;
                }                                                           
            }
        }
        #endregion

        #region Aplicacao Movel

        /// <summary>
        /// Counts the client's documents still open (Fechado 'N') and returns the count as text. A
        /// failed connection returns "exp_" with nothing after it. A query failure is not caught
        /// here; it propagates after the finally block releases the command and the connection.
        /// </summary>
        public string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente)
        {
            string result = "";
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                return "exp_" + result;
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            comm.CommandText = "Select IsNull(Count(NumRegisto),0) as Contagem from MovProduto Where Fechado='N' and CliFor='C' and Terceiro=@Cliente ";
            // A null client is sent as SQL NULL. An equality test against NULL matches no row, so
            // the count returned is "0".
            comm.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = (object)cliente ?? DBNull.Value;
            try
            {
                result = comm.ExecuteScalar().ToString();
            }
            finally
            {
                comm.Dispose();
                conn.Close();
                conn.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Looks up the login, decrypts the stored password with keyp and compares the result
        /// exactly with pwdvalid. The result is "ok", an "exp_" message that separates an unknown
        /// login from a wrong password, or "exp_" followed by the exception text.
        /// </summary>
        public string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp)
        {
            string result = "", passBD = "";
            bool passwordValida = false;
            bool utilizadorExiste = false;
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                comm.CommandText = "Select Password from Utilizador Where Login=@login ";
                comm.Parameters.Add("@login", SqlDbType.VarChar, 128).Value = uidvalid;

                SqlDataReader rd = comm.ExecuteReader();
                // Only the first row for the login is checked. A null decryption result counts as
                // an invalid password and does not raise an error.
                if (rd.Read())
                {
                    utilizadorExiste = true;
                    passBD = rd["Password"].ToString();
                    CSSL cssl = new CSSL();
                    string passDecifrada = cssl.Decrypt(passBD, keyp);
                    passwordValida = passDecifrada != null && passDecifrada.Equals(pwdvalid);
                }
                rd.Close();
                rd.Dispose();
                conn.Close();

                if (passwordValida)
                {
                    result = "ok";
                }
                else
                {
                    if (utilizadorExiste)
                    {
                        result = "exp_Password Inválida!";
                    }
                    else
                    {
                        result = "exp_Utilizador Inexistente!";
                    }
                }
            }
            catch (Exception ex)
            {
                result = "exp_" + ex.Message;
            }

            // Disposal comes after the try/catch, and the catch does not return, so the connection
            // is released on both the success path and the error path.
            conn.Dispose();

            return result;
        }

        /// <summary>
        /// Builds the mobile table map for one user. Each configured diverse client is treated as a
        /// table and returned with its display name and a status code.
        /// </summary>
        public string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string result = "";

            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                StringBuilder sbListaMesas = new StringBuilder();

                conn.Open();

                //irá buscar a listadescmesa para verificar se existem mesas livres para usar modo descanso
                string listaCliDiv = "";
                int minutosCtrl = 0;

                //data e hora sistema
                DateTime dtSys = DateTime.Now;

                StringBuilder sb = new StringBuilder();
                SqlCommand comm1 = new SqlCommand();
                comm1.Connection = conn;

                // The reservation window uses the server time from getDate(), so it follows the
                // database clock. DateTime.Now is only the fallback when the user has no
                // configuration row; in that case the client list is empty and the window length
                // is zero minutes.
                sb.AppendLine("Select UtilConfGeral.Reserva_CtrlHora, UtilConfGeral.ClientesDiv, getDate() as DataSys ");
                sb.AppendLine("from UtilConfGeral ");
                sb.AppendLine("Where UtilConfGeral.Utilizador=@Utilizador");

                comm1.CommandText = sb.ToString();
                comm1.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                SqlDataReader rd = comm1.ExecuteReader();
                if (rd.Read())
                {
                    listaCliDiv = rd["ClientesDiv"].ToString();
                    dtSys = MainMod.drDateTime(rd["DataSys"]);
                    minutosCtrl = MainMod.drint(rd["Reserva_CtrlHora"]);
                }
                rd.Close();
                rd.Dispose();

                // Date and hours are passed as text and compared as strings by the query;
                // zero-padded HH:mm values sort in time order. Example: server time 21:50 with
                // Reserva_CtrlHora 30 gives a window from 21:50 to 22:20.
                string dataSys = dtSys.ToString("yyyy-MM-dd");
                string horaIni = dtSys.ToString("HH:mm");
                string horaFim = dtSys.AddMinutes(minutosCtrl).ToString("HH:mm");


                StringBuilder sb1 = new StringBuilder();
                sb1.AppendLine("Select Clientes.Codigo, Clientes.Descricao, Clientes.DescricaoOutra, ");
                sb1.AppendLine("IsNull(Rest_TempDescCli.DescMesa,'') as TempDescMesa, ");
                sb1.AppendLine("isNull((Select top 1 v_DocAbertoMovPro.Utilizador ");
                sb1.AppendLine("From v_DocAbertoMovPro ");
                sb1.AppendLine("Where v_DocAbertoMovPro.CliFor='C' and v_DocAbertoMovPro.Terceiro=Clientes.Codigo),'') as UtilDocAberto, ");
                sb1.AppendLine("IsNull((Select COUNT(NumRegisto) from Clientes_reservas With (NoLock) ");
                // A reservation's Cliente field holds several codes separated by ';'. Wrapping
                // both sides in ';' means only whole codes match: for Cliente "M1;M12", code M1
                // finds ';M1;' in ';M1;M12;', while code M2 is not found.
                sb1.AppendLine("where CHARINDEX(';' + Clientes.Codigo + ';', ';' + Convert(varchar (4000), Cliente)) > 0 ");
                sb1.AppendLine("and Data=@Data and Hora>=@HoraIni and Hora<=@HoraFim),0) as ContaReservas, ");
                // ContaTaloes counts documents linked through IdentificaRelacionado to the table's
                // open documents that still have no number.
                sb1.AppendLine("IsNull((Select Count(DocConf.NumRegisto) ");
                sb1.AppendLine("from MovProduto as MovPro With (NoLock) ");
                sb1.AppendLine("Inner Join MovProduto as DocConf With (NoLock) on DocConf.IdentificaRelacionado = MovPro.Identifica ");
                sb1.AppendLine("Where MovPro.CliFor='C' and MovPro.Terceiro=Clientes.Codigo ");
                sb1.AppendLine("and MovPro.Fechado <> 'S' ");
                sb1.AppendLine("and MovPro.Numero=''),0) as ContaTaloes ");
                sb1.AppendLine("From Clientes ");
                sb1.AppendLine("Left Outer Join Rest_TempDescCli on Rest_TempDescCli.Utilizador=@Utilizador ");
                sb1.AppendLine("and Rest_TempDescCli.Cliente = Clientes.Codigo ");
                sb1.AppendLine("Where Clientes.Diversos='1'  ");
                // ListaCliDiv is a '£'-separated list of client codes, and the leading '£' lets
                // the first code match. Ordering by the match position returns the tables in the
                // configured order, e.g. the list "M3£M1£" returns M3 before M1.
                sb1.AppendLine("and CharIndex('£' + Clientes.Codigo + '£', '£' + @ListaCliDiv) > 0 ");
                sb1.AppendLine("Order by CharIndex('£' + Clientes.Codigo + '£', '£' + @ListaCliDiv) ");

                comm1.CommandText = sb1.ToString();
                comm1.Parameters.Clear();
                comm1.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                comm1.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = dataSys;
                comm1.Parameters.Add("@HoraIni", SqlDbType.VarChar, 5).Value = horaIni;
                comm1.Parameters.Add("@HoraFim", SqlDbType.VarChar, 5).Value = horaFim;
                comm1.Parameters.Add("@ListaCliDiv", SqlDbType.VarChar, 8000).Value = listaCliDiv;

                SqlDataReader rd1 = comm1.ExecuteReader();
                string descricao = "";
                string infoExtra;
                while (rd1.Read())
                {
                    descricao = "";
                    infoExtra = "";

                    // The display name prefers the user's temporary table name, then the
                    // alternative description, then the main description.
                    if (rd1["TempDescMesa"].ToString() != "")
                    {
                        descricao = rd1["TempDescMesa"].ToString();
                    }
                    else
                        if (rd1["DescricaoOutra"].ToString() != "")
                        {
                            descricao = rd1["DescricaoOutra"].ToString();
                        }
                        else
                        {
                            descricao = rd1["Descricao"].ToString();
                        }

                    //Livre e ocupada e reservada e c/ docs

                    if (rd1["UtilDocAberto"].ToString() == "")
                    {
                        // The status starts as ML when no open document has a user and MO
                        // otherwise. It then gains R for reservations inside the window and C for
                        // linked receipts, e.g. "MOC".
                        infoExtra = "ML";
                    }
                    else
                    {
                        infoExtra = "MO";
                    }

                    if (MainMod.drint(rd1["ContaReservas"]) > 0)
                    {
                        infoExtra += "R";
                    }

                    if (MainMod.drint(rd1["ContaTaloes"]) > 0)
                    {
                        infoExtra += "C";
                    }

                    // Each table is written as code;name;status; followed by the "<@>" record
                    // separator, e.g. "M1;Mesa 1;MLR;<@>".
                    sbListaMesas.AppendFormat("{0};", rd1["Codigo"].ToString());                    
                    sbListaMesas.AppendFormat("{0};", descricao);
                    sbListaMesas.AppendFormat("{0};", infoExtra);                    
                    sbListaMesas.Append("<@>");
                }

                result = sbListaMesas.ToString();
            }
            catch (Exception ex)
            {
                // On error the connection is closed here and the method returns, so the close
                // after the try only runs on success.
                result = "exp_" + ex.Message;
                conn.Close();
                conn.Dispose();
                return result;
            }

            conn.Close();
            conn.Dispose();

            return result;
        }

        /// <summary>
        /// Lists clients with open stock documents and attaches today's reservations that start
        /// between now and now plus Reserva_CtrlHora minutes, returned as text records. Only a
        /// connection failure returns "exp_". Errors in the queries propagate after the finally
        /// block releases the command and the connection.
        /// </summary>
        public string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            // First pass: every client with an open 'S+' document gets an entry, which may end up
            // with no reservations.
            comm.CommandText = "Select distinct Terceiro from MovProduto With (NoLock) Where Fechado='N' and CliFor='C' and AfectaStk='S+' ";

            List<MainMod.CliDocAbertoReservas> cdaData = new List<MainMod.CliDocAbertoReservas>();
            try
            {
                SqlDataReader rd = comm.ExecuteReader();
                while (rd.Read())
                {
                    cdaData.Add(new MainMod.CliDocAbertoReservas(rd["Terceiro"].ToString()));
                }
                rd.Close();
                rd.Dispose();

                //Le controlo de horas das reservas
                int Reserva_CtrlHora = 0;            
                comm.Parameters.Clear();
                comm.CommandText = "Select Reserva_CtrlHora from UtilConfGeral Where Utilizador=@Utilizador";
                comm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                SqlDataReader rd1 = comm.ExecuteReader();
                if (rd1.Read())
                {
                    Reserva_CtrlHora = MainMod.drint(rd1["Reserva_CtrlHora"]);
                }
                rd1.Close();
                rd1.Dispose();

                // Reserva_CtrlHora is in minutes. A value of zero, which is also what a user with
                // no configuration row gets, makes the window end at the current minute.
                TimeSpan addhorasMinutos = new TimeSpan(0, Reserva_CtrlHora, 0);

                //hora data
                string horaFimControlo;

                StringBuilder sb;
                SqlDataReader rd2;
                int posCliente, posCda;
                string[] clientesReserva;
                MainMod.Reservas reserva;

                //Preenche com Clientes com reserva
                //Data actual
                DateTime dataActual = DateTime.Now;
                // Unlike GetListaEstadoCli, this window uses the local clock of this process.
                // Example: 14:40 with 30 minutes gives horaFimControlo "15:10", and the query
                // selects today's reservations from "14:40" onward.
                dataActual = dataActual.Add(addhorasMinutos);
                //hora de fim do controlo (hora actual mais Reserva_CtrlHora)
                horaFimControlo = dataActual.ToString("HH:mm");
                comm.Parameters.Clear();
                SqlParameter paramData = comm.Parameters.Add("@Data", SqlDbType.VarChar, 10);
                dataActual = DateTime.Now;
                paramData.Value = dataActual.ToString("yyyy-MM-dd");
                SqlParameter paramHora = comm.Parameters.Add("@Hora", SqlDbType.VarChar, 5);
                dataActual = DateTime.Now;
                paramHora.Value = dataActual.ToString("HH:mm");
                sb = new StringBuilder();
                sb.Append("Select Cliente, Data, Hora, Descricao, Contacto, NumPessoas ");
                sb.Append("from Clientes_Reservas ");
                sb.Append("Where Data=@Data ");
                sb.Append("and Hora >=@Hora ");

                comm.CommandText = sb.ToString();

                rd2 = comm.ExecuteReader();
                while (rd2.Read())
                {
                    // The query only sets the lower bound on start time. The upper bound is
                    // applied here by string comparison, which skips reservations later than
                    // horaFimControlo.
                    if (rd2["hora"].ToString().CompareTo(horaFimControlo) > 0)
                    {
                        //reserva fora do controlo
                    }
                    else
                    {
                        //clientes na reserva
                        clientesReserva = rd2["Cliente"].ToString().Split(";".ToCharArray());
                        //percorer lista de clientes e verifica de existe nas cdas para inserir a reserva
                        for (posCliente = 0; posCliente < clientesReserva.Length; posCliente++)
                        {
                            //se branco continua
                            if (clientesReserva[posCliente].Trim() == "")
                            {
                                continue;
                            }

                            //percorer a cda
                            for (posCda = 0; posCda < cdaData.Count; posCda++)
                            {
                                // This is a linear search. When no entry matches, the loop ends
                                // with posCda equal to Count, which the test below treats as not
                                // found. Entries added for earlier codes are found again when
                                // later codes or reservations refer to them.
                                if (cdaData[posCda].Cliente == clientesReserva[posCliente])
                                {
                                    break;
                                }
                            }

                            // A reservation is built once for each non-blank client code in its
                            // ';'-separated list, so a reservation covering several tables is
                            // attached to each of them. Codes are compared exactly, without
                            // trimming.
                            reserva = new MainMod.Reservas();
                            reserva.Data = rd2["Data"].ToString();
                            reserva.Hora = rd2["Hora"].ToString();
                            reserva.Descricao = rd2["Descricao"].ToString();
                            reserva.Contacto = rd2["Contacto"].ToString();
                            reserva.NumPessoas = MainMod.drint(rd2["NumPessoas"]);

                            if (posCda < cdaData.Count)
                            {
                                //cliente já existe
                                cdaData[posCda].Res.Add(reserva);
                            }
                            else
                            {
                                //cliente não existe. inserir cliente na cda e inserir reserva
                                cdaData.Add(new MainMod.CliDocAbertoReservas(clientesReserva[posCliente], reserva));
                            }
                        }

                    }
                }
                rd2.Close();
                rd2.Dispose();
            }
            finally
            {
                comm.Dispose();

                conn.Close();
                conn.Dispose();
            }

            // Each client is written as "Cli:code#", then the Dat, Hor, Des, Con and Num fields of
            // each of its reservations, each ending in '#', then "<@>". A client with no
            // reservations yields just "Cli:code#<@>".
            StringBuilder sbResult = new StringBuilder();

            foreach (MainMod.CliDocAbertoReservas c in cdaData)
            {
                sbResult.AppendFormat("Cli:{0}#", c.Cliente);  

                foreach (MainMod.Reservas r in c.Res)
                {
                    sbResult.AppendFormat("Dat:{0}#", r.Data);
                    sbResult.AppendFormat("Hor:{0}#", r.Hora);
                    sbResult.AppendFormat("Des:{0}#", r.Descricao);
                    sbResult.AppendFormat("Con:{0}#", r.Contacto);
                    sbResult.AppendFormat("Num:{0}#", r.NumPessoas.ToString());
                }

                sbResult.Append("<@>");
            }

            return sbResult.ToString();
        }
       

        #endregion

        #region Lancamento Servidor //utilizado para renviar documentos

        /// <summary>
        /// Recomputes a line's net unit price, net value, discounts, VAT, withholding and
        /// associated taxes from its applied price and rates. Each amount is rounded with the
        /// client's rounding rules, which are read through the given connection.
        /// </summary>
        public ValoresDaLinha CalculaValoresLinha(SqlConnection conn, ValoresDaLinha valIni, int CasaDecPreco, int CasaDecGeral)
        {
            ValoresDaLinha resultValLinha = valIni;

            //Preco
            resultValLinha.PrecoAplicado = valIni.PrecoAplicado;
            resultValLinha.ValorIliq = 0;
            // With VAT included, the applied price is gross, so the net unit price is
            // price/(1+rate): 12.30 at 23% gives 10.00.
            if (resultValLinha.IvaIncluido == 1)
            {
                resultValLinha.Preco = resultValLinha.PrecoAplicado / (1 + (resultValLinha.IvaTaxa / 100));
            }
            else
            {
                resultValLinha.Preco = valIni.PrecoAplicado;
            }
            resultValLinha.Preco = MainMod.ArredondaVal(resultValLinha.Preco, CasaDecPreco);

            //valilíquido
            resultValLinha.ValorIliq = resultValLinha.QuantNormal * resultValLinha.Preco;
            // The net value is the quantity times the already rounded net unit price, so the unit
            // rounding carries into the line total.
            resultValLinha.ValorIliq = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.ValorIliq, MainMod.TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, false);

            //Desconto
            decimal desconto1;
            decimal desconto2;
            decimal desconto3;
            MainMod.CalculaValoresDescontos(resultValLinha.ValorIliq, CasaDecGeral, resultValLinha.DescontoPer1, resultValLinha.DescontoPer2, resultValLinha.DescontoPer3, out desconto1, out desconto2, out desconto3);
            resultValLinha.ValDesconto1 = desconto1;
            resultValLinha.ValDesconto2 = desconto2;
            resultValLinha.ValDesconto3 = desconto3;            
            resultValLinha.TotalDesconto = desconto1 + desconto2 + desconto3;
            resultValLinha.TotalDesconto = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.TotalDesconto, MainMod.TipoArredondamento.ValorProdutos_Desconto, CasaDecGeral, false);

            //Iva
            resultValLinha.IvaValor = (resultValLinha.ValorIliq - resultValLinha.TotalDesconto) * (resultValLinha.IvaTaxa / 100);
            resultValLinha.IvaValor = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.IvaValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);

            //Arredonda totais
            if (resultValLinha.IvaIncluido == 1)
            {
                // With VAT-inclusive prices and no discount, net and VAT are rebuilt from the
                // gross total so that they add back up to it. Assuming two decimals, with price
                // 1.00, quantity 3 and 23% VAT, the unit route gives 0.81×3 = 2.43 net plus 0.56
                // VAT, a total of 2.99. Here net is 3/1.23 rounded to 2.44, and VAT is 3.00−2.44 =
                // 0.56, a total of 3.00.
                if (resultValLinha.TotalDesconto == 0)
                {
                    decimal valorComIva = resultValLinha.PrecoAplicado * resultValLinha.QuantNormal;

                    resultValLinha.ValorIliq = valorComIva / (1 + (resultValLinha.IvaTaxa / 100));
                    resultValLinha.ValorIliq = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.ValorIliq, MainMod.TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, true);
                    resultValLinha.IvaValor = valorComIva - resultValLinha.ValorIliq;
                    resultValLinha.IvaValor = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.IvaValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, true);
                }
            }

            //Total
            resultValLinha.ValorTotal = resultValLinha.ValorIliq - resultValLinha.TotalDesconto + resultValLinha.IvaValor;

            //Calcula Irs
            if (resultValLinha.IrsTaxa != 0)
            {
                // Withholding is charged on net value less discount and rounded with the VAT
                // rounding type. With a zero rate, IrsIncide and IrsValor keep whatever values
                // they already held.
                resultValLinha.IrsIncide = resultValLinha.ValorIliq - resultValLinha.TotalDesconto;
                resultValLinha.IrsValor = resultValLinha.IrsIncide * (resultValLinha.IrsTaxa / 100);
                resultValLinha.IrsValor = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, resultValLinha.IrsValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }

            //Carrega impostos associados
            for (int i = 0; i < resultValLinha.ImpostosMovProduto.Count; i++)
            {
                //apenas se valorunitario
                ProdutosImpostos imposto = resultValLinha.ImpostosMovProduto[i];
                // These are the same modes as in CalculaImpostosVirtual, but the results are
                // written onto each tax entry as Incidencia, ValorImposto and ValorIva. For a
                // fixed per-unit tax, Incidencia records the unit value rather than a monetary
                // base.
                if (imposto.ValorUnitario > 0)
                {
                    imposto.Incidencia = imposto.ValorUnitario;
                    imposto.ValorImposto = imposto.ValorUnitario * resultValLinha.QuantNormal;
                }
                else
                {
                    // Any nonzero flag enters percentage mode here, but the base only changes for
                    // flags equal to 1. In quantity mode below, zero factors are replaced by 1 on
                    // the entry itself.
                    if (imposto.Incid_Iliquido != 0 || imposto.Incid_Desconto != 0)//Incidencia sobre o Valor Ilíquido ou Incid desconto
                    {
                        if (imposto.Incid_Iliquido == 1)
                        {
                            imposto.Incidencia = resultValLinha.ValorIliq;
                        }
                        if (imposto.Incid_Desconto == 1)
                        {
                            imposto.Incidencia = imposto.Incidencia - resultValLinha.TotalDesconto;
                        }
                        //Calcula Imposto
                        if (imposto.Factor1 != 0)//calcula factor1
                        {
                            imposto.ValorImposto = imposto.Incidencia * (imposto.Factor1 / 100);
                        }
                        if (imposto.Factor2 != 0)//factor2
                        {
                            imposto.ValorImposto = imposto.ValorImposto * (imposto.Factor2 / 100);
                        }
                        if (imposto.Factor3 != 0)//fator3
                        {
                            imposto.ValorImposto = imposto.ValorImposto * (imposto.Factor3 / 100);
                        }
                    }
                    else
                    {
                        if (imposto.Incid_Iliquido == 0 && imposto.Incid_Desconto == 0)
                        {
                            if (imposto.Factor1 > 0 || imposto.Factor2 > 0 || imposto.Factor3 > 0)
                            {
                                //tratar os valores com 0
                                if (imposto.Factor1 == 0)
                                {
                                    imposto.Factor1 = 1;
                                }
                                if (imposto.Factor2 == 0)
                                {
                                    imposto.Factor2 = 1;
                                }
                                if (imposto.Factor3 == 0)
                                {
                                    imposto.Factor3 = 1;
                                }

                                imposto.ValorImposto = resultValLinha.QuantNormal * imposto.Factor1;
                                imposto.ValorImposto = imposto.ValorImposto * imposto.Factor2;
                                imposto.ValorImposto = imposto.ValorImposto * imposto.Factor3;
                            }
                        }
                    }
                }

                // VAT on the tax is computed before the zero-price check, so that check can clear
                // both values together.
                if (imposto.ValorResulSujeitoIva == 1)
                {
                    imposto.ValorIva = imposto.ValorImposto * (resultValLinha.IvaTaxa / 100);
                }
                else
                {
                    imposto.ValorIva = 0;
                }

                //Calcula Preço 0
                if (imposto.CalculaPrecoZero == 0)
                {
                    // Here the zero-price rule tests the net unit price Preco rather than the net
                    // value, and it also clears the tax's VAT.
                    if (resultValLinha.Preco == 0)
                    {
                        imposto.ValorImposto = 0;
                        imposto.ValorIva = 0;
                    }
                }
                // Both amounts are rounded with the VAT rounding type after every other step.
                imposto.ValorImposto = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, imposto.ValorImposto, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
                imposto.ValorIva = MainMod.Arredonda_Valores(conn, "C", resultValLinha.Terceiro, imposto.ValorIva, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }

            return resultValLinha;
        }

        /// <summary>
        /// Returns false only when the user's Rest_NaoAltAposTalao setting is on and the client's
        /// open, still unnumbered documents already have linked documents; otherwise returns true.
        /// </summary>
        private bool CheckPodeAlterarTalao(SqlConnection conn, string utilizador, string terceiro, int numregisto)
        {
            bool result = true;

            int Rest_NaoAltAposTalao = 0;

            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            comm.CommandText = "Select Rest_NaoAltAposTalao from UtilConfGeral Where Utilizador=@Utilizador";
            comm.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;

            SqlDataReader rd = comm.ExecuteReader();
            if (rd.Read())
            {
                Rest_NaoAltAposTalao = MainMod.drint(rd["Rest_NaoAltAposTalao"]);
            }
            rd.Close();
            rd.Dispose();

            // With the setting off, no further query runs and the answer is true.
            if (Rest_NaoAltAposTalao != 0)
            {
                //Verifica se existem documentos em aberto para essa mesa - dar aviso
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Select Count(DocConf.NumRegisto) as ContaTaloes");
                sb.AppendLine("from MovProduto as MovPro With (NoLock)");
                sb.AppendLine("Inner Join MovProduto as DocConf With (NoLock) on DocConf.IdentificaRelacionado = MovPro.Identifica");
                sb.AppendLine("Where MovPro.CliFor='C' and MovPro.Terceiro=@Terceiro ");
                sb.AppendLine("and MovPro.Fechado <> 'S'");
                sb.AppendLine("and IsNull(MovPro.Numero,'')=''");
                // A numregisto of 0 checks every open document of the client; any other value
                // limits the count to that one record.
                if (numregisto != 0)
                {
                    sb.AppendLine(" and MovPro.NumRegisto=@NumRegisto");
                }

                comm.Parameters.Clear();
                comm.CommandText = sb.ToString();
                comm.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                comm.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = numregisto;

                int ContaTaloes = MainMod.drint(comm.ExecuteScalar());
                if (ContaTaloes > 0)
                {
                    result = false;
                }
            }

            return result;
        }

        #endregion

    }
}
