/*
 * Tests the closing of a table's open lines into a signed document through the FechaDocCli and
 * FechaDocCli2 service calls, and the QR code text built by MainMod.QRCode_Create and checked by
 * MainMod.QRCode_Check. Empresa builds a new database per test with series FS1, a freshly
 * generated RSA signing key and two open lines on table M1 written by Linha. Fecha then calls the
 * service with fixed arguments, and each test reads the database afterwards through Conta or
 * Escalar. Successful closes must number, total, sign and store the document; refused closes must
 * leave the open lines, the document table and the series counter exactly as they were.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using MelneFen;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// Closing a table's open lines into a document (FechaDocCli, FechaDocCli2) and the QR code it
    /// gets, against the SQL Server stand-in.
    /// </summary>
    public class FechoDocumentoTests
    {
        private readonly SqlEmTeste m_sql = SqlEmTeste.Instancia;
        /// <summary>
        /// The series is set up for the current year because the close dates the document today; a
        /// fixed year would not match the series rows.
        /// </summary>
        private readonly string m_ano = DateTime.Now.ToString("yyyy");

        /// <summary>
        /// A company with series FS1 (class FS, last number 7 this year, AT code JFJ3K4ZX), a signing
        /// key, user 01 and table M1 with two open lines: 2 x 10,00 at 23% and 1 x 5,00 at 6%.
        /// </summary>
        private string Empresa(decimal preco, out RSAParameters chave)
        {
            // Totals with preco 10: P1 2 x 10 = 20.00 at 23% gives 4.60, P2 1 x 5 = 5.00 at 6%
            // gives 0.30, so the document is 25.00 + 4.90 = 29.90; with preco 50 it is 125.00 +
            // 24.50 = 149.50.
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Insert Into ParamGeral (CasaDec, CasaDecPreco, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE, FormulaCalcCambioB, ContribuinteEmpresa, MoradaEmpresa, PaisEmpresa) " +
                "Values (2, 2, 'E', '', '', 'PT', '56101', 0, '500000000', 'Rua A', 'PT')");
            m_sql.Executa(db, "Insert Into ParamGeralDiv (QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode) Values ('2023', '2022')");
            // Inserts the Actualiza row that the close reads its Versao from.
            m_sql.Executa(db, "Insert Into Actualiza (Versao) Values ('000100020003')");
            m_sql.Executa(db, "Insert Into UtilConfGeral (Utilizador, ClientesDiv, Caixa, GuiaTransp, PermiteDocZero) Values ('01', 'M1£', '01', '', 0)");
            m_sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, Contribuinte, Diversos, FormulaIva, CondPag, PagaComo) Values ('M1', 'Mesa 1', '999999990', '1', 0, 0, 'N')");
            m_sql.Executa(db, "Insert Into TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, GuiaTransp, AutoFacturacao, SAFT_DocResumo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, PedeSujeitoPassivo, UltimoNumero, AnoUltimoNumero) " +
                "Values ('FS1', 'Fatura simplificada', 'FC', 'FS', 0, 0, 0, 'S+', 'S+', 'NA', 'S-', 0, 7, @Ano)", "@Ano", m_ano);
            m_sql.Executa(db, "Insert Into TabTipoMovSeriesAT (Tipo, Ano, CodigoValidaAT, Considera_MB, Considera_IBAN, IBAN) Values ('FS1', @Ano, 'JFJ3K4ZX', 0, 0, '')", "@Ano", m_ano);
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Incluido, MotivoIseIva, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('1', 0, '', 'IVA', 'PT', 'RED', 0)");
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Incluido, MotivoIseIva, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('3', 0, '', 'IVA', 'PT', 'NOR', 0)");
            // A new 1024-bit key per run; the private parameters are returned through chave so a
            // test can verify the stored signature with the public part.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                chave = rsa.ExportParameters(true);
            }
            // Each RSA parameter is stored as Base64 text in its own column of ChaveAssinatura.
            m_sql.Executa(db, "Insert Into ChaveAssinatura (Versao, Modulus, Exponent, P, Q, DP, DQ, InverseQ, D) Values (2, @M, @E, @P, @Q, @DP, @DQ, @IQ, @D)",
                "@M", Convert.ToBase64String(chave.Modulus), "@E", Convert.ToBase64String(chave.Exponent), "@P", Convert.ToBase64String(chave.P),
                "@Q", Convert.ToBase64String(chave.Q), "@DP", Convert.ToBase64String(chave.DP), "@DQ", Convert.ToBase64String(chave.DQ),
                "@IQ", Convert.ToBase64String(chave.InverseQ), "@D", Convert.ToBase64String(chave.D));
            // P1 uses table '3' (NOR) and P2 table '1' (RED), which decides the QR slots I7/I8 and
            // I3/I4 asserted later.
            Linha(db, "P1", 2, preco, "3", 23);
            Linha(db, "P2", 1, preco / 2, "1", 6);
            return db;
        }

        private void Linha(string db, string codigo, decimal quant, decimal preco, string tabIva, decimal taxa)
        {
            // ValorIva is rounded to 2 decimals; for P1 at 10 the line is 20 * 23 / 100 = 4.60.
            decimal iliq = quant * preco;
            // Type 'TAL', empty Numero, Ano and Data, Fechado 'N' and Terceiro 'M1' mark the row
            // as an open line of table M1; Identifica is a new GUID so each line is distinct.
            m_sql.Executa(db, "Insert Into MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Preco, QuantNormal, IvaTabela, IvaTaxa, ValorIva, ValorIliq, TotalDesconto, " +
                "Terceiro, CliFor, Vendedor, AfectaCli, Fechado, Utilizador, Identifica, IncidIRS, ValorIRS) " +
                "Values (@Codigo, @Codigo, 'TAL', '', '', '', @Preco, @Quant, @Tab, @Taxa, @Iva, @Iliq, 0, 'M1', 'C', '01', 'S+', 'N', '01', @Id, 0, 0)",
                "@Codigo", codigo, "@Preco", preco, "@Quant", quant, "@Tab", tabIva, "@Taxa", taxa,
                "@Iva", Math.Round(iliq * taxa / 100, 2), "@Iliq", iliq, "@Id", Guid.NewGuid().ToString());
        }

        private int Conta(string db, string sql)
        {
            // The scalar is converted with Convert.ToInt32, so counts and numeric columns can both
            // be read as int.
            return Convert.ToInt32(m_sql.Escalar(db, sql));
        }

        private static string Fecha(IMelneFen cliente, string db, string cliFecha = "")
        {
            // Closes table M1 with series FS1 for user 01; cliFecha names the customer the
            // document goes to, and the token "<@rn>" in the observation is stored as a CRLF line
            // break.
            return cliente.FechaDocCli(SqlEmTeste.Instancia.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "chave-pad", "FS1", "01", "M1", cliFecha,
                "", "", "", "", "", "", "", "", "PT", "", "0", "Sem<@rn>cebola", "", "0");
        }

        [Fact]
        public void FechaDocCliNumeraAssinaEGravaODocumento()
        {
            RSAParameters chave;
            string db = Empresa(10m, out chave);
            // The previous document 7 carries the hash "HASHANTERIOR", which the new document's
            // signed string must chain to.
            m_sql.Executa(db, "Insert Into MovCliente (Tipo, Numero, Ano, Data, Hash) Values ('FS1', '7', @Ano, @Data, 'HASHANTERIOR')",
                "@Ano", m_ano, "@Data", m_ano + "-01-01");
            string ret;
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // The service is disposed before the database is read, so all checks below see the
                // committed state.
                ret = Fecha(s.Cliente, db);
            }
            string hoje = DateTime.Now.ToString("yyyy-MM-dd");
            // A successful close answers "series;number;date", here number 8 after the previous 7.
            Assert.Equal(string.Format("FS1;8;{0}", hoje), ret);

            using (SqlConnection c = m_sql.Abre(db))
            {
                SqlCommand cmd = new SqlCommand("Select * from MovCliente Where Tipo='FS1' and Numero='8'", c);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    Assert.True(dr.Read());
                    Assert.Equal(29.90m, (decimal)dr["TotalDoc"]);
                    Assert.Equal(25.00m, (decimal)dr["Valor"]);
                    Assert.Equal(4.90m, (decimal)dr["Iva"]);
                    Assert.Equal("Sem\r\ncebola", dr["Observa"]);
                    // NumDocAT is the class FS, then the series code followed by the year, then
                    // "/" and the number.
                    string numDocAT = string.Format("FS FS1{0}/8", m_ano);
                    Assert.Equal(numDocAT, dr["NumDocAT"]);
                    Assert.Equal("JFJ3K4ZX-8", dr["ATCUD"]);
                    Assert.Equal(2, Convert.ToInt32(dr["HashControl"]));

                    string hash = dr["Hash"].ToString();
                    // The signed text is date; DataSys in ISO form; NumDocAT; total with two
                    // decimals; previous hash, and the signature is verified over its Windows-1252
                    // bytes with SHA1.
                    string assinado = string.Format("{0};{1:yyyy-MM-ddTHH:mm:ss};{2};29.90;HASHANTERIOR", hoje, (DateTime)dr["DataSys"], numDocAT);
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(chave);
                        Assert.True(rsa.VerifyData(Encoding.GetEncoding(1252).GetBytes(assinado), "SHA1", Convert.FromBase64String(hash)));
                    }
                    // The four characters at positions 0, 10, 21 and 30 of the stored hash head
                    // the certification note and fill the QR field Q.
                    string car = string.Concat(hash[0], hash[10], hash[21], hash[30]);
                    Assert.StartsWith(car + "-Processado por programa certificado", dr["NotaCertificacao"].ToString());
                    // The QR text holds the VAT numbers, document class, date without dashes,
                    // NumDocAT and ATCUD, then the RED and NOR blocks 5.00/0.30 and 20.00/4.60,
                    // total VAT 4.90 and total 29.90.
                    Assert.Equal(string.Format("A:500000000*B:999999990*C:PT*D:FS*E:N*F:{0}*G:{1}*H:JFJ3K4ZX-8*I1:PT*I3:5.00*I4:0.30*I7:20.00*I8:4.60*N:4.90*O:29.90*Q:{2}*R:1458",
                        hoje.Replace("-", ""), numDocAT, car), dr["QRCode"]);
                    Assert.Equal(64, dr["Hash_Elsif"].ToString().Length);
                }
            }
            // The series counter moves from 7 to 8 together with the document.
            Assert.Equal(8, Conta(db, "Select UltimoNumero from TabTipoMov Where Codigo='FS1'"));
            // Both open lines are marked closed and renumbered onto FS1 8 instead of being copied.
            Assert.Equal(2, Conta(db, "Select Count(*) from MovProduto Where Fechado='S' and Tipo='FS1' and Numero='8'"));
            // The series affects the cash register ('S+'), so a cash movement with the full 29.90
            // is written.
            Assert.Equal(29.90m, (decimal)m_sql.Escalar(db, "Select ValorTotal from MovCaixa Where Tipo='FS1' and Numero='8'"));
            // The test expects tmp in lockfaccli to read 0 once the close has finished.
            Assert.Equal(0, Conta(db, "Select tmp from lockfaccli"));
            // Checking the closed document again keeps its stored QR code and succeeds.
            using (SqlConnection c = m_sql.Abre(db))
            {
                string msg = "";
                // msg receives QRCode_Check's explanation and is shown if the check fails.
                Assert.True(MainMod.QRCode_Check("FS1", "8", m_ano, c, null, false, ref msg), msg);
            }
        }

        /// <summary>
        /// Every case must fail before anything is written, so the lines stay open and no document
        /// 8 exists.
        /// </summary>
        [Theory]
        [InlineData("zero", "exp_Total Documento Igual a Zero!")]
        [InlineData("data", "exp_Data inválida")]
        [InlineData("classificacao", "exp_Documentos sem classificação para SAF-T PT")]
        [InlineData("limite", "exp_O total da fatura simplificada não pode passar de 100")]
        public void FechaDocCliRecusaSemTocarNasLinhas(string caso, string esperado)
        {
            RSAParameters chave;
            // Price 0 gives a zero total, price 50 gives 149.50 for the limit case, and all other
            // cases use the usual 10.
            string db = Empresa(caso == "zero" ? 0m : caso == "limite" ? 50m : 10m, out chave);
            if (caso == "data")
            {
                // A document already dated in the future: today's date would break the order.
                m_sql.Executa(db, "Insert Into MovCliente (Tipo, Numero, Ano, Data) Values ('FS1', '7', @Ano, '2999-01-01')", "@Ano", m_ano);
            }
            if (caso == "classificacao")
            {
                // Clearing the SAF-T classification of every movement type makes the series
                // unclassified.
                m_sql.Executa(db, "Update TabTipoMov Set TipoMovClassifica=''");
            }
            if (caso == "limite")
            {
                // 149,50 closed to C2, a VAT taxable person: its simplified invoice stops at 100,00.
                m_sql.Executa(db, "Update TabTipoMov Set PedeSujeitoPassivo=1");
                // C2 is flagged SujeitoPassivo, and the series has PedeSujeitoPassivo on, so the
                // 149.50 document for C2 is refused.
                m_sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, Contribuinte, Diversos, FormulaIva, CondPag, PagaComo, SujeitoPassivo) Values ('C2', 'Cliente 2', '123456789', '0', 0, 0, 'N', 1)");
            }
            string ret;
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                ret = Fecha(s.Cliente, db, caso == "limite" ? "C2" : "");
            }
            // StartsWith lets the service add detail after the expected message.
            Assert.StartsWith(esperado, ret);
            Assert.Equal(2, Conta(db, "Select Count(*) from MovProduto Where Fechado='N' and Tipo='TAL' and Terceiro='M1'"));
            Assert.Equal(0, Conta(db, "Select Count(*) from MovCliente Where Numero='8'"));
            // The counter stays at 7, so a refused close must not use up a number.
            Assert.Equal(7, Conta(db, "Select UltimoNumero from TabTipoMov Where Codigo='FS1'"));
        }

        /// <summary>
        /// The user's guide series: the open lines are copied to the closing customer C2, whose
        /// Impostos "IEC;ISB" apply both taxes of each product (0,50 and 0,20 a unit, outside VAT);
        /// the document's tax summary has one row per code.
        /// </summary>
        [Fact]
        public void FechaDocCliEmGuiaCopiaAsLinhasParaOClienteDoFecho()
        {
            RSAParameters chave;
            string db = Empresa(10m, out chave);
            // Setting the user's GuiaTransp to FS1 makes the close copy the lines instead of
            // moving them.
            m_sql.Executa(db, "Update UtilConfGeral Set GuiaTransp='FS1'");
            m_sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, Contribuinte, Diversos, FormulaIva, CondPag, PagaComo, Impostos, DecIvaLin, DecIvaGeral) Values ('C2', 'Cliente 2', '123456789', '0', 0, 0, 'N', 'IEC;ISB', 2, 2)");
            foreach (string produto in new[] { "P1", "P2" })
            {
                m_sql.Executa(db, "Insert Into ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA) Values (@P, 'IEC', 0.5, 0)", "@P", produto);
                // Each product gets both taxes; with 3 units in all, IEC gives 3 x 0.50 = 1.50 and
                // ISB 3 x 0.20 = 0.60.
                m_sql.Executa(db, "Insert Into ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA) Values (@P, 'ISB', 0.2, 0)", "@P", produto);
            }
            string ret;
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                ret = Fecha(s.Cliente, db, "C2");
            }
            Assert.Equal(string.Format("FS1;8;{0}", DateTime.Now.ToString("yyyy-MM-dd")), ret);
            // 29.90 from the lines plus 1.50 and 0.60 of the taxes outside VAT gives 32.00, stored
            // under customer C2.
            Assert.Equal(32.00m, (decimal)m_sql.Escalar(db, "Select TotalDoc from MovCliente Where Tipo='FS1' and Numero='8' and Codigo='C2'"));
            Assert.Equal(2, Conta(db, "Select Count(*) from MovProduto Where Fechado='S' and Numero='8' and Terceiro='C2'"));
            // The table's original lines are still open on M1, which proves they were copied and
            // not moved.
            Assert.Equal(2, Conta(db, "Select Count(*) from MovProduto Where Fechado='N' and Tipo='TAL' and Terceiro='M1'"));
            // One summary row per tax code, not per line, so two rows for four line taxes.
            Assert.Equal(2, Conta(db, "Select Count(*) from ImpostosMovTerceiro Where Tipo='FS1' and Numero='8'"));
            Assert.Equal(1.50m, (decimal)m_sql.Escalar(db, "Select Imposto from ImpostosMovTerceiro Where Numero='8' and CodigoImposto='IEC'"));
            Assert.Equal(0.60m, (decimal)m_sql.Escalar(db, "Select Imposto from ImpostosMovTerceiro Where Numero='8' and CodigoImposto='ISB'"));
        }

        [Fact]
        public void FechaDocCli2TerminaNaLicenca()
        {
            RSAParameters chave;
            string db = Empresa(10m, out chave);
            string ret;
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                ret = s.Cliente.FechaDocCli2(m_sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "chave-pad", "FS1", "01", "M1", "",
                    "", "", "", "", "", "", "", "", "PT", "", "0", "", "N1:2;N2:1;", "0", "0", "0", "");
            }
            // The licence read fails, so the call returns this message and neither the lines nor
            // MovCliente change.
            Assert.Equal("exp_Falha na Leitura do Licenciamento.", ret);
            Assert.Equal(2, Conta(db, "Select Count(*) from MovProduto Where Fechado='N'"));
            Assert.Equal(0, Conta(db, "Select Count(*) from MovCliente"));
        }

        /// <summary>
        /// QRCode_Create on a document whose VAT groups are given as table codes: A (PT-AC, 16%,
        /// base 100), M (PT-MA, 5%, base 50), 3 (PT, 23%, base 10), E (PT, exempt, base 40). Each
        /// region takes the next block (I, J, K); rates fill their slots; the optional fields are
        /// left out when zero, while N and O always show.
        /// </summary>
        [Theory]
        [InlineData("A;M;3", "I1:PT-AC*I7:100.00*I8:16.00*J1:PT-MA*J3:50.00*J4:2.50*K1:PT*K7:10.00*K8:2.30*N:20.80*O:180.80")]
        [InlineData("E", "I1:PT*I2:40.00*N:0.00*O:40.00")]
        public void QRCodeMostraRegioesECamposNaoNulos(string tabelas, string esperado)
        {
            // Each group writes slot i + 1 of MovCliente, and the document totals are the sums
            // built in the loop.
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Insert Into TabTipoMov (Codigo, Modulo, TipoMovClassifica, AutoFacturacao, SAFT_DocResumo) Values ('FT1', 'CL', 'FT', 0, 0)");
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('A', 'IVA', 'PT-AC', 'NOR', 0)");
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('M', 'IVA', 'PT-MA', 'RED', 0)");
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('3', 'IVA', 'PT', 'NOR', 0)");
            m_sql.Executa(db, "Insert Into TabIva (Codigo, Saft_TaxType, Saft_TaxCountryRegion, Saft_TaxCode, QRCode_EnquadraIvaNaoSuj) Values ('E', 'IVA', 'PT', 'ISE', 0)");
            m_sql.Executa(db, "Insert Into TabMotivosIseIva (Codigo, MotivoOficial) Values ('M07', 'M07')");
            m_sql.Executa(db, "Insert Into MovCliente (Tipo, Numero, Ano, Data, Estado, NumDocAT, Contribuinte, Pais, Hash, TipoMovClassifica, ATCUD, ValorIRS, ImpSelo) " +
                "Values ('FT1', '1', '2024', '2024-03-05', 'N', 'FT FT12024/1', '123456789', 'PT', '0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'FT', 'ABCD-1', 0, 0)");
            decimal iva = 0, valor = 0;
            string[] codigos = tabelas.Split(';');
            for (int i = 0; i < codigos.Length; i++)
            {
                // Rates and bases come from the code: A 16% on 100, M 5% on 50, 3 23% on 10, and E
                // 0% on 40 with exemption reason M07.
                decimal taxa = codigos[i] == "A" ? 16 : codigos[i] == "M" ? 5 : codigos[i] == "3" ? 23 : 0;
                decimal baseIva = codigos[i] == "A" ? 100 : codigos[i] == "M" ? 50 : codigos[i] == "3" ? 10 : 40;
                m_sql.Executa(db, string.Format("Update MovCliente Set TabIva{0}=@Tab, TaxIva{0}=@Taxa, Valor{0}=@Base, Desconto{0}=0, ValIva{0}=@Iva, TabIva{0}MotivoIse=@Motivo", i + 1),
                    "@Tab", codigos[i], "@Taxa", taxa, "@Base", baseIva, "@Iva", baseIva * taxa / 100, "@Motivo", taxa == 0 ? "M07" : "");
                iva += baseIva * taxa / 100;
                valor += baseIva;
            }
            // For "A;M;3" VAT is 16 + 2.5 + 2.3 = 20.80 and the total 160 + 20.80 = 180.80; for
            // "E" both VAT and total follow from the exempt 40.
            m_sql.Executa(db, "Update MovCliente Set Iva=@Iva, Valor=@Valor, Desconto=0, TotalDoc=@Total", "@Iva", iva, "@Valor", valor, "@Total", valor + iva);

            string qr;
            using (SqlConnection c = m_sql.Abre(db))
            {
                // The second argument to QRCode_Create is null, and the document is read back from
                // MovCliente by series, number and year.
                qr = MainMod.QRCode_Create(c, null, "FT1", "1", "2024", "CL", 0, 0, "", "N", "MovCliente", 0, "500000000", "2022", "", "");
            }
            // Q:0ALU takes the hash characters at positions 0, 10, 21 and 30 of
            // "0123456789ABC...", the same rule used for the certification note.
            Assert.Equal("A:500000000*B:123456789*C:PT*D:FT*E:N*F:20240305*G:FT FT12024/1*H:ABCD-1*" + esperado + "*Q:0ALU*R:1458", qr);
        }
    }
}
