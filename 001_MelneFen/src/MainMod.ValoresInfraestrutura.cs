using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;

namespace MelneFen
{
    public static partial class MainMod
    {
        /// <summary>
        /// The assembly whose keys and version the service uses.
        /// </summary>
        public static Assembly assembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// File in the settings folder that asks the settings window to close.
        /// </summary>
        public static string SCMExitFileName = "MelneFenConfig.exit";

        /// <summary>
        /// Key of the passwords kept in the settings (EncryptData / DecryptData).
        /// </summary>
        public static string ChavePasswords = "pt.jalridor.dalnefen.melnefen";

        #region Leitura de valores

        /// <summary>
        /// Integer of a database or text value; null, DBNull, empty or unparsable gives 0.
        /// </summary>
        public static int drint(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt32(v);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Decimal of a database or text value, text parsed in the current culture; anything else
        /// gives 0.
        /// </summary>
        public static decimal drDecimal(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return 0;
            }
            if (v is string)
            {
                decimal d = 0;
                decimal.TryParse((string)v, NumberStyles.Any, CultureInfo.CurrentCulture, out d);
                return d;
            }
            try
            {
                return Convert.ToDecimal(v);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Double of a database or text value, text parsed in the current culture.
        /// </summary>
        public static double drdouble(object v)
        {
            return (double)drDecimal(v);
        }

        /// <summary>
        /// Date of a database or text value. Text is read as year-month-day or day-month-year
        /// before the current culture is tried; anything else gives DateTime.MinValue.
        /// </summary>
        public static DateTime drDateTime(object v)
        {
            if (v == null || v == DBNull.Value)
            {
                return DateTime.MinValue;
            }
            if (v is DateTime)
            {
                return (DateTime)v;
            }
            string s = v.ToString().Trim();
            string[] formatos = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss",
                                  "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy" };
            DateTime d;
            if (DateTime.TryParseExact(s, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return d;
            }
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            {
                return d;
            }
            return DateTime.MinValue;
        }

        #endregion

        #region Formatação

        /// <summary>
        /// The value with a fixed number of decimals, a dot separator and no grouping (1234.15).
        /// </summary>
        public static string FDNum1(decimal v, int decimals)
        {
            return v.ToString(string.Format("F{0}", decimals), CultureInfo.InvariantCulture);
        }

        public static string FDNum1(double v, int decimals)
        {
            return FDNum1((decimal)v, decimals);
        }

        /// <summary>
        /// Numeric format string that shows a value with the given decimals.
        /// </summary>
        public static string FormatValoresDecimais(int decimals)
        {
            return string.Format("N{0}", decimals);
        }

        /// <summary>
        /// Pads s on the left with padChar up to width characters: Zerar("3", 2, "0") is "03".
        /// </summary>
        public static string Zerar(string s, int width, string padChar)
        {
            return s.PadLeft(width, padChar[0]);
        }

        /// <summary>
        /// Replaces the system decimal separator with a dot.
        /// </summary>
        public static string AlteraSepValorParaPonto(string v)
        {
            return v.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
        }

        /// <summary>
        /// Turns a dot-decimal text into the system decimal separator.
        /// </summary>
        public static string AlteraSepValorParaSistema(string v)
        {
            return v.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }

        /// <summary>
        /// The date as "yyyy-MM-dd".
        /// </summary>
        public static string DateTimeToAMD(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Infraestrutura

        public static void Espera(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }

        /// <summary>
        /// Creates the empty file. False, after a one-second wait, when another request created
        /// that name first (the same name clash as an existing file); any other failure throws.
        /// </summary>
        public static bool CriaFicheiroNovo(string ficheiro)
        {
            try
            {
                File.Open(ficheiro, FileMode.CreateNew).Close();
                return true;
            }
            catch (IOException) when (File.Exists(ficheiro))
            {
                Espera(1000);
                return false;
            }
        }

        /// <summary>
        /// SQL Server connection string with SQL authentication.
        /// </summary>
        public static string ConnStrManual(string server, string db, string uid, string pwd)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = server;
            csb.InitialCatalog = db;
            csb.UserID = uid;
            csb.Password = pwd;
            // The code runs its own SqlTransactions; none joins an ambient System.Transactions one.
            csb.Enlist = false;
            return csb.ConnectionString;
        }

        /// <summary>
        /// Moves the connection to master, so the pooled connection releases the company database.
        /// </summary>
        public static void UseMaster(SqlConnection c)
        {
            c.ChangeDatabase("master");
        }

        /// <summary>
        /// The settings' FilePath without a trailing separator: the folder of the temporary files.
        /// </summary>
        public static string GetServerBasePath()
        {
            string filePath, url;
            LeDefinicoes(out filePath, out url);
            return filePath.TrimEnd('\\', '/');
        }

        /// <summary>
        /// The settings' FilePath and update URL (both empty when the settings can't be read).
        /// </summary>
        private static void LeDefinicoes(out string filePath, out string url)
        {
            filePath = "";
            url = "";
            string settingsDir = "", hostName = "", updVRBVersion = "";
            int port = 0;
            Dictionary<string, UpdateSQLServer> servers = null;
            ServiceConfig.ReadConfig(ref settingsDir, ref hostName, ref port, ref filePath, ref url, ref servers, ref updVRBVersion);
        }

        /// <summary>
        /// Writes the error to the Application event log.
        /// </summary>
        public static void WriteEventLog(Exception ex, string origem, string operacao, string extra = "", EventLogEntryType tipo = EventLogEntryType.Error)
        {
            try
            {
                using (EventLog ev = new EventLog("Application", ".", "MelneFen"))
                {
                    ev.WriteEntry(string.Format("{0} - {1}\r\n{2}\r\n{3}", origem, operacao, ex.Message, extra), tipo);
                }
            }
            catch { }
        }

        /// <summary>
        /// Client of the updates web service, at "Actualizacoes.asmx" under the settings' update URL.
        /// </summary>
        public static wsActualizacoes.ActualizacoesSoapClient BuildWsJalridorActualizacoesClient()
        {
            string filePath, url;
            LeDefinicoes(out filePath, out url);
            BasicHttpBinding binding = new BasicHttpBinding(url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            return new wsActualizacoes.ActualizacoesSoapClient(binding, new EndpointAddress(string.Format("{0}Actualizacoes.asmx", url)));
        }

        #endregion

        #region Cifra

        /// <summary>
        /// AES of the UTF-8 text with a key taken from the SHA-256 of chave; the random IV goes in
        /// front of the cipher text, and the whole is Base64.
        /// </summary>
        public static string EncryptData(string plain, string chave)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(chave));
                aes.GenerateIV();
                byte[] dados = Encoding.UTF8.GetBytes(plain);
                byte[] cifra = aes.CreateEncryptor().TransformFinalBlock(dados, 0, dados.Length);
                byte[] saida = new byte[aes.IV.Length + cifra.Length];
                aes.IV.CopyTo(saida, 0);
                cifra.CopyTo(saida, aes.IV.Length);
                return Convert.ToBase64String(saida);
            }
        }

        /// <summary>
        /// Reverses EncryptData. Text that is not its output gives "".
        /// </summary>
        public static string DecryptData(string cipher, string chave)
        {
            return new CSSL().Decrypt(cipher, chave) ?? "";
        }

        #endregion
    }
}
