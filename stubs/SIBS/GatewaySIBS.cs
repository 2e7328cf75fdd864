// Stand-in for the SIBS payment gateway (API v2), an outside payment service. It serves the
// requests the payment dialogs send: creating a payment (/api/v2/payments), the MB WAY purchase
// (.../mbway-id/purchase), the status (.../status), the refund (.../refund) and the cancellation
// (.../cancellation). A payment stays "Pending" until a test's own call (MarcaPago) marks it paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PagamentosStandIn
{
    /// <summary>
    /// Every request is logged in Pedidos and then checked in this order: the X-IBM-Client-Id
    /// header, the path pattern, the payment id when the path has one, and the Authorization
    /// header, which must be "Digest" plus the payment's own signature for the MB WAY purchase and
    /// "Bearer" plus the token otherwise; each failure answers a Reply with an E-code and a 401 or
    /// 404 status. Payments, refunds and cancellations share one dictionary keyed by "s2" plus 18
    /// hex digits, and each refund or cancellation is stored as a payment of its own, so its status
    /// can be asked too. Amounts are doubles, and a refund compares the remainder rounded to two
    /// decimals. A refused refund or cancellation still answers statusCode "000", with
    /// paymentStatus "Declined".
    /// </summary>
    public class GatewaySIBS : ServidorHttp
    {
        private class Pagamento
        {
            public string Assinatura = Guid.NewGuid().ToString("N");
            public string MerchantTransactionId = "";
            public double Valor;
            public double Devolvido;
            public string Estado = "Pending";
        }

        private readonly string token;
        private readonly string clientId;
        private readonly int terminalId;
        private readonly Dictionary<string, Pagamento> pagamentos = new Dictionary<string, Pagamento>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// "METHOD path" of every request received, in order.
        /// </summary>
        public readonly List<string> Pedidos = new List<string>();

        /// <summary>
        /// Raised with the payment's id when an MB WAY purchase reaches the customer's phone.
        /// </summary>
        public event Action<string> CompraRecebida;

        public GatewaySIBS(string token, string clientId, int terminalId)
        {
            this.token = token;
            this.clientId = clientId;
            this.terminalId = terminalId;
            Inicia();
        }

        /// <summary>
        /// The customer accepts the pending payment id on the phone.
        /// </summary>
        public void MarcaPago(string id)
        {
            lock (pagamentos)
            {
                if (pagamentos[id].Estado == "Pending")
                {
                    pagamentos[id].Estado = "Success";
                }
            }
        }

        protected override string Responde(HttpListenerRequest pedido, string corpo, ref int estado, ref string tipo)
        {
            string caminho = pedido.Url.AbsolutePath;
            lock (pagamentos)
            {
                Pedidos.Add(string.Format("{0} {1}", pedido.HttpMethod, caminho));
            }
            string autorizacao = pedido.Headers["Authorization"] ?? "";
            if (pedido.Headers["X-IBM-Client-Id"] != clientId)
            {
                estado = 401;
                return Reply(null, "", "E0401", "Unauthorized");
            }
            Match m = Regex.Match(caminho, "^/api/v2/payments(?:/([^/]+)/(mbway-id/purchase|status|refund|cancellation))?$");
            if (!m.Success)
            {
                estado = 404;
                return Reply(null, "", "E0404", "Not found");
            }
            string id = m.Groups[1].Value;
            string operacao = m.Groups[2].Value;
            Pagamento p = null;
            if (id.Length > 0)
            {
                lock (pagamentos)
                {
                    pagamentos.TryGetValue(id, out p);
                }
                if (p == null)
                {
                    estado = 404;
                    return Reply(null, id, "E0404", "Transaction not found");
                }
            }
            string esperada = operacao == "mbway-id/purchase" ? string.Format("Digest {0}", p.Assinatura) : string.Format("Bearer {0}", token);
            if (autorizacao != esperada)
            {
                estado = 401;
                return Reply(null, id, "E0401", "Unauthorized");
            }
            Dictionary<string, object> dados = corpo.Length > 0 ? json.Deserialize<Dictionary<string, object>>(corpo) : null;
            switch (operacao)
            {
                case "":
                    return Cria(dados);
                case "mbway-id/purchase":
                    if (!Regex.IsMatch((string)dados["customerPhone"], "^351#[0-9]{9}$"))
                    {
                        estado = 400;
                        return Reply(null, id, "E0400", "Invalid customerPhone");
                    }
                    string resposta = Reply(p, id, "000", "Success");
                    if (CompraRecebida != null)
                    {
                        CompraRecebida(id);
                    }
                    return resposta;
                case "status":
                    return Reply(p, id, "000", "Success");
                default:
                    return Anula(p, operacao, dados);
            }
        }

        /// <summary>
        /// A new pending payment of the body's amount.
        /// </summary>
        private string Cria(Dictionary<string, object> dados)
        {
            Dictionary<string, object> merchant = (Dictionary<string, object>)dados["merchant"];
            Dictionary<string, object> transaction = (Dictionary<string, object>)dados["transaction"];
            if (Convert.ToInt32(merchant["terminalId"]) != terminalId)
            {
                return Reply(null, "", "E0400", "Invalid terminalId");
            }
            Pagamento p = new Pagamento();
            p.MerchantTransactionId = (string)merchant["merchantTransactionId"];
            p.Valor = Convert.ToDouble(((Dictionary<string, object>)transaction["amount"])["value"], CultureInfo.InvariantCulture);
            string id = string.Format("s2{0}", Guid.NewGuid().ToString("N").Substring(0, 18));
            lock (pagamentos)
            {
                pagamentos.Add(id, p);
            }
            return json.Serialize(new
            {
                amount = new { value = p.Valor, currency = "EUR" },
                merchant = new { terminalId = terminalId.ToString(), merchantTransactionId = p.MerchantTransactionId },
                transactionID = id,
                transactionSignature = p.Assinatura,
                returnStatus = new { statusCode = "000", statusMsg = "Success", statusDescription = "Success" }
            });
        }

        /// <summary>
        /// A refund takes back at most what is left of a paid payment; a cancellation ends a
        /// payment that is still pending. Either gets its own transaction id; "Declined" otherwise.
        /// </summary>
        private string Anula(Pagamento original, string operacao, Dictionary<string, object> dados)
        {
            Dictionary<string, object> transaction = (Dictionary<string, object>)dados["transaction"];
            double valor = Convert.ToDouble(((Dictionary<string, object>)transaction["amount"])["value"], CultureInfo.InvariantCulture);
            Pagamento novo = new Pagamento();
            novo.Valor = valor;
            novo.Estado = "Declined";
            lock (pagamentos)
            {
                if (operacao == "refund" && original.Estado == "Success" && Math.Round(original.Valor - original.Devolvido - valor, 2) >= 0)
                {
                    original.Devolvido += valor;
                    novo.Estado = "Success";
                }
                else if (operacao == "cancellation" && original.Estado == "Pending")
                {
                    original.Estado = "Cancelled";
                    novo.Estado = "Success";
                }
                string id = string.Format("s2{0}", Guid.NewGuid().ToString("N").Substring(0, 18));
                pagamentos.Add(id, novo);
                return Reply(novo, id, "000", "Success");
            }
        }

        private string Reply(Pagamento p, string id, string codigo, string mensagem)
        {
            return json.Serialize(new
            {
                merchant = new { terminalId = terminalId, channel = "web", merchantTransactionId = p == null ? "" : p.MerchantTransactionId },
                transactionID = id,
                amount = new { value = p == null ? 0 : p.Valor, currency = "EUR" },
                paymentType = "PURS",
                paymentStatus = p == null ? null : p.Estado,
                paymentMethod = "MBWAY",
                returnStatus = new { statusCode = codigo, statusMsg = mensagem, statusDescription = mensagem }
            });
        }
    }
}
