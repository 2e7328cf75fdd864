/*
 * Tests the kitchen and customer order panels by calling the running service over SOAP, each test
 * against a new database of its own. Each test fills the tables with Base and Pedido, then calls
 * the panel through the client of the class-wide ServicoEmTeste. Linhas then turns the Base64
 * reply into a temporary SQLite file and reads its HistoricoCopa rows. The tests check which
 * tickets came back and, through JaImprimiu, whether the call also changed the flags in the server
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The kitchen and customer panels over SOAP, against the SQL Server stand-in: the returned
    /// Base64 SQLite file must hold the HistoricoCopa rows the panel selects.
    /// </summary>
    public class PainelPedidosTests : IClassFixture<PainelPedidosTests.Servico>
    {
        /// <summary>One service for the class (a class fixture needs a single constructor).</summary>
        public sealed class Servico : ServicoEmTeste
        {
        }

        /// <summary>
        /// Started once by xUnit for the whole class and shared by every test, so each test keeps
        /// its rows apart by working in the database that its own Base call creates.
        /// </summary>
        private readonly ServicoEmTeste m_servico;
        private readonly SqlEmTeste m_sql = SqlEmTeste.Instancia;

        public PainelPedidosTests(Servico servico)
        {
            m_servico = servico;
        }

        // Products P1 (zone Z1) and P2 (zone Z2), tables 1, 11 and 21, user 01 serving tables 11 and 21.
        private string Base()
        {
            // Each call creates a new numbered database, so rows left by earlier tests are never
            // seen.
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Insert Into Produtos (Codigo, Descricao, Zona) Values ('P1', 'Bife', 'Z1')");
            m_sql.Executa(db, "Insert Into Produtos (Codigo, Descricao, Zona) Values ('P2', 'Cafe', 'Z2')");
            foreach (string mesa in new[] { "1", "11", "21" })
            {
                m_sql.Executa(db, "Insert Into Clientes (Codigo, Descricao, DescricaoOutra, Diversos) Values (@c, @d, '', '1')", "@c", mesa, "@d", "Mesa " + mesa);
            }
            m_sql.Executa(db, "Insert Into Utilizador (Codigo, Login) Values ('01', 'ana')");
            // Tables 11 and 21 are assigned to user 01, each code followed by the £ separator; the
            // delivery test shows that a ready ticket of table 1 is still left out.
            m_sql.Executa(db, "Insert Into UtilConfGeral (Utilizador, ClientesDiv) Values ('01', @l)", "@l", "11£21£");
            return db;
        }

        // One kitchen ticket of order numero and its order line; returns the ticket's NumRegisto.
        private int Pedido(string db, string produto, string mesa, string numero, string jaImprimiu, string disponivel, string entregue, string anulacao = "N")
        {
            // The Guid ties the MovProduto line to its ticket through IdentificaMovPro and is the
            // key used to read back the NumRegisto that the database generates.
            string id = Guid.NewGuid().ToString();
            m_sql.Executa(db, "Insert Into MovProduto (Codigo, Terceiro, CliFor, Identifica, Numero, Fechado) Values (@p, @m, 'C', @id, '', 'N')",
                "@p", produto, "@m", mesa, "@id", id);
            m_sql.Executa(db, "Insert Into HistoricoCopa (Produto, Descricao, Quantidade, Cliente, ObsLinha, Utilizador, DataSys, PodeImprimir, Anulacao, JaImprimiu, Disponivel, Entregue, IdentificaMovPro, DataSysDisponivel, DataSysAnulacao, DataPedido, NumeroPedido, HoraPedido) " +
                "Values (@p, 'Linha', 2, @m, '', '01', getDate(), 'S', @a, @j, @d, @e, @id, '', '', '2026-01-10', @n, '12:00')",
                "@p", produto, "@m", mesa, "@a", anulacao, "@j", jaImprimiu, "@d", disponivel, "@e", entregue, "@id", id, "@n", numero);
            return Convert.ToInt32(m_sql.Escalar(db, "Select NumRegisto From HistoricoCopa Where IdentificaMovPro=@id", "@id", id));
        }

        private string JaImprimiu(string db, int numRegisto)
        {
            // Reads the flag in the server database, showing whether the panel call itself marked
            // the ticket as printed.
            return m_sql.Escalar(db, "Select JaImprimiu From HistoricoCopa Where NumRegisto=@n", "@n", numRegisto).ToString();
        }

        // The returned file's HistoricoCopa rows, keyed by the server's NumRegisto.
        private static Dictionary<int, Dictionary<string, object>> Linhas(string base64)
        {
            // An "exp_" reply is error text, not Base64; asserting first puts that text in the
            // failure message instead of a format exception.
            Assert.False(base64.StartsWith("exp_"), base64);
            string ficheiro = Path.GetTempFileName();
            File.WriteAllBytes(ficheiro, Convert.FromBase64String(base64));
            Dictionary<int, Dictionary<string, object>> linhas = new Dictionary<int, Dictionary<string, object>>();
            using (SQLiteConnection c = new SQLiteConnection(string.Format("Data Source={0};", ficheiro)))
            {
                c.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("Select NumRegistoHC, Produto, CliDesc, UtilDesc, JaImprimiu, TodoPronto From HistoricoCopa", c))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Lookups such as "CliDesc" then succeed whatever letter case SQLite
                        // reports for the column name.
                        Dictionary<string, object> linha = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            linha[r.GetName(i)] = r.GetValue(i);
                        }
                        // NumRegistoHC carries the server's NumRegisto, so rows can be matched
                        // with the values Pedido returned.
                        linhas[Convert.ToInt32(linha["NumRegistoHC"])] = linha;
                    }
                }
            }
            File.Delete(ficheiro);
            return linhas;
        }

        [Fact]
        public void CozinhaDevolveAZonaPorEntregarEMarcaImpressas()
        {
            // For zone Z1 outside delivery mode, the expected rows are pronta, nova and soPronta;
            // outraZona is in zone Z2 and entregue is already delivered.
            string db = Base();
            int pronta = Pedido(db, "P1", "11", "0001", "S", "S", "N");
            int nova = Pedido(db, "P1", "11", "0001", "N", "N", "N");
            int outraZona = Pedido(db, "P2", "11", "0001", "N", "N", "N");
            int entregue = Pedido(db, "P1", "21", "0002", "S", "S", "S");
            int soPronta = Pedido(db, "P1", "21", "0003", "S", "S", "N");

            Dictionary<int, Dictionary<string, object>> linhas = Linhas(m_servico.Cliente.GetPainelPedidosCozinha(
                m_sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "Z1", false, "01"));

            // Sorted, because a dictionary's order is not part of its contract; the expected array
            // lists the tickets in the order they were created.
            Assert.Equal(new[] { pronta, nova, soPronta }, linhas.Keys.OrderBy(k => k));
            Assert.Equal("Mesa 11", linhas[nova]["CliDesc"]);
            Assert.Equal("ana", linhas[nova]["UtilDesc"]);
            Assert.Equal("S", linhas[nova]["JaImprimiu"]);
            Assert.Equal(0, Convert.ToInt32(linhas[pronta]["TodoPronto"]));
            Assert.Equal(1, Convert.ToInt32(linhas[soPronta]["TodoPronto"]));
            // The new ticket is marked as printed both in the reply and on the server, while the
            // other zone's ticket keeps N.
            Assert.Equal("S", JaImprimiu(db, nova));
            Assert.Equal("N", JaImprimiu(db, outraZona));
        }

        /// <summary>
        /// Of four tickets (printed P1, printed P2, unprinted P1, printed but cancelled P1), only
        /// printed tickets that are not cancelled return; an empty zone keeps both products.
        /// </summary>
        [Theory]
        [InlineData("", "P1 P2")]
        [InlineData("Z1", "P1")]
        public void ClienteDevolveAsImpressasNaoAnuladasDaZona(string zona, string produtos)
        {
            string db = Base();
            Pedido(db, "P1", "11", "0001", "S", "N", "N");
            Pedido(db, "P2", "11", "0001", "S", "N", "N");
            Pedido(db, "P1", "11", "0001", "N", "N", "N");
            Pedido(db, "P1", "11", "0001", "S", "N", "N", "S");

            Dictionary<int, Dictionary<string, object>> linhas = Linhas(m_servico.Cliente.GetPainelPedidosCliente(
                m_sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, zona, "01"));

            Assert.Equal(produtos, string.Join(" ", linhas.Values.Select(l => l["Produto"].ToString()).OrderBy(p => p)));
        }

        [Fact]
        public void CozinhaParaEntregaDevolveSoAsProntasDasMesasDoUtilizador()
        {
            string db = Base();
            Pedido(db, "P1", "1", "0001", "S", "S", "N");
            int daMesa11 = Pedido(db, "P2", "11", "0002", "N", "S", "N");
            Pedido(db, "P1", "21", "0003", "S", "N", "N");
            Pedido(db, "P1", "11", "0004", "S", "S", "S");

            // Passing true selects ready, undelivered tickets of the user's tables, whatever the
            // zone: table 1 is not the user's, table 21 is not ready and order 0004 is delivered,
            // which leaves only daMesa11, a zone Z2 product.
            Dictionary<int, Dictionary<string, object>> linhas = Linhas(m_servico.Cliente.GetPainelPedidosCozinha(
                m_sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "Z9", true, "01"));

            Assert.Equal(new[] { daMesa11 }, linhas.Keys);
            // In this mode the call does not mark tickets as printed.
            Assert.Equal("N", JaImprimiu(db, daMesa11));
        }

        [Fact]
        public void BaseDesconhecidaDaExp()
        {
            // A database that does not exist gives an "exp_" reply instead of a Base64 file.
            string r = m_servico.Cliente.GetPainelPedidosCozinha(m_sql.Servidor, "DalnefenNaoExiste", SqlEmTeste.Login, SqlEmTeste.Password, "Z1", false, "01");
            Assert.StartsWith("exp_", r);
        }
    }
}
