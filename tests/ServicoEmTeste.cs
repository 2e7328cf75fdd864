using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using MelneFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelneFen.Tests
{
    /// <summary>
    /// The service as mono-service runs it: settings written to the settings file (host 127.0.0.1,
    /// a free port, a temporary folder), OnStart, and a WCF client of its endpoint.
    /// </summary>
    public class ServicoEmTeste : IDisposable
    {
        private class Servico : AlbeTorWinSrv.AlbeTorWinService
        {
            public void Inicia() { OnStart(new string[0]); }
            public void Para() { OnStop(); }
        }

        private readonly Servico m_servico = new Servico();
        private readonly ChannelFactory<IMelneFen> m_fabrica;
        public readonly string Pasta;
        public readonly int Porto;
        public readonly IMelneFen Cliente;

        public ServicoEmTeste() : this("", new Dictionary<string, UpdateSQLServer>())
        {
        }

        public ServicoEmTeste(string urlActualizacoes, Dictionary<string, UpdateSQLServer> servidores)
        {
            Porto = PortoLivre();
            Pasta = Path.Combine(Path.GetTempPath(), "melnefen_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);
            ServiceConfig.SaveConfigura("127.0.0.1", Porto, Pasta, urlActualizacoes, servidores, "");
            m_servico.Inicia();
            m_fabrica = Fabrica(Porto);
            Cliente = m_fabrica.CreateChannel();
        }

        /// <summary>
        /// A client factory of the endpoint that a service on this port hosts.
        /// </summary>
        public static ChannelFactory<IMelneFen> Fabrica(int porto)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.Namespace = "http://pt.jalridor.dalnefen/melnefen";
            // A new connection for each call: Mono's client may reuse a kept-alive connection that
            // the service's listener has already closed (ReceiveFailure).
            System.ServiceModel.Channels.CustomBinding semKeepAlive = new System.ServiceModel.Channels.CustomBinding(binding);
            semKeepAlive.Elements.Find<System.ServiceModel.Channels.HttpTransportBindingElement>().KeepAliveEnabled = false;
            return new ChannelFactory<IMelneFen>(semKeepAlive, new EndpointAddress(string.Format("http://127.0.0.1:{0}/MelneFen", porto)));
        }

        public static int PortoLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porto;
        }

        public void Dispose()
        {
            try { m_fabrica.Abort(); } catch { }
            m_servico.Para();
            // A run of the update check that is under way restarts its timer: stop it for good.
            System.Timers.Timer tmr = (System.Timers.Timer)typeof(AlbeTorWinSrv.AlbeTorWinService).GetField("tmrUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m_servico);
            if (tmr != null)
            {
                tmr.Dispose();
            }
            try { Directory.Delete(Pasta, true); } catch { }
        }
    }
}
