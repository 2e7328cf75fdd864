// Stand-in for IfthenPay, an outside payment service. It serves the requests the payment code
// sends: the MB WAY SOAP call SetPedidoSync (/ifthenpaymbw.asmx), the payments list that the status
// check reads (/GetPaymentsJson) and the refund (/refund). A request stays unpaid until a test's
// own call (MarcaPago) marks it paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;

namespace PagamentosStandIn
{
    public class IfthenPay : ServidorHttp
    {
        private const string NsIfthenPay = "https://www.ifthenpay.com/";

        private class Pedido
        {
            public string Referencia;
            public decimal Valor;
            public decimal Devolvido;
            public bool Pago;
        }

        private readonly string mbWayKey;
        private readonly string backOfficeKey;
        private readonly Dictionary<string, Pedido> pedidos = new Dictionary<string, Pedido>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// Raised with IdPedido when an MB WAY request reaches the customer's phone.
        /// </summary>
        public event Action<string> PedidoRecebido;

        public IfthenPay(string mbWayKey, string backOfficeKey)
        {
            this.mbWayKey = mbWayKey;
            this.backOfficeKey = backOfficeKey;
            Inicia();
        }

        /// <summary>
        /// The customer accepts the request idPedido on the phone.
        /// </summary>
        public void MarcaPago(string idPedido)
        {
            lock (pedidos)
            {
                pedidos[idPedido].Pago = true;
            }
        }

        protected override string Responde(HttpListenerRequest pedido, string corpo, ref int estado, ref string tipo)
        {
            switch (pedido.Url.AbsolutePath.ToLower())
            {
                case "/ifthenpaymbw.asmx":
                    tipo = "text/xml";
                    return SetPedidoSync(corpo);
                case "/getpaymentsjson":
                    if (HttpUtility.ParseQueryString(corpo)["chavebackoffice"] != backOfficeKey)
                    {
                        estado = 401;
                        return "[]";
                    }
                    return Pagamentos(HttpUtility.ParseQueryString(corpo));
                case "/refund":
                    return Devolve(json.Deserialize<Dictionary<string, string>>(corpo));
            }
            estado = 404;
            return "";
        }

        /// <summary>
        /// Accepts (Estado "000") a request with the right key, an amount and a "351#" phone,
        /// and refuses anything else.
        /// </summary>
        private string SetPedidoSync(string corpo)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(corpo);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("i", NsIfthenPay);
            Func<string, string> campo = nome =>
            {
                XmlNode n = doc.SelectSingleNode(string.Format("//i:SetPedidoSync/i:{0}", nome), ns);
                return n == null ? "" : n.InnerText;
            };
            decimal valor;
            string id = "", estado = "000", mensagem = "Pedido enviado ao telemóvel";
            if (campo("MbWayKey") != mbWayKey)
            {
                estado = "999";
                mensagem = "Chave MB WAY inválida";
            }
            else if (!decimal.TryParse(campo("valor"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor) || valor <= 0
                || !Regex.IsMatch(campo("nrtlm"), "^351#[0-9]{9}$") || campo("referencia").Length > 15)
            {
                estado = "999";
                mensagem = "Pedido inválido";
            }
            else
            {
                id = Guid.NewGuid().ToString("N").Substring(0, 16);
                lock (pedidos)
                {
                    pedidos.Add(id, new Pedido { Referencia = campo("referencia"), Valor = valor });
                }
            }
            string resposta = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                "<SetPedidoSyncResponse xmlns=\"{0}\"><SetPedidoSyncResult><IdPedido>{1}</IdPedido><Estado>{2}</Estado><MsgDescricao>{3}</MsgDescricao></SetPedidoSyncResult></SetPedidoSyncResponse>" +
                "</soap:Body></soap:Envelope>", NsIfthenPay, id, estado, SecurityElement.Escape(mensagem));
            if (id.Length > 0 && PedidoRecebido != null)
            {
                PedidoRecebido(id);
            }
            return resposta;
        }

        /// <summary>
        /// The paid MB WAY requests of this key.
        /// </summary>
        private string Pagamentos(System.Collections.Specialized.NameValueCollection campos)
        {
            if (campos["entidade"] != "MBWAY" || campos["subentidade"] != mbWayKey)
            {
                return "[]";
            }
            lock (pedidos)
            {
                return json.Serialize(pedidos.Where(p => p.Value.Pago).Select(p => new Dictionary<string, string>
                {
                    { "Entidade", "MBWAY" }, { "SubEntidade", mbWayKey }, { "Referencia", p.Value.Referencia },
                    { "Valor", p.Value.Valor.ToString("0.00", CultureInfo.InvariantCulture) }, { "Id", p.Key }, { "CodigoErro", "0" }
                }).ToList());
            }
        }

        /// <summary>
        /// Code 1 when the paid request gives back at most what is left of it; Code 0 otherwise.
        /// </summary>
        private string Devolve(Dictionary<string, string> dados)
        {
            decimal valor;
            Pedido p;
            lock (pedidos)
            {
                if (dados["backofficekey"] != backOfficeKey || !pedidos.TryGetValue(dados["requestId"], out p) || !p.Pago
                    || !decimal.TryParse(dados["amount"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor) || valor > p.Valor - p.Devolvido)
                {
                    return json.Serialize(new { Code = 0, Message = "Devolução recusada" });
                }
                p.Devolvido += valor;
            }
            return json.Serialize(new { Code = 1, Message = "Devolução efetuada" });
        }
    }
}
