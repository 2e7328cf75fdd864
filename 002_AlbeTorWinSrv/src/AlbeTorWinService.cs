/*
 * Runs as a Windows service that hosts a SOAP endpoint over basic HTTP and periodically checks a
 * remote updates web service for a newer installer of itself. OnStart reads the configuration into
 * the instance fields and builds and opens the service host. It then starts a timer when an update
 * URL and at least one SQL server are configured. Each timer pass compares the local and published
 * service versions and downloads the installer when the local copy is missing or older. It then
 * reads the lowest schema version across the configured databases and, if that version meets the
 * required one, clears the service folder, launches an external updater and stops the service. The
 * handler and OnStart share the fields filled by ServiceConfig.ReadConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.ServiceProcess;
using System.Net;
using System.IO;
using System.ServiceModel;
using MelneFen;
using System.ServiceModel.Description;
using System.Xml;
using System.Diagnostics;
using System.Security.Principal;

namespace AlbeTorWinSrv
{
    public class AlbeTorWinService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Created on each OnStart; any host still open from an earlier start is closed first so
        /// the address can be rebound.
        /// </summary>
        private ServiceHost host = null;
        /// <summary>
        /// Servers whose databases are checked before an update is applied; each value supplies
        /// Server, Login and an encrypted Pwd.
        /// </summary>
        private Dictionary<string, UpdateSQLServer> updServers;
        private System.Timers.Timer tmrUpdate = null;
        private string mHostName = "";
        private int mPortNumber = 0;
        private string mJalridorUrl = "";
        private string mSettingsDir = "";
        private string mFilePath = "";
        /// <summary>
        /// Required database version for the downloaded installer; it is only ever raised, in the
        /// timer handler, and is saved back with ServiceConfig.SaveConfigura.
        /// </summary>
        private string updVRBVersion = "";
        /// <summary>
        /// Writes to the Application log under the AlbeTorWinSrv source; failures in the timer
        /// handler are reported here as warnings instead of being thrown.
        /// </summary>
        private EventLog ev = new EventLog("Application", ".", "AlbeTorWinSrv");
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public AlbeTorWinService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            if (host != null)
            {
                if (host.State == CommunicationState.Opened)
                {
                    host.Close();
                }
            }

            // All connection, path and update settings come from here; without them nothing can be
            // hosted, so the service stops itself at once.
            if (!ServiceConfig.ReadConfig(ref mSettingsDir, ref mHostName, ref mPortNumber, ref mFilePath, ref mJalridorUrl, ref updServers, ref updVRBVersion))
            {
                Stop();
                return;
            }
            
           
            string address = string.Format("http://{0}:{1}/MelneFen", mHostName, mPortNumber);
            Uri addressURL = new Uri(address);
            host = new ServiceHost(typeof(MelneFen.AlbeTorSrv), addressURL);

            host.Description.Namespace = "http://pt.jalridor.dalnefen/melnefen";

            ServiceMetadataBehavior behavior;
            behavior = new ServiceMetadataBehavior();
            // Metadata behavior is present but HTTP GET is off, so no WSDL is served by GET
            // requests.
            behavior.HttpGetEnabled = false;
            host.Description.Behaviors.Add(behavior);

            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
            // Every reader quota and size limit is raised to its maximum, and both timeouts to ten
            // hours, so large buffered messages are not rejected by the binding's defaults.
            readerQuotas.MaxStringContentLength = int.MaxValue;
            readerQuotas.MaxArrayLength = int.MaxValue;
            readerQuotas.MaxBytesPerRead = int.MaxValue;
            readerQuotas.MaxDepth = int.MaxValue;
            readerQuotas.MaxNameTableCharCount = int.MaxValue;
            basicHttpBinding.ReaderQuotas = readerQuotas;

            basicHttpBinding.MaxBufferSize = int.MaxValue;
            basicHttpBinding.MaxReceivedMessageSize = int.MaxValue;
            basicHttpBinding.MaxBufferPoolSize = long.MaxValue;
            basicHttpBinding.SendTimeout = new TimeSpan(10, 0, 0);
            basicHttpBinding.ReceiveTimeout = new TimeSpan(10, 0, 0);
            basicHttpBinding.TransferMode = System.ServiceModel.TransferMode.Buffered;
            basicHttpBinding.Namespace = "http://pt.jalridor.dalnefen/melnefen";
            
            // An empty relative address puts the endpoint at the base address itself.
            host.AddServiceEndpoint(typeof(MelneFen.IMelneFen), basicHttpBinding, "");
           

            try
            {
                for (int i = 0; i < host.Description.Behaviors.Count; i++)
                {
                    // WCF keeps a ServiceBehaviorAttribute in the description; it is changed here,
                    // before Open, so calls get a new instance each, may run concurrently and
                    // return exception details in faults.
                    if (host.Description.Behaviors[i].GetType() == typeof(ServiceBehaviorAttribute))
                    {
                        ServiceBehaviorAttribute behavior2 = (ServiceBehaviorAttribute)host.Description.Behaviors[i];
                        behavior2.ConcurrencyMode = ConcurrencyMode.Multiple;
                        behavior2.InstanceContextMode = InstanceContextMode.PerCall;
                        behavior2.IncludeExceptionDetailInFaults = true;
                        behavior2.Namespace = "http://pt.jalridor.dalnefen/melnefen";
                    }
                }
            }
            catch (Exception)
            {
            }           

            host.Open();
            // The update check needs both an update URL and at least one database server;
            // otherwise no timer is created and OnStop skips it.
            if (mJalridorUrl.Trim().Length > 0 && updServers.Values.Count>0)
            {
                tmrUpdate = new System.Timers.Timer();
                // No Interval is set, so the library default of 100 milliseconds applies. The
                // handler stops the timer on entry and restarts it on each exit path except the
                // one that stops the service, so passes never overlap.
                tmrUpdate.AutoReset = true;
                tmrUpdate.Elapsed += new System.Timers.ElapsedEventHandler(tmrUpdate_Elapsed);
                //A primeira verificação corre no timer, logo após o arranque, para o OnStart não esperar por ela
                tmrUpdate.Start();
            }
            
        }

       
        private void tmrUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //Parar o Timer
            tmrUpdate.Stop();
            //Apagar o Exit file para a aplicação parar caso esteja a correr
            try
            {
                File.Delete(string.Format("{0}\\{1}", mSettingsDir, MainMod.SCMExitFileName));
            }
            catch { }
            //Service Client
            MelneFen.wsActualizacoes.ActualizacoesSoapClient wsJalridor = MainMod.BuildWsJalridorActualizacoesClient();
            //Nome do Ficheiro a Transferir
            string FileName = "SetupMelneFen-Silent.exe";
            string serverURL = string.Format("pda/Android/MelneFen/{0}", FileName);
            //Pasta Local das Actualizações
            string LocalPath = Path.Combine(mSettingsDir, "ServiceUpdate");
            if (!Directory.Exists(LocalPath))
            {
                Directory.CreateDirectory(LocalPath);
            }
            //Nome do Ficheiro Local
            string LocalFile = Path.Combine(LocalPath, FileName);
            //Versão do Serviço no Servidor de Actualizações
            string servUploadVersion = "";
            try
            {
                // Only the first row's ServiceVersion is used; an empty table leaves the string
                // empty, which ComparaVersoes reads as 0.0, so the check below returns early.
                DataTable dtServVer = wsJalridor.GetServiceVersions(142536, "MelneFen");
                if (dtServVer.Rows.Count > 0)
                {
                    servUploadVersion = dtServVer.Rows[0]["ServiceVersion"].ToString();
                }
            }
            catch (Exception ex)
            {
                ev.WriteEntry(string.Format("Falha no acesso ao webservice de actualizações\r\n{0}", ex.Message), EventLogEntryType.Warning);
                tmrUpdate.Start();
                return;
            }

            MelneFen.AlbeTorSrv serv = new MelneFen.AlbeTorSrv();
            // The installed version is taken from a local AlbeTorSrv instance, the same type the
            // host serves.
            string ServiceVersion = serv.ServiceVersion();


            // Zero or above means the installed service is as new as the published one or newer,
            // so this pass ends without touching files or databases.
            if (ComparaVersoes(ServiceVersion, servUploadVersion)>= 0)
            {
                tmrUpdate.Start();
                return;
            }

            //Data de Actualização do Sevidor Jalridor
            string updUploadDt = "";
            try
            {
                // The published file's timestamp is later compared as a string with the local
                // file's UTC last-write time.
                updUploadDt = wsJalridor.GetFileDateTime(142536, serverURL);
            }
            catch (Exception ex)
            {
                ev.WriteEntry(string.Format("Falha no acesso ao webservice de actualizações\r\n{0}", ex.Message), EventLogEntryType.Warning);
                tmrUpdate.Start();
                return;
            }
            //Indicador de Actualização
            bool updData = false;
            if (!File.Exists(LocalFile))
            {
                updData = true;
            }
            else
            {
                FileInfo fInfo = new FileInfo(LocalFile);
                // In custom date formats ':' is replaced by the culture's time separator, so
                // placeholders are used and swapped for literal '-' and ':' afterwards, giving
                // yyyy-MM-ddTHH:mm:ss. The string comparison below orders correctly only if
                // updUploadDt uses the same zero-padded layout.
                string lastWriteUtc = fInfo.LastWriteTimeUtc.ToString("yyyy<@>MM<@>ddTHH<#>mm<#>ss");
                lastWriteUtc = lastWriteUtc.Replace("<@>", "-");
                lastWriteUtc = lastWriteUtc.Replace("<#>", ":");

                if (lastWriteUtc.CompareTo(updUploadDt) < 0)
                {
                    updData = true;
                }
            }

            if (updData)
            {
                try
                {
                    // If the old installer cannot be deleted, for example because it is locked,
                    // the pass ends and the download is retried on the next pass.
                    if (File.Exists(LocalFile))
                    {
                        try
                        {
                            File.Delete(LocalFile);
                        }
                        catch
                        {
                            tmrUpdate.Start();
                            return;
                        }
                    }

                    string downloadURL = string.Format("{0}/MelneFen/{1}", mJalridorUrl, FileName);
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(downloadURL, LocalFile);
                    }
                   
                    if (File.Exists(LocalFile))
                    {
                        DateTime serverDateTime = DateTime.MinValue;
                        // The local file takes the server's timestamp, so on the next pass the
                        // comparison above finds it current and skips the download.
                        if (DateTime.TryParse(updUploadDt, out serverDateTime))
                        {
                            File.SetLastWriteTimeUtc(LocalFile, serverDateTime);
                        }
                        else
                        {
                            ev.WriteEntry("Falha na Alteração da Data do Ficheiro", EventLogEntryType.Warning);
                        }
                    }

                    StringBuilder packageNames = new StringBuilder();

                    packageNames.Append("pt.jalridor.albetor;");
                    DataTable dtInfo = wsJalridor.GetDVersions(142536, "");
                    foreach (DataRow rowPackage in dtInfo.Rows)
                    {
                        //Considerar apenas os componentes indicados
                        if (!packageNames.ToString().Contains(rowPackage["PackageName"].ToString().ToLower()))
                        {
                            continue;
                        }

                        string parent = rowPackage["parent"].ToString();
                        string ParentVersion = rowPackage["ParentVersion"].ToString();
                        // For rows whose parent contains that name, updVRBVersion is raised to the
                        // highest ParentVersion seen and is never lowered. For example, a stored
                        // 2.1.0 with rows 2.0.5 and 2.3.0 ends as 2.3.0.
                        if (parent.ToLower().Contains("dalnefen"))
                        {
                            if (ComparaVersoes(ParentVersion, updVRBVersion) > 0)
                            {
                                updVRBVersion = ParentVersion;

                            }
                        }
                    }



                    // Saving here keeps the raised required version across restarts, even if the
                    // update is not applied on this pass.
                    ServiceConfig.SaveConfigura(mHostName, mPortNumber, mFilePath, mJalridorUrl, updServers, updVRBVersion);

                }
                catch (Exception ex)
                {
                    ev.WriteEntry(string.Format("Falha no download do ficheiro de actualização\r\n{0}", ex.Message), EventLogEntryType.Warning);
                    tmrUpdate.Start();
                    return;
                }
            }

            
            //Vai buscar a versão mais antiga das bases de dados
            string actVer="";
            bool hasError = false;

            bool newService = false;

            foreach (UpdateSQLServer upd in updServers.Values)
            {
                // Each server is first opened on master with the decrypted password to list
                // candidate databases; each database then gets its own connection below.
                System.Data.SqlClient.SqlConnection cnnSQL = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(upd.Server, "master", upd.Login, MainMod.DecryptData(upd.Pwd, MainMod.ChavePasswords)));
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                try
                {
                    cnnSQL.Open();
                    StringBuilder cmdText = new StringBuilder();
                    // Only databases whose names match the pattern and are exactly nine characters
                    // long are listed, in name order.
                    cmdText.AppendLine("Select name as NomeDB from sysdatabases where name Like 'Dalnefen%' and Len(name)=9 ");
                    cmdText.AppendLine("Order By NomeDB");
                    cmd.Connection = cnnSQL;
                    cmd.CommandText = cmdText.ToString();
                    System.Data.SqlClient.SqlDataReader drDB = cmd.ExecuteReader();
                    while(drDB.Read())
                    {
                        string dbName = drDB["NomeDB"].ToString().ToLower();
                        
                        System.Data.SqlClient.SqlConnection cnnSQLSingle = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(upd.Server, dbName, upd.Login, MainMod.DecryptData(upd.Pwd, MainMod.ChavePasswords)));
                        System.Data.SqlClient.SqlCommand cmdSingle = new System.Data.SqlClient.SqlCommand();
                        try
                        {
                            cnnSQLSingle.Open();
                            cmdSingle.Connection = cnnSQLSingle;
                            cmdSingle.CommandText = "Select Versao from Actualiza";

                            string versao = cmdSingle.ExecuteScalar().ToString();
                            if (versao == null)
                            {
                                versao = "";
                            }

                            // Versions are stored as twelve characters in three four-character
                            // parts. For example, 000300020001 splits into 0003, 0002 and 0001,
                            // and each part goes through MainMod.drint before being joined with
                            // dots. Values of any other length are ignored.
                            if (versao.Length == 12)
                            {
                              
                                string s1 = versao.Substring(0, 4);
                                string s2 = versao.Substring(4, 4);
                                string s3 = versao.Substring(8, 4);

                                versao = string.Format("{0}.{1}.{2}", MainMod.drint(s1).ToString(), MainMod.drint(s2).ToString(), MainMod.drint(s3).ToString());

                                if (dbName.Contains("dalnefen"))
                                {
                                    if (actVer.Length == 0)
                                    {
                                        actVer = versao;
                                    }
                                    else
                                    {
                                        if (ComparaVersoes(versao, actVer) < 0)
                                        {
                                            actVer = versao;
                                        }                                        
                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                        finally
                        {
                            if (cnnSQLSingle.State == ConnectionState.Open)
                            {
                                cnnSQLSingle.Close();
                            }
                            cnnSQLSingle.Dispose();
                        }


                    }

                    drDB.Close();
                    drDB.Dispose();

                }
                catch (Exception ex)
                {
                    // A server that cannot be reached is logged and marks the pass as failed, so
                    // no update is applied in this pass.
                    ev.WriteEntry(string.Format("Falha ao abrir ligação ao servidor {0}\r\n{1}", upd.Server, ex.Message), EventLogEntryType.Warning);
                    hasError = true;
                }
                finally
                {
                    cmd.Dispose();
                    if (cnnSQL.State == ConnectionState.Open)
                    {
                        cnnSQL.Close();
                    }
                    cnnSQL.Dispose();
                }

                // newService is reassigned after each server, so the value left after the loop
                // comes from the last server's comparison against the running minimum. If no
                // database version was found, actVer is empty and counts as 0.0, which is still at
                // least the required version when updVRBVersion is empty too.
                if (ComparaVersoes(actVer, updVRBVersion) >= 0)
                {
                    newService = true;
                }
                else
                {
                    newService = false;
                }
            }

            if (hasError)
            {
                newService = false;
            }


            

            if (newService)
            {
                //Apagar todos os ficheiros do pasta de serviços
                bool errorDel = false;
                // Only files directly in mFilePath are deleted; subfolders are left alone. One
                // file that cannot be deleted blocks the update, and the timer is restarted below.
                DirectoryInfo dirInfo = new DirectoryInfo(mFilePath);
                FileInfo[] fiArr = dirInfo.GetFiles();
                for (int i = 0; i < fiArr.Length; i++)
                {
                    try
                    {
                        File.Delete(fiArr[i].FullName);
                    }
                    catch
                    {
                        errorDel = true;
                    }
                }

                if (!errorDel)
                {

                    // Only the first matching process is waited for; the exit file is created
                    // empty and its handle released at once, and WaitForExit has no timeout, so
                    // this pass blocks until that process ends.
                    Process[] processes = Process.GetProcessesByName("DalnefenServicePadConfig");

                    //Esperar que termine o export
                    if (processes.Length > 0)
                    {
                        try
                        {
                            File.Create(string.Format("{0}\\{1}", mSettingsDir, MainMod.SCMExitFileName)).Dispose();
                            processes[0].WaitForExit();
                        }
                        catch { }
                    }


                    try
                    {
                        //Iniciar update
                        Process.Start(string.Format("{0}\\WebServiceUpdater.exe", AppDomain.CurrentDomain.BaseDirectory), string.Format("AlbeTorWinSrv|{0}|{1}|3", LocalFile, 30));
                    }
                    catch (Exception ex)
                    {
                        ev.WriteEntry(string.Format("Falha ao iniciar o Setup da aplicação!\r\n{0}", ex.Message), EventLogEntryType.Error);
                        tmrUpdate.Start();
                        return;
                    }
                    //Parar Servico
                    Stop();
                    return;
                }

            }

            tmrUpdate.Start();
            
        }

        /// <summary>
        /// Compares two versions such as "3.2.1" part by part as numbers, so "10.0.0" is above
        /// "9.0.0"; an empty or unreadable version counts as the lowest.
        /// </summary>
        private static int ComparaVersoes(string versao1, string versao2)
        {
            Version v1, v2;
            // Version.TryParse needs at least two parts, so a single number such as 5 also falls
            // back to an empty Version, 0.0.
            if (!Version.TryParse(versao1, out v1))
            {
                v1 = new Version();
            }
            if (!Version.TryParse(versao2, out v2))
            {
                v2 = new Version();
            }
            return v1.CompareTo(v2);
        }

        protected override void OnStop()
        {
            try
            {
                // The timer exists only if OnStart reached the point of creating it.
                if (tmrUpdate != null)
                {
                    if (tmrUpdate.Enabled)
                    {
                        tmrUpdate.Stop();
                    }
                }
                // Closing the host has its own catch so that a failure there still lets the event
                // log be closed.
                try
                {
                    host.Close();
                }
                catch { }
                ev.Close();
            }
            catch { }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "MelneFen";
        }
        #endregion
    }
}
