// Base of the payment stand-ins (stubs/SIBS for the SIBS gateway, stubs/IfthenPay for IfthenPay):
// a small HTTP server on 127.0.0.1 and a free port, started by the tests and the example.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PagamentosStandIn
{
    public abstract class ServidorHttp : IDisposable
    {
        private HttpListener ouvinte = new HttpListener();

        public int Porta { get; private set; }

        /// <summary>
        /// "http://127.0.0.1:PORT", the base of the addresses the payments configuration names.
        /// </summary>
        public string Endereco
        {
            get { return string.Format("http://127.0.0.1:{0}", Porta); }
        }

        protected void Inicia()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            ouvinte.Prefixes.Add(string.Format("{0}/", Endereco));
            ouvinte.Start();
            new Thread(Ciclo) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The reply body to one request; estado and tipo give its HTTP status and content type.
        /// </summary>
        protected abstract string Responde(HttpListenerRequest pedido, string corpo, ref int estado, ref string tipo);

        private void Ciclo()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(x => Atende(ctx));
            }
        }

        private void Atende(HttpListenerContext ctx)
        {
            string corpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int estado = 200;
            string tipo = "application/json";
            string resposta;
            try
            {
                resposta = Responde(ctx.Request, corpo, ref estado, ref tipo);
            }
            catch (Exception ex)
            {
                estado = 400;
                tipo = "text/plain";
                resposta = ex.Message;
            }
            byte[] dados = Encoding.UTF8.GetBytes(resposta);
            ctx.Response.StatusCode = estado;
            ctx.Response.ContentType = string.Format("{0}; charset=utf-8", tipo);
            ctx.Response.OutputStream.Write(dados, 0, dados.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            ouvinte.Close();
        }
    }
}
