using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace MelneFen
{
    public static partial class MainMod
    {
        /// <summary>
        /// SOAP client of IfthenPay MB WAY at endpoint; timeout (ms) bounds the whole call.
        /// </summary>
        public static IFTP_MbWay.IfthenPayMBWSoapClient CreateIFTP_MBWAY_Client(int timeout, string endpoint)
        {
            BasicHttpBinding binding = new BasicHttpBinding(endpoint.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            binding.OpenTimeout = TimeSpan.FromMilliseconds(timeout);
            binding.SendTimeout = TimeSpan.FromMilliseconds(timeout);
            binding.ReceiveTimeout = TimeSpan.FromMilliseconds(timeout);
            return new IFTP_MbWay.IfthenPayMBWSoapClient(binding, new EndpointAddress(endpoint));
        }

        /// <summary>
        /// The text that lista holds for chave; a key it doesn't hold gives the key itself.
        /// </summary>
        public static string TextoDaChave(string chave, Dictionary<string, string> lista)
        {
            string texto;
            if (lista.TryGetValue(chave, out texto))
            {
                return texto;
            }
            return chave;
        }
    }
}
