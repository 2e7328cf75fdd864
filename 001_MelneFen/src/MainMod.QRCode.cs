/*
 * Builds the text encoded in a document's fiscal QR code from the database, returning "" when the
 * document is older than the start year or is not found. The method reads the document header and
 * its up to six tax slots, then fills forty coded fields (A to S, with three fiscal-region blocks
 * I, J and K). Receipts with no tax slots fall back to a second query on allocated cash-basis VAT,
 * and line items whose taxes have no VAT table add to the totals. A single SqlCommand, with the
 * same three parameters, runs every query in turn. Each reader is closed before the next query
 * runs.
 */
namespace MelneFen
{
    using System;
    using System.Data.SqlClient;
    using System.Text;
    using System.Windows.Forms;

    public static partial class MainMod
    {
        /// <summary>
        /// Returns the QR payload as "Code:value" pairs joined by "*", or "" on early exit. conn
        /// and trans are used by every query. TipoDoc, NumeroDoc and Ano select the document.
        /// Modulo and GuiaTransp choose the line-item table, and EstadoDoc "A" switches to the Log_
        /// tables. Considera_MB, Considera_IBAN and the MB and IBAN values control field S, and
        /// ContribuinteEmpresa fills field A.
        /// </summary>
        public static string QRCode_Create(SqlConnection conn, SqlTransaction trans, string TipoDoc, string NumeroDoc, string Ano,
                                            string Modulo, int Considera_MB, int Considera_IBAN, string IBAN, string EstadoDoc,
                                            string TabelaBase, int GuiaTransp, string ContribuinteEmpresa, string AnoIniQRCode, string MB_Entidade, string MB_SubEntidade)
        {
            // Field codes emitted in the output. Index i here matches index i in ValorCampo and
            // MostraCampoQdoZero, so all three arrays must keep the same order and length of
            // forty.
            string[] Campos = new string[40];
            // Each slot holds either a string or a boxed int or decimal. The output loop chooses
            // the format by runtime type, so a numeric slot must stay int or decimal.
            object[] ValorCampo = new object[40];
            // True means the field is written even when it is zero or empty. False means it is
            // written only when it has a non-zero number or non-blank text.
            bool[] MostraCampoQdoZero = new bool[40];
            int i = 0;
            StringBuilder Multibanco = new StringBuilder();
            StringBuilder TabelaLinhas = new StringBuilder();
            StringBuilder InstrucaoSql = new StringBuilder();
            // Start indexes in ValorCampo of the I, J and K blocks. Each block holds a region code
            // at offset 0 and seven amounts at offsets 1 to 7, so a block ends just before the
            // next start (8+7=15, 16+7=23, 24+7=31).
            int[] TaxCountryRegionPos = new int[3] { 8, 16, 24 };
            int TaxCountryRegionId = 0;
            StringBuilder VarOut = new StringBuilder();
            string TipoMovClassifica = "";
            string TabelaImpostosLinhas = "";
            // Has two uses. First it marks a header with no tax slot filled, which triggers the
            // fallback after the header reader closes. Later it is reset for each field to decide
            // whether that field is written.
            bool CampoValido = false;
            string IseRegiao = "";
            string MotivoIse = "";
            // Net base (value minus discount). It is overwritten per slot in the slot loop, and it
            // keeps its header-level value only when that loop does not run.
            decimal _Valor = 0;
            decimal _IvaValor = 0;
            decimal _DescFinPerc = 0;


            // Documents dated before the first QR year get no code at all.
            if (drint(Ano) < drint(AnoIniQRCode))
                return "";

            // TabelaLinhas holds the line-item table name and stays empty for modules other than
            // FC, FF and EC. An empty name skips the per-line tax query further down.
            TabelaImpostosLinhas = "ImpostosMovProduto";
            // FC and FF read lines from MovProduto, or from HistoricoGuias when the document is a
            // transport guide. EC reads from MovEncLi. Any other module leaves TabelaLinhas empty.
            if (Modulo.Equals("FC") || Modulo.Equals("FF"))
            {
                if (GuiaTransp == 0)
                    TabelaLinhas.Append("MovProduto");
                else
                    TabelaLinhas.Append("HistoricoGuias");
            }
            else if (Modulo.Equals("EC"))
            {
                TabelaLinhas.Append("MovEncLi");
            }

            // State "A" reads every table from its Log_ copy. The line tables are renamed only
            // when there is a line table, so TabelaImpostosLinhas stays unprefixed but unused
            // otherwise.
            if (EstadoDoc.Equals("A"))
            {
                TabelaBase = "Log_" + TabelaBase;
                if (TabelaLinhas.ToString().Trim().Length > 0)
                {
                    TabelaLinhas = new StringBuilder("Log_" + TabelaLinhas);
                    TabelaImpostosLinhas = "Log_" + TabelaImpostosLinhas;
                }
            }

            // The I, J and K codes occupy indexes 8–15, 16–23 and 24–31, which line up with
            // TaxCountryRegionPos.
            Campos[0] = "A"; Campos[1] = "B"; Campos[2] = "C"; Campos[3] = "D"; Campos[4] = "E"; Campos[5] = "F"; Campos[6] = "G"; Campos[7] = "H";
            Campos[8] = "I1"; Campos[9] = "I2"; Campos[10] = "I3"; Campos[11] = "I4"; Campos[12] = "I5"; Campos[13] = "I6"; Campos[14] = "I7"; Campos[15] = "I8";
            Campos[16] = "J1"; Campos[17] = "J2"; Campos[18] = "J3"; Campos[19] = "J4"; Campos[20] = "J5"; Campos[21] = "J6"; Campos[22] = "J7"; Campos[23] = "J8";
            Campos[24] = "K1"; Campos[25] = "K2"; Campos[26] = "K3"; Campos[27] = "K4"; Campos[28] = "K5"; Campos[29] = "K6"; Campos[30] = "K7"; Campos[31] = "K8";
            Campos[32] = "L"; Campos[33] = "M"; Campos[34] = "N"; Campos[35] = "O"; Campos[36] = "P"; Campos[37] = "Q"; Campos[38] = "R"; Campos[39] = "S";

            // A to I1 always print, as do N, O, Q and R. The remaining amounts, J1, K1, L, M, P
            // and S appear only when they carry a value.
            MostraCampoQdoZero[0] = true; MostraCampoQdoZero[1] = true; MostraCampoQdoZero[2] = true; MostraCampoQdoZero[3] = true; MostraCampoQdoZero[4] = true;
            MostraCampoQdoZero[5] = true; MostraCampoQdoZero[6] = true; MostraCampoQdoZero[7] = true; MostraCampoQdoZero[8] = true;
            MostraCampoQdoZero[9] = false; MostraCampoQdoZero[10] = false; MostraCampoQdoZero[11] = false; MostraCampoQdoZero[12] = false;
            MostraCampoQdoZero[13] = false; MostraCampoQdoZero[14] = false; MostraCampoQdoZero[15] = false; MostraCampoQdoZero[16] = false;
            MostraCampoQdoZero[17] = false; MostraCampoQdoZero[18] = false; MostraCampoQdoZero[19] = false; MostraCampoQdoZero[20] = false;
            MostraCampoQdoZero[21] = false; MostraCampoQdoZero[22] = false; MostraCampoQdoZero[23] = false; MostraCampoQdoZero[24] = false;
            MostraCampoQdoZero[25] = false; MostraCampoQdoZero[26] = false; MostraCampoQdoZero[27] = false; MostraCampoQdoZero[28] = false;
            MostraCampoQdoZero[29] = false; MostraCampoQdoZero[30] = false; MostraCampoQdoZero[31] = false;
            MostraCampoQdoZero[32] = false; MostraCampoQdoZero[33] = false; MostraCampoQdoZero[34] = true; MostraCampoQdoZero[35] = true;
            MostraCampoQdoZero[36] = false; MostraCampoQdoZero[37] = true; MostraCampoQdoZero[38] = true; MostraCampoQdoZero[39] = false;

            // The header query pulls each of the six tax slots with its VAT table classification
            // (type, region, code, non-subject flag) and the official exemption reason. IsNull
            // turns missing joins into '' or 0, which the comparisons below rely on.
            InstrucaoSql.AppendLine("Select Mov.Estado, Mov.Tipo, Mov.Numero, Mov.Data, Mov.NumDocAt, Mov.Contribuinte, Mov.Pais, Mov.Estado, ");
            InstrucaoSql.AppendLine("Mov.TabIva1, Mov.TaxIva1, Mov.Valor1, Mov.Desconto1, Mov.ValIva1, IsNull(MotIse1.MotivoOficial,'') as MotivoIse1, ");
            InstrucaoSql.AppendLine("IsNull(TabIva1.Saft_TaxType,'') as Saft_TaxType1, IsNull(TabIva1.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion1, IsNull(TabIva1.Saft_TaxCode,'') as Saft_TaxCode1,");
            InstrucaoSql.AppendLine("IsNull(TabIva1.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj1,");
            InstrucaoSql.AppendLine("Mov.TabIva2, Mov.TaxIva2, Mov.Valor2, Mov.Desconto2, Mov.ValIva2, IsNull(MotIse2.MotivoOficial,'') as MotivoIse2, ");
            InstrucaoSql.AppendLine("IsNull(TabIva2.Saft_TaxType,'') as Saft_TaxType2, IsNull(TabIva2.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion2, IsNull(TabIva2.Saft_TaxCode,'') as Saft_TaxCode2,");
            InstrucaoSql.AppendLine("IsNull(TabIva2.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj2,");
            InstrucaoSql.AppendLine("Mov.TabIva3, Mov.TaxIva3, Mov.Valor3, Mov.Desconto3, Mov.ValIva3, IsNull(MotIse3.MotivoOficial,'') as MotivoIse3, ");
            InstrucaoSql.AppendLine("IsNull(TabIva3.Saft_TaxType,'') as Saft_TaxType3, IsNull(TabIva3.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion3, IsNull(TabIva3.Saft_TaxCode,'') as Saft_TaxCode3,");
            InstrucaoSql.AppendLine("IsNull(TabIva3.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj3,");
            InstrucaoSql.AppendLine("Mov.TabIva4, Mov.TaxIva4, Mov.Valor4, Mov.Desconto4, Mov.ValIva4, IsNull(MotIse4.MotivoOficial,'') as MotivoIse4, ");
            InstrucaoSql.AppendLine("IsNull(TabIva4.Saft_TaxType,'') as Saft_TaxType4, IsNull(TabIva4.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion4, IsNull(TabIva4.Saft_TaxCode,'') as Saft_TaxCode4,");
            InstrucaoSql.AppendLine("IsNull(TabIva4.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj4,");
            InstrucaoSql.AppendLine("Mov.TabIva5, Mov.TaxIva5, Mov.Valor5, Mov.Desconto5, Mov.ValIva5, IsNull(MotIse5.MotivoOficial,'') as MotivoIse5, ");
            InstrucaoSql.AppendLine("IsNull(TabIva5.Saft_TaxType,'') as Saft_TaxType5, IsNull(TabIva5.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion5, IsNull(TabIva5.Saft_TaxCode,'') as Saft_TaxCode5,");
            InstrucaoSql.AppendLine("IsNull(TabIva5.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj5,");
            InstrucaoSql.AppendLine("Mov.TabIva6, Mov.TaxIva6, Mov.Valor6, Mov.Desconto6, Mov.ValIva6, IsNull(MotIse6.MotivoOficial,'') as MotivoIse6, ");
            InstrucaoSql.AppendLine("IsNull(TabIva6.Saft_TaxType,'') as Saft_TaxType6, IsNull(TabIva6.Saft_TaxCountryRegion,'') as Saft_TaxCountryRegion6, IsNull(TabIva6.Saft_TaxCode,'') as Saft_TaxCode6,");
            InstrucaoSql.AppendLine("IsNull(TabIva6.QRCode_EnquadraIvaNaoSuj,0) as QRCode_EnquadraIvaNaoSuj6,");
            InstrucaoSql.AppendLine("Mov.Iva, Mov.Valor, Mov.Desconto, Mov.TotalDoc, Mov.ValorIRS, Mov.Hash, Mov.TipoMovClassifica, Mov.ATCUD, ");

            // Only MovCliente, or its Log_ copy, has stamp duty, MB reference, financial discount
            // percent and print date and total. Other tables get constant columns with the same
            // names, so the later reads by name work for every base table.
            if (TabelaBase.ToLower().Equals("movcliente") || TabelaBase.ToLower().Equals("log_movcliente"))
                InstrucaoSql.AppendLine("ImpSelo, ReferenciaMB, DescontoFinanceiroPerc, Mov.DataPrint,Mov.TotalDocPrint, ");
            else
                InstrucaoSql.AppendLine("Convert(money, 0) as ImpSelo, '' as ReferenciaMB, Convert(money, 0) as DescontoFinanceiroPerc, '' as DataPrint, Convert(money, 0) as TotalDocPrint, ");

            InstrucaoSql.AppendLine("SAFT_IvaIseRegiao");

            InstrucaoSql.AppendLine(", TabTipomov.AutoFacturacao, TabTipoMov.SAFT_DocResumo ");
            // The header table name is placed into the SQL text. Only type, number and year travel
            // as parameters.
            InstrucaoSql.AppendFormat("from {0} as Mov With (NoLock) \r\n", TabelaBase);
            InstrucaoSql.AppendLine("Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = Mov.Tipo ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva1 With (NoLock) on TabIva1.Codigo = Mov.TabIva1 ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva2 With (NoLock) on TabIva2.Codigo = Mov.TabIva2 ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva3 With (NoLock) on TabIva3.Codigo = Mov.TabIva3 ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva4 With (NoLock) on TabIva4.Codigo = Mov.TabIva4 ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva5 With (NoLock) on TabIva5.Codigo = Mov.TabIva5 ");
            InstrucaoSql.AppendLine("Left Outer Join TabIva as TabIva6 With (NoLock) on TabIva6.Codigo = Mov.TabIva6 ");

            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 With (NoLock) on MotIse1.Codigo = Mov.TabIva1MotivoIse ");
            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 With (NoLock) on MotIse2.Codigo = Mov.TabIva2MotivoIse ");
            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 With (NoLock) on MotIse3.Codigo = Mov.TabIva3MotivoIse ");
            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 With (NoLock) on MotIse4.Codigo = Mov.TabIva4MotivoIse ");
            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 With (NoLock) on MotIse5.Codigo = Mov.TabIva5MotivoIse ");
            InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 With (NoLock) on MotIse6.Codigo = Mov.TabIva6MotivoIse ");
            // The same three parameters are reused by every later query on this command, each of
            // which filters on @Tipo, @Numero and @Ano.
            InstrucaoSql.AppendLine("Where Mov.Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.CommandText = InstrucaoSql.ToString();
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = TipoDoc;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = NumeroDoc;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
            // This reader must be closed before cmd runs again, because a second ExecuteReader on
            // the same connection fails while a reader is open unless the connection allows
            // multiple active result sets.
            SqlDataReader DtrDados = cmd.ExecuteReader();
            // Only the first matching row is used. No row means the document does not exist and
            // the method returns "".
            if (DtrDados.Read())
            {
                TipoMovClassifica = DtrDados["TipoMovClassifica"].ToString();
                ValorCampo[0] = ContribuinteEmpresa; // A - Contribuinte do Emitente
                ValorCampo[1] = DtrDados["Contribuinte"].ToString(); // B - Contribuinte do Adquirente
                ValorCampo[2] = DtrDados["Pais"].ToString(); // C - País do adquirente
                ValorCampo[3] = TipoMovClassifica; // D - Tipo do documento
                // E is "S" for self-billing, "R" for a daily summary when not self-billing, and
                // "N" otherwise. AutoFacturacao wins if both flags are 1.
                if (drint(DtrDados["AutoFacturacao"]) == 1)
                    ValorCampo[4] = "S"; // E - Auto Facturacao (S/N)
                else if (drint(DtrDados["SAFT_DocResumo"]) == 1)
                    ValorCampo[4] = "R";  // E - Resumo Diario
                else
                    ValorCampo[4] = "N"; // E - Auto Facturacao (S/N)
                // For RC and RG receipts a non-empty print date takes precedence over the document
                // date. Hyphens are stripped, so a value shaped YYYY-MM-DD becomes YYYYMMDD.
                if ((TipoMovClassifica.Equals("RC") || TipoMovClassifica.Equals("RG")) && !DtrDados["DataPrint"].ToString().Equals(""))
                    ValorCampo[5] = DtrDados["DataPrint"].ToString().Replace("-", ""); // F - Data do documento AAAAMMDD
                else
                    ValorCampo[5] = DtrDados["Data"].ToString().Replace("-", ""); // F - Data do documento AAAAMMDD
                ValorCampo[6] = DtrDados["NumDocAT"].ToString(); // G - Numero do documento
                // An empty ATCUD is written as "0" rather than left blank, since H is always
                // shown.
                if (DtrDados["ATCUD"].ToString().Length > 0) // H - ATCUD
                    ValorCampo[7] = DtrDados["ATCUD"].ToString();
                else
                    ValorCampo[7] = "0";

                // Region slots start as "" because the region search below treats "" as a free
                // block. Amounts start as boxed int 0, and the output loop skips them when
                // MostraCampoQdoZero is false.
                ValorCampo[8] = "";  // I1 - Regiao fiscal
                ValorCampo[9] = 0;   // I2 - Incidencia isenta
                ValorCampo[10] = 0;  // I3 - Incidencia taxa reduzida
                ValorCampo[11] = 0;  // I4 - IVA taxa reduzida
                ValorCampo[12] = 0;  // I5 - Incidencia taxa intermedia
                ValorCampo[13] = 0;  // I6 - IVA taxa intermedia
                ValorCampo[14] = 0;  // I7 - Incidencia taxa normal
                ValorCampo[15] = 0;  // I8 - IVA taxa normal
                ValorCampo[16] = ""; // J1 - Regiao fiscal
                ValorCampo[17] = 0;  // J2 - Incidencia isenta
                ValorCampo[18] = 0;  // J3 - Incidencia taxa reduzida
                ValorCampo[19] = 0;  // J4 - IVA taxa reduzida
                ValorCampo[20] = 0;  // J5 - Incidencia taxa intermedia
                ValorCampo[21] = 0;  // J6 - IVA taxa intermedia
                ValorCampo[22] = 0;  // J7 - Incidencia taxa normal
                ValorCampo[23] = 0;  // J8 - IVA taxa normal
                ValorCampo[24] = ""; // K1 - Regiao fiscal
                ValorCampo[25] = 0;  // K2 - Incidencia isenta
                ValorCampo[26] = 0;  // K3 - Incidencia taxa reduzida
                ValorCampo[27] = 0;  // K4 - IVA taxa reduzida
                ValorCampo[28] = 0;  // K5 - Incidencia taxa intermedia
                ValorCampo[29] = 0;  // K6 - IVA taxa intermedia
                ValorCampo[30] = 0;  // K7 - Incidencia taxa normal
                ValorCampo[31] = 0;  // K8 - IVA taxa normal
                ValorCampo[32] = 0;  // L - Nao sujeito / nao tributavel
                // M starts with the header stamp duty. IS-type slots add to it later.
                ValorCampo[33] = drDecimal(DtrDados["ImpSelo"]);  // M - Total do Imposto do Selo
                // N starts as VAT plus stamp duty. VAT of slots classed as non-subject is
                // subtracted again in the slot loop.
                ValorCampo[34] = drDecimal(DtrDados["Iva"]) + drDecimal(DtrDados["ImpSelo"]);  // N - Total de impostos
                // For RC and RG, O uses the print total when it is non-zero and the document total
                // otherwise. Withholding is added back in either case, e.g. total 100 and IRS 25
                // give O = 125.
                if (TipoMovClassifica.Equals("RC") || TipoMovClassifica.Equals("RG"))
                {
                    if (drDecimal(DtrDados["TotalDocPrint"]) == 0)
                        ValorCampo[35] = drDecimal(DtrDados["TotalDoc"]) + drDecimal(DtrDados["ValorIRS"]);  // O - Total do documento (Total+Irs)
                    else
                        ValorCampo[35] = drDecimal(DtrDados["TotalDocPrint"]) + drDecimal(DtrDados["ValorIRS"]);  // O - Total do documento (Total+Irs)
                }
                else
                    ValorCampo[35] = drDecimal(DtrDados["TotalDoc"]) + drDecimal(DtrDados["ValorIRS"]);  // O - Total do documento (Total+Irs)
                ValorCampo[36] = drDecimal(DtrDados["ValorIRS"]);  // P - Total da retenção na fonte
                // Q takes the characters at positions 0, 10, 21 and 30 of the stored hash. A hash
                // shorter than 31 characters makes Substring throw ArgumentOutOfRangeException.
                ValorCampo[37] = string.Format("{0}{1}{2}{3}", DtrDados["Hash"].ToString().Substring(0, 1),
                                                               DtrDados["Hash"].ToString().Substring(10, 1),
                                                               DtrDados["Hash"].ToString().Substring(21, 1),
                                                               DtrDados["Hash"].ToString().Substring(30, 1)); // Q - Hash
                ValorCampo[38] = NumCertificadoAT; // R - Nr.Certificado 
                // The MB part needs the flag, a non-blank entity or sub-entity, and a reference.
                // It is written as MB;entity+subentity;reference;total, with the total formatted
                // by FDNum1 to 2 places.
                if (Considera_MB == 1 && MB_Entidade.Trim().Length + MB_SubEntidade.Trim().Length > 0 && DtrDados["ReferenciaMB"].ToString().Length > 0)
                    Multibanco.AppendFormat("MB;{0}{1};{2};{3}", MB_Entidade, MB_SubEntidade, DtrDados["ReferenciaMB"].ToString(), FDNum1(drDecimal(DtrDados["TotalDoc"]), 2));
                // The transfer part is appended after a ";" when an MB part already exists, giving
                // e.g. "MB;...;...;total;TB;IBAN;total;". It ends with its own trailing ";".
                if (Considera_IBAN == 1 && IBAN.Trim().Length > 0)
                {
                    if (Multibanco.Length > 0)
                        Multibanco.Append(";");
                    Multibanco.AppendFormat("TB;{0};{1};", IBAN, FDNum1(drDecimal(DtrDados["TotalDoc"]), 2));
                }
                // S is empty when neither part applies. Because its flag is false, it is then left
                // out of the output.
                ValorCampo[39] = Multibanco.ToString(); // S - Referencia Multibanco

                // These values are copied now because the fallback branch runs after this reader
                // is closed.
                IseRegiao = DtrDados["Saft_IvaIseRegiao"].ToString();
                MotivoIse = DtrDados["MotivoIse1"].ToString();
                // Header net base, which the fallback uses when no tax slot is filled. It is not
                // reduced by the financial discount.
                _Valor = drDecimal(DtrDados["Valor"]) - drDecimal(DtrDados["Desconto"]);
                _DescFinPerc = drDecimal(DtrDados["DescontoFinanceiroPerc"]);

                // The six tax slots are used when at least one TabIvaN column is non-empty.
                // Otherwise CampoValido marks the document for the fallback that follows the
                // reader.
                if (DtrDados["TabIva1"].ToString().Length + DtrDados["TabIva2"].ToString().Length + DtrDados["TabIva3"].ToString().Length +
                    DtrDados["TabIva4"].ToString().Length + DtrDados["TabIva5"].ToString().Length + DtrDados["TabIva6"].ToString().Length > 0)
                {
                    // Each filled slot adds to exactly one bucket: non-subject (L), stamp duty (M
                    // plus a region's exempt base), or a region's exempt, reduced, intermediate or
                    // normal pair.
                    for (int q = 1; q <= 6; q++)
                    {
                        // Reset per slot so that an empty slot contributes nothing.
                        _Valor = 0;
                        _IvaValor = 0;
                        if (DtrDados[string.Format("TabIva{0}", q)].ToString().Trim().Length > 0)
                        {
                            // Example: Valor1 100, Desconto1 10 and ValIva1 21 give base 90 and
                            // VAT 21 before any financial discount.
                            _Valor = drDecimal(DtrDados[string.Format("Valor{0}", q)]) - drDecimal(DtrDados[string.Format("Desconto{0}", q)]);
                            _IvaValor = drDecimal(DtrDados[string.Format("ValIva{0}", q)]);

                            // The financial discount shrinks the base only, not the VAT. With 5%
                            // the base 90 becomes 90 − 4.5 = 85.5.
                            if (_DescFinPerc > 0)
                            {
                                _Valor = _Valor - (_Valor * (_DescFinPerc / 100));
                            }

                            // A slot counts as non-subject if its type is NS, if it is IVA with
                            // code OUT at rate zero, if it is IVA with reason M99 or M12–M15, or
                            // if the table's QR non-subject flag is 1. These tests run before the
                            // IS and rate-code branches.
                            if (DtrDados[string.Format("Saft_TaxType{0}", q)].ToString().Equals("NS") ||
                                (DtrDados[string.Format("Saft_TaxType{0}", q)].ToString().Equals("IVA") && DtrDados[string.Format("Saft_TaxCode{0}", q)].ToString().Equals("OUT") && drDecimal(DtrDados[string.Format("TaxIva{0}", q)]) == 0) ||
                                (DtrDados[string.Format("Saft_TaxType{0}", q)].ToString().Equals("IVA") && (DtrDados[string.Format("MotivoIse{0}", q)].ToString().Equals("M99") || DtrDados[string.Format("MotivoIse{0}", q)].ToString().Equals("M12") || DtrDados[string.Format("MotivoIse{0}", q)].ToString().Equals("M13") || DtrDados[string.Format("MotivoIse{0}", q)].ToString().Equals("M14") || DtrDados[string.Format("MotivoIse{0}", q)].ToString().Equals("M15"))) ||
                                drint(DtrDados[string.Format("QRCode_EnquadraIvaNaoSuj{0}", q)]) == 1)
                            {
                                // L receives base plus VAT together, e.g. 85.5 + 21 = 106.5.
                                ValorCampo[32] = (drDecimal(ValorCampo[32]) + _Valor + _IvaValor);
                                // The slot's VAT is taken out of N so that the total-tax field
                                // excludes it.
                                ValorCampo[34] = (drDecimal(ValorCampo[34]) - _IvaValor);
                                // The slot's region is still recorded in the first free block, but
                                // no amount goes there.
                                for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                                {
                                    // Region search: stop at the block already holding this
                                    // region, or claim the first empty block. If all three blocks
                                    // hold other regions, the loop ends at 3.
                                    if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString()))
                                        break;
                                    else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString();
                                        break;
                                    }
                                }
                            }
                            else if (DtrDados[string.Format("Saft_TaxType{0}", q)].ToString().Equals("IS"))
                            {
                                // Stamp-duty slots add their tax amount to M and their base to the
                                // region's exempt-base slot (offset +1).
                                ValorCampo[33] = (drDecimal(ValorCampo[33]) + _IvaValor); // Valor de Imposto do Selo
                                for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                                {
                                    if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString()))
                                        break;
                                    else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString();
                                        break;
                                    }
                                }
                                // An index of 3 means no block was free, so the amount is dropped
                                // rather than indexing past the blocks.
                                if (TaxCountryRegionId < TaxCountryRegionPos.Length)
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1]) + _Valor);
                                }
                            }
                            else
                            {
                                // Ordinary VAT slot: find or claim the region block, then add by
                                // tax code.
                                for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                                {
                                    if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString()))
                                        break;
                                    else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados[string.Format("Saft_TaxCountryRegion{0}", q)].ToString();
                                        break;
                                    }
                                }
                                if (TaxCountryRegionId < TaxCountryRegionPos.Length)
                                {
                                    // ISE adds the base to offset +1. RED, INT and NOR add base
                                    // and VAT to offsets +2/+3, +4/+5 and +6/+7. Any other code
                                    // adds nothing to the amounts, though the region is still
                                    // recorded.
                                    if (DtrDados[string.Format("SAFT_TaxCode{0}", q)].ToString().Equals("ISE"))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1]) + _Valor);
                                    }
                                    else if (DtrDados[string.Format("SAFT_TaxCode{0}", q)].ToString().Equals("RED"))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 2] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 2]) + _Valor);
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 3] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 3]) + _IvaValor);
                                    }
                                    else if (DtrDados[string.Format("SAFT_TaxCode{0}", q)].ToString().Equals("INT"))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 4] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 4]) + _Valor);
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 5] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 5]) + _IvaValor);
                                    }
                                    else if (DtrDados[string.Format("SAFT_TaxCode{0}", q)].ToString().Equals("NOR"))
                                    {
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 6] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 6]) + _Valor);
                                        ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 7] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 7]) + _IvaValor);
                                    }
                                }
                            }

                        }
                    }
                }
                else
                {
                    // No tax slot is filled, so the totals come from the fallback below.
                    CampoValido = true;
                }

            }
            else
            {
                // The command is disposed here as well, because this path returns before the
                // shared cleanup.
                DtrDados.Close();
                DtrDados.Dispose();
                cmd.Dispose();
                return "";
            }
            // Closed before any further ExecuteReader on cmd.
            DtrDados.Close();
            DtrDados.Dispose();

            // Runs only when the header had no tax slot. RG, RC and all other types each take a
            // different route.
            if (CampoValido)
            {
                // RG: region "0", exempt base 0, and the whole header net base reported as
                // non-subject.
                if (TipoMovClassifica.Equals("RG"))
                {
                    ValorCampo[8] = "0"; // Regiao fiscal
                    ValorCampo[9] = 0;  // Incidencia isenta
                    ValorCampo[32] = _Valor;  // Nao sujeito
                }
                else if (TipoMovClassifica.Equals("RC"))
                {
                    // RC: totals come from the cash-basis VAT allocations that link this receipt
                    // to other documents. Each allocation row carries a VAT table, base
                    // (Incidencia), tax (Montante) and withholding.
                    InstrucaoSql = new StringBuilder();
                    InstrucaoSql.AppendLine("Select AtribuiIvaCaixa.TabIva, TabIva.Saft_TaxType, TabIva.Saft_TaxCountryRegion, TabIva.Saft_TaxCode, TabIva.QRCode_EnquadraIvaNaoSuj, ");
                    InstrucaoSql.AppendLine("AtribuiIvaCaixa.Incidencia, AtribuiIvaCaixa.Montante, AtribuiIvaCaixa.ValorIRS, ");
                    // The six exemption reasons are concatenated. At most one MovCliente join per
                    // row matches the slot whose VAT table equals the row's, so one reason code or
                    // '' is expected.
                    InstrucaoSql.AppendLine("IsNull(MotIse1.MotivoOficial, '') + IsNull(MotIse2.MotivoOficial, '') + IsNull(MotIse3.MotivoOficial, '') + IsNull(MotIse4.MotivoOficial, '') + IsNull(MotIse5.MotivoOficial, '') + IsNull(MotIse6.MotivoOficial, '') as MotivoOficial");
                    InstrucaoSql.AppendLine("from AtribuiIvaCaixa With (NoLock)");
                    InstrucaoSql.AppendLine("Left Outer Join TabIva on TabIva.Codigo = AtribuiIvaCaixa.TabIva ");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli1 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli1.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli1.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli1.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli1.TabIva1 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli2 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli2.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli2.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli2.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli2.TabIva2 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli3 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli3.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli3.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli3.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli3.TabIva3 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli4 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli4.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli4.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli4.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli4.TabIva4 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli5 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli5.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli5.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli5.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli5.TabIva5 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli6 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli6.Tipo = AtribuiIvaCaixa.Tipo1");
                    InstrucaoSql.AppendLine("    and MCli6.Numero = AtribuiIvaCaixa.Num1 ");
                    InstrucaoSql.AppendLine("    and MCli6.Ano = AtribuiIvaCaixa.Ano1");
                    InstrucaoSql.AppendLine("    and MCli6.TabIva6 = AtribuiIvaCaixa.TabIva");

                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 with (NoLock) on MotIse1.Codigo = MCli1.TabIva1MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 with (NoLock) on MotIse2.Codigo = MCli2.TabIva2MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 with (NoLock) on MotIse3.Codigo = MCli3.TabIva3MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 with (NoLock) on MotIse4.Codigo = MCli4.TabIva4MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 with (NoLock) on MotIse5.Codigo = MCli5.TabIva5MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 with (NoLock) on MotIse6.Codigo = MCli6.TabIva6MotivoIse");

                    // First half: this document appears as Tipo0/Num0/Ano0, and the exemption
                    // reason is taken from the linked document in Tipo1/Num1/Ano1.
                    InstrucaoSql.AppendLine("Where AtribuiIvaCaixa.Tipo0=@Tipo and AtribuiIvaCaixa.Num0=@Numero and AtribuiIvaCaixa.Ano0=@Ano");

                    // UNION, not UNION ALL, so identical rows from the two halves are returned
                    // once.
                    InstrucaoSql.AppendLine("UNION");
                    InstrucaoSql.AppendLine("Select AtribuiIvaCaixa.TabIva, TabIva.Saft_TaxType, TabIva.Saft_TaxCountryRegion, TabIva.Saft_TaxCode, TabIva.QRCode_EnquadraIvaNaoSuj, ");
                    InstrucaoSql.AppendLine("AtribuiIvaCaixa.Incidencia, AtribuiIvaCaixa.Montante, AtribuiIvaCaixa.ValorIRS, ");
                    InstrucaoSql.AppendLine("IsNull(MotIse1.MotivoOficial, '') + IsNull(MotIse2.MotivoOficial, '') + IsNull(MotIse3.MotivoOficial, '') + IsNull(MotIse4.MotivoOficial, '') + IsNull(MotIse5.MotivoOficial, '') + IsNull(MotIse6.MotivoOficial, '')as MotivoOficial");
                    InstrucaoSql.AppendLine("from AtribuiIvaCaixa With (NoLock)");
                    InstrucaoSql.AppendLine("Left Outer Join TabIva on TabIva.Codigo = AtribuiIvaCaixa.TabIva ");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli1 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli1.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli1.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli1.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli1.TabIva1 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli2 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli2.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli2.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli2.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli2.TabIva2 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli3 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli3.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli3.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli3.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli3.TabIva3 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli4 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli4.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli4.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli4.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli4.TabIva4 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli5 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli5.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli5.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli5.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli5.TabIva5 = AtribuiIvaCaixa.TabIva");
                    InstrucaoSql.AppendLine("Left Outer Join MovCliente as MCli6 With (NoLock)");
                    InstrucaoSql.AppendLine("    on MCli6.Tipo = AtribuiIvaCaixa.Tipo0");
                    InstrucaoSql.AppendLine("    and MCli6.Numero = AtribuiIvaCaixa.Num0");
                    InstrucaoSql.AppendLine("    and MCli6.Ano = AtribuiIvaCaixa.Ano0");
                    InstrucaoSql.AppendLine("    and MCli6.TabIva6 = AtribuiIvaCaixa.TabIva");

                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse1 with (NoLock) on MotIse1.Codigo = MCli1.TabIva1MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse2 with (NoLock) on MotIse2.Codigo = MCli2.TabIva2MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse3 with (NoLock) on MotIse3.Codigo = MCli3.TabIva3MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse4 with (NoLock) on MotIse4.Codigo = MCli4.TabIva4MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse5 with (NoLock) on MotIse5.Codigo = MCli5.TabIva5MotivoIse");
                    InstrucaoSql.AppendLine("Left Outer Join TabMotivosIseIva as MotIse6 with (NoLock) on MotIse6.Codigo = MCli6.TabIva6MotivoIse");

                    // Second half: the roles are reversed, with this document in Tipo1/Num1/Ano1
                    // and the reason taken from the Tipo0 side.
                    InstrucaoSql.AppendLine("Where AtribuiIvaCaixa.Tipo1=@Tipo and AtribuiIvaCaixa.Num1=@Numero and AtribuiIvaCaixa.Ano1=@Ano");
                    // Reuses cmd with its existing @Tipo, @Numero and @Ano parameters.
                    cmd.CommandText = InstrucaoSql.ToString();
                    DtrDados = cmd.ExecuteReader();
                    while (DtrDados.Read())
                    {
                        // Non-subject test for allocations. NS or OUT as type, IVA with reason M99
                        // or M12–M15, or the QR non-subject flag send base plus tax to L.
                        if (DtrDados["Saft_TaxType"].ToString().Equals("NS") || DtrDados["Saft_TaxType"].ToString().Equals("OUT") ||
                            (DtrDados["Saft_TaxType"].ToString().Equals("IVA") && (DtrDados["MotivoOficial"].ToString().Equals("M99") || DtrDados["MotivoOficial"].ToString().Equals("M12") || DtrDados["MotivoOficial"].ToString().Equals("M13") || DtrDados["MotivoOficial"].ToString().Equals("M14") || DtrDados["MotivoOficial"].ToString().Equals("M15"))) ||
                            drint(DtrDados["QRCode_EnquadraIvaNaoSuj"]) == 1)
                        {
                            ValorCampo[32] = (drDecimal(ValorCampo[32]) + drDecimal(DtrDados["Incidencia"]) + drDecimal(DtrDados["Montante"]));
                        }
                        else if (DtrDados["Saft_TaxType"].ToString().Equals("IS"))
                        {
                            // Stamp duty adds the tax to M and the base to the region's exempt
                            // slot, using the same region search as the header slots.
                            ValorCampo[33] = (drDecimal(ValorCampo[33]) + drDecimal(DtrDados["Montante"])); // Valor de Imposto do Selo
                            for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                            {
                                if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados["Saft_TaxCountryRegion"].ToString()))
                                    break;
                                else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados["Saft_TaxCountryRegion"].ToString();
                                    break;
                                }
                            }
                            // Skipped when all three region blocks hold other regions.
                            if (TaxCountryRegionId < TaxCountryRegionPos.Length)
                            {
                                ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1]) + drDecimal(DtrDados["Incidencia"]));
                            }

                        }
                        else
                        {
                            // Other allocations are bucketed by tax code into the region block,
                            // exactly as header slots are.
                            for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                            {
                                if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados["Saft_TaxCountryRegion"].ToString()))
                                    break;
                                else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados["Saft_TaxCountryRegion"].ToString();
                                    break;
                                }
                            }
                            if (TaxCountryRegionId < TaxCountryRegionPos.Length)
                            {
                                if (DtrDados["SAFT_TaxCode"].ToString().Equals("ISE"))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1]) + drDecimal(DtrDados["Incidencia"]));
                                }
                                else if (DtrDados["SAFT_TaxCode"].ToString().Equals("RED"))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 2] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 2]) + drDecimal(DtrDados["Incidencia"]));
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 3] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 3]) + drDecimal(DtrDados["Montante"]));
                                }
                                else if (DtrDados["SAFT_TaxCode"].ToString().Equals("INT"))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 4] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 4]) + drDecimal(DtrDados["Incidencia"]));
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 5] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 5]) + drDecimal(DtrDados["Montante"]));
                                }
                                else if (DtrDados["SAFT_TaxCode"].ToString().Equals("NOR"))
                                {
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 6] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 6]) + drDecimal(DtrDados["Incidencia"]));
                                    ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 7] = (drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 7]) + drDecimal(DtrDados["Montante"]));
                                }
                            }
                        }
                        // Each allocation row's withholding is added to both O and P on top of the
                        // header values. For example, header IRS 25 plus two rows of 10 each give
                        // P = 45.
                        ValorCampo[35] = (drDecimal(ValorCampo[35]) + drDecimal(DtrDados["ValorIRS"]));
                        ValorCampo[36] = (drDecimal(ValorCampo[36]) + drDecimal(DtrDados["ValorIRS"]));
                    }
                    DtrDados.Close();
                    DtrDados.Dispose();
                }
                else
                {
                    // Other document types with no tax slots: region from the header's
                    // exempt-region column. M99 sends the net base to L. Any other reason, or no
                    // reason, sends it to I2.
                    ValorCampo[8] = IseRegiao; // Regiao fiscal
                    if (MotivoIse.Trim().Length > 0)
                    {
                        if (MotivoIse.Equals("M99"))
                            ValorCampo[32] = _Valor; // Nao sujeito
                        else
                            ValorCampo[9] = _Valor; // Incidencia isenta
                    }
                    else
                    {
                        ValorCampo[9] = _Valor; // Incidencia isenta
                    }
                }
            }

            // Runs only for modules with a line table. Lines whose taxes carry no VAT table add
            // their tax amount separately.
            if (TabelaLinhas.Length > 0)
            {
                InstrucaoSql = new StringBuilder();
                InstrucaoSql.AppendLine("Select MovProduto.IvaTabela, ");
                InstrucaoSql.AppendLine("TabMotivosIseIva.MotivoOficial as MotivoIse, ImpostosMovProduto.Imposto, TabIva.Saft_TaxCountryRegion ");
                InstrucaoSql.AppendFormat("from {0} as MovProduto With (NoLock) \r\n", TabelaLinhas);
                InstrucaoSql.AppendLine("Inner Join TabIva With (NoLock) on TabIva.Codigo = MovProduto.IvaTabela");
                InstrucaoSql.AppendFormat("Inner Join {0} as ImpostosMovProduto  With (NoLock) \r\n", TabelaImpostosLinhas);
                InstrucaoSql.AppendLine("    on ImpostosMovProduto.Tipo = MovProduto.Tipo");
                InstrucaoSql.AppendLine("    and ImpostosMovProduto.Numero = MovProduto.Numero");
                InstrucaoSql.AppendLine("    and ImpostosMovProduto.Ano = MovProduto.Ano");
                InstrucaoSql.AppendLine("    and ImpostosMovProduto.Produto  = MovProduto.Codigo");
                InstrucaoSql.AppendLine("    and ImpostosMovProduto.Identifica = MovProduto.Identifica");
                // Inner joins drop lines whose tax row has no VAT table match or no exemption
                // reason match, so those lines add nothing.
                InstrucaoSql.AppendLine("Inner Join TabMotivosIseIva on TabMotivosIseIva.Codigo = ImpostosMovProduto.MotivoIseIva");
                InstrucaoSql.AppendLine("Where MovProduto.Tipo = @Tipo and MovProduto.Numero=@Numero and MovProduto.Ano = @Ano ");
                // Only tax rows with an empty TabIVA are included. Rows tied to a VAT table are
                // already covered by the header slots.
                InstrucaoSql.AppendLine("and ImpostosMovProduto.TabIVA = ''");
                cmd.CommandText = InstrucaoSql.ToString();
                DtrDados = cmd.ExecuteReader();
                while (DtrDados.Read())
                {
                    // Reason M99 adds the tax amount to L. Otherwise the amount goes to the exempt
                    // slot of the line's region block.
                    if (DtrDados["MotivoIse"].ToString().Equals("M99"))
                    {
                        ValorCampo[32] = drDecimal(ValorCampo[32]) + drDecimal(DtrDados["Imposto"]);
                    }
                    else
                    {
                        for (TaxCountryRegionId = 0; TaxCountryRegionId < TaxCountryRegionPos.Length; TaxCountryRegionId++)
                        {
                            if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(DtrDados["Saft_TaxCountryRegion"].ToString()))
                                break;
                            else if (ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]].ToString().Equals(""))
                            {
                                ValorCampo[TaxCountryRegionPos[TaxCountryRegionId]] = DtrDados["Saft_TaxCountryRegion"].ToString();
                                break;
                            }
                        }
                        // The amount is dropped when no region block is free.
                        if (TaxCountryRegionId < TaxCountryRegionPos.Length)
                            ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1] = drDecimal(ValorCampo[TaxCountryRegionPos[TaxCountryRegionId] + 1]) + drDecimal(DtrDados["Imposto"]);
                    }
                }
                DtrDados.Close();
                DtrDados.Dispose();
            }
            // The command is disposed only after the last query that uses it.
            cmd.Dispose();

            // Builds the output in field order. Each included field is written as "Code:value",
            // with "*" between fields, e.g. "A:…*B:…*…*R:…".
            for (i = 0; i < Campos.Length; i++)
            {
                // Reset for each field, since the variable still holds the fallback flag from
                // above.
                CampoValido = false;
                if (MostraCampoQdoZero[i])
                {
                    CampoValido = true;
                }
                else
                {
                    // A numeric field is included only when non-zero. A text field is included
                    // only when not blank after Trim.
                    if (ValorCampo[i].GetType() == typeof(decimal) || ValorCampo[i].GetType() == typeof(int))
                    {
                        if (drDecimal(ValorCampo[i]) != 0)
                        {
                            CampoValido = true;
                        }
                    }
                    else
                    {
                        if (ValorCampo[i].ToString().Trim().Length > 0)
                        {
                            CampoValido = true;
                        }
                    }
                }
                if (CampoValido)
                {
                    if (VarOut.Length > 0)
                        VarOut.Append("*");
                    // Numbers go through FDNum1 with 2 decimals. Text, including region codes and
                    // field S, is written as is.
                    if (ValorCampo[i].GetType() == typeof(decimal) || ValorCampo[i].GetType() == typeof(int))
                        VarOut.AppendFormat("{0}:{1}", Campos[i], FDNum1(drDecimal(ValorCampo[i]), 2));
                    else
                        VarOut.AppendFormat("{0}:{1}", Campos[i], ValorCampo[i].ToString());
                }
            }


            // Always non-empty here, because fields A to I1 are always included.
            return VarOut.ToString();
        }
    }
}
