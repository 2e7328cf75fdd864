using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using PagamentosStandIn;

namespace MelneFen.Exemplos
{
    /// <summary>
    /// The payment dialogs against the SIBS and IfthenPay stand-ins (started here) and a database
    /// of the SQL Server stand-in: mono Exemplos.exe Pagamentos SERVER DATABASE LOGIN PASSWORD.
    /// The payments configuration "EXEMPLO" of that database is pointed at the stand-ins. No
    /// payment is ever paid, so each one ends when its 20 seconds are up.
    /// </summary>
    public class ExemploPagamentos : Form
    {
        private readonly GatewaySIBS sibs = new GatewaySIBS("token-exemplo", "cliente-exemplo", 1);
        private readonly IfthenPay iftp = new IfthenPay("MBW-EXEMPLO", "BO-EXEMPLO");
        private readonly cEPagamentos ep = new cEPagamentos();
        private readonly Label lblResultado = new Label();

        public ExemploPagamentos(string servidor, string baseDados, string login, string password)
        {
            using (SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(servidor, baseDados, login, password)))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("Delete From ECU4_EPagamentos_Configura Where Codigo='EXEMPLO'", conn);
                cmd.ExecuteNonQuery();
                // The token, client, terminal 1, MB WAY key and back-office key must match the
                // values given to the GatewaySIBS and IfthenPay constructors above. Both timeouts
                // are 20 seconds.
                cmd.CommandText = "Insert Into ECU4_EPagamentos_Configura (Codigo, SIBS_Endpoint, SIBS_Token, SIBS_ClientID, SIBS_TerminalID, SIBS_PaymentTimeoutSecs, " +
                    "IFTP_MBWayKey, IFTP_BackOfficeKey, IFTP_Endpoint_MBW, IFTP_Endpoint_DEV, IFTP_Endpoint_GetPayments, IFTP_PaymentTimeoutSecs, TempoMsgVermelha) " +
                    "Values ('EXEMPLO', @Sibs, 'token-exemplo', 'cliente-exemplo', 1, 20, 'MBW-EXEMPLO', 'BO-EXEMPLO', @Mbw, @Dev, @Get, 20, 3000)";
                cmd.Parameters.Add("@Sibs", System.Data.SqlDbType.VarChar, 255).Value = sibs.Endereco;
                cmd.Parameters.Add("@Mbw", System.Data.SqlDbType.VarChar, 255).Value = iftp.Endereco + "/ifthenpaymbw.asmx";
                cmd.Parameters.Add("@Dev", System.Data.SqlDbType.VarChar, 255).Value = iftp.Endereco + "/refund";
                cmd.Parameters.Add("@Get", System.Data.SqlDbType.VarChar, 255).Value = iftp.Endereco + "/GetPaymentsJson";
                cmd.ExecuteNonQuery();
            }
            // Init runs only after the row is written, because it is given the "EXEMPLO"
            // configuration code of that database.
            ep.Init("EXEMPLO", servidor, baseDados, login, password, MainMod.assembly, false);

            Text = "Pagamentos";
            ClientSize = new Size(300, 170);
            // Buttons are placed 35 pixels apart (y 10, 45, 80) and are 30 pixels high. The result
            // label sits below them at y 120.
            Botao("SIBS MB WAY", 10, delegate
            {
                cSIBSGateway_Payment f = new cSIBSGateway_Payment();
                f.ShowPagamento(ep, 12.5);
                f.ShowDialog();
                Mostra(f.Retorno, f.TransactionID);
                // The SIBS transaction of document FT 2024/1, for the cancellation below.
                if (f.TransactionID.Length > 0)
                {
                    GuardaTransacaoSIBS(servidor, baseDados, login, password, f.TransactionID);
                }
            });
            Botao("SIBS Cancelamento (FT 2024/1)", 45, delegate
            {
                cSIBSGateway_Cancelamento f = new cSIBSGateway_Cancelamento();
                f.ShowCancelamento(ep, "FT", "1", "2024");
                f.ShowDialog();
                Mostra(f.Retorno, f.TransactionID);
            });
            Botao("IfthenPay MB WAY", 80, delegate
            {
                cIFTP_Payment f = new cIFTP_Payment();
                f.ShowPagamento(ep, 7.25);
                f.ShowDialog();
                Mostra(f.Retorno, f.TransactionID);
            });
            lblResultado.SetBounds(10, 120, 280, 40);
            Controls.Add(lblResultado);
            FormClosed += delegate
            {
                sibs.Dispose();
                iftp.Dispose();
            };
        }

        private void Botao(string texto, int y, EventHandler clique)
        {
            Button b = new Button();
            b.Text = texto;
            b.SetBounds(10, y, 280, 30);
            b.Click += clique;
            Controls.Add(b);
        }

        private void Mostra(int retorno, string transactionId)
        {
            lblResultado.Text = string.Format("Retorno {0}, transação {1}", retorno, transactionId);
        }

        /// <summary>
        /// Copies the payment's row into the SIBS transactions table as document FT 2024/1,
        /// replacing any earlier row for that document, so the cancellation button finds it. If the
        /// ID is not in ECU4_EPagamentos_Transactions, the earlier row is still deleted and nothing
        /// new is inserted.
        /// </summary>
        private static void GuardaTransacaoSIBS(string servidor, string baseDados, string login, string password, string transactionId)
        {
            using (SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(servidor, baseDados, login, password)))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("Delete From ECU4_SIBSGateway_Transactions Where Tipo='FT' and Numero='1' and Ano='2024'", conn);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "Insert Into ECU4_SIBSGateway_Transactions (TransactionID, Tipo, Numero, Ano, LastStatus, Valor, STransactionTimeStamp) " +
                    "Select TransactionID, 'FT', '1', '2024', LastStatus, Valor, STransactionTimeStamp From ECU4_EPagamentos_Transactions Where TransactionID=@Id";
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.VarChar, 50).Value = transactionId;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
