/*
 * Decides whether a document, identified by type, number and year, needs a QR code, and stores
 * that code, working entirely on the caller's connection and transaction. It first reads general
 * settings: the start years, the company tax number and the SIBS entity. It then reads the
 * movement type's series row for that year. It returns true early when the year precedes the QR
 * start year, when the type has no classification, or when its module maps to no document table. A
 * missing AT validation code from the AT start year onward fails with a message. Otherwise the
 * code is created through QRCode_Create or kept, then written to the document table and, for state
 * "A", to its Log_ table.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace MelneFen
{
    public static partial class MainMod
    {
        /// <summary>
        /// Returns true when no QR code is needed or one is in place. Returns false with outMsg set
        /// when settings, a validation code or a generated code are missing. Returns false with
        /// outMsg left as passed in when the movement type is not found. ForcaGera regenerates even
        /// when a code is already stored.
        /// </summary>
        public static bool QRCode_Check(string Tipo, string Numero, string Ano, SqlConnection conn, SqlTransaction trans, bool ForcaGera, ref string outMsg)
        {
            bool result = true;
            string AnoIniAT = "";
            string AnoIniQRCode = "";
            string Modulo = "";
            string CodValAT = "";
            string TipoMovClass = "";
            int Considera_MB = 0;
            int Considera_IBAN = 0;
            string IBAN = "";
            int GuiaTransp = 0;
            string EntidadeContrib = "";
            string QRCodeEntidade = "";
            string QRCodeSubEntidade = "";

            // One command object is reused for every query; its connection and transaction are set
            // once, so all reads and writes join the caller's transaction.
            SqlCommand Qy = new SqlCommand();
            Qy.Connection = conn;
            Qy.Transaction = trans;

            Qy.CommandText = "Select QRCOde_AnoIniValidaSeries, QRCode_AnoIniQRCode from ParamGeralDiv";
            SqlDataReader dr = Qy.ExecuteReader();
            // Only the first row of ParamGeralDiv is used; with no row the start years are
            // unknown, so the check fails.
            if (dr.Read())
            {
                AnoIniAT = dr["QRCOde_AnoIniValidaSeries"].ToString();
                AnoIniQRCode = dr["QRCode_AnoIniQRCode"].ToString();
            }
            else
            {
                dr.Close();
                dr.Dispose();
                Qy.Dispose();
                outMsg = "Falha na leitura das configurações";
                return false;
            }
            dr.Close();

            Qy.CommandText = "Select ContribuinteEmpresa from ParamGeral";
            // The first column of the first row is kept only to be passed on to QRCode_Create.
            EntidadeContrib = Qy.ExecuteScalar().ToString();

            Qy.CommandText = "Select Entidade, SubEntidade from ConfigSIBS";
            dr = Qy.ExecuteReader();
            // The SIBS entity and sub-entity are optional: with no row they stay empty and are
            // passed on as empty strings.
            if (dr.Read())
            {
                QRCodeEntidade = dr["Entidade"].ToString();
                QRCodeSubEntidade = dr["SubEntidade"].ToString();
            }
            dr.Close();
            dr.Dispose();

            // Years are compared through drint. If it yields 2021 for Ano and 2022 for
            // AnoIniQRCode, the method returns true with no QR work.
            if (drint(Ano) < drint(AnoIniQRCode))
            {
                dr.Close();
                dr.Dispose();
                Qy.Dispose();
                return true;
            }

            StringBuilder SqlTipoMov = new StringBuilder();
            SqlTipoMov.AppendLine("Select TabTipoMov.Modulo, IsNull(Convert(varchar (1000), TabTipoMovSeriesAT.CodigoValidaAT),'') as CodigoValidaAT, TabTipoMov.TipoMovClassifica, TabTipoMov.GuiaTransp, ");
            SqlTipoMov.AppendLine("IsNull(TabTipoMovSeriesAT.Considera_MB,0) as Considera_MB, IsNull(TabTipoMovSeriesAT.Considera_IBAN,0) as Considera_IBAN, IsNull(TabTipoMovSeriesAT.IBAN,'') as IBAN ");
            SqlTipoMov.AppendLine("From TabTipoMov With (NoLock) ");
            // The left join keeps the type row even when no series row exists for the year; IsNull
            // then turns the missing series fields into '' and 0, which the empty CodValAT checks
            // below rely on.
            SqlTipoMov.AppendLine("Left Outer Join TabTipoMovSeriesAT With (NoLock) on TabTipoMovSeriesAT.Tipo = TabTipoMov.Codigo and TabTipoMovSeriesAT.Ano=@Ano");
            SqlTipoMov.AppendLine("Where TabTipoMov.Codigo=@Tipo");
            // Parameters are cleared because earlier queries share this command.
            Qy.Parameters.Clear();
            Qy.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            Qy.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            Qy.CommandText = SqlTipoMov.ToString();
            dr = Qy.ExecuteReader();
            if (dr.Read())
            {
                Modulo = dr["Modulo"].ToString();
                CodValAT = dr["CodigoValidaAT"].ToString();
                TipoMovClass = dr["TipoMovClassifica"].ToString();
                Considera_MB = drint(dr["Considera_MB"]);
                Considera_IBAN = drint(dr["Considera_IBAN"]);
                IBAN = dr["IBAN"].ToString();
                GuiaTransp = drint(dr["GuiaTransp"]);

                // An empty or "@@@" classification puts the type outside QR handling, so the check
                // passes.
                if (TipoMovClass.Equals("") ||  TipoMovClass.Equals("@@@"))
                {
                    dr.Close();
                    dr.Dispose();
                    Qy.Dispose();
                    return true;
                }

                // Before the AT start year a missing code is tolerated: with AnoIniAT 2023, a 2022
                // document carries on with an empty code.
                if (CodValAT.Equals(""))
                {
                    if (drint(Ano) >= drint(AnoIniAT))
                    {
                        dr.Close();
                        dr.Dispose();
                        Qy.Dispose();
                        outMsg = string.Format("Não foi encontrado código de validação da AT para o tipo de movimento {0} no ano de {1}", Tipo, Ano);
                        return false;
                    }
                }
            }
            else
            {
                dr.Close();
                dr.Dispose();
                Qy.Dispose();
                return false;
            }
            dr.Close();
            dr.Dispose();
            
            if (drint(Ano) >= drint(AnoIniAT) && CodValAT.Equals(""))
            {
                dr.Close();
                dr.Dispose();
                Qy.Dispose();
                outMsg = string.Format("Não foi encontrado código de validação da AT para o tipo de movimento {0} no ano de {1}", Tipo, Ano);
                return false;
            }

            string TabelaDoc = "";

            // Module picks the document table: CL and FC use MovCliente, FO uses MovFornece and EC
            // uses MovEnc. Any other module leaves TabelaDoc empty.
            if (Modulo.Equals("CL") || Modulo.Equals("FC"))
                TabelaDoc = "MovCliente";
            else if (Modulo.Equals("FO") || Modulo.Equals("FC"))
                TabelaDoc = "MovFornece";
            else if (Modulo.Equals("EC"))
                TabelaDoc = "MovEnc";

            if (TabelaDoc.Equals(""))
            {
                dr.Close();
                dr.Dispose();
                Qy.Dispose();
                return true;
            }

            
            StringBuilder SqlDocumento = new StringBuilder();
            SqlDocumento.AppendLine("Select Mov.QrCode, Mov.Estado ");
            // A table name cannot be an SQL parameter, so it is formatted in; it only comes from
            // the three literals above.
            SqlDocumento.AppendFormat("from {0} as Mov \r\n", TabelaDoc);
            SqlDocumento.AppendLine("Where Mov.Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
            Qy.Parameters.Clear();
            Qy.CommandText = SqlDocumento.ToString();
            Qy.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            Qy.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            Qy.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            string Estado = "";
            string QRCodeExist = "";
            string QRC = "";
            dr = Qy.ExecuteReader();
            // If the document row is missing, Estado and QRCodeExist stay empty, which leads to
            // generation below.
            if (dr.Read())
            {
                Estado = dr["Estado"].ToString();
                QRCodeExist = dr["QRCode"].ToString();
            }
            dr.Close();
            dr.Dispose();

            bool swUpd = false;

            if (QRCodeExist.Equals("") || ForcaGera)
            {
                swUpd = true;
                // The code QRCode_Create returns is what gets stored, even when it is empty.
                QRC = QRCode_Create(conn, trans, Tipo, Numero, Ano, Modulo, Considera_MB, Considera_IBAN, IBAN, Estado, TabelaDoc, GuiaTransp, EntidadeContrib, AnoIniQRCode, QRCodeEntidade, QRCodeSubEntidade);
            }
            else
            {
                // The stored code stands. A cancelled document ("A") rewrites that same code, so
                // its log copy receives it too. Any other state keeps the stored code untouched.
                QRC = QRCodeExist;
                if (Estado.Equals("A"))
                {
                    swUpd = true;
                }
            }

            if (swUpd)
            {
                Qy.CommandText = string.Format("Update {0} Set QRCode=@QRCode Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ", TabelaDoc);
                // @Tipo, @Numero and @Ano remain on the command from the select above, so only
                // @QRCode is added; clearing the parameters here would break both updates.
                Qy.Parameters.Add("@QRCode", SqlDbType.Text).Value = QRC;
                Qy.ExecuteNonQuery();

                if (Estado.Equals("A"))
                {
                    // The Log_ counterpart of the same table receives the same code, matched by
                    // the same key.
                    Qy.CommandText = string.Format("Update Log_{0} Set QRCode=@QRCode Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ", TabelaDoc);
                    Qy.ExecuteNonQuery();
                }
            }

            // An empty code has already been written above; the failure is reported only after the
            // updates, inside the caller's transaction.
            if (QRC.Trim().Length == 0)
            {
                outMsg = "Não foi possível gerar o QRCode para o Documento!";
                result = false;
            }

            // Only the command is disposed; the connection and transaction stay open for the
            // caller.
            Qy.Dispose();
            return result;
        }
    }
}
