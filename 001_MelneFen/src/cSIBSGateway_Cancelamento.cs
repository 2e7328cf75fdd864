/*
 * Cancels a SIBS gateway payment inside a modal dialog that needs no user input. The caller stores
 * the payment settings and the document key through ShowCancelamento and then shows the form, and
 * the Shown handler does all the work. That handler reads the document's transaction row from SQL
 * Server and stops with Cancel when the row is missing, has no transaction id or already has
 * status Success. Otherwise Cancel_Payment posts a JSON cancellation to the gateway, and its 1 or
 * 0 becomes Retorno and the dialog result.
 */
using System;
namespace MelneFen
{
	public class cSIBSGateway_Cancelamento : System.Windows.Forms.Form
	{
		#region VARIAVEIS
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Format for the request's transactionTimestamp. K writes Z for a UTC DateTime, an offset
		/// such as +01:00 for a local one, and nothing for an unspecified kind.
		/// </summary>
		string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";
		string sibs_transactionid = "";
		string sibs_transaction_signature = "";
		string sibs_referenceMB = "";
		bool m_iniciou_pagamento = false;
		bool m_cancelou = false;
		/// <summary>
		/// Outcome that callers read through Retorno. It is 1 only when the gateway confirmed the
		/// cancellation, and 0 in every other case, including exceptions.
		/// </summary>
		int m_retorno = 0;
		/// <summary>
		/// Supplies the SQL connection settings and the SIBS endpoint, token, client id and
		/// terminal id. It is set by ShowCancelamento and dereferenced without a null check when
		/// the form is shown.
		/// </summary>
		cEPagamentos m_ePagamentos = null;

		/// <summary>
		/// Document key (type, number, year). It is used both to find the transaction row and to
		/// build the merchant transaction id.
		/// </summary>
		string m_tipo = "";
		string m_numero = "";
		string m_ano = "";
		string m_datavalidade = "";
		string m_tipo_ori = "";
		string m_numero_ori = "";
		string m_ano_ori = "";
		double m_valor = 0;
		bool m_devolucao = false;

		#endregion VARIAVEIS

		#region PROPRIEDADES

		public int Retorno
		{
			get { return m_retorno; }
		}

		public string TransactionID
		{
			get { return sibs_transactionid; }
		}

		public string ReferenciaMB
		{
			get { return sibs_referenceMB; }
		}

		#endregion PROPRIEDADES

		public cSIBSGateway_Cancelamento ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Only stores its arguments and does not show the form or validate anything. Call it
		/// before the form is shown, because the Shown handler reads these fields at once.
		/// </summary>
		public void ShowCancelamento (cEPagamentos epagamentos,string tipo, string numero, string ano)
		{
			m_ePagamentos = epagamentos;
			m_tipo = tipo;
			m_numero = numero;
			m_ano = ano;
		}

		#region CONSTRUCTORS / DISPOSE

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		#endregion


		#region INITIALIZE COMPONENT

		private System.Windows.Forms.Label lblValor;
		private System.Windows.Forms.Label lblCapPag;
		private System.Windows.Forms.TextBox txtLog;
		private System.Windows.Forms.Button butCancelar;

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(cSIBSGateway_Cancelamento));
            this.lblValor = new System.Windows.Forms.Label();
            this.lblCapPag = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.butCancelar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblValor
            // 
            this.lblValor.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblValor.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblValor.Location = new System.Drawing.Point(144, 3);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new System.Drawing.Size(98, 20);
            this.lblValor.TabIndex = 13;
            this.lblValor.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblCapPag
            // 
            this.lblCapPag.AutoSize = true;
            this.lblCapPag.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCapPag.Location = new System.Drawing.Point(89, 3);
            this.lblCapPag.Name = "lblCapPag";
            this.lblCapPag.Size = new System.Drawing.Size(49, 16);
            this.lblCapPag.TabIndex = 12;
            this.lblCapPag.Text = "Valor  :";
            // 
            // txtLog
            // 
            this.txtLog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Location = new System.Drawing.Point(14, 30);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(305, 124);
            this.txtLog.TabIndex = 10;
            this.txtLog.TabStop = false;
            // 
            // butCancelar
            // 
            this.butCancelar.Enabled = false;
            this.butCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butCancelar.Image = ((System.Drawing.Image)(resources.GetObject("butCancelar.Image")));
            this.butCancelar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butCancelar.Location = new System.Drawing.Point(106, 191);
            this.butCancelar.Margin = new System.Windows.Forms.Padding(5);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(133, 58);
            this.butCancelar.TabIndex = 11;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butCancelar.UseVisualStyleBackColor = true;
            // 
            // cSIBSGateway_Cancelamento
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(331, 170);
            this.Controls.Add(this.lblValor);
            this.Controls.Add(this.lblCapPag);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.butCancelar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "cSIBSGateway_Cancelamento";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SIBS Gateway Cancelamento";
            this.Load += new System.EventHandler(this.cSIBSGateway_Cancelamento_Load);
            this.Shown += new System.EventHandler(this.cSIBSGateway_Cancelamento_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

		}


		#endregion

		private void cSIBSGateway_Cancelamento_Load (object sender, EventArgs e)
		{
		}

		#region UPDATELOG


		/// <summary>
		/// Starts each entry with a line break, so the log opens with an empty line. A positive
		/// wait pauses the calling thread, which here is the UI thread, for that many milliseconds
		/// after writing.
		/// </summary>
		private void UpdateLog (string text, int wait = 0)
		{
			txtLog.AppendText ("\r\n");
			txtLog.AppendText (text);
			txtLog.ScrollToCaret ();
			if (wait > 0) {
				System.Threading.Thread.Sleep (wait);
			}
		}

		/// <summary>
		/// Returns a new GUID as 32 hexadecimal characters: the default format with its four
		/// hyphens removed.
		/// </summary>
		private string Shrink_Guid ()
		{
			return System.Guid.NewGuid ().ToString ().Replace ("-", "");
		}
		#endregion UPDATELOG

		/// <summary>
		/// Does the whole cancellation as soon as the dialog appears, so it runs once per showing.
		/// Every exit sets DialogResult, which closes the modal dialog.
		/// </summary>
		private void cSIBSGateway_Cancelamento_Shown (object sender, System.EventArgs e)
		{
			// Lets the form paint before the blocking database and network work that follows.
			System.Windows.Forms.Application.DoEvents ();

			string stimestamp = "";

			System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection ();
			myConn.ConnectionString = MainMod.ConnStrManual (m_ePagamentos.SQLServer,m_ePagamentos.SQLDatabase,m_ePagamentos.SQLLogin,m_ePagamentos.SQLPassword);

			try {
				string laststatus = "";
				string transaction_id = "";
				double valor = 0;

				myConn.Open ();
				System.Data.SqlClient.SqlCommand Cmd = new System.Data.SqlClient.SqlCommand ();
				Cmd.Connection = myConn;
				// Only the first matching row is read. LastStatus is coalesced to an empty string,
				// so the Success comparison below never sees DBNull.
				Cmd.CommandText = "SELECT isnull(LastStatus,'') as LastStatus, Valor, TransactionID, STransactionTimeStamp from ECU4_SIBSGateway_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
				Cmd.Parameters.Add ("@tipo",System.Data.SqlDbType.VarChar,3).Value = m_tipo;
				Cmd.Parameters.Add ("@numero",System.Data.SqlDbType.VarChar,8).Value = m_numero;
				Cmd.Parameters.Add ("@ano",System.Data.SqlDbType.VarChar,4).Value = m_ano;

				System.Data.SqlClient.SqlDataReader rs = Cmd.ExecuteReader ();
				// When no row matches the key, the connection is closed here and the dialog ends
				// with Cancel; the finally block still runs on return.
				if (rs.Read ()) {
					laststatus = rs ["LastStatus"].ToString ();
					transaction_id = rs ["TransactionID"].ToString ();
					stimestamp = rs ["STransactionTimeStamp"].ToString ();
					valor = MainMod.drdouble (rs ["Valor"]);
				} else {
					rs.Close ();
					rs.Dispose ();
					if (myConn.State == System.Data.ConnectionState.Open) {
						MainMod.UseMaster (myConn);
						myConn.Close ();
					}
					myConn.Dispose ();
					System.Windows.Forms.MessageBox.Show (string.Format ("Documento Inexistente ({0}{1}/{2})",m_tipo,m_ano,m_numero),"Atenção",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Hand);
					DialogResult = System.Windows.Forms.DialogResult.Cancel;
					return;
				}
				rs.Close ();
				rs.Dispose ();
				// A row whose TransactionID is empty or whitespace is rejected, because that id
				// forms part of the gateway request URL.
				if (transaction_id.Trim ().Length <= 0) {
					if (myConn.State == System.Data.ConnectionState.Open) {
						MainMod.UseMaster (myConn);
						myConn.Close ();
					}
					myConn.Dispose ();
					System.Windows.Forms.MessageBox.Show (string.Format ("Documento sem Transação ({0}{1}/{2})",m_tipo,m_ano,m_numero),"Atenção",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Hand);
					DialogResult = System.Windows.Forms.DialogResult.Cancel;
					return;
				}

				// Exact, case-sensitive match. A transaction already marked Success is refused
				// without contacting the gateway, and any other status, including empty, goes
				// ahead.
				if (laststatus.Equals ("Success")) {
					System.Windows.Forms.MessageBox.Show (string.Format ("Documento já foi pago ({0}{1}/{2})",m_tipo,m_ano,m_numero),"Atenção",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Hand);
					DialogResult = System.Windows.Forms.DialogResult.Cancel;
					return;
				}

				lblValor.Text = valor.ToString (MainMod.FormatValoresDecimais (2));
				System.Windows.Forms.Application.DoEvents ();
				// Runs synchronously on the UI thread. Its 1 or 0 is kept in m_retorno and decides
				// the dialog result set after the finally block.
				m_retorno = Cancel_Payment (transaction_id,stimestamp,m_tipo,m_numero,m_ano,valor);
			} catch (Exception ex) {
				MainMod.WriteEventLog (ex,"cSIBSGateway_Cancelamento","Cancelamento");
				// Pauses 1500 ms after logging the message, before DialogResult closes the form.
				UpdateLog (ex.Message,1500);
				m_retorno = 0;
				DialogResult = System.Windows.Forms.DialogResult.Cancel;
			} finally {
				// Closes the connection (and a reader left open by a failure) on every path.
				myConn.Dispose ();
			}
			// Reached after a gateway failure and after the catch block as well; both close the
			// dialog with Cancel, and only a completed cancellation with OK.
			DialogResult = m_retorno == 1 ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
		}



		#region PAGAMENTOS SIBS

		/// <summary>
		/// Sends the cancellation of transaction_id for the given amount. It returns 1 only when
		/// the gateway answers HTTP 200 with paymentStatus Success. A non-200 reply, another status
		/// or any exception yields 0 after logging.
		/// </summary>
		int Cancel_Payment (string transaction_id,string transactiontimestamp, string tipo, string numero, string ano,double valor)
		{
			int ret = 0;
			// The merchant transaction id is type, year, slash, number. For tipo FT, ano 24 and
			// numero 15 it is FT24/15, the same text the error messages show.
			string merchantid = string.Format ("{0}{1}/{2}",tipo,ano,numero);

			// The request timestamp comes from m_ePagamentos rather than the local clock, and is
			// formatted with m_dtformat.
			DateTime sqlnow = m_ePagamentos.GetSQLServerDatetimeWS ();

			// These ServicePointManager settings are process-wide, so they also apply to every
			// later connection made in the process, not just this request.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			System.Net.ServicePointManager.Expect100Continue = false;

			try {
				var handler = new System.Net.Http.HttpClientHandler {
					UseCookies = false,
				};
				System.Net.Http.HttpClient client = new System.Net.Http.HttpClient (handler);



				// The original transaction is identified by the id and timestamp stored in the
				// database row, and the amount is that row's Valor in EUR.
				SIBSCancelPayment pagamento = new SIBSCancelPayment {
					merchant = new SIBSMerchant {
						channel = "web",
						merchantTransactionId = merchantid,
						terminalId = m_ePagamentos.TerminalID_SIBS
					},
					transaction = new SIBSTransaction_Cancel {
						amount = new SIBSAmount {
							currency = "EUR",
							value = valor
						},
						description = "Cancelamento",
						originalTransaction = new SIBSOriginalTransaction {
							id = transaction_id,
							datetime = transactiontimestamp
						},
						transactionTimestamp = sqlnow.ToString (m_dtformat)
					}
				};

				// JavaScriptSerializer writes public members under their C# names, so the member
				// names of these SIBS classes become the JSON field names.
				var serializer = new System.Web.Script.Serialization.JavaScriptSerializer ();
				string json = serializer.Serialize (pagamento);



				UpdateLog ("Iniciando comunicação com SIBS..",500);

				// POSTs to {Endpoint}/api/v2/payments/{transaction_id}/cancellation with a Bearer
				// token. The client id goes in an extra header added below.
				var request = new System.Net.Http.HttpRequestMessage {
					Method = System.Net.Http.HttpMethod.Post,
					RequestUri = new System.Uri (string.Format ("{0}/api/v2/payments/{1}/cancellation",m_ePagamentos.Endpoint_SIBS,transaction_id)),
					Headers =
					{
						{ "Authorization",string.Format ("Bearer {0}",m_ePagamentos.Token_SIBS) },
					},
					Content = new System.Net.Http.StringContent (json)
					{
						Headers =
							{
								ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue ("application/json"),
							}
					}
				};
				request.Headers.Add ("X-IBM-Client-Id",m_ePagamentos.ClientID_SIBS); // SIBS Client Id

				// Starts the send. The reply is awaited only when Result is read below, which
				// blocks this thread until it arrives.
				var response = client.SendAsync (request);

				try {
					UpdateLog ("Enviando cancelamento de operação..",500);

					var responseString = response.Result.Content.ReadAsStringAsync ();

					System.Runtime.Serialization.Json.DataContractJsonSerializer ds = new System.Runtime.Serialization.Json.DataContractJsonSerializer (typeof (SIBSPaymentStatus));

					// The body is parsed before the status code is checked. A reply that is not
					// valid SIBSPaymentStatus JSON throws and ends in the outer catch with 0.
					System.IO.MemoryStream stream = new System.IO.MemoryStream (System.Text.Encoding.UTF8.GetBytes (responseString.Result));
					SIBSPaymentStatus oSIBSPaymentStatus = (SIBSPaymentStatus)ds.ReadObject (stream);


					if (response.Result.StatusCode == System.Net.HttpStatusCode.OK) {
						// A reply without paymentStatus throws at this comparison and also ends as
						// 0 through the outer catch.
						if (oSIBSPaymentStatus.paymentStatus.Equals ("Success")) {
							UpdateLog ("Cancelamento concluído com sucesso.",500);
							ret = 1;
						} else {
							UpdateLog ("Não foi possível cancelar a operação.");
							UpdateLog ("Operação inexistente ou já cancelada previamente!",2000);

							ret = 0;
						}
					} else {
						UpdateLog ("Não foi possível concluir o cancelamento");
						UpdateLog (response.Result.ReasonPhrase,1500);
						ret = 0;
					}
				} finally {
					if (response != null) {
						// Result is read only for a task that ran to completion, because reading
						// it on a faulted task would throw again inside the finally block.
						if (response.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) response.Result.Dispose ();
						response.Dispose ();
					}
					// Disposing the client also disposes the handler, since the handler was passed
					// without disposeHandler set to false.
					client.Dispose ();
				}
			} catch (Exception ex) {
				UpdateLog (ex.Message,1500);
			}
			return ret;
		}


		#endregion PAGAMENTOS SIBS
	}
}
