/*
 * Runs a payment or a refund through the gateway's REST API inside a modal dialog, reporting each
 * step in the txtLog box. The caller configures the form with ShowPagamento and then shows it. In
 * payment mode the user types a phone number and presses Continuar, which calls Pagamento; in
 * refund mode the Shown event starts Devolucao at once. Pagamento creates a checkout, sends a
 * purchase request signed with the returned signature, then polls m_epagamentos until the payment
 * succeeds, is declined or times out. Devolucao finds the original transaction, may try
 * Cancel_Payment first, and otherwise posts a refund; every flow that finishes sets DialogResult
 * to OK and leaves the outcome in Retorno.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Data.SqlClient;


namespace MelneFen
{
    public partial class cSIBSGateway_Payment : Form
    {
        /// <summary>
        /// Original transaction id and timestamp passed in by ShowPagamento. When the id is not
        /// blank, Devolucao uses this pair and skips its database lookup.
        /// </summary>
        private string m_devol_hist_transid = "";
        private string m_devol_hist_trans_timestamp = "";
        /// <summary>
        /// Format of every transactionTimestamp sent to the gateway. The K specifier adds the
        /// offset for the DateTime's Kind: Z for UTC, a signed offset such as +01:00 for local
        /// time, and nothing for an unspecified kind.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";


        /// <summary>
        /// Gateway id of the current transaction, exposed through TransactionID. Pagamento fills it
        /// from a 200 checkout response and Devolucao from a 200 refund response; otherwise it
        /// stays empty.
        /// </summary>
        string sibs_transactionid = "";
        /// <summary>
        /// Signature from the checkout response. The purchase request sends it in a Digest
        /// Authorization header instead of the bearer token.
        /// </summary>
        string sibs_transaction_signature = "";

        /// <summary>
        /// True while Pagamento runs. butCancelar_Click reads it: before a payment starts, a click
        /// closes the form with Cancel; during a payment, a click only raises m_cancelou.
        /// </summary>
        bool m_iniciou_pagamento = false;
        /// <summary>
        /// Set by the Cancelar button. Pagamento checks it after the checkout response, after the
        /// purchase response and on every poll, and then stops with m_retorno 0.
        /// </summary>
        bool m_cancelou = false;
        /// <summary>
        /// Outcome the caller reads through Retorno: 1 for a completed payment or refund, 0
        /// otherwise. Devolucao can hold -1 from Cancel_Payment for a short time, until the refund
        /// request overwrites it.
        /// </summary>
        int m_retorno = 0;

        /// <summary>
        /// Supplies gateway settings, server time, status queries and transaction logging. It is
        /// set by ShowPagamento, which must run before any flow because every flow dereferences it.
        /// </summary>
        cEPagamentos m_epagamentos = null;

        /// <summary>
        /// Document keys. ShowPagamento sets the plain copies and the _ori copies to the same
        /// values; Pagamento logs the plain ones, while Devolucao and Cancel_Payment use the _ori
        /// ones.
        /// </summary>
        string m_tipo = "";
        string m_numero = "";
        string m_ano = "";
        string m_tipo_ori = "";
        string m_numero_ori = "";
        string m_ano_ori = "";

        /// <summary>
        /// Amount sent in every request and shown on the form at Load.
        /// </summary>
        double m_valor = 0.0;

        int m_payment_expiricy_min = 0;
        /// <summary>
        /// Seconds the poll loop in Pagamento waits before it makes its final status check.
        /// </summary>
        int m_payment_timeout_sec = 0;

        /// <summary>
        /// Selects refund mode: Shown starts Devolucao automatically, and the Continuar click
        /// handler calls Devolucao instead of Pagamento.
        /// </summary>
        bool m_devolucao = false;


        /// <summary>
        /// Builds the controls from the designer layout; no payment state is set until
        /// ShowPagamento runs.
        /// </summary>
        public cSIBSGateway_Payment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Result for the caller after the dialog closes. Every completed flow sets DialogResult to
        /// OK, so this value, not DialogResult, tells success from failure.
        /// </summary>
        public int Retorno
        {
            get { return m_retorno; }
        }

        /// <summary>
        /// Gateway id of the checkout or refund created by the last flow, or empty if no such id
        /// was returned.
        /// </summary>
        public string TransactionID
        {
            get { return sibs_transactionid; }
        }

        /// <summary>
        /// Configures the form without displaying it. It must run before the form is shown, because
        /// Load formats m_valor and Shown reads m_devolucao. The payment timeout is read from
        /// epagamentos here, so a null epagamentos throws at once.
        /// </summary>
        public void ShowPagamento(cEPagamentos epagamentos, double valor, string tipo_ori="", string numero_ori="", string ano_ori="", bool devolucao=false, string hist_dev_id="", string hist_dev_trans_timestamp="")
        {
            m_devol_hist_trans_timestamp = hist_dev_trans_timestamp;
            m_devol_hist_transid = hist_dev_id;



            m_epagamentos = epagamentos;
            m_tipo_ori = tipo_ori;
            m_numero_ori = numero_ori;
            m_ano_ori = ano_ori;
            // The plain keys start as copies of the _ori ones, and nothing in this class changes
            // them afterwards.
            m_tipo = tipo_ori;
            m_numero = numero_ori;
            m_ano = ano_ori;
            m_valor = valor;
            m_payment_timeout_sec = epagamentos.PaymentTimeoutSecs_SIBS;
            m_devolucao = devolucao;
            // Refund mode has no phone entry. Both buttons are disabled so no click can start a
            // second flow, the MBWAY panel is hidden, and the log moves up to y 40 and grows to
            // 192 pixels high to fill the space, keeping its width.
            if (devolucao)
            {
                this.Text = "SIBS Gateway Devoluções";
                butContinuar_MBWAY.Enabled = false;
                butCancelar.Enabled = false;
                panMBWAY.Visible = false;
                txtLog.Location = new System.Drawing.Point(6, 40);
                txtLog.Size=new System.Drawing.Size(txtLog.Width, 192);
            }
            else
                this.Text = "SIBS Gateway Pagamentos MBWAY";
        }



        /// <summary>
        /// Shows the amount using the two-decimal format string returned by
        /// MainMod.FormatValoresDecimais. DoEvents lets the label repaint before loading goes on.
        /// </summary>
        private void cSIBSGateway_Payment_Load(object sender, EventArgs e)
        {
            lblValor.Text=String.Format("Valor:  {0}",  m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            Application.DoEvents();
        }

        /// <summary>
        /// Appends a line break and then the text, so each message gets its own line and the box
        /// starts with an empty first line. A positive wait blocks the UI thread for that many
        /// milliseconds so the user can read the message; the flows use this for pacing.
        /// </summary>
        void UpdateLog(string text, int wait = 0)
        {
            txtLog.AppendText("\r\n");
            txtLog.AppendText(text);
            txtLog.ScrollToCaret();
            if (wait > 0)
                System.Threading.Thread.Sleep(wait);

        }

        /// <summary>
        /// Returns a fresh 32-character hexadecimal id, which is the 36-character GUID string with
        /// its four hyphens removed. Payments and refunds use it as the merchant transaction id.
        /// </summary>
        private string Shrink_Guid()
        {
            return Guid.NewGuid().ToString().Replace("-", String.Empty);
        }


        /// <summary>
        /// Runs one MB WAY payment synchronously on the UI thread: check the phone, create a
        /// checkout, send the purchase, poll the status. Each network call blocks on Task.Result,
        /// and the Application.DoEvents calls in the poll loop are what let a Cancelar click reach
        /// m_cancelou. Every exit sets DialogResult to OK except the phone check, which returns
        /// with the form still open.
        /// </summary>
        void Pagamento()
        {
            bool erros_encontrados = false;


            // Set before the phone check, so any Cancelar click from here on is left for this
            // method to handle. Every exit path below clears it again.
            m_iniciou_pagamento = true;
            DateTime dt_now;


            string merchantTransactionId = Shrink_Guid();
            string customerPhone="";

            // With the all-digit mask, a partly filled box gives fewer than nine characters, so
            // only a complete nine-digit number passes. The form stays open so the user can
            // correct the number.
            if (txtTelemovel.Text.Trim().Length!=9)
            {
                MessageBox.Show("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtTelemovel.Focus();
                m_iniciou_pagamento = false;
                return;
            }

            // The timestamp comes from the database server's clock through m_epagamentos, not from
            // the local clock, and the same value is logged with the transaction.
            dt_now = m_epagamentos.GetSQLServerDatetimeWS();
            // The gateway receives the number with the prefix 351#, so 912345678 is sent as
            // 351#912345678.
            customerPhone = string.Format("351#{0}", txtTelemovel.Text);
            string transactiontimestamp = dt_now.ToString(m_dtformat);

            UpdateLog("Iniciando comunicação com SIBS..", 500);
            // Continuar is disabled before any network call, so a second click cannot start
            // another payment while this one blocks.
            butContinuar_MBWAY.Enabled = false;
            Application.DoEvents();

            try
            {
                // Reset here so that a failure anywhere below, including a timeout, leaves 0
                // unless a success sets 1.
                m_retorno = 0;

                SIBSMerchant merchant;
                merchant = new SIBSMerchant();
                merchant.channel = "web";
                merchant.terminalId = m_epagamentos.TerminalID_SIBS;
                merchant.merchantTransactionId = merchantTransactionId;

                SIBSTransaction_MBWAY transaction;
                transaction = new SIBSTransaction_MBWAY();
                transaction.transactionTimestamp = transactiontimestamp;
                transaction.description ="Descricao do movimento";
                transaction.moto = false;
                // paymentMethod is serialized as a JSON array with one element.
                transaction.paymentMethod = (new string[] {"MBWAY"}).ToList();
                transaction.paymentType = "PURS";

                SIBSAmount amount;
                amount = new SIBSAmount();
                amount.currency = "EUR";
                amount.value = m_valor;

                transaction.amount = amount;

                SIBSCheckout_MBWAY Checkout_Data;
                Checkout_Data = new SIBSCheckout_MBWAY();
                Checkout_Data.merchant = merchant;
                Checkout_Data.transaction = transaction;


                // JavaScriptSerializer uses the member names as JSON keys exactly as written, so
                // names such as terminalId and merchantTransactionId reach the gateway unchanged.
                var Checkout_Serializer = new JavaScriptSerializer();
                string Checkout_json = Checkout_Serializer.Serialize(Checkout_Data);

                // These ServicePointManager settings apply to the whole process. TLS 1.2 is forced
                // and the Expect: 100-continue handshake is turned off for every later connection,
                // not only for this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                try
                {
                    // With cookies disabled, no cookie from the checkout response is sent with the
                    // purchase request, which goes through the same client.
                    HttpClientHandler mHttpClientHandler = new HttpClientHandler {UseCookies = false};
                    HttpClient client = new HttpClient(mHttpClientHandler);

                    HttpRequestMessage request = new HttpRequestMessage();
                    request.Method = HttpMethod.Post;
                    // Checkout endpoint built from the configured base address. The purchase
                    // request below posts to a path under the id this call returns.
                    request.RequestUri = new Uri(string.Format("{0}/api/v2/payments", m_epagamentos.Endpoint_SIBS)); //https://sandbox.api.sibs.pt/api

                    // The checkout authenticates with the bearer token and the client id header;
                    // the purchase request uses the transaction signature instead of the token.
                    request.Headers.Add("Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS));

                    request.Content = new StringContent(Checkout_json);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                    // SendAsync starts the request. Result below blocks the UI thread until the
                    // whole response has been received, because the default completion option
                    // buffers the content.
                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    

                    try
                    {
                        Task<string> body = response.Result.Content.ReadAsStringAsync();

                        // If a cancel is seen once the checkout exists, the method returns before
                        // any purchase is sent. The dialog closes with m_retorno 0, and the red
                        // display at the end of the method is skipped because this return bypasses
                        // it.
                        if (m_cancelou)
                        {
                            m_retorno = 0;
                            this.DialogResult = DialogResult.OK;
                            m_iniciou_pagamento = false;
                            return;
                        }
                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            UpdateLog("Comunicação aceite!", 500);

                            // DataContractJsonSerializer reads the body into
                            // SIBSCheckout_payment_result. A body it cannot parse throws and ends
                            // in the catch below with m_retorno 0.
                            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body.Result));

                            SIBSCheckout_payment_result result = (SIBSCheckout_payment_result)ser.ReadObject(stream);

                            sibs_transactionid = result.transactionID;
                            sibs_transaction_signature = result.transactionSignature;

                            // The purchase body carries only the formatted phone number.
                            SIBSCheckout_payment_mbway payment_mbway = new SIBSCheckout_payment_mbway();

                            payment_mbway.customerPhone = customerPhone;

                            Checkout_Serializer = new JavaScriptSerializer();
                            Checkout_json = Checkout_Serializer.Serialize(payment_mbway);



                            HttpRequestMessage purchase_request = new HttpRequestMessage();
                            purchase_request.Method = HttpMethod.Post;
                            // The purchase path contains the id from the checkout result, so this
                            // request can only be built after the checkout succeeds.
                            purchase_request.RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/mbway-id/purchase", m_epagamentos.Endpoint_SIBS, sibs_transactionid)); //https://sandbox.api.sibs.pt/api

                            purchase_request.Headers.Add("Authorization", string.Format("Digest {0}", sibs_transaction_signature));


                            purchase_request.Content = new StringContent(Checkout_json);
                            purchase_request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            purchase_request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                            // The transaction is logged before the purchase is sent, so a record
                            // exists even if the purchase fails or throws. The first argument is
                            // "0" here, while Devolucao logs "1" and Cancel_Payment logs "2".
                            m_epagamentos.SaveLog_Transactions("0", "MBWAY", dt_now, sibs_transactionid, m_tipo, m_numero, m_ano, m_valor, "", "", "", "", transactiontimestamp, 0, "", merchantTransactionId, "", "", false);

                            // The purchase JSON is logged with E and, after the call, the raw
                            // reply with R, both keyed by the gateway id.
                            m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "E", Checkout_json);


                            // This request uses the same client, which the outer finally disposes
                            // after the checkout response.
                            Task<HttpResponseMessage> purchase_response = client.SendAsync(purchase_request);


                            try
                            {
                                Task<string> purchase_body = purchase_response.Result.Content.ReadAsStringAsync();

                                m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", purchase_body.Result);

                                // Only a 200 counts. Any other status, including other 2xx codes,
                                // is logged with its reason phrase and leaves m_retorno 0.
                                if (purchase_response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    // Second cancel checkpoint. The purchase request has already
                                    // been sent, but the method stops waiting and returns 0.
                                    if (m_cancelou)
                                    {
                                        m_retorno = 0;
                                        this.DialogResult = DialogResult.OK;
                                        m_iniciou_pagamento = false;
                                        return;
                                    }
                                    UpdateLog("Pedido de pagamento efetuado com sucessso..", 500);

                                    DataContractJsonSerializer purchase_ser = new DataContractJsonSerializer(typeof(SIBSCheckout_purchase_result));
                                    MemoryStream purchase_stream = new MemoryStream(Encoding.UTF8.GetBytes(purchase_body.Result));

                                    SIBSCheckout_purchase_result purchase_result = (SIBSCheckout_purchase_result)purchase_ser.ReadObject(purchase_stream);

                                    string resultado;
                                    DateTime start;

                                    UpdateLog("Aguardando pagamento..", 0);

                                    // The timeout is measured on the local clock, unlike the
                                    // server time used for the transaction timestamp.
                                    start = DateTime.Now;

                                    // Polls about every two seconds. Each pass first pumps
                                    // messages so a Cancelar click can set m_cancelou, then asks
                                    // for the status by gateway id: Success sets 1, Declined sets
                                    // 0, and any other status keeps waiting. With a 60-second
                                    // timeout the loop makes about 30 polls, fewer if the status
                                    // calls are slow, before the final check.
                                    while (true)
                                    {
                                        Application.DoEvents();
                                        if (m_cancelou)
                                        {
                                            m_retorno = 0;
                                            break;
                                        }

                                        resultado = m_epagamentos.Get_Payment_Status_LocalWebHook_TID_SIBS(sibs_transactionid);
                                        if (resultado.Equals("Success"))
                                        {
                                            UpdateLog("Pagamento efectuado com sucesso!", 1500);

                                            m_retorno = 1;
                                            break;
                                        }
                                        else if (resultado.Equals("Declined"))
                                        {
                                            UpdateLog("Pagamento recusado pelo cliente !", 2000);

                                            m_retorno = 0;
                                            break;
                                        }
                                        else
                                        {
                                            TimeSpan dif = DateTime.Now - start;
                                            // TotalSeconds is formatted with n0, so 12.6 seconds
                                            // is shown as 13, with no decimals.
                                            UpdateLog(String.Format("Aguardando pagamento..({0:n0}) !", dif.TotalSeconds), 0);
                                            System.Threading.Thread.Sleep(2000);

                                            var diferenca = DateTime.Now - start;
                                            // Once the elapsed time passes the timeout, a
                                            // different query, Get_Payment_Status_TID, gives the
                                            // last answer, and the loop ends whatever that answer
                                            // is.
                                            if (diferenca.TotalSeconds > m_payment_timeout_sec)
                                            {
                                                resultado = m_epagamentos.Get_Payment_Status_TID(sibs_transactionid);
                                                if (resultado.Equals("Success"))
                                                {
                                                    UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                                    m_retorno = 1;
                                                    break;
                                                }
                                                else if (resultado.Equals("Declined"))
                                                {
                                                    UpdateLog("Pagamento recusado pelo cliente !", 2000);

                                                    m_retorno = 0;
                                                    break;
                                                }
                                                else
                                                {
                                                    // A timeout leaves m_retorno at 0 from the reset
                                                    // above, so the red display follows.
                                                    UpdateLog("O tempo de espera pelo pagamento acabou!", 2000);
                                                    break;
                                                }

                                            }

                                        }

                                    }


                                }
                                else
                                {
                                    // Rejected purchase: the reason phrase goes to the log, and
                                    // the caller gets 0.
                                    UpdateLog(String.Format("Ocorreu uma anómalia no pedido de pagamento\r\n{0}", purchase_response.Result.ReasonPhrase), 1500);
                                    m_retorno = 0;

                                }





                            }
                            finally { if (purchase_response.Status == TaskStatus.RanToCompletion) purchase_response.Result.Dispose(); purchase_response.Dispose(); }



                        }
                        else
                        {
                            // A failed checkout goes to the event log as well as the on-screen
                            // log. No transaction record is saved because no gateway id exists
                            // yet.
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "CSIBSGateway_Payment", "Pagamento");

                            UpdateLog(String.Format("Ocorreu uma anómalia no pedido de comunicação para pagamento\r\n({0})", response.Result.ReasonPhrase), 1500);
                            m_retorno = 0;
                        }

                    }
                    finally
                    {
                        // The response is disposed only if the task completed, because Result on a
                        // faulted task would throw again here and hide the first exception.
                        if (response.Status == TaskStatus.RanToCompletion) response.Result.Dispose();
                        response.Dispose();
                        client.Dispose();
                    }





                }
                catch (Exception ex)
                {
                    // Errors from building, sending or parsing any request end here. They are
                    // written to the event log and shown in the box.
                    erros_encontrados = true;

                    MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento");
                    UpdateLog(ex.Message, 2000);
                    
                    m_iniciou_pagamento = false;
                    m_retorno = 0;
                }


            }
            catch (Exception ex)
            {
                // Catches errors outside the HTTP block. Unlike the inner catch, it does not write
                // to the event log.
                erros_encontrados = true;
                UpdateLog(ex.Message, 2000);

                m_retorno = 0;
            }

            // Both branches give the same red box and pause for m_tempo_msg_vermelha milliseconds.
            // Any 0 outcome that reaches this point (an error, a decline, a cancel from the poll
            // loop or a timeout) is shown this way, while a success keeps the normal colors.
            if (m_retorno == 0 && erros_encontrados)
            {
                txtLog.BackColor = System.Drawing.Color.Red;
                txtLog.ForeColor = System.Drawing.Color.White;
                Application.DoEvents();
                System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
            }
            else if(m_retorno == 0)
            {
                txtLog.BackColor = System.Drawing.Color.Red;
                txtLog.ForeColor = System.Drawing.Color.White;
                Application.DoEvents();
                System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
            }


            // OK closes the modal dialog for every outcome that reaches this point; Retorno
            // carries the result.
            this.DialogResult = DialogResult.OK;
            m_iniciou_pagamento = false;
        }


        /// <summary>
        /// Refunds the original payment of the configured document, started automatically from
        /// Shown. It gets the original gateway id and timestamp, either from ShowPagamento or from
        /// the transactions table, and builds a refund request. For an MBREF type whose estadoelsif
        /// is not 1, it tries Cancel_Payment before sending the refund. The SQL connection opened
        /// for the lookup is closed in the finally on every path.
        /// </summary>
        void Devolucao()
        {
            bool erros_encontrados = false;


            string transactiontimestamp="";

            string TransactionID_ori = "";
            string TransactionTipo_ori = "MBWAY";

            string estadoelsif = "";

            SqlConnection con = new SqlConnection();
            // Connection details come from m_epagamentos. The connection is needed only for the
            // lookup, but it stays open until the finally.
            con.ConnectionString = MainMod.ConnStrManual
                (m_epagamentos.SQLServer, m_epagamentos.SQLDatabase, m_epagamentos.SQLLogin, m_epagamentos.SQLPassword);


            try
            {
                TransactionID_ori = "";
                TransactionTipo_ori = "MBWAY";
                estadoelsif = "";

                con.Open();

                SqlCommand com = new SqlCommand();
                com.Connection = con;

                // A preset id from ShowPagamento takes precedence. Its type is fixed to MBWAY, so
                // the MBREF cancel branch below never runs on this path.
                if (m_devol_hist_transid.Trim().Length > 0)
                {
                    TransactionID_ori = m_devol_hist_transid;
                    transactiontimestamp = m_devol_hist_trans_timestamp;
                    TransactionTipo_ori = "MBWAY";


                }
                else
                {
                    // The parameters are typed VarChar with sizes 3, 8 and 4. Only the first
                    // matching row is read, so if several transactions share the keys, the rest
                    // are ignored.
                    com.CommandText = "SELECT EstadoElsif, TransactionID, TransactionTipo, STransactionTimeStamp from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                    com.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = m_tipo_ori;
                    com.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = m_numero_ori;
                    com.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = m_ano_ori;

                    SqlDataReader dr = com.ExecuteReader();
                    if (dr.Read())
                    {
                        TransactionTipo_ori = dr["TransactionTipo"].ToString();
                        TransactionID_ori = dr["TransactionID"].ToString();
                        estadoelsif = dr["estadoelsif"].ToString();
                        // The stored timestamp string is passed back unchanged as the original
                        // transaction's datetime.
                        transactiontimestamp = dr["STransactionTimeStamp"].ToString();

                    }
                    else
                    {
                        // The refund doesn't stop here. With TransactionID_ori still empty, the
                        // check below ends it.
                        MessageBox.Show(string.Format("Documento Inexistente ({0}{1}/{2})", m_tipo_ori, m_ano_ori, m_numero_ori), "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }

                    dr.Close();
                    dr.Dispose();

                }




                // An empty or blank id ends the refund. The connection is closed here after
                // MainMod.UseMaster, the failure is shown in red, and the return still runs the
                // outer finally, which finds the connection closed and only disposes it again.
                if (TransactionID_ori.Trim().Length == 0)
                {


                    if (con.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(con);
                        con.Close();
                    }
                    con.Dispose();




                    UpdateLog("Documento sem Transação!");
                    UpdateLog("Não é possível efetuar a devolução!");

                    txtLog.BackColor = System.Drawing.Color.Red;
                    txtLog.ForeColor = System.Drawing.Color.White;
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);




                    m_retorno = 0;
                    // OK with m_retorno 0: the caller learns of the failure through Retorno.
                    this.DialogResult = DialogResult.OK;

                    return;
                }

                                


                DateTime dt_now;

                // The refund's merchant id is a fresh GUID, unlike Cancel_Payment, which builds
                // its merchant id from the document keys.
                string merchantTransactionId = Shrink_Guid();

                dt_now = m_epagamentos.GetSQLServerDatetimeWS();


                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler mHttpClientHandler = new HttpClientHandler { UseCookies = false };
                    HttpClient client = new HttpClient(mHttpClientHandler);

                    SIBSCancelPayment CancelPayment = new SIBSCancelPayment();

                    SIBSMerchant merchant = new SIBSMerchant
                    {
                        channel = "web",
                        merchantTransactionId = merchantTransactionId,
                        terminalId = m_epagamentos.TerminalID_SIBS
                    };

                    CancelPayment.merchant = merchant;

                    SIBSAmount amount = new SIBSAmount();
                    amount.currency = "EUR";
                    amount.value = m_valor;

                    SIBSOriginalTransaction originalTransaction;
                    originalTransaction = new SIBSOriginalTransaction();
                    originalTransaction.id = TransactionID_ori;
                    originalTransaction.datetime = transactiontimestamp;


                    SIBSTransaction_Cancel transaction = new SIBSTransaction_Cancel();

                    transaction.amount = amount;
                    transaction.description = String.Format("Devolução {0}", merchantTransactionId);
                    transaction.originalTransaction = originalTransaction;
                    // The refund carries the original id and timestamp, plus a new timestamp from
                    // server time formatted with m_dtformat.
                    transaction.transactionTimestamp = dt_now.ToString(m_dtformat);

                    CancelPayment.transaction = transaction;


                    JavaScriptSerializer Cancel_Serializer = new JavaScriptSerializer();
                    string Cancel_json = Cancel_Serializer.Serialize(CancelPayment);

                    HttpRequestMessage request = new HttpRequestMessage();
                    request.Method = HttpMethod.Post;
                    // The original id appears both in the path and in originalTransaction.
                    request.RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/refund", m_epagamentos.Endpoint_SIBS, TransactionID_ori)); //https://sandbox.api.sibs.pt/api

                    request.Headers.Add("Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS));

                    request.Content = new StringContent(Cancel_json);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                    UpdateLog("Iniciando comunicação com SIBS..", 500);


                    // For an MBREF original whose estadoelsif is not 1, a cancellation is tried
                    // first. A result of 1 (cancelled now or earlier) ends the refund with
                    // success, and 0 ends it in red. A result of -1 (a reply with an id but
                    // without success) falls through, and the refund request below is sent
                    // instead.
                    if (!estadoelsif.Equals("1") && TransactionTipo_ori.Equals("MBREF"))
                    {
                        int retorno_cancelamento = Cancel_Payment(TransactionID_ori, transactiontimestamp, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor);
                        // m_retorno takes the cancel result, including -1, until the refund below
                        // overwrites it.
                        m_retorno = retorno_cancelamento;
                        if (retorno_cancelamento == 0)
                        {
                            txtLog.BackColor = System.Drawing.Color.Red;
                            txtLog.ForeColor = System.Drawing.Color.White;
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);

                            this.DialogResult = DialogResult.OK;
                            return;
                        }

                        if (retorno_cancelamento == 1)
                        {
                            m_retorno = 1;
                            this.DialogResult = DialogResult.OK;
                            return;
                        }

                    }


                    // The refund request was built before the cancel branch, but it is sent only
                    // when that branch did not return.
                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        Task<string> body = response.Result.Content.ReadAsStringAsync();

                        // The body is parsed before the status check, so an error reply whose body
                        // does not fit SIBSPaymentStatus throws into the catch with m_retorno 0.
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body.Result));

                        SIBSPaymentStatus result = (SIBSPaymentStatus)ser.ReadObject(stream);

                        if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            //foi aceite


                            UpdateLog("Comunicação aceite!", 500);

                            // In refund mode this field is set only here, so afterwards
                            // TransactionID reports the refund's own id.
                            sibs_transactionid = result.transactionID;

                            // The refund is logged with "1" and refers back to TransactionID_ori.
                            // Then the sent JSON and the raw reply are logged under the new id.
                            m_epagamentos.SaveLog_Transactions("1", TransactionTipo_ori, dt_now, sibs_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor, "", "", "", "", transactiontimestamp, 1, TransactionID_ori, merchantTransactionId, "", "", false);

                            m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "E", Cancel_json);
                            m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", body.Result);


                            // A 200 reply is not enough: the refund counts only when paymentStatus
                            // is Success. A null paymentStatus would throw into the catch.
                            if (result.paymentStatus.Equals("Success"))
                            {

                                UpdateLog("Devolução efectuada com sucesso..", 2000);

                                m_retorno = 1;

                            }
                            else
                            {
                                UpdateLog("Não foi possível efectuar a devolução.", 2000);

                                m_retorno = 0;
                            }





                        }
                        else
                        {
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "CSIBSGateway_Payment", "Devolução");
                            UpdateLog("Não foi possível efectuar a devolução..", 2000);

                            // On this path sibs_transactionid is not read from the response.
                            // Without an id, the body is logged under the original's id,
                            // TransactionID_ori, instead.
                            if (sibs_transactionid.Trim().Length > 0)
                            {
                                m_epagamentos.SaveLog_Transactions("1", TransactionTipo_ori, dt_now, sibs_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor, "", "", "", "", transactiontimestamp, 1, TransactionID_ori, merchantTransactionId, "", "", false);
                                m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", body.Result);
                            }
                            else
                            {
                                if (body.Result != null)
                                {
                                    m_epagamentos.SaveLog_Transactions_Debug(TransactionID_ori, "R", body.Result);
                                }
                                else
                                {
                                    m_epagamentos.SaveLog_Transactions_Debug(TransactionID_ori, "R", "Sem resultado SIBS (body.result)");
                                }

                                UpdateLog("Não foi possível devolver!", 1500);       
                            }

                            // Any reply other than 200 ends with 0, whether or not it was logged.
                            m_retorno = 0;
                        }

                    }
                    finally
                    {
                        // Same guarded disposal as in Pagamento.
                        if (response.Status == TaskStatus.RanToCompletion) response.Result.Dispose();
                        response.Dispose();
                        response = null;
                        client.Dispose();
                    }





                }
                catch (Exception ex)
                {
                    // Errors while building or sending the refund, or while parsing its reply, end
                    // here with m_retorno 0 and a message pointing to the Windows event log.
                    erros_encontrados = true;

                    MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento");
                    UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!");
                    m_retorno = 0;
                }


            }
            catch (Exception ex)
            {
                // Errors from the database lookup end here. m_retorno keeps whatever value it had
                // before.
                erros_encontrados = true;

                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento");
                UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!");
            }
            finally
            {

                // Runs on every path, including the early returns; a connection that is already
                // closed is only disposed again.
                if (con.State == ConnectionState.Open)
                {
                    MainMod.UseMaster(con);
                    con.Close();
                }
                con.Dispose();
            }


            // Only an error turns the box red here; a plain failure or a success just pauses for
            // one second. Every branch closes the dialog with OK, so Retorno carries the outcome.
            if (m_retorno == 0 && erros_encontrados)
            {
                txtLog.BackColor = System.Drawing.Color.Red;
                txtLog.ForeColor = System.Drawing.Color.White;
                Application.DoEvents();
                System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                this.DialogResult = DialogResult.OK;

            }
            else if (m_retorno == 0)
            {
                System.Threading.Thread.Sleep(1000);
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                System.Threading.Thread.Sleep(1000);
                this.DialogResult = DialogResult.OK;

            }





        }


        /// <summary>
        /// Continuar picks the flow by m_devolucao. In refund mode the Shown handler calls this
        /// method directly with null arguments, which it ignores.
        /// </summary>
        private void butContinuar_MBWAY_Click(object sender, EventArgs e)
        {

            if (!m_devolucao)
            {
                Pagamento();
            }
            else
            {
                Devolucao();

            }



        }
        /// <summary>
        /// Before a payment starts, this closes the form with Cancel. While Pagamento runs, it only
        /// sets m_cancelou, and the checks in Pagamento end the payment with 0 and DialogResult OK.
        /// </summary>
        private void butCancelar_Click(object sender, EventArgs e)
        {
            m_cancelou = true;
            Application.DoEvents();

            if (!m_iniciou_pagamento)
                this.DialogResult = DialogResult.Cancel;

        }

        /// <summary>
        /// KeyPreview sends keys to the form first. Enter (13) moves focus to the next tab stop and
        /// Escape (27) to the previous one, wrapping at the ends. Marking the key handled stops the
        /// focused control from also processing it.
        /// </summary>
        private void cSIBSGateway_Payment_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                this.SelectNextControl(ActiveControl, true, true, true, true);
                e.Handled = true;

            }
            else if (e.KeyChar == (char)27)
            {
                this.SelectNextControl(ActiveControl, false, true, true, true);
                e.Handled = true;

            }




        }

        /// <summary>
        /// Runs after the form is first displayed, so in refund mode the log is visible while
        /// Devolucao works. DoEvents first lets the form finish painting, and both buttons are
        /// disabled again before the refund starts.
        /// </summary>
        private void cSIBSGateway_Payment_Shown(object sender, EventArgs e)
        {
            Application.DoEvents();

            if (m_devolucao)
            {
                butCancelar.Enabled = false;
                butContinuar_MBWAY.Enabled = false;
                butContinuar_MBWAY_Click(null, null);

            }

        }






        /// <summary>
        /// Asks the gateway to cancel an existing transaction. It returns 1 at once if
        /// VerificaCancelamentoJaEfetuado is true for the id, or when a 200 reply has status
        /// Success. It returns 0 when the call throws or the reply has no id, and -1 when the reply
        /// has an id but is not a successful 200. Devolucao falls back to a refund on -1.
        /// </summary>
        private int Cancel_Payment(string transaction_id, string transactiontimestamp, string tipo, string numero, string ano, double valor)
        {
            int mRetorno = 0;
            // No request is sent and nothing is logged in this case.
            if (m_epagamentos.VerificaCancelamentoJaEfetuado(transaction_id))
            {
                UpdateLog("Este cancelamento já foi efetuado!", 2000);
                return 1;
            }

            // The merchant id is built from the document keys: tipo T, ano A and numero N give
            // TA/N.
            string merchantTransactionId = string.Format("{0}{1}/{2}", tipo, ano, numero);

            DateTime dt_now = m_epagamentos.GetSQLServerDatetimeWS();


            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler mHttpClientHandler = new HttpClientHandler {UseCookies = false};
                HttpClient client = new HttpClient(mHttpClientHandler);

                SIBSCancelPayment CancelPayment = new SIBSCancelPayment();

                SIBSMerchant merchant = new SIBSMerchant()
                {
                    channel = "web",
                    merchantTransactionId = merchantTransactionId,
                    terminalId = m_epagamentos.TerminalID_SIBS
                };

                CancelPayment.merchant = merchant;

                SIBSAmount amount = new SIBSAmount()
                {
                    currency="EUR",
                    value= valor
                };

                SIBSTransaction_Cancel transaction = new SIBSTransaction_Cancel()
                {
                    amount = amount,
                    description = "Cancelamento",

                    originalTransaction = new SIBSOriginalTransaction()
                    {
                        id = transaction_id,
                        datetime = transactiontimestamp
                    },
                    transactionTimestamp = dt_now.ToString(m_dtformat)
                };

                CancelPayment.transaction = transaction;


                var Cancel_Serializer = new JavaScriptSerializer();
                string Cancel_json = Cancel_Serializer.Serialize(CancelPayment);

                HttpRequestMessage request = new HttpRequestMessage();
                request.Method = HttpMethod.Post;
                // Cancellation path under the original id, with the same bearer token and client
                // id headers as the refund.
                request.RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/cancellation", m_epagamentos.Endpoint_SIBS, transaction_id)); //https://sandbox.api.sibs.pt/api

                request.Headers.Add("Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS));

                request.Content = new StringContent(Cancel_json);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");


                request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);


                Task<HttpResponseMessage> response = client.SendAsync(request);
                try
                {

                    // Written while the request is already in flight, so the 500 ms pause overlaps
                    // the network wait.
                    UpdateLog("Enviando cancelamento de operação..", 500);

                    Task<string> body = response.Result.Content.ReadAsStringAsync();

                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body.Result));

                    SIBSPaymentStatus result = (SIBSPaymentStatus)ser.ReadObject(stream);

                    string TransactionTipo = "MBREF";


                    string sibs_cancel_transactionid = "";
                    try
                    {
                        // The empty catch leaves the id empty if reading it throws, which sends
                        // the method down the failure path below.
                        sibs_cancel_transactionid = result.transactionID ?? "";
                    }
                    catch (Exception)
                    {
                    }




                    if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // A success is logged with "2", the original id and this merchant id. The
                        // amount logged is m_valor, which Devolucao also passes as valor.
                        if (result.paymentStatus.Equals("Success"))
                        {

                            m_epagamentos.SaveLog_Transactions("2", TransactionTipo, dt_now, sibs_cancel_transactionid, tipo, numero, ano, m_valor, "", "", result.paymentStatus, "", transactiontimestamp, 1, transaction_id, merchantTransactionId, "", "", true, "5");
                            m_epagamentos.SaveLog_Transactions_Debug(sibs_cancel_transactionid, "R", body.Result);
                            

                            UpdateLog("Cancelamento concluído com sucesso.", 500);
                            mRetorno = 1;
                            return mRetorno;
                        }

                    }


                    // Without a new id, the reply is logged under the original id and the result
                    // is 0. With an id, the method returns -1 and logs nothing, leaving the refund
                    // to Devolucao.
                    if (sibs_cancel_transactionid.Trim().Length == 0)
                    {
                        if (body.Result != null)
                        {
                            m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", body.Result);
                        }
                        else
                        {
                            m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                        }

                        UpdateLog("Não foi possível cancelar!", 1500);
                        mRetorno = 0;
                    }
                    else
                    {
                        mRetorno = -1;
                    }








                }
                finally
                {
                    if (response.Status == TaskStatus.RanToCompletion) response.Result.Dispose();
                    response.Dispose();
                    response = null;
                    client.Dispose();
                }






            }
            catch (Exception ex)
            {
                // Any exception, including one from the parse before the status check, gives 0.
                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Cancel_Payment");

                UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada !");
                mRetorno = 0;
            }

            return mRetorno;

        }

        /// <summary>
        /// Selecting all the text on entry lets typing replace the preset number in one go.
        /// </summary>
        private void txtTelemovel_Enter(object sender, EventArgs e)
        {
            txtTelemovel.Focus();
            txtTelemovel.SelectAll();
        }

        /// <summary>
        /// Closes with OK and leaves Retorno as the flows set it.
        /// </summary>
        private void butFechar_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void lblCapPag_Click(object sender, EventArgs e)
        {

        }
    }
}
