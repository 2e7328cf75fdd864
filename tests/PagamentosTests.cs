/*
 * Each test writes a payments configuration row pointing at the two gateway objects' addresses. It
 * then initialises cEPagamentos against that database and hands it to a payment dialog, which runs
 * modally until its own flow closes it. Whether a payment is made is set by the gateways' events
 * (CompraRecebida, PedidoRecebido) calling MarcaPago. The test then checks the dialog's Retorno
 * and the rows in ECU4_EPagamentos_Transactions. Refund and cancellation dialogs, opened with a
 * last argument of true, run without any click.
 */
using System;
using System.Windows.Forms;
using MelneFen;
using PagamentosStandIn;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The payment dialogs under Xvfb, against the SIBS and IfthenPay stand-ins and a new database
    /// whose payments configuration points at them. Each dialog runs its own flow: a refund starts
    /// from its Shown handler, a payment from the Continue button clicked once it is shown.
    /// </summary>
    public class PagamentosTests : IDisposable
    {
        /// <summary>
        /// Token, client and terminal match the values written into the configuration row.
        /// </summary>
        private readonly GatewaySIBS m_sibs = new GatewaySIBS("token-teste", "cliente-teste", 52);
        private readonly IfthenPay m_iftp = new IfthenPay("MBW-0001", "0000-0000-0000-0001");
        private readonly string m_db = SqlEmTeste.Instancia.NovaBase();
        private readonly cEPagamentos m_ep = new cEPagamentos();

        public PagamentosTests()
        {
            // Timeouts of one second, and red messages of 10 ms.
            SqlEmTeste.Instancia.Executa(m_db, "Insert Into ECU4_EPagamentos_Configura (Codigo, SIBS_Endpoint, SIBS_Token, SIBS_ClientID, SIBS_TerminalID, SIBS_PaymentTimeoutSecs, " +
                "IFTP_MBWayKey, IFTP_BackOfficeKey, IFTP_Endpoint_MBW, IFTP_Endpoint_DEV, IFTP_Endpoint_GetPayments, IFTP_PaymentTimeoutSecs, TempoMsgVermelha) " +
                "Values ('', @Sibs, 'token-teste', 'cliente-teste', 52, 1, 'MBW-0001', '0000-0000-0000-0001', @Mbw, @Dev, @Get, 1, 10)",
                "@Sibs", m_sibs.Endereco, "@Mbw", m_iftp.Endereco + "/ifthenpaymbw.asmx", "@Dev", m_iftp.Endereco + "/refund", "@Get", m_iftp.Endereco + "/GetPaymentsJson");
            // Init runs once the configuration row exists; a test may still change settings on
            // m_ep afterwards, as the key override does.
            m_ep.Init("", SqlEmTeste.Instancia.Servidor, m_db, SqlEmTeste.Login, SqlEmTeste.Password, MainMod.assembly, false);
        }

        public void Dispose()
        {
            // xUnit calls this after each test, stopping both gateways so the next test starts its
            // own.
            m_sibs.Dispose();
            m_iftp.Dispose();
        }

        private object Escalar(string sql, string id)
        {
            return SqlEmTeste.Instancia.Escalar(m_db, sql, "@Id", id);
        }

        /// <summary>
        /// The handler is attached before ShowDialog, which blocks until the dialog's flow closes
        /// the form.
        /// </summary>
        private static void Paga(Form f, Button continuar)
        {
            f.Shown += delegate { continuar.PerformClick(); };
            f.ShowDialog();
        }

        [Theory]
        [InlineData(true, 1, "Success")]
        [InlineData(false, 0, "Pending")]
        public void PagamentoMBWaySIBS_PagoOuEsgotaOTempo(bool clientePaga, int retorno, string estado)
        {
            if (clientePaga)
            {
                // Marking the purchase paid as soon as it arrives gives Success and Retorno 1.
                // Without it, the one-second timeout leaves the transaction Pending and Retorno 0.
                m_sibs.CompraRecebida += id => m_sibs.MarcaPago(id);
            }
            cSIBSGateway_Payment f = new cSIBSGateway_Payment();
            f.ShowPagamento(m_ep, 12.5);
            Paga(f, f.butContinuar_MBWAY);

            Assert.Equal(retorno, f.Retorno);
            Assert.Equal(estado, Escalar("Select LastStatus From ECU4_EPagamentos_Transactions Where TransactionID=@Id and TipoReg='0'", f.TransactionID));
        }

        [Fact]
        public void IfthenPayCancelarDepoisDeTelemovelRecusadoFechaODialogo()
        {
            cIFTP_Payment f = new cIFTP_Payment();
            f.ShowPagamento(m_ep, 20);
            // With no phone number, the request is refused through a message box.
            f.Controls.Find("txtTelemovel", true)[0].Text = "";
            bool recusado = false, fechou = false;
            // A Windows Forms timer ticks on the dialog's message loop every 100 ms. A tick that
            // finds a message box closes it and notes the refusal. The next tick, with none open,
            // clicks Cancelar, records whether the dialog result became Cancel, and closes the
            // form so ShowDialog returns.
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                // OpenForms is copied first, since closing a form inside the loop changes the
                // collection.
                foreach (Form m in new System.Collections.ArrayList(Application.OpenForms))
                {
                    if (m.GetType().Name == "MessageBoxForm")
                    {
                        recusado = true;
                        m.Close();
                        return;
                    }
                }
                if (recusado)
                {
                    t.Stop();
                    ((Button)f.Controls.Find("butCancelar", true)[0]).PerformClick();
                    fechou = f.DialogResult == DialogResult.Cancel;
                    f.Close();
                }
            };
            t.Start();
            Paga(f, f.butContinuar_MBWAY);

            Assert.True(recusado);
            Assert.True(fechou);
        }

        [Fact]
        public void IfthenPayPedidoRecusadoNaoFicaAAguardarPagamento()
        {
            // IfthenPay refuses the request of a key it does not know (Estado "999").
            m_ep.MBWayKey_IFTP = "MBW-9999";
            cIFTP_Payment f = new cIFTP_Payment();
            f.ShowPagamento(m_ep, 20);
            Paga(f, f.butContinuar_MBWAY);

            Assert.Equal(0, f.Retorno);
            string log = f.Controls.Find("txtLog", true)[0].Text;
            Assert.Contains("Chave MB WAY inválida", log);
            // The refusal must end the flow before the dialog starts waiting.
            Assert.DoesNotContain("Aguardando pagamento", log);
        }

        [Fact]
        public void CancelamentoMBRefNaoEEnviadoDuasVezes()
        {
            cSIBSGateway_Payment pagamento = new cSIBSGateway_Payment();
            pagamento.ShowPagamento(m_ep, 7);
            // No gateway handler marks this payment paid, so it stays pending.
            Paga(pagamento, pagamento.butContinuar_MBWAY);
            // The pending payment becomes the MB reference of document FT 2024/7.
            SqlEmTeste.Instancia.Executa(m_db, "Update ECU4_EPagamentos_Transactions Set TransactionTipo='MBREF', Tipo='FT', Numero='7', Ano='2024' Where TransactionID=@Id", "@Id", pagamento.TransactionID);

            // Opening the cancellation twice must still send a single /cancellation request and
            // leave one cancellation row; both dialogs return 1.
            for (int i = 0; i < 2; i++)
            {
                cSIBSGateway_Payment f = new cSIBSGateway_Payment();
                f.ShowPagamento(m_ep, 7, "FT", "7", "2024", true);
                f.ShowDialog();
                Assert.Equal(1, f.Retorno);
            }

            Assert.Single(m_sibs.Pedidos, p => p.EndsWith("/cancellation"));
            Assert.Equal(1, MainMod.drint(Escalar("Select Count(*) From ECU4_EPagamentos_Transactions Where TipoReg='2' and Cancelado=1 and TransactionIDOrig=@Id", pagamento.TransactionID)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DevolucaoIfthenPayFicaRegistada(bool documentoNoPagamento)
        {
            // The gateway marks each request paid on arrival, so the payment succeeds.
            m_iftp.PedidoRecebido += id => m_iftp.MarcaPago(id);
            cIFTP_Payment pagamento = new cIFTP_Payment();
            if (documentoNoPagamento)
            {
                pagamento.ShowPagamento(m_ep, 20, "FT", "9", "2024");
            }
            else
            {
                pagamento.ShowPagamento(m_ep, 20);
            }
            Paga(pagamento, pagamento.butContinuar_MBWAY);
            Assert.Equal(1, pagamento.Retorno);
            if (documentoNoPagamento)
            {
                // The payment is logged with the document it was given.
                Assert.Equal(1, MainMod.drint(Escalar("Select Count(*) From ECU4_EPagamentos_Transactions Where TipoReg='0' and Tipo='FT' and Numero='9' and Ano='2024' and TransactionID=@Id", pagamento.TransactionID)));
            }
            else
            {
                // The closed document takes the payment, as FechaDocCli2 does.
                SqlEmTeste.Instancia.Executa(m_db, "Update ECU4_EPagamentos_Transactions Set Tipo='FT', Numero='9', Ano='2024' Where TransactionID=@Id", "@Id", pagamento.TransactionID);
            }

            // The refund dialog for FT 9/2024 must log a refund row with status PAGO linked to the
            // payment, and mark the payment row Devolvida.
            cIFTP_Payment f = new cIFTP_Payment();
            f.ShowPagamento(m_ep, 20, "FT", "9", "2024", true);
            f.ShowDialog();

            Assert.Equal(1, f.Retorno);
            Assert.Equal("PAGO", Escalar("Select LastStatus From ECU4_EPagamentos_Transactions Where TipoReg='1' and Devolucao=1 and TransactionIDOrig=@Id", pagamento.TransactionID));
            Assert.Equal(1, MainMod.drint(Escalar("Select Devolvida From ECU4_EPagamentos_Transactions Where TipoReg='0' and TransactionID=@Id", pagamento.TransactionID)));
        }
    }
}
