/*
 * Runs one IfThenPay MBWAY operation in a modal dialog. In payment mode it sends a request to a
 * phone number and then polls until the payment is made, refused, cancelled or timed out. In
 * refund mode it refunds the payment behind an earlier document. ShowPagamento must be called
 * first to load the cEPagamentos settings, the amount and the original document keys and to choose
 * the mode. Load then shows the amount; in refund mode Shown starts Devolucao at once, while in
 * payment mode the Continuar button starts Pagamento. Both paths write progress to txtLog, set
 * m_retorno and end with DialogResult OK, so callers read Retorno and TransactionID afterwards,
 * and all of it runs on the UI thread, kept partly responsive only by Application.DoEvents.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MelneFen.IFTP_MbWay;
using System.Net;
using System.Runtime.Serialization.Json;
using System.IO;
using MelneFen.Properties;

namespace MelneFen
{
    /// <summary>
    /// Fields below carry state between the event handlers because one operation spans Load, Shown
    /// and button clicks.
    /// </summary>
    public class cIFTP_Payment : Form
    {
        public Button butContinuar_MBWAY;
        /// <summary>
        /// Transaction ID of a history entry to refund; when non-blank, Devolucao uses it directly
        /// as an MBWAY transaction instead of looking the document up in the database.
        /// </summary>
        private string m_devol_hist_transid = "";

        private TextBox txtLog;
        private MaskedTextBox txtTelemovel;
        private Panel panCCredito;
        private Label lblValor;
        private Label label1;
        private Button butCancelar;
        private IContainer components = null;
        private Panel panMBWAY;
        private Button butFechar;

        /// <summary>
        /// Format for the web-service timestamp saved with each transaction: ISO 8601 with
        /// milliseconds, where K adds Z for UTC times, the offset for local times, or nothing when
        /// the kind is unspecified.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";
        /// <summary>
        /// Exposed through TransactionID: the IdPedido returned by IfThenPay for a payment, or the
        /// server timestamp string used as the ID of a refund record.
        /// </summary>
        private string iftp_transactionid = "";
        private string iftp_transaction_signature = "";

        /// <summary>
        /// True while Pagamento is running; butCancelar_Click only closes the dialog when this is
        /// false, otherwise it just raises m_cancelou for the polling loop to see.
        /// </summary>
        private bool m_iniciou_pagamento = false;
        /// <summary>
        /// Set by the Cancelar button and read by the polling loop on each pass, after DoEvents has
        /// let the click through.
        /// </summary>
        private bool m_cancelou = false;

        /// <summary>
        /// Outcome exposed as Retorno: 1 when the payment or refund succeeded, 0 for every other
        /// ending including cancel, timeout and errors.
        /// </summary>
        private int m_retorno = 0;

        // Parâmetros                     
        private cEPagamentos m_epagamentos = null;
        /// <summary>
        /// Document keys used when saving the payment log; ShowPagamento fills them with the same
        /// values as the _ori fields, which the refund lookup and refund log use.
        /// </summary>
        private string m_tipo = "";
        private string m_numero = "";
        private string m_ano = "";
        private string m_tipo_ori = "";
        private string m_numero_ori = "";
        private string m_ano_ori = "";
        private double m_valor = 0;
        private int m_payment_expiricy_min = 0;
        /// <summary>
        /// Seconds Pagamento keeps polling before giving up, taken from
        /// cEPagamentos.PaymentTimeoutSecs_IFTP.
        /// </summary>
        private int m_payment_timeout_sec = 0;

        /// <summary>
        /// Chooses the flow: true runs Devolucao automatically on Shown, false waits for the user
        /// to start Pagamento.
        /// </summary>
        private bool m_devolucao = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout: the phone box only accepts nine digits and starts with a sample
        /// number, Fechar and panCCredito start hidden, and ControlBox is off so the dialog is only
        /// left through its buttons or DialogResult. txtLog sits 108 px down and is 119 px tall,
        /// ending at 227 px, which ShowPagamento relies on when it moves it in refund mode.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(cIFTP_Payment));
            butContinuar_MBWAY = new Button();
            txtLog = new TextBox();
            txtTelemovel = new MaskedTextBox();
            panCCredito = new Panel();
            lblValor = new Label();
            label1 = new Label();
            butCancelar = new Button();
            panMBWAY = new Panel();
            butFechar = new Button();
            panMBWAY.SuspendLayout();
            this.SuspendLayout();
            // 
            // butContinuar_MBWAY
            // 
            butContinuar_MBWAY.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            butContinuar_MBWAY.Image = Resources.check_24;
            butContinuar_MBWAY.ImageAlign = ContentAlignment.TopCenter;
            butContinuar_MBWAY.Location = new Point(222, 3);
            butContinuar_MBWAY.Margin = new Padding(4);
            butContinuar_MBWAY.Name = "butContinuar_MBWAY";
            butContinuar_MBWAY.Size = new Size(81, 54);
            butContinuar_MBWAY.TabIndex = 2;
            butContinuar_MBWAY.Text = "Continuar";
            butContinuar_MBWAY.TextAlign = ContentAlignment.BottomCenter;
            butContinuar_MBWAY.UseVisualStyleBackColor = true;
            butContinuar_MBWAY.Click += new EventHandler(butContinuar_MBWAY_Click);
            // 
            // txtLog
            // 
            txtLog.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtLog.Location = new Point(6, 108);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Size = new Size(386, 119);
            txtLog.TabIndex = 12;
            txtLog.TabStop = false;
            // 
            // txtTelemovel
            // 
            txtTelemovel.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            txtTelemovel.Location = new Point(4, 29);
            txtTelemovel.Mask = "999999999";
            txtTelemovel.Name = "txtTelemovel";
            txtTelemovel.Size = new Size(211, 26);
            txtTelemovel.TabIndex = 1;
            txtTelemovel.Text = "912345678";
            txtTelemovel.TextAlign = HorizontalAlignment.Center;
            txtTelemovel.Enter += new EventHandler(txtTelemovel_Enter);
            txtTelemovel.KeyPress += new KeyPressEventHandler(cIFTP_Payment_Payment_KeyPress);
            // 
            // panCCredito
            // 
            panCCredito.Location = new Point(402, 56);
            panCCredito.Name = "panCCredito";
            panCCredito.Size = new Size(491, 100);
            panCCredito.TabIndex = 11;
            panCCredito.Visible = false;
            // 
            // lblValor
            // 
            lblValor.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblValor.Location = new Point(7, 10);
            lblValor.Name = "lblValor";
            lblValor.Size = new Size(385, 20);
            lblValor.TabIndex = 14;
            lblValor.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            label1.Location = new Point(3, 4);
            label1.Name = "label1";
            label1.Size = new Size(143, 16);
            label1.TabIndex = 0;
            label1.Text = "Número de telemóvel :";
            // 
            // butCancelar
            // 
            butCancelar.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            butCancelar.Image = ((Image)(resources.GetObject("butCancelar.Image")));
            butCancelar.ImageAlign = ContentAlignment.TopCenter;
            butCancelar.Location = new Point(307, 3);
            butCancelar.Margin = new Padding(5);
            butCancelar.Name = "butCancelar";
            butCancelar.Size = new Size(82, 54);
            butCancelar.TabIndex = 7;
            butCancelar.Text = "&Cancelar";
            butCancelar.TextAlign = ContentAlignment.BottomCenter;
            butCancelar.UseVisualStyleBackColor = true;
            butCancelar.Click += new EventHandler(butCancelar_Click);
            // 
            // panMBWAY
            // 
            panMBWAY.Controls.Add(butContinuar_MBWAY);
            panMBWAY.Controls.Add(txtTelemovel);
            panMBWAY.Controls.Add(label1);
            panMBWAY.Controls.Add(butCancelar);
            panMBWAY.Location = new Point(3, 40);
            panMBWAY.Name = "panMBWAY";
            panMBWAY.Size = new Size(393, 62);
            panMBWAY.TabIndex = 10;
            // 
            // butFechar
            // 
            butFechar.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            butFechar.Image = ((Image)(resources.GetObject("butFechar.Image")));
            butFechar.ImageAlign = ContentAlignment.TopCenter;
            butFechar.Location = new Point(158, 174);
            butFechar.Margin = new Padding(5);
            butFechar.Name = "butFechar";
            butFechar.Size = new Size(82, 54);
            butFechar.TabIndex = 15;
            butFechar.Text = "&Fechar";
            butFechar.TextAlign = ContentAlignment.BottomCenter;
            butFechar.UseVisualStyleBackColor = true;
            butFechar.Visible = false;
            butFechar.Click += new EventHandler(butFechar_Click);
            // 
            // cIFTP_Payment
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(399, 235);
            this.ControlBox = false;
            this.Controls.Add(butFechar);
            this.Controls.Add(txtLog);
            this.Controls.Add(panCCredito);
            this.Controls.Add(lblValor);
            this.Controls.Add(panMBWAY);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "cIFTP_Payment";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "IfThenPay Pagamentos MBWAY";
            this.Load += new EventHandler(cIFTP_Payment_Payment_Load);
            this.Shown += new EventHandler(cIFTP_Payment_Payment_Shown);
            panMBWAY.ResumeLayout(false);
            panMBWAY.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public cIFTP_Payment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 1 after a successful payment or refund, 0 otherwise; meant to be read once the dialog
        /// has closed.
        /// </summary>
        public int Retorno
        {
            get
            {
                return m_retorno;
            }
        }

        public string TransactionID
        {
            get
            {
                return iftp_transactionid;
            }
        }

        /// <summary>
        /// Loads the parameters and sets the mode but does not show the form, so it must run before
        /// the dialog is displayed. In refund mode the phone panel is hidden and Continuar and
        /// Cancelar are disabled so no payment can be started.
        /// </summary>
        public void ShowPagamento(cEPagamentos epagamentos, double valor, string tipo_ori = "", string numero_ori = "", string ano_ori = "",
            bool devolucao = false, string hist_dev_id = "")
        {
            m_devol_hist_transid = hist_dev_id;
            m_epagamentos = epagamentos;
            m_tipo_ori = tipo_ori;
            m_numero_ori = numero_ori;
            m_ano_ori = ano_ori;
            m_tipo = tipo_ori;
            m_numero = numero_ori;
            m_ano = ano_ori;
            m_valor = valor;

            m_payment_timeout_sec = epagamentos.PaymentTimeoutSecs_IFTP;
            m_devolucao = devolucao;
            if (devolucao)
            {
                this.Text = "IfThenPay - Devoluções";
                butContinuar_MBWAY.Enabled = false;
                butCancelar.Enabled = false;
                panMBWAY.Visible = false;

                // Moving the log to y=40 and making it 187 px tall keeps its bottom at 227 px (40
                // + 187), the same edge as in payment mode (108 + 119), filling the space left by
                // the hidden panel.
                txtLog.Location = new Point(6, 40);
                txtLog.Size = new Size(txtLog.Width, 187);
            }
            else
            {
                this.Text = "IfThenPay - Pagamentos MBWAY";
            }
        }

        private void cIFTP_Payment_Payment_Load(object sender, EventArgs e)
        {
            // Load runs after ShowPagamento, so m_valor is already set; DoEvents lets the label
            // paint before anything blocks.
            lblValor.Text = string.Format("Valor:  {0}", m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            Application.DoEvents();
        }

        /// <summary>
        /// Appends text on a new line and scrolls to it. A positive wait sleeps the UI thread for
        /// that many milliseconds, so the message stays on screen but the form does not repaint or
        /// react during the pause.
        /// </summary>
        private void UpdateLog(string text, int wait = 0)
        {
            txtLog.AppendText("\r\n");
            txtLog.AppendText(text);
            txtLog.ScrollToCaret();
            if (wait > 0)
            {
                System.Threading.Thread.Sleep(wait);
            }
        }


        /// <summary>
        /// Returns a new GUID as its 32 hex digits, dropping the four hyphens of the default
        /// 36-character form.
        /// </summary>
        private string Shrink_Guid()
        {
            string id = Guid.NewGuid().ToString();
            return id.Replace("-", "");
        }

        /// <summary>
        /// Sends the MBWAY request and polls its status once a second. The request is only sent for
        /// a nine-character phone number, and an Estado other than 000 ends the dialog at once with
        /// Retorno 0. The loop ends on a paid status, another non-pending status, a cancel or the
        /// timeout, each leaving m_retorno set before DialogResult closes the form.
        /// </summary>
        private void Pagamento()
        {
            m_iniciou_pagamento = true;
            bool errosg = false;
            // The same server time string is sent as the request timestamp to IfThenPay and saved
            // as the request date in the log.
            string vTransactionTimeStamp = m_epagamentos.GetSQLServerDatetime();
            string vRequestDate = vTransactionTimeStamp;
            // The mask only allows digits, so a trimmed length other than nine means the number is
            // incomplete; the flag is reset so Cancelar can still close the dialog.
            if (txtTelemovel.Text.Trim().Length != 9)
            {
                MessageBox.Show("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtTelemovel.Focus();
                m_iniciou_pagamento = false;
            }
            else
            {
                // Data e hora do momento do pagamento
                DateTime m_wsdate = m_epagamentos.GetSQLServerDatetimeWS();
                // Número de telemóvel
                string clientAlias = String.Format("351#{0}", txtTelemovel.Text);
                // Formats the web-service time with m_dtformat for the saved log record.
                string m_wstimestamp = m_wsdate.ToString(m_dtformat);
                UpdateLog("Iniciando comunicação com IFThenPay..", 500);
                //============================================================
                butContinuar_MBWAY.Enabled = false;
                // Disabling Continuar and pumping messages before the blocking call stops a second
                // press and shows the new state.
                Application.DoEvents();
                //============================================================
                //Formata o valor para enviar ao IFTP
                string sValor = MainMod.FDNum1(m_valor, 2);
                // Any exception from the web service, the logging or the status checks lands in
                // the catch below, which still ends with DialogResult OK and Retorno 0.
                try
                {
                    IFTP_MbWay.IfthenPayMBWSoapClient Conn_IFTP_MbWay = MainMod.CreateIFTP_MBWAY_Client(12000, m_epagamentos.Endpoint_MBW_IFTP);

                    // SetPedidoSync creates the MBWAY request for the amount in sValor; the phone
                    // goes as clientAlias, the country calling code 351, a # and the nine digits.
                    var respostaIFTP = Conn_IFTP_MbWay.SetPedidoSync(m_epagamentos.MBWayKey_IFTP, "03", vTransactionTimeStamp,
                        sValor, clientAlias, "", "[REFERENCIA]");

                    UpdateLog("Comunicação aceite!", 500);


                    // Aqui grava o log xml recebido por causa dos erros que podem surgir do IFTP
                    string TextoResposta = "";

                    // The whole response is serialized to XML so it can be stored in the debug log
                    // when the request is accepted.
                    using (StringWriter myWriter = new StringWriter())
                    {
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(respostaIFTP.GetType());
                        serializer.Serialize(myWriter, respostaIFTP);
                        TextoResposta = myWriter.ToString();
                    }

                    // Stored before Estado is checked, so TransactionID holds the returned
                    // IdPedido even when the request is refused.
                    iftp_transactionid = respostaIFTP.IdPedido;

                    // Only an accepted request is logged as an UNPAID transaction with its raw
                    // XML; a refused one shows MsgDescricao for 2.5 s and closes the dialog.
                    if (respostaIFTP.Estado.Equals("000"))
                    {
                        m_epagamentos.SaveLog_Transactions("0", "MBWAY", m_wsdate, respostaIFTP.IdPedido, m_tipo, m_numero, m_ano,
                            m_valor, "", "", "UNPAID", "", m_wstimestamp, 0, "", vRequestDate,
                            "", "", false, "");
                        // Log de recepção
                        m_epagamentos.SaveLog_Transactions_Debug(respostaIFTP.IdPedido, "R", TextoResposta);
                    }
                    else
                    {
                        UpdateLog(respostaIFTP.MsgDescricao, 2500);

                        m_retorno = 0;
                        m_iniciou_pagamento = false;
                        DialogResult = DialogResult.OK;
                        return;
                    }

                    // Local clock start for the timeout, so the wait is measured from when the
                    // request was accepted, not from the button press.
                    DateTime timeSendRequest = DateTime.Now;
                    UpdateLog("Aguardando pagamento..", 0);

                    string status = "";
                    // Each pass pumps messages, handles a cancel, reads the status, then sleeps
                    // one second and tests the timeout. With m_payment_timeout_sec at 120 that
                    // gives at most about 120 polls, fewer if status calls are slow, before the
                    // final check.
                    while (true)
                    {
                        Application.DoEvents();
                        // On cancel the payment may already be under way, so the status is read up
                        // to three times, three seconds apart (about 9 s), and a late payment
                        // still counts as paid with Retorno 1.
                        if (m_cancelou)
                        {
                            // SE o pedido corrente nao foi pago é cancelado 
                            m_retorno = 0;
                            // Aqui faz 3 verificações do pagamento durante o cancelamento
                            for (int i = 1; i <= 3; i++)
                            {
                                Application.DoEvents();
                                status = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respostaIFTP.IdPedido);
                                if (status.Equals("0"))
                                {
                                    m_cancelou = false;
                                    UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                    m_epagamentos.UpdateLastStatus(respostaIFTP.IdPedido, "PAGO");
                                    m_retorno = 1;
                                    break;
                                }
                                UpdateLog(string.Format("Cancelamento em curso ({0})!", i), 3000);
                            }
                            break;
                        }

                        status = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respostaIFTP.IdPedido);

                        // Status 0 is paid; the record is marked PAGO so it no longer appears as
                        // pending.
                        if (status.Equals("0"))
                        {
                            // tem que passara estas transações a pagas para elas deixarem de aparecer nos financeiros pendentes
                            m_epagamentos.UpdateLastStatus(respostaIFTP.IdPedido, "PAGO");
                            UpdateLog("Pagamento efectuado com sucesso!", 1500);
                            m_retorno = 1;
                            break;
                        }
                        else if (status.Equals("1"))
                        {
                            // Status 1 means still pending; the log shows the seconds waited so
                            // far, rounded by n0, so 37.6 s shows as 38.
                            TimeSpan tempo = DateTime.Now - timeSendRequest;
                            UpdateLog(string.Format("Aguardando pagamento..({0:n0})!", tempo.TotalSeconds));
                        }
                        else
                        {
                            // Any other status ends the wait, shown as the text looked up for it
                            // in LISTA_IFTP_Resultado_GetPayments.
                            UpdateLog(MainMod.TextoDaChave(status, cEPagamentos.LISTA_IFTP_Resultado_GetPayments), 2000);
                            m_retorno = 0;
                            break;
                        }

                        // This sleep is on the UI thread, so a Cancelar click is only seen at the
                        // next DoEvents, up to about a second later.
                        System.Threading.Thread.Sleep(1000);

                        // Once the limit is passed, one last status read catches a payment made in
                        // the final second before reporting the timeout; with a timeout of 0 this
                        // happens right after the first poll.
                        if ((DateTime.Now - timeSendRequest).TotalSeconds > m_payment_timeout_sec)
                        {
                            // tentativa de pagamentos mais rapidos do que o esperado
                            status = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respostaIFTP.IdPedido);
                            if (status.Equals("0"))
                            {
                                // tem que passara estas transações a pagas para elas deixarem de aparecer nos financeiros pendentes
                                m_epagamentos.UpdateLastStatus(respostaIFTP.IdPedido, "PAGO");
                                UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                m_retorno = 1;
                                break;
                            }
                            UpdateLog("O tempo de espera pelo pagamento acabou!", 2000);
                            break;
                        }
                    }

                    // Every unsuccessful ending, cancel included, turns the log red for 3 s so the
                    // failure is seen before the dialog closes.
                    if (m_retorno == 0)
                    {
                        txtLog.BackColor = Color.Red;
                        txtLog.ForeColor = Color.White;
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    // errosg separates exceptions from ordinary failures for the longer red pause
                    // below; details go to the Windows event log.
                    errosg = true;
                    m_retorno = 0;
                    MainMod.WriteEventLog(ex, "IFTP_Payment", "Pagamento", "", EventLogEntryType.Error);
                    UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!", 0);
                    txtLog.BackColor = Color.Red;
                    txtLog.ForeColor = Color.White;
                    Application.DoEvents();
                }
                // Reset before closing so a later Cancelar click takes the plain close path.
                m_iniciou_pagamento = false;
                // Exceptions add 4 s with Cancelar disabled; ordinary failures add 2 s to the 3 s
                // already spent, so a cancelled or timed-out payment stays visible for about 5 s.
                if (m_retorno == 0 && errosg)
                {
                    butCancelar.Enabled = false;
                    txtLog.BackColor = Color.Red;
                    txtLog.ForeColor = Color.White;
                    System.Threading.Thread.Sleep(4000);
                }
                else
                {
                    if (m_retorno == 0)
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                // Every attempted payment closes with OK; the caller tells success from failure
                // through Retorno.
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Refunds the payment behind the original document, found from m_devol_hist_transid or
        /// else from ECU4_EPagamentos_Transactions by Tipo, Numero and Ano. An MBREF transaction is
        /// only marked as refunded locally; anything else is refunded through the IfThenPay JSON
        /// endpoint and, on success, recorded as a new transaction linked to the original ID. The
        /// connection opened here is closed in finally on every path.
        /// </summary>
        private void Devolucao()
        {
            bool errosg = false;
            string RequestStartTime_orig = "";

            SqlConnection cnn = new SqlConnection();
            cnn.ConnectionString = MainMod.ConnStrManual(m_epagamentos.SQLServer, m_epagamentos.SQLDatabase, m_epagamentos.SQLLogin, m_epagamentos.SQLPassword);

            try
            {
                string tipoPag = "";
                string tID = "";
                cnn.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn;
                // Aqui busca o TID em função do documento original
                if (m_devol_hist_transid.Trim().Length > 0)
                {
                    // A history ID skips the lookup and is treated as MBWAY, leaving
                    // RequestStartTime_orig empty.
                    tID = m_devol_hist_transid;
                    tipoPag = "MBWAY";
                }
                else
                {
                    // Only the first matching row is read, and without ORDER BY which row comes
                    // first is up to the server; if none matches the user is told and tID stays
                    // empty.
                    cmd.CommandText = "SELECT TransactionID, STransactionTimeStamp, TransactionTipo from ECU4_EPagamentos_Transactions Where " +
                        "Tipo=@tipo and Numero=@numero and Ano=@ano";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = m_tipo_ori;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = m_numero_ori;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = m_ano_ori;
                    SqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        tID = dr["TransactionID"].ToString();
                        tipoPag = dr["TransactionTipo"].ToString();
                        RequestStartTime_orig = dr["STransactionTimeStamp"].ToString();
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Documento Inexistente ({0}{1}/{2})", m_tipo_ori, m_ano_ori, m_numero_ori), "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    dr.Close();
                    dr.Dispose();
                }

                // No transaction means nothing to refund: the connection is closed early, the log
                // turns red for m_tempo_msg_vermelha milliseconds and the dialog closes with
                // Retorno 0.
                if (tID.Trim().Length == 0)
                {
                    if (cnn.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(cnn);
                        cnn.Close();
                    }
                    cnn.Dispose();

                    m_retorno = 0;
                    UpdateLog("Documento sem Transação!", 0);
                    UpdateLog("Não é possível efetuar a devolução!", 0);

                    txtLog.BackColor = Color.Red;
                    txtLog.ForeColor = Color.White;
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);

                    DialogResult = DialogResult.OK;
                    return;
                }
                else
                {
                    // MBREF payments need no call to IfThenPay here; the original record is just
                    // marked as refunded and the refund counts as successful.
                    if (tipoPag.Equals("MBREF"))
                    {
                        m_epagamentos.SaveLog_UpdateTransaction_Devolucao_IFTP(tID);

                        m_retorno = 1;
                        DialogResult = DialogResult.OK;
                        return;
                    }
                    else
                    {
                        // ==============================================================
                        // Desde aqui devoluções MBWAY //////////////////////////////////
                        // ==============================================================

                        string vTransactionTimeStamp = m_epagamentos.GetSQLServerDatetime();
                        // Server time serves both as the request start time and as the new refund
                        // record's ID, which TransactionID then returns.
                        string RequestStartTime = vTransactionTimeStamp;
                        iftp_transactionid = vTransactionTimeStamp;
                        DateTime m_wsdate = m_epagamentos.GetSQLServerDatetimeWS();

                        //==========================================================================

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        // These ServicePointManager settings are process-wide: TLS 1.2 is used,
                        // and request bodies are sent without waiting for a 100-Continue reply.
                        ServicePointManager.Expect100Continue = false;

                        UpdateLog("Iniciando comunicação com IFThenPay..", 500);
                        string data = "";

                        try
                        {
                            // A new client is made for each refund and disposed in the inner
                            // finally.
                            HttpClientHandler handler = new HttpClientHandler();
                            handler.UseCookies = false;
                            HttpClient aClient = new HttpClient(handler);
                            {
                                // The refund names the original transaction as requestId, the
                                // amount with two decimals and the backoffice key.
                                IFTP_Transaction_Refund IFT_Data = new IFTP_Transaction_Refund();
                                //Formatar o IFT_Data.amount para o formato 1234,15 caso esteja diferente disso (nem . nem ,)
                                IFT_Data.amount = MainMod.FDNum1(MainMod.drdouble(m_valor), 2); 
                                IFT_Data.backofficekey = m_epagamentos.MBackOfficeKey_IFTP;
                                IFT_Data.requestId = tID;

                                JavaScriptSerializer IFT_Serializer = new JavaScriptSerializer();
                                data = IFT_Serializer.Serialize(IFT_Data);

                                var message = new HttpRequestMessage();
                                message.Method = HttpMethod.Post;
                                message.RequestUri = new Uri(m_epagamentos.Endpoint_DEV_IFTP);
                                message.Content = new StringContent(data);
                                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                                // The task is blocked on through .Result, so the UI thread waits
                                // for the reply, and a failed send surfaces as an exception caught
                                // by the catch of this block.
                                Task<HttpResponseMessage> result = aClient.SendAsync(message);
                                try
                                {
                                    // The raw reply is logged before parsing, so it is kept even
                                    // when it is not valid JSON and ReadObject throws.
                                    Task<string> resultContent = result.Result.Content.ReadAsStringAsync();
                                    // Log de recepção
                                    m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "R", resultContent.Result);

                                    var json_serializer = new DataContractJsonSerializer(typeof(IFTP_Transaction_Refund_Result));
                                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(resultContent.Result));

                                    // Parsed before the status check, so Code and Message are also
                                    // available for error replies.
                                    IFTP_Transaction_Refund_Result serResult = (IFTP_Transaction_Refund_Result)json_serializer.ReadObject(ms);

                                    // Success needs both HTTP 200 and Code 1; a 200 with any other
                                    // code is reported as unknown or already refunded.
                                    if (result.Result.StatusCode == HttpStatusCode.OK)
                                    {
                                        UpdateLog("Comunicação aceite!", 500);
                                        if (serResult.Code == 1) // Devolução efetuada com sucesso
                                        {
                                            // Grava a transação de devolução
                                            m_epagamentos.SaveLog_UpdateTransaction_Devolucao_IFTP(tID);
                                            // The original is marked refunded and a new record of
                                            // type 1 is saved with the refund ID, the original ID
                                            // and both request times.
                                            m_epagamentos.SaveLog_Transactions("1", tipoPag, m_wsdate, iftp_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori,
                                                m_valor, "", "", "PAGO", "", RequestStartTime_orig, 1, tID, RequestStartTime,
                                                "", "", false, "");
                                            // The key is blanked before the request body is
                                            // written to the debug log, so the logged body does
                                            // not contain it.
                                            IFT_Data.backofficekey = "";
                                            m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "E", IFT_Serializer.Serialize(IFT_Data));
                                            m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "R", resultContent.Result);

                                            UpdateLog("Devolução efectuada com sucesso..", 0);
                                            m_retorno = 1;
                                        }
                                        else
                                        {
                                            UpdateLog("Não foi possível efectuar a devolução.", 0);
                                            UpdateLog("Operação inexistente ou já efectuada previamente!", 2000);
                                            m_retorno = 0;
                                        }
                                    }
                                    else
                                    {
                                        // Non-200 replies go to the event log with their reason
                                        // phrase, and the parsed code and message are shown.
                                        MainMod.WriteEventLog(new Exception(result.Result.ReasonPhrase), "IFTP_Payment", "Devolução", "", EventLogEntryType.Error);

                                        UpdateLog(string.Format("{0}-{1}", serResult.Code, serResult.Message), 1000);
                                        UpdateLog("Não foi possível efectuar a devolução..", 2000);
                                        m_retorno = 0;
                                    }
                                }

                                finally
                                {
                                    // The response only exists if the send finished, so it is
                                    // disposed only then; the task, message and client are
                                    // released in any case.
                                    if (result != null && result.Status == TaskStatus.RanToCompletion) result.Result.Dispose();
                                    if (result != null) result.Dispose();
                                    message.Dispose();
                                    aClient.Dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure during the HTTP exchange is logged and shown for 2 s, and
                            // errosg triggers the red pause below.
                            errosg = true;
                            MainMod.WriteEventLog(ex, "IFTP_Payment", "Devolução", "", EventLogEntryType.Error);
                            UpdateLog(ex.Message, 2000);
                            m_retorno = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the database lookup, or anything not caught further in, are shown in
                // a message box.
                errosg = true;
                MainMod.WriteEventLog(ex, "IFTP_Payment", "Devolução", "", EventLogEntryType.Error);
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including the early returns; MainMod.UseMaster is called on
                // the open connection before it is closed.
                if (cnn.State == ConnectionState.Open)
                {
                    MainMod.UseMaster(cnn);
                    cnn.Close();
                }
                cnn.Dispose();
            }

            // Only exceptions get the red pause; both branches close with OK and Retorno carries
            // the outcome.
            if (m_retorno == 0 && errosg)
            {
                txtLog.BackColor = Color.Red;
                txtLog.ForeColor = Color.White;
                Application.DoEvents();
                System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                DialogResult = DialogResult.OK;
            }
            else
            {
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Single entry point for both modes; in refund mode it is called from Shown instead of by
        /// a click.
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
        /// Before a payment starts this closes the dialog with Cancel; while Pagamento runs it only
        /// sets m_cancelou, and the loop closes the dialog after its cancel checks.
        /// </summary>
        private void butCancelar_Click(object sender, EventArgs e)
        {
            m_cancelou = true;
            Application.DoEvents();
            if (iftp_transactionid.Trim().Length > 0)
            {
            }

            if (!m_iniciou_pagamento)
            {
                DialogResult = DialogResult.Cancel;
            }

        }

        /// <summary>
        /// Wired to the phone box: Enter moves focus forward and Escape moves it back, both marked
        /// handled so the box does not process them.
        /// </summary>
        private void cIFTP_Payment_Payment_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                this.SelectNextControl(this.ActiveControl, true, true, true, true);
                e.Handled = true;
            }
            else if (e.KeyChar == (char)27)
            {
                this.SelectNextControl(this.ActiveControl, false, true, true, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// DoEvents lets the form paint before a refund starts, since Devolucao blocks the UI
        /// thread until it finishes.
        /// </summary>
        private void cIFTP_Payment_Payment_Shown(object sender, EventArgs e)
        {
            Application.DoEvents();
            if (m_devolucao)
            {
                // não mostrar as opções MBWAY pois é devolução
                butCancelar.Enabled = false;
                butContinuar_MBWAY.Enabled = false;
                // Null sender and arguments are enough because the handler does not use them.
                butContinuar_MBWAY_Click(null, null);
            }
        }

        /// <summary>
        /// Selecting all on entry lets the user overwrite the sample number by typing.
        /// </summary>
        private void txtTelemovel_Enter(object sender, EventArgs e)
        {
            txtTelemovel.Focus();
            txtTelemovel.SelectAll();
        }

        /// <summary>
        /// Fechar starts hidden; when used it closes with OK and leaves Retorno as it is.
        /// </summary>
        private void butFechar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
