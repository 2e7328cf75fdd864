/*
 * Tests two SOAP exports of the service, SQLToSQLite and GetTabelas, which copy rows from a
 * freshly created SQL Server database into an SQLite file. Each test first seeds a database
 * through SqlEmTeste.Instancia, then calls the export through a ServicoEmTeste client inside a
 * using block, and finally opens the resulting file and checks it with scalar queries. SQLToSQLite
 * writes its file into the service folder and answers with the file name and size. GetTabelas
 * answers with the whole file as Base64, which AbreBase64 writes to disk and opens. Error replies
 * are plain strings beginning with "exp_".
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The exports for the pads, SQLToSQLite and GetTabelas, over SOAP against the SQL Server stand-in.
    /// </summary>
    public class ExportacoesTests
    {
        /// <summary>
        /// Runs one query and returns the first column of the first row as the raw provider object,
        /// so callers compare against long, string, double or DBNull.Value exactly as SQLite
        /// returns them.
        /// </summary>
        private static object Valor(SQLiteConnection c, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, c))
            {
                return cmd.ExecuteScalar();
            }
        }

        private static Image Imagem(SQLiteConnection c, string sql)
        {
            // The column is cast to byte[] before decoding, so a NULL or non-blob value fails here
            // with a cast exception rather than an image error.
            return Image.FromStream(new MemoryStream((byte[])Valor(c, sql)));
        }

        /// <summary>
        /// The Base64 file of GetTabelas written to a temporary file, opened.
        /// </summary>
        private static SQLiteConnection AbreBase64(string base64, string ficheiro)
        {
            // Service errors come back as text starting with "exp_"; asserting here shows that
            // text as the failure message instead of a confusing Base64 decoding exception on the
            // next line.
            Assert.False(base64.StartsWith("exp_"), base64);
            File.WriteAllBytes(ficheiro, Convert.FromBase64String(base64));
            // The connection is returned open and the caller owns it, so each test wraps the
            // result in a using block.
            SQLiteConnection c = new SQLiteConnection(string.Format("Data Source={0}", ficheiro));
            c.Open();
            return c;
        }

        [Fact]
        public void SQLToSQLiteGravaUtilizadoresProdutosClientesEMesasComImagens()
        {
            SqlEmTeste sql = SqlEmTeste.Instancia;
            // Each test gets its own new database, so the rows inserted below are the only data
            // the export sees.
            string db = sql.NovaBase();
            sql.Executa(db, "Insert Into ParamGeral (NomeEmpresa, CasaDec) Values (@Nome, 2)", "@Nome", "Empresa");
            sql.Executa(db, "Insert Into Utilizador (Codigo, Login) Values ('01', 'admin')");
            // The user's ClientesDiv list holds M01 and M02 separated by '£'; the export is
            // expected to split it into UtilConfGeralCliDiv rows, with M02 at Ordem 1.
            sql.Executa(db, "Insert Into UtilConfGeral (Utilizador, ClientesDiv) Values ('01', @Lista)", "@Lista", "M01£M02£");
            sql.Executa(db, "Insert Into TabSituacao (Codigo, Descricao, Movimenta) Values ('1', 'Activo', 1)");
            sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, Situacao, Diversos) Values ('M01', 'Mesa 1', '1', '1')");
            sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, Situacao, Diversos) Values ('M02', 'Mesa 2', '1', '1')");
            sql.Executa(db, "Insert Into Produtos (Codigo, Descricao, TipoProduto) Values ('P1', 'Café', 'N')");
            sql.Executa(db, "Insert Into TabGrupoPro (Codigo, Descricao) Values ('G1', 'Bebidas')");
            sql.Executa(db, "Insert Into TabPais (Codigo, Descricao) Values ('PT', 'Portugal')");

            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // The reply has the form "name|size": r[0] is a file name relative to the service
                // folder and r[1] its length in bytes as text, both checked below.
                string[] r = s.Cliente.SQLToSQLite("142536", sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "120", "1", "0").Split('|');
                string ficheiro = Path.Combine(s.Pasta, r[0]);
                // Comparing against the real file length proves the reported size matches what was
                // written to disk.
                Assert.Equal(new FileInfo(ficheiro).Length.ToString(), r[1]);
                using (SQLiteConnection c = new SQLiteConnection(string.Format("Data Source={0}", ficheiro)))
                {
                    c.Open();
                    Assert.Equal("Empresa", Valor(c, "Select NomeEmpresa From ParamGeral"));
                    // Login is read from UtilConfGeral even though it was inserted into
                    // Utilizador, so the export joins the user row into the user settings table.
                    Assert.Equal("admin", Valor(c, "Select Login From UtilConfGeral Where Utilizador='01'"));
                    Assert.Equal("M02", Valor(c, "Select Cliente From UtilConfGeralCliDiv Where Ordem=1"));
                    // The 120-pixel width matches the "120" argument passed to SQLToSQLite.
                    Assert.Equal(120, Imagem(c, "Select FotoHi From UtilConfGeral").Width);
                    Assert.Equal("Mesa 1", Valor(c, "Select Descricao From Clientes Where Codigo='M01'"));
                    // Both tables get consecutive Ordem values 1 and 2; group_concat over the
                    // ordered subquery turns them into "1,2".
                    Assert.Equal("1,2", Valor(c, "Select group_concat(Ordem) From (Select Ordem From Clientes Order By Ordem)"));
                    // A product without a photo gets a drawn button with its description.
                    Assert.Equal(0L, Valor(c, "Select PoeCaption From Produtos Where Codigo='P1'"));
                    Assert.Equal(120, Imagem(c, "Select LvwImgHi From Produtos Where Codigo='P1'").Height);
                    // The group image is expected at 240 pixels wide, twice the 120 used for user
                    // and product images.
                    Assert.Equal(240, Imagem(c, "Select Img From TabGrupoPro Where Codigo='G1'").Width);
                    // Country rows get no image at all, so the Img column is NULL rather than a
                    // drawn button.
                    Assert.Equal(DBNull.Value, Valor(c, "Select Img From TabPais"));
                    // The table (mesa) images: free, open, with reservation and cashier overlays.
                    Assert.Equal(6L, Valor(c, "Select Count(*) From ImgAux Where Chave Like 'M%'"));
                    // MORC is one of the six M-keyed images counted above and must also use the
                    // 120-pixel size.
                    Assert.Equal(120, Imagem(c, "Select ImgHi From ImgAux Where Chave='MORC'").Width);
                }
            }
        }

        [Fact]
        public void SQLToSQLiteRecusaOutraChave()
        {
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // The only difference from the successful call is the first argument, "142537"
                // instead of "142536"; the service rejects it with "exp_invalid" before touching
                // the database, so the other arguments can be dummies.
                Assert.Equal("exp_invalid", s.Cliente.SQLToSQLite("142537", SqlEmTeste.Instancia.Servidor, "x", "sa", "", "", "", ""));
            }
        }

        [Fact]
        public void GetTabelasDevolveODocumentoPedido()
        {
            SqlEmTeste sql = SqlEmTeste.Instancia;
            string db = sql.NovaBase();
            sql.Executa(db, "Insert Into TabTipoMov (Codigo, Descricao) Values ('FS', 'Fatura simplificada')");
            sql.Executa(db, "Insert Into TabPostal (Codigo, Descricao) Values ('1000-001', 'Lisboa')");
            // Documents 7 and 8 are otherwise identical, so the filter Numero=7 below is the only
            // thing that keeps document 8 out of the export.
            foreach (string numero in new string[] { "7", "8" })
            {
                sql.Executa(db, "Insert Into MovCliente (Tipo, Numero, Ano, Data, Codigo, Descricao, CodPostal, Tabiva1, TotalDoc, DataSys) " +
                    "Values ('FS', @Numero, '2024', '2024-03-05', 'M01', 'Mesa 1', '1000-001', 'N', 12.3, @DataSys)",
                    "@Numero", numero, "@DataSys", new DateTime(2024, 3, 5, 9, 7, 3));
                sql.Executa(db, "Insert Into MovProduto (Tipo, Numero, Ano, Data, Codigo, Descricao, QuantNormal, PrecoAplicado, ValorIliq, " +
                    "TotalDesconto, ValorIva, ValorIRS, Fechado, CliFor, Terceiro, Identifica) " +
                    "Values ('FS', @Numero, '2024', '2024-03-05', 'P1', 'Café', 2, 5, 10, 0, 2.3, 0, 'S', 'C', 'M01', @Identifica)",
                    "@Numero", numero, "@Identifica", "L" + numero);
            }
            // A second line of document 7 without prices or taxes, used to check that OutImpLinha
            // comes out empty rather than NULL.
            sql.Executa(db, "Insert Into MovProduto (Tipo, Numero, Ano, Data, Codigo, Descricao, QuantNormal, Fechado, CliFor, Terceiro, Identifica) " +
                "Values ('FS', '7', '2024', '2024-03-05', 'P2', 'Água', 1, 'S', 'C', 'M01', 'L7b')");
            // The ECO tax of 0.5 belongs only to line L7 through Identifica.
            sql.Executa(db, "Insert Into ImpostosMovProduto (Tipo, Numero, Ano, Identifica, CodigoImposto, Imposto, Processa) " +
                "Values ('FS', '7', '2024', 'L7', 'ECO', 0.5, 'S')");

            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // The table list ends with ';' and the filter holds four field=value pairs joined
                // by ';'; only rows of document FS 7 dated 2024-03-05 that are closed ('S') should
                // be copied.
                string r = s.Cliente.GetTabelas(sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "MovCliente;MovProduto;",
                    "Tipo=FS;Numero=7;Data=2024-03-05;Fechado=S", "1", 0);
                using (SQLiteConnection c = AbreBase64(r, Path.Combine(s.Pasta, "tabelas.db3")))
                {
                    Assert.Equal(1L, Valor(c, "Select Count(*) From MovCliente"));
                    // CodPostalDesc is not a MovCliente column in the source; it is filled from
                    // TabPostal, so '1000-001' becomes "Lisboa".
                    Assert.Equal("Lisboa", Valor(c, "Select CodPostalDesc From MovCliente Where Numero='7'"));
                    Assert.Equal("N", Valor(c, "Select Tabiva1 From MovCliente"));
                    // DataSys is written as text in the "yyyy-MM-dd HH:mm:ss" form, so the
                    // DateTime 09:07:03 inserted above reads back as this exact string.
                    Assert.Equal("2024-03-05 09:07:03", Valor(c, "Select DataSys From MovCliente"));
                    // Both lines of document 7, L7 and L7b, are exported, while the two lines of
                    // document 8 are filtered out.
                    Assert.Equal(2L, Valor(c, "Select Count(*) From MovProduto Where Numero='7'"));
                    // 12.3 equals ValorIliq 10 plus ValorIva 2.3 of line L7, compared with a
                    // precision of 6 decimal places because SQLite returns a double.
                    Assert.Equal(12.3, (double)Valor(c, "Select TotalLinha From MovProduto Where Identifica='L7'"), 6);
                    // The line's other taxes are prepared for printing.
                    Assert.Equal("ECO: 0.50", Valor(c, "Select OutImpLinha From MovProduto Where Identifica='L7'"));
                    // L7b has no rows in ImpostosMovProduto, so its tax text is an empty string.
                    Assert.Equal("", Valor(c, "Select OutImpLinha From MovProduto Where Identifica='L7b'"));
                }
            }
        }

        [Fact]
        public void GetTabelasDasLinhasAbertasSemLicencaNaoCopiaOsPagamentos()
        {
            SqlEmTeste sql = SqlEmTeste.Instancia;
            string db = sql.NovaBase();
            foreach (string cliente in new string[] { "M01", "M02" })
            {
                // Identifica is set to the client code so the exported rows can be told apart by
                // that column alone.
                sql.Executa(db, "Insert Into MovProduto (Tipo, Numero, Codigo, Descricao, QuantNormal, Fechado, CliFor, Terceiro, Identifica) " +
                    "Values ('', '', 'P1', 'Café', 1, 'N', 'C', @Cliente, @Cliente)", "@Cliente", cliente);
            }

            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // The table name and filter keys are lower case, and the filter "cliente=M02"
                // picks rows by Terceiro, so only M02's open line is expected.
                string r = s.Cliente.GetTabelas(sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "movproduto", "cliente=M02;fechado=N", "1", 1);
                using (SQLiteConnection c = AbreBase64(r, Path.Combine(s.Pasta, "tabelas.db3")))
                {
                    // Only one row survives the filter, so group_concat returns just "M02".
                    Assert.Equal("M02", Valor(c, "Select Group_Concat(Identifica) From MovProduto"));
                    // The licence stand-in refuses module MBA: the payment settings are not exported.
                    Assert.Equal(0L, Valor(c, "Select Count(*) From sqlite_master Where name='ECU4_EPagamentos_Configura'"));
                }
            }
        }

        [Fact]
        public void GetTabelasFiltraCodigosPostaisETomaAsImpressorasDoAno()
        {
            SqlEmTeste sql = SqlEmTeste.Instancia;
            string db = sql.NovaBase();
            // Of the three postal codes, only '1000-002' has code text 1000 and a description
            // containing "porto", so it is the only row expected in v_tabpostal.
            sql.Executa(db, "Insert Into TabPostal (Codigo, Descricao) Values ('1000-001', 'Lisboa'), ('1000-002', 'Porto Salvo'), ('4000-001', 'Porto')");
            // The first printer row takes Ano from the last four characters of the database name;
            // the second uses '1999' and must not be exported.
            sql.Executa(db, "Insert Into AlbeTorPrinters (MachineName, Printer, Ano) Values ('CAIXA1', 'Balcao', @Ano), ('CAIXA2', 'Cozinha', '1999')",
                "@Ano", db.Substring(db.Length - 4));

            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                // "printers" is requested while the source table is AlbeTorPrinters; the export is
                // expected to fill an SQLite table named Printers.
                string r = s.Cliente.GetTabelas(sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "v_tabpostal;printers",
                    "tabcodigo=1000;tabdescricao=porto", "", 0);
                using (SQLiteConnection c = AbreBase64(r, Path.Combine(s.Pasta, "tabelas.db3")))
                {
                    Assert.Equal("1000-002", Valor(c, "Select Group_Concat(Codigo) From v_tabpostal"));
                    // Concatenating machine and printer makes the assertion fail if the '1999' row
                    // is also copied.
                    Assert.Equal("CAIXA1/Balcao", Valor(c, "Select Group_Concat(MachineName || '/' || Printer) From Printers"));
                }
            }
        }
    }
}
