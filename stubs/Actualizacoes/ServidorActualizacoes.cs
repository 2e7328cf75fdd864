// Stand-in for the updates web service (the ActualizacoesSoap contract, SOAP 1.1 over
// basicHttpBinding at {update URL}Actualizacoes.asmx) and for the download server beside it.
// It answers from a data folder:
//   ServiceVersions.txt  lines "service name|ServiceVersion"       -> GetServiceVersions
//   DVersions.txt        lines "PackageName|parent|ParentVersion"  -> GetDVersions
//   any other file, e.g. pda/Android/MelneFen/SetupMelneFen-Silent.exe: GetFileDateTime gives its
//   last write time (UTC, yyyy-MM-ddTHH:mm:ss) and an HTTP GET of the same path under the server's
//   root downloads it (repeated slashes in the path count as one).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using MelneFen.wsActualizacoes;

namespace ActualizacoesStandIn
{
    /// <summary>
    /// The service instance is shared by every call (single instance, multiple concurrency) and
    /// keeps only the data folder path, reading the text files again on each call, so edits to the
    /// folder show on the next request. A missing data file gives an empty table, and GetDVersions
    /// with an empty package name returns every line. ServidorActualizacoes starts the HttpListener
    /// for any host at the URL's port, and its background thread, before opening the WCF host;
    /// Dispose closes the host, aborting it if the close fails, and then the listener, which ends
    /// that thread.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServicoActualizacoes : ActualizacoesSoap
    {
        private readonly string m_pasta;

        public ServicoActualizacoes(string pasta)
        {
            m_pasta = pasta;
        }

        private IEnumerable<string[]> Linhas(string ficheiro)
        {
            string caminho = Path.Combine(m_pasta, ficheiro);
            if (!File.Exists(caminho))
            {
                yield break;
            }
            foreach (string linha in File.ReadAllLines(caminho))
            {
                if (linha.Trim().Length > 0)
                {
                    yield return linha.Split('|');
                }
            }
        }

        public DataTable GetServiceVersions(int pp, string sname)
        {
            DataTable dt = new DataTable("ServiceVersions");
            dt.Columns.Add("ServiceVersion");
            foreach (string[] campos in Linhas("ServiceVersions.txt"))
            {
                if (campos[0].Trim() == sname)
                {
                    dt.Rows.Add(campos[1].Trim());
                }
            }
            return dt;
        }

        public DataTable GetDVersions(int pp, string adpackage)
        {
            DataTable dt = new DataTable("DVersions");
            dt.Columns.Add("PackageName");
            dt.Columns.Add("parent");
            dt.Columns.Add("ParentVersion");
            foreach (string[] campos in Linhas("DVersions.txt"))
            {
                if (adpackage.Length == 0 || campos[0].Trim() == adpackage)
                {
                    dt.Rows.Add(campos[0].Trim(), campos[1].Trim(), campos[2].Trim());
                }
            }
            return dt;
        }

        public string GetFileDateTime(int pp, string FileName)
        {
            string caminho = Path.Combine(m_pasta, FileName);
            if (!File.Exists(caminho))
            {
                return "";
            }
            return File.GetLastWriteTimeUtc(caminho).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        public DataSet VerAplic(DataSet dsAplics)
        {
            throw new FaultException("VerAplic não é servido por este substituto");
        }

        public DataSet ListaAplicacoes(string i, int p)
        {
            throw new FaultException("ListaAplicacoes não é servido por este substituto");
        }

        public DataSet ListaAplicacoes2(string i, int p)
        {
            throw new FaultException("ListaAplicacoes2 não é servido por este substituto");
        }
    }

    /// <summary>
    /// The web service at {url}Actualizacoes.asmx and the file download at the root of url's host
    /// and port, both answering from the data folder.
    /// </summary>
    public sealed class ServidorActualizacoes : IDisposable
    {
        private readonly string m_pasta;
        private readonly ServiceHost m_host;
        private readonly HttpListener m_ficheiros = new HttpListener();

        public ServidorActualizacoes(string pasta, string url)
        {
            m_pasta = pasta;
            if (!url.EndsWith("/"))
            {
                url = string.Format("{0}/", url);
            }
            Uri uri = new Uri(url);
            m_ficheiros.Prefixes.Add(string.Format("http://*:{0}/", uri.Port));
            m_ficheiros.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            m_host = new ServiceHost(new ServicoActualizacoes(pasta));
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            m_host.AddServiceEndpoint(typeof(ActualizacoesSoap), binding, new Uri(string.Format("{0}Actualizacoes.asmx", url)));
            m_host.Open();
        }

        private void Serve()
        {
            while (m_ficheiros.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_ficheiros.GetContext();
                }
                catch
                {
                    return;
                }
                string relativo = string.Join("/", ctx.Request.Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                string caminho = Path.Combine(m_pasta, Uri.UnescapeDataString(relativo));
                try
                {
                    if (ctx.Request.HttpMethod == "GET" && File.Exists(caminho))
                    {
                        byte[] dados = File.ReadAllBytes(caminho);
                        ctx.Response.ContentType = "application/octet-stream";
                        ctx.Response.ContentLength64 = dados.Length;
                        ctx.Response.OutputStream.Write(dados, 0, dados.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
                catch
                {
                    ctx.Response.Abort();
                }
            }
        }

        public void Dispose()
        {
            try { m_host.Close(); } catch { m_host.Abort(); }
            m_ficheiros.Close();
        }
    }
}
