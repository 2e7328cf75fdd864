/*
 * Finds or creates a per-machine settings folder under the common application data directory, then
 * reads or writes an XML configuration file in it. ReadConfig and SaveConfigura both call
 * GetSettingsDir, so they resolve the same folder. GetSettingsDir returns an empty string on any
 * failure, and both callers treat that as an error. ReadConfig fills its ref outputs from the
 * file, requiring three nodes and tolerating missing optional ones. SaveConfigura writes the same
 * element names, so a saved file can be read back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;

namespace MelneFen
{
    public static class ServiceConfig
    {
        /// <summary>
        /// Returns the full path of the settings folder, creating missing levels on the way, or an
        /// empty string if listing or creating any folder throws.
        /// </summary>
        private static string GetSettingsDir()
        {
            string ret = "";
            DirectoryInfo commonAppDataDir = new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
            DirectoryInfo melneFenDir=null;
            try
            {
                //check for Jalridor folder
                IEnumerable<DirectoryInfo> subDirs=commonAppDataDir.GetDirectories();
                DirectoryInfo elsifdir=null;
                // Names are compared lower-cased, so an existing folder is reused whatever its
                // case; if several match, the last one enumerated is kept.
                foreach(DirectoryInfo dirn in subDirs)
                {
                    if (dirn.Name.ToLower() == "jalridor")
                    {
                        elsifdir = dirn;
                    }
                }
                if (elsifdir == null)
                {
                    elsifdir = commonAppDataDir.CreateSubdirectory("Jalridor");
                    ret = elsifdir.FullName;
                }

                //look for MelneFen folder
                subDirs = elsifdir.GetDirectories();
                foreach (DirectoryInfo dirn in subDirs)
                {
                    if (dirn.Name.ToLower() == "melnefen")
                    {
                        melneFenDir = dirn;
                    }
                }
                if (melneFenDir == null)
                {
                    melneFenDir = elsifdir.CreateSubdirectory("MelneFen");

                }
                ret = melneFenDir.FullName;
            }
            catch
            {
                // Any exception, such as denied access to the common data folder, is reported only
                // as an empty path, never rethrown.
                ret = "";
            }
            return ret;
        }
        /// <summary>
        /// Returns true only when the folder resolves and the three required nodes load; on false
        /// the outputs keep the empty values set below.
        /// </summary>
        public static bool ReadConfig(ref string SettingsDir, ref string HostName, ref int PortNumber, ref string FilePath, ref string JalridorURL,
            ref Dictionary<string, UpdateSQLServer> UpdateServers, ref string updVRBVersion)
        {
            bool writeback = false;
            // Every output is reset first, so a caller never sees values left over from an earlier
            // call.
            SettingsDir = "";
            HostName = "";
            PortNumber = 0;
            FilePath = "";
            JalridorURL = "";
            updVRBVersion = "";
            UpdateServers = new Dictionary<string, UpdateSQLServer>();
            SettingsDir = GetSettingsDir();
            if (SettingsDir.Trim().Length == 0)
            {
                return false;
            }
            try
            {
                System.Xml.XmlDocument xDoc = new XmlDocument();
                // The file name is joined with a backslash, so the path assumes Windows
                // separators; a missing or malformed file throws here and the method returns
                // false.
                xDoc.Load(string.Format("{0}\\MelneFenConfig.xml", SettingsDir));

                System.Xml.XmlNode xNode;
                // XPath names are case-sensitive; a missing HostName, portnumber or FilePath node
                // gives a null node, and reading InnerText throws, so the method returns false.
                xNode = xDoc.SelectSingleNode("Config/HostName");
                HostName = xNode.InnerText;
                xNode = xDoc.SelectSingleNode("Config/portnumber");
                PortNumber = MainMod.drint(xNode.InnerText);
                xNode = xDoc.SelectSingleNode("Config/FilePath");
                FilePath = xNode.InnerText;
                
                //these nodes are optional....
                try
                {
                    // A missing elsifurl node throws on InnerText, is swallowed, and leaves
                    // JalridorURL empty.
                    xNode = xDoc.SelectSingleNode("Config/elsifurl");
                    JalridorURL = xNode.InnerText;
                }
                catch
                {
                    //do nothing
                }
                try
                {
                    xNode = xDoc.SelectSingleNode("Config/UpdateSQLServers");
                    if (xNode != null)
                    {
                        // Every child is read as a server entry whatever its element name, so the
                        // Server element name written on save is never checked.
                        foreach (XmlNode xn in xNode.ChildNodes)
                        {
                            UpdateSQLServer ss = new UpdateSQLServer();
                            // A server missing SQLLogin or SQLPwd, or with a password that is not
                            // valid Base64, keeps whatever fields were set before the failure.
                            try
                            {
                                ss.Server = xn.SelectSingleNode("SQLServer").InnerText;
                                ss.Login = xn.SelectSingleNode("SQLLogin").InnerText;
                                // The password is stored as Base64 of its UTF-8 bytes and is
                                // decoded back to text here.
                                byte[] encbytesi = System.Convert.FromBase64String(xn.SelectSingleNode("SQLPwd").InnerText);
                                ss.Pwd = System.Text.UTF8Encoding.UTF8.GetString(encbytesi);
                            }
                            catch
                            {
                                //don't care
                            }
                            if (ss.Server.Trim().Length > 0)
                            {
                                // Keys are trimmed and lower-cased, so "DB1 " and "db1" collide;
                                // Add then throws, the outer catch stops the loop, and later
                                // servers are not read.
                                UpdateServers.Add(ss.Server.Trim().ToLower(), ss);
                            }
                            
                        }
                            
                    }
                    
                }
                catch
                {
                    writeback=false;
                }
                try
                {
                    xNode = xDoc.SelectSingleNode("Config/updVRBVersion");
                    if (xNode != null)
                    {
                        updVRBVersion = xNode.InnerText;
                    }
                    
                }
                catch
                {
                    //dont care, optional
                }
                if (writeback)
                {
                    SaveConfigura(HostName, PortNumber, FilePath, JalridorURL, UpdateServers, updVRBVersion);
                }
                xDoc = null;
            }
            catch (Exception)
            {
                return false;
            }
            // A trailing slash is ensured, so a URL ending in "svc" becomes "svc/" and relative
            // paths can be appended directly.
            if (JalridorURL.Trim().Length > 0)
            {
                if (!JalridorURL.EndsWith("/"))
                {
                    JalridorURL = string.Format("{0}/", JalridorURL);
                }
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the whole file from scratch, so any node not passed in is dropped. The elsifurl
        /// and updVRBVersion elements are always written, even when empty.
        /// </summary>
        public static void SaveConfigura(string hostname, int portnumber, string filepath, string elsifurl,
            Dictionary<string, UpdateSQLServer> UpdateSQLServers, string updVRBVersion)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            doc.AppendChild(dec);
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Config"));
            XmlNode node = root.AppendChild(doc.CreateElement("HostName"));
            node.InnerText = hostname;
            root.AppendChild(node);
            node = root.AppendChild(doc.CreateElement("portnumber"));
            node.InnerText = portnumber.ToString();
            root.AppendChild(node);
            node = root.AppendChild(doc.CreateElement("FilePath"));
            node.InnerText = filepath;
            root.AppendChild(node);
            node = root.AppendChild(doc.CreateElement("elsifurl"));//optional...elsifdataserviceurl
            node.InnerText = elsifurl;
            root.AppendChild(node);
            //optional alternate update servers
            if (UpdateSQLServers.Count > 0)
            {
                node = root.AppendChild(doc.CreateElement("UpdateSQLServers"));
                root.AppendChild(node);
                foreach (UpdateSQLServer ss in UpdateSQLServers.Values)
                {
                    // Passwords are encoded to match the decoding in ReadConfig: UTF-8 bytes, then
                    // Base64.
                    byte[] encbytes = System.Text.UTF8Encoding.UTF8.GetBytes(ss.Pwd);
                    string pwd = System.Convert.ToBase64String(encbytes);
                    XmlElement ssn = (XmlElement)node.AppendChild(doc.CreateElement("Server"));
                    XmlNode ssnc = ssn.AppendChild(doc.CreateElement("SQLServer"));
                    ssnc.InnerText = ss.Server;
                    ssnc = ssn.AppendChild(doc.CreateElement("SQLLogin"));
                    ssnc.InnerText = ss.Login;
                    ssnc = ssn.AppendChild(doc.CreateElement("SQLPwd"));
                    ssnc.InnerText = pwd;
                }
            }
            node = root.AppendChild(doc.CreateElement("updVRBVersion")); //updVRBVersion
            node.InnerText = updVRBVersion;
            // The folder is resolved again at save time rather than taken from a caller, so it
            // matches what ReadConfig would load.
            string pasta = GetSettingsDir();
            // An empty folder would put the file in the root of the drive.
            if (pasta.Trim().Length == 0)
            {
                throw new DirectoryNotFoundException("Não foi possível encontrar nem criar a pasta das definições");
            }
            // Save overwrites any existing file of this name.
            doc.Save(string.Format("{0}\\MelneFenConfig.xml", pasta));
        }
    }
}
