/*
 * Reads payment settings, talks to the SIBS and IfthenPay gateways and keeps a log of transactions
 * in the company database. Init must run first: it stores the login that every database call uses
 * and fills the gateway fields from the settings row. For an MB WAY payment, Pagamento_MBWAY_WebS
 * takes a reference from the database clock, sends the SOAP request, logs an UNPAID row, then
 * polls Get_Payment_Status_TID_IFTP once a second until the payment is paid, fails or times out.
 * Each database method opens its own connection through Abre and ends it through Fecha, so no
 * connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using MelneFen.IFTP_MbWay;

namespace MelneFen
{
    /// <summary>
    /// Electronic payments (SIBS gateway and IfthenPay MB WAY): the settings of
    /// ECU4_EPagamentos_Configura, the log of ECU4_EPagamentos_Transactions and the status
    /// look-ups the payment dialogs use.
    /// </summary>
    public class cEPagamentos
    {
        /// <summary>
        /// Texts of the codes Get_Payment_Status_TID_IFTP returns.
        /// </summary>
        public static Dictionary<string, string> LISTA_IFTP_Resultado_GetPayments = new Dictionary<string, string>
        {
            { "0", "Pagamento efetuado" },
            { "1", "Pagamento pendente" },
            { "-1", "Sem resposta da IfthenPay à consulta do pagamento!" }
        };

        /// <summary>
        /// The login Init keeps. Abre builds every connection string from these four fields, so
        /// changing them after Init changes where later calls read and write.
        /// </summary>
        public string SQLServer = "";
        public string SQLDatabase = "";
        public string SQLLogin = "";
        public string SQLPassword = "";

        /// <summary>
        /// Base address of the gateway; the dialogs append "/api/v2/payments...".
        /// </summary>
        public string Endpoint_SIBS = "";
        /// <summary>
        /// Token_SIBS and ClientID_SIBS go into the Authorization (as "Bearer ...") and
        /// X-IBM-Client-Id headers of Get_Payment_Status_TID.
        /// </summary>
        public string Token_SIBS = "";
        public string ClientID_SIBS = "";
        public int TerminalID_SIBS = 0;
        public int PaymentTimeoutSecs_SIBS = 0;

        /// <summary>
        /// MBWayKey_IFTP is sent as the key of SetPedidoSync and as the subentidade of the status
        /// look-up; MBackOfficeKey_IFTP is sent as chavebackoffice.
        /// </summary>
        public string MBWayKey_IFTP = "";
        public string MBackOfficeKey_IFTP = "";
        public string Endpoint_MBW_IFTP = "";
        public string Endpoint_DEV_IFTP = "";
        /// <summary>
        /// Seconds Pagamento_MBWAY_WebS keeps polling a pending payment; a settings value of NULL
        /// gives 0.
        /// </summary>
        public int PaymentTimeoutSecs_IFTP = 0;
        /// <summary>
        /// Address the status form is posted to; Init is the only code here that sets it.
        /// </summary>
        private string Endpoint_GetPayments_IFTP = "";

        /// <summary>
        /// Milliseconds a red error log stays on screen before a dialog closes.
        /// </summary>
        public int m_tempo_msg_vermelha = 0;

        /// <summary>
        /// Keeps the database login and reads the settings row whose Codigo is codigo. Without
        /// the row, or on an error (written to the event log), the settings stay empty and every
        /// payment fails.
        /// </summary>
        public void Init(string codigo, string sqlServer, string dbName, string uid, string pwd, Assembly assembly, bool semInterface)
        {
            // The login is stored before the try, so later calls use it even when reading the
            // settings fails.
            SQLServer = sqlServer;
            SQLDatabase = dbName;
            SQLLogin = uid;
            SQLPassword = pwd;
            try
            {
                using (SqlConnection conn = Abre())
                {
                    SqlCommand cmd = new SqlCommand("Select * From ECU4_EPagamentos_Configura Where Codigo=@Codigo", conn);
                    cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = codigo;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Only the first row the reader returns is used. Without a row nothing is
                        // assigned, so a second Init call keeps the values of the first.
                        if (dr.Read())
                        {
                            Endpoint_SIBS = dr["SIBS_Endpoint"].ToString();
                            Token_SIBS = dr["SIBS_Token"].ToString();
                            ClientID_SIBS = dr["SIBS_ClientID"].ToString();
                            // drint turns a NULL or unreadable column into 0 instead of throwing.
                            TerminalID_SIBS = MainMod.drint(dr["SIBS_TerminalID"]);
                            PaymentTimeoutSecs_SIBS = MainMod.drint(dr["SIBS_PaymentTimeoutSecs"]);
                            MBWayKey_IFTP = dr["IFTP_MBWayKey"].ToString();
                            MBackOfficeKey_IFTP = dr["IFTP_BackOfficeKey"].ToString();
                            Endpoint_MBW_IFTP = dr["IFTP_Endpoint_MBW"].ToString();
                            Endpoint_DEV_IFTP = dr["IFTP_Endpoint_DEV"].ToString();
                            Endpoint_GetPayments_IFTP = dr["IFTP_Endpoint_GetPayments"].ToString();
                            PaymentTimeoutSecs_IFTP = MainMod.drint(dr["IFTP_PaymentTimeoutSecs"]);
                            m_tempo_msg_vermelha = MainMod.drint(dr["TempoMsgVermelha"]);
                        }
                    }
                    // Fecha moves the connection to master and closes it before the using block
                    // disposes it.
                    Fecha(conn);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the caller gets no sign that the settings were
                // not read.
                MainMod.WriteEventLog(ex, "cEPagamentos", "Init");
            }
        }

        /// <summary>
        /// An MB WAY payment through IfthenPay's web service with no dialog: asks telemovel for
        /// valor, logs the request and waits up to PaymentTimeoutSecs_IFTP for it to be paid.
        /// Returns 1 when paid, with refMbWay set to the request id (the log's TransactionID);
        /// 0 otherwise.
        /// </summary>
        public int Pagamento_MBWAY_WebS(string descricao, string telemovel, double valor, ref string refMbWay)
        {
            try
            {
                // The 15-character reference is also logged as MerchantTransactionID. dataHora
                // comes from a second query, so the two values can differ by a few milliseconds.
                string referencia = GetSQLServerDatetime();
                DateTime dataHora = GetSQLServerDatetimeWS();
                // 12000 ms bounds the opening, sending and receiving of this one SOAP call.
                IfthenPayMBWSoapClient cliente = MainMod.CreateIFTP_MBWAY_Client(12000, Endpoint_MBW_IFTP);
                // The amount goes with two decimals and a dot (12.5 gives "12.50") and the phone
                // as "351#" plus telemovel, so "900000000" is sent as "351#900000000".
                PedidoSync pedido = cliente.SetPedidoSync(MBWayKey_IFTP, "03", referencia, MainMod.FDNum1(valor, 2), string.Format("351#{0}", telemovel), "", descricao);
                // If SetPedidoSync throws, Close is skipped and the catch below returns 0.
                cliente.Close();
                // Any Estado other than "000" ends here: nothing is logged and refMbWay is left
                // unchanged.
                if (!pedido.Estado.Equals("000"))
                {
                    return 0;
                }
                // refMbWay is set before polling, so the caller gets the request id even when the
                // method later returns 0.
                refMbWay = pedido.IdPedido;
                // A payment row (TipoReg "0") with LastStatus "UNPAID"; the timestamp is written
                // with its offset via "K". A timeout leaves the row UNPAID.
                SaveLog_Transactions("0", "MBWAY", dataHora, pedido.IdPedido, "", "", "", valor, "", "", "UNPAID", "", dataHora.ToString("yyyy-MM-ddTHH:mm:ss.fffK"), 0, "", referencia, "", "", false);
                // Elapsed time is measured on the local machine clock, not the database clock.
                DateTime inicio = DateTime.Now;
                while (true)
                {
                    string estado = Get_Payment_Status_TID_IFTP("MBWAY", pedido.IdPedido);
                    if (estado.Equals("0"))
                    {
                        UpdateLastStatus(pedido.IdPedido, "PAGO");
                        return 1;
                    }
                    // Only "1" (pending) keeps polling; an error code or "-1" ends at once with 0.
                    // The time check follows each answer: with a timeout of 30, the last poll
                    // comes just after 30 seconds; with 0, the first pending answer ends the wait.
                    if (!estado.Equals("1") || (DateTime.Now - inicio).TotalSeconds > PaymentTimeoutSecs_IFTP)
                    {
                        return 0;
                    }
                    // The wait blocks the calling thread for the whole payment.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "cEPagamentos", "Pagamento_MBWAY_WebS");
                return 0;
            }
        }

        /// <summary>
        /// The database clock as "yyMMddHHmmssfff": 15 characters, IfthenPay's longest reference.
        /// </summary>
        public string GetSQLServerDatetime()
        {
            // Two digits each for year, month, day, hour, minute and second plus three for
            // milliseconds: 15 characters.
            return DataServidor().ToString("yyMMddHHmmssfff");
        }

        /// <summary>
        /// The database clock as local time, so "K" formats it with its offset.
        /// </summary>
        public DateTime GetSQLServerDatetimeWS()
        {
            // SpecifyKind changes only the Kind, not the value, so "K" writes this machine's
            // offset next to the server's time.
            return DateTime.SpecifyKind(DataServidor(), DateTimeKind.Local);
        }

        /// <summary>
        /// "0" when IfthenPay lists a payment of entity tipo with Id idPedido, "1" while it
        /// doesn't, the gateway's error code when it gives one, and "-1" without an answer.
        /// </summary>
        public string Get_Payment_Status_TID_IFTP(string tipo, string idPedido)
        {
            try
            {
                // entidade gets tipo ("MBWAY" from Pagamento_MBWAY_WebS); the date, reference and
                // amount fields are sent empty.
                Dictionary<string, string> campos = new Dictionary<string, string>
                {
                    { "chavebackoffice", MBackOfficeKey_IFTP }, { "entidade", tipo }, { "subentidade", MBWayKey_IFTP },
                    { "dtHrInicio", "" }, { "dtHrFim", "" }, { "referencia", "" }, { "valor", "" }
                };
                // A new HttpClient per call; .Result blocks until the post completes.
                HttpClient client = new HttpClient();
                HttpResponseMessage resposta = client.PostAsync(Endpoint_GetPayments_IFTP, new FormUrlEncodedContent(campos)).Result;
                // Any HTTP status other than 200 counts as no answer.
                if (resposta.StatusCode != HttpStatusCode.OK)
                {
                    return "-1";
                }
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<IFTP_GetPayments_Result>));
                // The body must be a JSON array of IFTP_GetPayments_Result; a different shape
                // throws and gives "-1".
                List<IFTP_GetPayments_Result> pagamentos = (List<IFTP_GetPayments_Result>)ser.ReadObject(resposta.Content.ReadAsStreamAsync().Result);
                // Entries are checked in order and the error check comes first, so an entry with a
                // non-zero CodigoErro before the match returns that code. An empty list gives "1".
                // Example: [{Id "A", CodigoErro "0"}] with idPedido "A" gives "0".
                foreach (IFTP_GetPayments_Result p in pagamentos)
                {
                    if (!string.IsNullOrEmpty(p.CodigoErro) && !p.CodigoErro.Equals("0"))
                    {
                        return p.CodigoErro;
                    }
                    // Exact, case-sensitive comparison of the request id.
                    if (idPedido.Equals(p.Id))
                    {
                        return "0";
                    }
                }
                return "1";
            }
            catch (Exception ex)
            {
                // Network and JSON errors end as "-1", which makes Pagamento_MBWAY_WebS stop
                // polling.
                MainMod.WriteEventLog(ex, "cEPagamentos", "Get_Payment_Status_TID_IFTP");
                return "-1";
            }
        }

        /// <summary>
        /// The status last logged for the transaction (LastStatus, written by the gateway's
        /// notifications or by Get_Payment_Status_TID); "" when there is none.
        /// </summary>
        public string Get_Payment_Status_LocalWebHook_TID_SIBS(string tid)
        {
            // No try/catch here: database errors reach the caller.
            using (SqlConnection conn = Abre())
            {
                SqlCommand cmd = new SqlCommand("Select isnull(LastStatus,'') From ECU4_EPagamentos_Transactions Where TransactionID=@TransID", conn);
                cmd.Parameters.Add("@TransID", SqlDbType.VarChar, 50).Value = tid;
                object estado = cmd.ExecuteScalar();
                Fecha(conn);
                // ExecuteScalar gives null when no row matches; isnull has already turned a NULL
                // column into "".
                return estado == null ? "" : estado.ToString();
            }
        }

        /// <summary>
        /// Asks the gateway for the payment's status ("Success", "Declined", "Pending"...) and logs
        /// it as its LastStatus; "" when the gateway gives none.
        /// </summary>
        public string Get_Payment_Status_TID(string tid)
        {
            try
            {
                HttpClient client = new HttpClient();
                // The address is Endpoint_SIBS followed by "/api/v2/payments/{tid}/status".
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, string.Format("{0}/api/v2/payments/{1}/status", Endpoint_SIBS, tid));
                request.Headers.Add("Authorization", string.Format("Bearer {0}", Token_SIBS));
                request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                // The body is read whatever the HTTP status; an error body without paymentStatus
                // gives "".
                string corpo = client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                SIBSPaymentStatus estado = (SIBSPaymentStatus)ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(corpo)));
                if (string.IsNullOrEmpty(estado.paymentStatus))
                {
                    return "";
                }
                // LastStatus is overwritten only when the gateway gave a status, on every row with
                // this TransactionID.
                UpdateLastStatus(tid, estado.paymentStatus);
                return estado.paymentStatus;
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "cEPagamentos", "Get_Payment_Status_TID");
                return "";
            }
        }

        /// <summary>
        /// Logs a transaction. tipoReg is "0" for a payment, "1" for a refund and "2" for a
        /// cancellation; devolucao is 1 for a refund or a cancellation, whose original is
        /// transactionIdOrig.
        /// </summary>
        public void SaveLog_Transactions(string tipoReg, string transactionTipo, DateTime dataHora, string transactionId, string tipo, string numero, string ano, double valor, string entidade, string referencia, string lastStatus, string dataValidade, string sTransactionTimeStamp, int devolucao, string transactionIdOrig, string merchantTransactionId, string telemovel, string email, bool cancelado, string estadoElsif = "")
        {
            // No try/catch: a failed insert throws to the caller.
            using (SqlConnection conn = Abre())
            {
                SqlCommand cmd = new SqlCommand("Insert Into ECU4_EPagamentos_Transactions (TipoReg, TransactionTipo, DataHora, TransactionID, Tipo, Numero, Ano, Valor, Entidade, Referencia, LastStatus, DataValidade, STransactionTimeStamp, Devolucao, TransactionIDOrig, MerchantTransactionID, Telemovel, Email, Cancelado, EstadoElsif) " +
                    "Values (@TipoReg, @TransactionTipo, @DataHora, @TransactionID, @Tipo, @Numero, @Ano, @Valor, @Entidade, @Referencia, @LastStatus, @DataValidade, @STransactionTimeStamp, @Devolucao, @TransactionIDOrig, @MerchantTransactionID, @Telemovel, @Email, @Cancelado, @EstadoElsif)", conn);
                // Each text parameter has a declared size; SqlParameter truncates longer values to
                // it (Referencia at 20 characters, for instance).
                cmd.Parameters.Add("@TipoReg", SqlDbType.VarChar, 1).Value = tipoReg;
                cmd.Parameters.Add("@TransactionTipo", SqlDbType.VarChar, 10).Value = transactionTipo;
                cmd.Parameters.Add("@DataHora", SqlDbType.DateTime).Value = dataHora;
                cmd.Parameters.Add("@TransactionID", SqlDbType.VarChar, 50).Value = transactionId;
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                // Money parameter: the double is converted to decimal first.
                cmd.Parameters.Add("@Valor", SqlDbType.Money).Value = (decimal)valor;
                cmd.Parameters.Add("@Entidade", SqlDbType.VarChar, 10).Value = entidade;
                cmd.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = referencia;
                cmd.Parameters.Add("@LastStatus", SqlDbType.VarChar, 50).Value = lastStatus;
                cmd.Parameters.Add("@DataValidade", SqlDbType.VarChar, 30).Value = dataValidade;
                cmd.Parameters.Add("@STransactionTimeStamp", SqlDbType.VarChar, 50).Value = sTransactionTimeStamp;
                cmd.Parameters.Add("@Devolucao", SqlDbType.SmallInt).Value = devolucao;
                cmd.Parameters.Add("@TransactionIDOrig", SqlDbType.VarChar, 50).Value = transactionIdOrig;
                cmd.Parameters.Add("@MerchantTransactionID", SqlDbType.VarChar, 50).Value = merchantTransactionId;
                cmd.Parameters.Add("@Telemovel", SqlDbType.VarChar, 20).Value = telemovel;
                cmd.Parameters.Add("@Email", SqlDbType.VarChar, 100).Value = email;
                // The bool is stored as 1 or 0.
                cmd.Parameters.Add("@Cancelado", SqlDbType.SmallInt).Value = cancelado ? 1 : 0;
                cmd.Parameters.Add("@EstadoElsif", SqlDbType.VarChar, 50).Value = estadoElsif;
                cmd.ExecuteNonQuery();
                Fecha(conn);
            }
        }

        /// <summary>
        /// Keeps a body exchanged with a gateway: sentido "E" for one sent, "R" for one received.
        /// </summary>
        public void SaveLog_Transactions_Debug(string tid, string sentido, string corpo)
        {
            // Executa binds its valor argument to @Valor, so sentido is written through @Valor.
            Executa("Insert Into ECU4_EPagamentos_Transactions_Debug (TransactionID, Sentido, DataHora, Corpo) Values (@TransID, @Valor, getDate(), @Corpo)", tid, sentido, corpo);
        }

        /// <summary>
        /// Marks the payment tid as refunded.
        /// </summary>
        public void SaveLog_UpdateTransaction_Devolucao_IFTP(string tid)
        {
            // TipoReg='0' limits the update to the payment row, leaving the refund and
            // cancellation rows as they are.
            Executa("Update ECU4_EPagamentos_Transactions Set Devolvida=1 Where TransactionID=@TransID and TipoReg='0'", tid, "", "");
        }

        /// <summary>
        /// Sets LastStatus on every row with this TransactionID.
        /// </summary>
        public void UpdateLastStatus(string tid, string status)
        {
            Executa("Update ECU4_EPagamentos_Transactions Set LastStatus=@Valor Where TransactionID=@TransID", tid, status, "");
        }

        /// <summary>
        /// True when a successful cancellation of tid is already logged.
        /// </summary>
        public bool VerificaCancelamentoJaEfetuado(string tid)
        {
            using (SqlConnection conn = Abre())
            {
                // Only cancellation rows (TipoReg '2') marked Cancelado=1 that point back to tid
                // count.
                SqlCommand cmd = new SqlCommand("Select Count(*) From ECU4_EPagamentos_Transactions Where TipoReg='2' and Cancelado=1 and TransactionIDOrig=@TransID", conn);
                cmd.Parameters.Add("@TransID", SqlDbType.VarChar, 50).Value = tid;
                int n = MainMod.drint(cmd.ExecuteScalar());
                Fecha(conn);
                return n > 0;
            }
        }

        /// <summary>
        /// The database clock, so references and log times follow the server, not this machine.
        /// </summary>
        private DateTime DataServidor()
        {
            using (SqlConnection conn = Abre())
            {
                DateTime d = (DateTime)new SqlCommand("Select getDate()", conn).ExecuteScalar();
                Fecha(conn);
                return d;
            }
        }

        private void Executa(string sql, string tid, string valor, string corpo)
        {
            using (SqlConnection conn = Abre())
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add("@TransID", SqlDbType.VarChar, 50).Value = tid;
                cmd.Parameters.Add("@Valor", SqlDbType.VarChar, 50).Value = valor;
                cmd.Parameters.Add("@Corpo", SqlDbType.Text).Value = corpo;
                cmd.ExecuteNonQuery();
                Fecha(conn);
            }
        }

        /// <summary>
        /// Opens a new connection on each call; the caller owns it and must dispose it.
        /// </summary>
        private SqlConnection Abre()
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Callers reach Fecha only on success; when a command throws, the using block disposes the
        /// connection without moving it to master.
        /// </summary>
        private static void Fecha(SqlConnection conn)
        {
            MainMod.UseMaster(conn);
            conn.Close();
        }
    }
}
