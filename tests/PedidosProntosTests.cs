using System;
using MelneFen;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The kitchen's ready orders: PedidosCozinhaPronto, CheckPedidosProntos, PodeEliminarLinha and
    /// EntregaPedidosProntos, against the SQL Server stand-in.
    /// </summary>
    public class PedidosProntosTests
    {
        private readonly SqlEmTeste m_sql = SqlEmTeste.Instancia;

        /// <summary>
        /// User 01 serves table M1; order 12 of 2024-03-05 has a kitchen (COZ) ticket, a bar (BAR)
        /// ticket and a cancelled one; table M2, not the user's, has a ready ticket. User 02 serves
        /// table XM2, whose code ends in M2.
        /// </summary>
        private string Cozinha()
        {
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Insert Into UtilConfGeral (Utilizador, ClientesDiv) Values ('01', 'M1£')");
            m_sql.Executa(db, "Insert Into UtilConfGeral (Utilizador, ClientesDiv) Values ('02', 'XM2£')");
            m_sql.Executa(db, "Insert Into Produtos (Codigo, Zona) Values ('P1', 'COZ')");
            m_sql.Executa(db, "Insert Into Produtos (Codigo, Zona) Values ('P2', 'BAR')");
            m_sql.Executa(db, "Insert Into MovProduto (Codigo, Identifica, IdentificaProPrinc) Values ('P1', 'L1', '')");
            Ticket(db, "P1", "M1", "N", "N", "L1");
            Ticket(db, "P2", "M1", "N", "N", "L2");
            Ticket(db, "P1", "M1", "S", "N", "L3");
            Ticket(db, "P1", "M2", "N", "S", "L4");
            return db;
        }

        private void Ticket(string db, string produto, string mesa, string anulacao, string disponivel, string linha)
        {
            m_sql.Executa(db, "Insert Into HistoricoCopa (Produto, Cliente, Anulacao, Disponivel, Entregue, IdentificaMovPro, DataPedido, NumeroPedido) " +
                "Values (@Produto, @Mesa, @Anulacao, @Disponivel, 'N', @Linha, '2024-03-05', '12')",
                "@Produto", produto, "@Mesa", mesa, "@Anulacao", anulacao, "@Disponivel", disponivel, "@Linha", linha);
        }

        private string Campo(string db, string campo, int numRegisto)
        {
            return Convert.ToString(m_sql.Escalar(db, string.Format("Select {0} from HistoricoCopa Where NumRegisto=@Nr", campo), "@Nr", numRegisto));
        }

        [Fact]
        public void PedidoProntoContaEEntrega()
        {
            string db = Cozinha();
            string srv = m_sql.Servidor, l = SqlEmTeste.Login, p = SqlEmTeste.Password;
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                Assert.Equal("", s.Cliente.PodeEliminarLinha(srv, db, l, p, "L1"));
                Assert.Equal("0", s.Cliente.CheckPedidosProntos(srv, db, l, p, "01"));
                Assert.Equal("0", s.Cliente.CheckPedidosProntos(srv, db, l, p, "02"));

                Assert.Equal("", s.Cliente.PedidosCozinhaPronto(srv, db, l, p, "", "", "S", "1", ""));
                Assert.Equal("S", Campo(db, "Disponivel", 1));
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Campo(db, "DataSysDisponivel", 1));
                Assert.Equal("1", s.Cliente.CheckPedidosProntos(srv, db, l, p, "01"));
                Assert.Equal("1", s.Cliente.PodeEliminarLinha(srv, db, l, p, "L1"));

                // Ticket 2 is not ready, so only ticket 1 is delivered.
                Assert.Equal("", s.Cliente.EntregaPedidosProntos(srv, db, l, p, "1;;2;"));
                Assert.Equal("S", Campo(db, "Entregue", 1));
                Assert.Equal("N", Campo(db, "Entregue", 2));
                Assert.Equal("0", s.Cliente.CheckPedidosProntos(srv, db, l, p, "01"));

                // A database without the kitchen tables makes the query fail: an error, not "".
                Assert.StartsWith("exp_", s.Cliente.PodeEliminarLinha(srv, "master", l, p, "L1"));
            }
        }

        [Fact]
        public void PedidoProntoPorNumeroSoMarcaAZona()
        {
            string db = Cozinha();
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                Assert.Equal("", s.Cliente.PedidosCozinhaPronto(m_sql.Servidor, db, SqlEmTeste.Login, SqlEmTeste.Password, "12", "2024-03-05", "S", "0", "COZ"));
            }
            Assert.Equal("S", Campo(db, "Disponivel", 1));
            Assert.Equal("N", Campo(db, "Disponivel", 2));
            // The cancelled ticket of the order no longer waits for delivery.
            Assert.Equal("S", Campo(db, "Entregue", 3));
            Assert.Equal("N", Campo(db, "Entregue", 1));
        }
    }
}
