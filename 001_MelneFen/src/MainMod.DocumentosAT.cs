using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelneFen
{
    public static partial class MainMod
    {
        /// <summary>
        /// The AT certificate number the documents are printed with (QR code field R).
        /// </summary>
        private const string NumCertificadoAT = "1458";

        /// <summary>
        /// The SAF-T PT document classes a movement type may carry (TabTipoMov.TipoMovClassifica).
        /// </summary>
        private static readonly string[] ClassesSAFT = { "FT", "FS", "FR", "ND", "NC", "GR", "GT", "GA", "GC", "GD",
                                                         "CM", "CC", "FC", "FO", "NE", "OU", "OR", "PF", "DC", "RP",
                                                         "RE", "CS", "LD", "RA", "RC", "RG" };

        #region Séries e datas

        /// <summary>
        /// The number the next document of the series takes: one after TabTipoMov.UltimoNumero
        /// when that number is of the document's year (AnoUltimoNumero), 1 in a new year. Nothing
        /// is written: ActTipoMov keeps the number once it is used.
        /// </summary>
        public static string ProximoNumTabTipoMov(SqlConnection c, SqlTransaction t, string tipoMov, string data)
        {
            string ano = data.Substring(0, 4);
            int ultimo = 0;
            string anoUltimo = "";
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;
            cmd.CommandText = "Select UltimoNumero, AnoUltimoNumero from TabTipoMov Where Codigo=@Tipo";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                ultimo = drint(dr["UltimoNumero"]);
                anoUltimo = dr["AnoUltimoNumero"].ToString();
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();
            if (!anoUltimo.Equals(ano))
            {
                ultimo = 0;
            }
            return (ultimo + 1).ToString();
        }

        /// <summary>
        /// Keeps numero as the series' last number, of the server's current year.
        /// </summary>
        public static void ActTipoMov(SqlConnection c, SqlTransaction t, string tipoMov, string numero)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;
            cmd.CommandText = "Select getDate() as DataServidor";
            string ano = drDateTime(cmd.ExecuteScalar()).ToString("yyyy");
            cmd.CommandText = "Update TabTipoMov Set UltimoNumero=@Numero, AnoUltimoNumero=@Ano Where Codigo=@Tipo";
            cmd.Parameters.Add("@Numero", SqlDbType.Int).Value = drint(numero);
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }

        /// <summary>
        /// Reads the movement type's SAF-T class into classif ("" or "@@@" when it has none).
        /// False, with msgErro, when the type does not exist, when its class is not a SAF-T PT
        /// document class, or when, from the year the series are validated at AT
        /// (ParamGeralDiv.QRCode_AnoIniValidaSeries) on, the series has no AT validation code for
        /// that year.
        /// </summary>
        public static bool ValidaTipoClassifica(SqlConnection c, string tipoMov, string ano, ref string msgErro, ref string classif)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select TipoMovClassifica from TabTipoMov Where Codigo=@Tipo";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
            SqlDataReader dr = cmd.ExecuteReader();
            bool existe = dr.Read();
            if (existe)
            {
                classif = dr["TipoMovClassifica"].ToString().Trim();
            }
            dr.Close();
            dr.Dispose();
            if (!existe)
            {
                cmd.Dispose();
                msgErro = string.Format("O tipo de movimento {0} não existe", tipoMov);
                return false;
            }
            if (classif.Equals("") || classif.Equals("@@@"))
            {
                cmd.Dispose();
                return true;
            }
            if (Array.IndexOf(ClassesSAFT, classif.ToUpper()) < 0)
            {
                cmd.Dispose();
                msgErro = string.Format("A classificação {0} do tipo de movimento {1} não é válida para o SAF-T PT", classif, tipoMov);
                return false;
            }
            cmd.CommandText = "Select QRCode_AnoIniValidaSeries from ParamGeralDiv";
            string anoIniValidaSeries = Convert.ToString(cmd.ExecuteScalar());
            bool valido = true;
            if (drint(ano) >= drint(anoIniValidaSeries))
            {
                cmd.CommandText = "Select IsNull(Convert(varchar(1000), CodigoValidaAT),'') as CodigoValidaAT from TabTipoMovSeriesAT Where Tipo=@Tipo and Ano=@Ano";
                if (Convert.ToString(cmd.ExecuteScalar()).Trim().Equals(""))
                {
                    msgErro = string.Format("Não foi encontrado código de validação da AT para o tipo de movimento {0} no ano de {1}", tipoMov, ano);
                    valido = false;
                }
            }
            cmd.Dispose();
            return valido;
        }

        /// <summary>
        /// Whether a document may be dated data ("yyyy-MM-dd"): a real date, and not before the
        /// newest customer document already numbered, so the documents stay in date order.
        /// </summary>
        public static bool VerDatas(SqlConnection c, string data)
        {
            DateTime d;
            if (!DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return false;
            }
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select IsNull(Max(Data),'') as UltimaData from MovCliente With (NoLock) Where IsNull(Numero,'')<>''";
            string ultimaData = Convert.ToString(cmd.ExecuteScalar());
            cmd.Dispose();
            return ultimaData.CompareTo(data) <= 0;
        }

        /// <summary>
        /// False, with msgErro, when a line of the document (type tipoMov, number numero, "" for
        /// open lines, of the third party) has a negative quantity, price or value: returns go in
        /// a credit note, not in negative lines. soAbertos limits the check to open lines.
        /// </summary>
        public static bool VerLancamentosNegDoc(SqlConnection c, string tipoMov, string numero, string cliFor, string terceiro, bool soAbertos, ref string msgErro)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            StringBuilder sb = new StringBuilder();
            sb.Append("Select Count(NumRegisto) from MovProduto With (NoLock) ");
            sb.Append("Where Tipo=@Tipo and IsNull(Numero,'')=@Numero and CliFor=@CliFor and Terceiro=@Terceiro ");
            if (soAbertos)
            {
                sb.Append("and Fechado='N' ");
            }
            sb.Append("and (QuantNormal < 0 or Preco < 0 or ValorIliq < 0)");
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = cliFor;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
            int negativas = drint(cmd.ExecuteScalar());
            cmd.Dispose();
            if (negativas > 0)
            {
                msgErro = "O documento tem linhas com valores negativos.\r\nAs devoluções são feitas numa nota de crédito.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the series asks the pad whether the customer is a VAT taxable person
        /// (TabTipoMov.PedeSujeitoPassivo 1); the answer is also set in pede.
        /// </summary>
        public static bool VerSePedeSujeitoPassivo(SqlConnection c, string tipoMov, ref bool pede)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select IsNull(PedeSujeitoPassivo,0) as PedeSujeitoPassivo from TabTipoMov Where Codigo=@Tipo";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            pede = drint(cmd.ExecuteScalar()) == 1;
            cmd.Dispose();
            return pede;
        }

        /// <summary>
        /// The legal limits of a simplified invoice (class FS): a total of at most 100,00 for a VAT
        /// taxable person and 1000,00 otherwise. A customer whose record has SujeitoPassivo 1 is
        /// one whatever the pad said, and sujeitoPassivo is set to 1. Other classes have no
        /// limit. The limits are on the total, so the VAT tables are not read.
        /// </summary>
        public static bool CheckLimitesFS(SqlConnection c, string tipoMov, string cliente, string tab1, string tab2, string tab3, string tab4, string tab5, string tab6,
            decimal total, ref int sujeitoPassivo, ref string msgErro)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select TipoMovClassifica from TabTipoMov Where Codigo=@Tipo";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
            string classif = Convert.ToString(cmd.ExecuteScalar()).Trim();
            if (!classif.Equals("FS"))
            {
                cmd.Dispose();
                return true;
            }
            cmd.CommandText = "Select IsNull(SujeitoPassivo,0) as SujeitoPassivo from Clientes Where Codigo=@Cliente";
            if (drint(cmd.ExecuteScalar()) == 1)
            {
                sujeitoPassivo = 1;
            }
            cmd.Dispose();
            decimal limite = sujeitoPassivo == 1 ? 100m : 1000m;
            if (total > limite)
            {
                msgErro = string.Format("O total da fatura simplificada não pode passar de {0}{1}.\r\nEmita uma fatura.",
                    limite.ToString("N2"), sujeitoPassivo == 1 ? " para um sujeito passivo de IVA" : "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// False when the VAT tables of the document (empty ones left out) belong to more than
        /// three tax regions (TabIva.Saft_TaxCountryRegion): the QR code has three region blocks.
        /// </summary>
        public static bool TabIVA_VerificaRegioesIva(string t1, string t2, string t3, string t4, string t5, string t6, SqlConnection c, SqlTransaction t)
        {
            List<string> regioes = new List<string>();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;
            cmd.CommandText = "Select IsNull(Saft_TaxCountryRegion,'') as Regiao from TabIva Where Codigo=@Codigo";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2);
            foreach (string tabela in new string[] { t1, t2, t3, t4, t5, t6 })
            {
                if (tabela.Trim().Length == 0)
                {
                    continue;
                }
                cmd.Parameters["@Codigo"].Value = tabela;
                string regiao = Convert.ToString(cmd.ExecuteScalar()).Trim().ToUpper();
                if (!regioes.Contains(regiao))
                {
                    regioes.Add(regiao);
                }
            }
            cmd.Dispose();
            return regioes.Count <= 3;
        }

        #endregion

        #region Identificação dos documentos

        /// <summary>
        /// The document number for AT and SAF-T: its class, a space, the series, "/" and the
        /// number, e.g. "FS FS12024/15". The series is the movement type and, from the year the
        /// series are validated at AT on (one series per type and year, TabTipoMovSeriesAT), the
        /// type followed by the year, as the numbers start again each year.
        /// </summary>
        public static string GetNumDocAT(string classif, string tipoMov, string numero, string data, string anoIniValidaSeries)
        {
            string ano = data.Substring(0, 4);
            string serie = tipoMov;
            if (drint(ano) >= drint(anoIniValidaSeries))
            {
                serie = string.Format("{0}{1}", tipoMov, ano);
            }
            return string.Format("{0} {1}/{2}", classif, serie, numero);
        }

        /// <summary>
        /// The ATCUD: the series' AT validation code for the document's year, "-" and the number,
        /// e.g. "JFJ3K4ZX-15"; "" when the series has no code.
        /// </summary>
        public static string GetATCUD(SqlConnection c, SqlTransaction t, string tipo, string numero, string data)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;
            cmd.CommandText = "Select IsNull(Convert(varchar(1000), CodigoValidaAT),'') as CodigoValidaAT from TabTipoMovSeriesAT With (NoLock) Where Tipo=@Tipo and Ano=@Ano";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = data.Substring(0, 4);
            string codigo = Convert.ToString(cmd.ExecuteScalar()).Trim();
            cmd.Dispose();
            if (codigo.Equals(""))
            {
                return "";
            }
            return string.Format("{0}-{1}", codigo, numero);
        }

        #endregion

        #region Assinaturas

        /// <summary>
        /// Signs the document (SAF-T PT) with the newest key of ChaveAssinatura: the text
        /// "date;system entry date;AT number;gross total;hash of the previous document of the
        /// series", e.g. "2024-03-05;2024-03-05T14:07:09;FS FS12024/15;110.70;Kd8…", the gross total
        /// being the total before the IRS withheld, with 2 decimals and a dot. keyVersion is the
        /// key's version and hashChar the hash's characters 1, 11, 22 and 31 with the certificate
        /// note printed on the document. Throws when there is no key or the signing fails.
        /// keyp, s11 and s12 take no part.
        /// </summary>
        public static void GeraHash(SqlConnection c, SqlTransaction t, string keyp, string tipoMov, string numero, string data, string dataHora,
            decimal total, decimal valorIRS, string cliFor, string s11, string s12, out string hash, out int keyVersion, out string hashChar, string numDocAT)
        {
            hash = "";
            keyVersion = 0;
            hashChar = "";
            string ano = data.Substring(0, 4);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;

            string hashAnterior = "";
            int num = drint(numero);
            if (num > 1)
            {
                cmd.CommandText = string.Format("Select Hash from {0} With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", cliFor.Equals("C") ? "MovCliente" : "MovFornece");
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = (num - 1).ToString();
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                hashAnterior = Convert.ToString(cmd.ExecuteScalar());
                cmd.Parameters.Clear();
            }

            string[] chave = new string[8];
            cmd.CommandText = "Select Top 1 Versao, Modulus, Exponent, P, Q, DP, DQ, InverseQ, D from ChaveAssinatura Order By Versao Desc";
            SqlDataReader dr = cmd.ExecuteReader();
            bool temChave = dr.Read();
            if (temChave)
            {
                keyVersion = drint(dr["Versao"]);
                for (int i = 0; i < 8; i++)
                {
                    chave[i] = dr[i + 1].ToString();
                }
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();
            if (!temChave)
            {
                throw new Exception("Não foi encontrada a chave de assinatura dos documentos.");
            }

            string texto = string.Format("{0};{1};{2};{3};{4}", data.Substring(0, 10),
                drDateTime(dataHora).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), numDocAT, FDNum1(total + valorIRS, 2), hashAnterior);
            hash = new CSSL().Assina_Nova(texto, chave[0], chave[1], chave[2], chave[3], chave[4], chave[5], chave[6], chave[7]);
            if (hash.Length < 31)
            {
                throw new Exception("Não foi possível assinar o documento.");
            }
            hashChar = string.Format("{0}{1}{2}{3}-Processado por programa certificado n.º {4}/AT",
                hash.Substring(0, 1), hash.Substring(10, 1), hash.Substring(21, 1), hash.Substring(30, 1), NumCertificadoAT);
        }

        /// <summary>
        /// The document's unique number (NumDocUnico): the SHA-256, in hex, of the database, type,
        /// number, year, version and signature of the customer document. With grava it is kept in
        /// MovCliente.Hash_Elsif, in the caller's transaction.
        /// </summary>
        public static string GeraHashElsif(SqlConnection c, SqlTransaction t, string server, string db, string uid, string pwd,
            string tipoMov, string numero, string ano, string versao, bool grava)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.Transaction = t;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
            cmd.CommandText = "Select Hash from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
            string numDocUnico = HashElsif(db, tipoMov, numero, ano, versao, Convert.ToString(cmd.ExecuteScalar()));
            if (grava)
            {
                cmd.CommandText = "Update MovCliente Set Hash_Elsif=@Hash_Elsif Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                cmd.Parameters.Add("@Hash_Elsif", SqlDbType.Text).Value = numDocUnico;
                cmd.ExecuteNonQuery();
            }
            cmd.Dispose();
            return numDocUnico;
        }

        /// <summary>
        /// "ok" when hash is the document's unique number, as GeraHashElsif works it out and as
        /// the row keeps it, read on a connection of its own (NoLock, so the closing transaction's
        /// row is seen); otherwise "exp_" and the reason.
        /// </summary>
        public static string GeraHashElsif_Check(string server, string db, string uid, string pwd, string tipoMov, string numero, string ano, string versao, string hash)
        {
            try
            {
                using (SqlConnection c = new SqlConnection(ConnStrManual(server, db, uid, pwd)))
                {
                    c.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = c;
                    cmd.CommandText = "Select Hash, Hash_Elsif from MovCliente With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipoMov;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = ano;
                    SqlDataReader dr = cmd.ExecuteReader();
                    string ret = "exp_Documento não encontrado";
                    if (dr.Read())
                    {
                        string esperado = HashElsif(db, tipoMov, numero, ano, versao, dr["Hash"].ToString());
                        ret = esperado.Equals(hash) && dr["Hash_Elsif"].ToString().Equals(hash) ? "ok" : "exp_Número único do documento inválido";
                    }
                    dr.Close();
                    cmd.Dispose();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
        }

        private static string HashElsif(string db, string tipoMov, string numero, string ano, string versao, string hash)
        {
            byte[] dados = Encoding.UTF8.GetBytes(string.Format("{0};{1};{2};{3};{4};{5}", db, tipoMov, numero, ano, versao, hash));
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", "");
            }
        }

        /// <summary>
        /// The record hash kept in MovCliente.Registo: the HMAC-SHA256, keyed with keyp, of
        /// "company tax number;type;number;year;version", in Base64.
        /// </summary>
        public static string HashRegisto_Gera(string tipo, string numero, string ano, string versaoApp, string contribEmpresa, string keyp)
        {
            byte[] dados = Encoding.UTF8.GetBytes(string.Format("{0};{1};{2};{3};{4}", contribEmpresa, tipo, numero, ano, versaoApp));
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(keyp ?? "")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(dados));
            }
        }

        #endregion

        #region Cópia de registos

        /// <summary>
        /// The table's columns, comma-separated, without the identity column NumRegisto.
        /// </summary>
        public static string getColumnNamesFromTable(SqlConnection c, string table)
        {
            List<string> colunas = new List<string>();
            SqlCommand cmd = new SqlCommand(string.Format("Select * from {0} Where 1=0", table), c);
            SqlDataReader dr = cmd.ExecuteReader();
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (!dr.GetName(i).Equals("NumRegisto", StringComparison.OrdinalIgnoreCase))
                {
                    colunas.Add(dr.GetName(i));
                }
            }
            dr.Close();
            cmd.Dispose();
            return string.Join(", ", colunas.ToArray());
        }

        /// <summary>
        /// Copies the rows that where selects into new rows of the same table, through cmd (its
        /// connection, transaction and parameters), and returns the NumRegisto of the last new
        /// row; 0 when no row was copied.
        /// </summary>
        public static int DuplicateRecord(SqlCommand cmd, string table, string columns, string where)
        {
            cmd.CommandText = string.Format("Insert Into {0} ({1}) Select {1} from {0} {2}", table, columns, where);
            if (cmd.ExecuteNonQuery() <= 0)
            {
                return 0;
            }
            cmd.CommandText = "Select @@Identity as NumReg";
            return drint(cmd.ExecuteScalar());
        }

        #endregion
    }
}
