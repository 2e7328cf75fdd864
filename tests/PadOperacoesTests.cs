/*
 * Drives the order pad's service methods through the client of a shared fixture, with a fresh
 * database per test because xUnit builds a new instance of the class for each test. The
 * constructor seeds general parameters, VAT code N, product P1, user 01 with an encrypted
 * password, and the tables M01 and M02. Helpers then insert order lines, receipts, kitchen rows
 * and tax rows directly in SQL. Each test calls one pad method and checks both its text reply,
 * where a leading "exp_" marks an error, and the rows left behind.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MelneFen;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>
    /// The order pad's operations (login, tables, order lines, totals, printing) over SOAP, against
    /// a new company database of the SQL Server stand-in for each test.
    /// </summary>
    public class PadOperacoesTests : IClassFixture<PadOperacoesTests.Servico>
    {
        /// <summary>One service for the class (a class fixture needs a single constructor).</summary>
        public sealed class Servico : ServicoEmTeste
        {
        }

        /// <summary>
        /// Key that encrypts user 01's stored password and that is passed again to CheckPassword in
        /// the login tests.
        /// </summary>
        private const string Chave = "chave-do-pad";
        private readonly IMelneFen m_pad;
        private readonly SqlEmTeste m_sql = SqlEmTeste.Instancia;
        private readonly string m_db;

        public PadOperacoesTests(Servico servico)
        {
            m_pad = servico.Cliente;
            m_db = m_sql.NovaBase();
            Exec("Insert Into ParamGeral (CasaDec, CasaDecPreco, CambioDef) Values (2, 3, 'E')");
            Exec("Insert Into TabIva (Codigo, Incluido) Values ('N', 0)");
            Produto("P1", 0);
            Exec("Insert Into Utilizador (Codigo, Login, Password) Values ('01', 'ana', @Pwd)", "@Pwd", MainMod.EncryptData("segredo", Chave));
            // Reserva_CtrlHora starts at 60 and is lowered by JanelaDentroDoDia near midnight.
            // Rest_NaoAltAposTalao 0 lets lines with a receipt be changed until a test raises it.
            // ClientesDiv holds M01 and M02, the tables GetListaEstadoCli reports.
            Exec("Insert Into UtilConfGeral (Utilizador, ClientesDiv, Reserva_CtrlHora, Rest_NaoAltAposTalao, Pin) Values ('01', @Lista, 60, 0, '')", "@Lista", "M01£M02£");
            Exec("Insert Into Clientes (Codigo, Descricao, DescricaoOutra, Diversos, FormulaIva) Values ('M01', 'Mesa 1', '', '1', 0)");
            // M02 carries DescricaoOutra 'Esplanada', which GetListaEstadoCli returns for it; M01
            // has none and shows its description from Rest_TempDescCli instead.
            Exec("Insert Into Clientes (Codigo, Descricao, DescricaoOutra, Diversos, FormulaIva) Values ('M02', 'Mesa 2', 'Esplanada', '1', 0)");
        }

        #region Dados

        private string S { get { return m_sql.Servidor; } }
        private const string L = SqlEmTeste.Login;
        private const string P = SqlEmTeste.Password;

        private void Exec(string sql, params object[] pares)
        {
            m_sql.Executa(m_db, sql, pares);
        }

        private object Valor(string sql, params object[] pares)
        {
            return m_sql.Escalar(m_db, sql, pares);
        }

        private int Conta(string sql, params object[] pares)
        {
            return Convert.ToInt32(Valor(sql, pares));
        }

        private void Produto(string codigo, decimal custo)
        {
            // The one cost value goes into all three cost columns, so C1's cost of 2 is the same
            // whichever column the pad reads.
            Exec("Insert Into Produtos (Codigo, Descricao, CtrlExistencia, UnidadeVenda, PrecoMedioCusto, UltPrecoCompra, UltPrecoCusto) Values (@C, @C, '0', 'UN', @Custo, @Custo, @Custo)",
                "@C", codigo, "@Custo", custo);
        }

        /// <summary>
        /// An open order line of the table; returns its NumRegisto.
        /// </summary>
        private int Linha(string mesa, decimal preco, decimal quant, decimal taxaIva = 23, string promocao = "N", decimal desc1 = 0, string fechado = "N", string relacionado = "")
        {
            // A fresh GUID in Identifica lets the new row be found again to return its NumRegisto.
            // Receipts, kitchen rows, tax rows and links use it to point at the line.
            string id = Guid.NewGuid().ToString();
            // Only the arguments vary. A closed line gets Numero '1' and an open one an empty
            // Numero, and ValorIliq is price times quantity (10 × 2 = 20) with ValorIva 0. Every
            // line belongs to user 01 and order number '0007'.
            Exec("Insert Into MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Hora, Preco, PrecoAplicado, QuantNormal, IvaTabela, IvaTaxa, ValorIliq, ValorIva, " +
                "DescontoPer1, DescontoPer2, DescontoPer3, TotalDesconto, Terceiro, CliFor, Fechado, Utilizador, Identifica, IdentificaRelacionado, AfectaStk, Promocao, " +
                "SelecFecha, Localizacao, Ref0, Ref1, RefDtValidade, Estado, ObsLinha, Cambio, ValCambio, Sinal, RestNumeroPedido, DataSys) Values (" +
                "'P1', 'P1', 'FS', @Numero, '2026', '2026-01-15', '12:00:00', @Preco, @Preco, @Quant, 'N', @Taxa, @Iliq, 0, @D1, 0, 0, 0, @Mesa, 'C', @Fechado, '01', @Id, @Rel, 'S+', @Promo, " +
                "1, '', '', '', '', 'N', '', 'E', 1, 1, '0007', getDate())",
                "@Numero", fechado == "S" ? "1" : "", "@Preco", preco, "@Quant", quant, "@Taxa", taxaIva, "@Iliq", preco * quant, "@D1", desc1,
                "@Mesa", mesa, "@Fechado", fechado, "@Id", id, "@Rel", relacionado, "@Promo", promocao);
            return Conta("Select NumRegisto from MovProduto Where Identifica=@Id", "@Id", id);
        }

        private string Identifica(int nr)
        {
            return Valor("Select Identifica from MovProduto Where NumRegisto=@Nr", "@Nr", nr).ToString();
        }

        /// <summary>
        /// A conference receipt's line that refers to the order line nr.
        /// </summary>
        private void Talao(string mesa, int nr)
        {
            // Being closed, this row is not an open line of the table, so CheckLancaMovPro leaves
            // it out of its count. Its IdentificaRelacionado still marks the order line as having
            // a receipt.
            Linha(mesa, 10, 1, fechado: "S", relacionado: Identifica(nr));
        }

        private void Copa(int nr, string jaImprimiu, string disponivel = "N")
        {
            // Copies product, quantity, table and Identifica from the order line, so each kitchen
            // row follows the line through MudaMesa and DeleteLinhaMovPro. NumeroPedido '0007'
            // matches the RestNumeroPedido that Linha writes.
            Exec("Insert Into HistoricoCopa (Produto, Descricao, Quantidade, Cliente, ObsLinha, Utilizador, DataSys, PodeImprimir, Anulacao, JaImprimiu, Disponivel, " +
                "IdentificaMovPro, DataSysDisponivel, DataSysAnulacao, DataPedido, NumeroPedido, HoraPedido, Entregue) " +
                "Select Codigo, Descricao, QuantNormal, Terceiro, '', '01', getDate(), 'S', 'N', @Ja, @Disp, Identifica, '', '', '2026-01-15', '0007', '12:00', 'N' " +
                "from MovProduto Where NumRegisto=@Nr", "@Ja", jaImprimiu, "@Disp", disponivel, "@Nr", nr);
        }

        /// <summary>
        /// The line's row of the product tax T1 (ProdutosImpostos holds the rule).
        /// </summary>
        private void Imposto(int nr, decimal valorUnitario)
        {
            // Identifica ties the row to the line; the tests pass the same 0.5 per unit as the
            // ProdutosImpostos rule they insert for T1.
            Exec("Insert Into ImpostosMovProduto (Tipo, Produto, Identifica, CodigoImposto, ValorUnitario) Values ('FS', 'P1', @Id, 'T1', @V)", "@Id", Identifica(nr), "@V", valorUnitario);
        }

        /// <summary>
        /// The reservation window is compared as "HH:mm" text within today, so one that runs past
        /// midnight lists nothing: near midnight the window is shortened to end today, and in the
        /// last minutes the test waits for the next day.
        /// </summary>
        private void JanelaDentroDoDia()
        {
            DateTime agora = DateTime.Now;
            // At 23:57, for example, it sleeps until 00:00:05 of the next day and then sees a
            // whole day ahead.
            if (agora.Hour == 23 && agora.Minute >= 56)
            {
                System.Threading.Thread.Sleep(agora.Date.AddDays(1).AddSeconds(5) - agora);
                agora = DateTime.Now;
            }
            // Whole minutes left today minus one: at 23:30:00 that is 30 - 1 = 29, which replaces
            // the 60-minute window. Up to 22:59 the result is 60 or more and the seeded 60 stays.
            int minutos = (int)(agora.Date.AddDays(1) - agora).TotalMinutes - 1;
            if (minutos < 60)
            {
                Exec("Update UtilConfGeral Set Reserva_CtrlHora=@M", "@M", minutos);
            }
        }

        private static decimal[] Numeros(string resposta, int quantos)
        {
            // An error reply fails here with its text as the message. The first quantos fields
            // split on ';' are parsed with the invariant culture, so the service must write a dot
            // as the decimal separator.
            Assert.False(resposta.StartsWith("exp_"), resposta);
            string[] partes = resposta.Split(';');
            decimal[] v = new decimal[quantos];
            for (int i = 0; i < quantos; i++)
            {
                v[i] = decimal.Parse(partes[i], CultureInfo.InvariantCulture);
            }
            return v;
        }

        #endregion

        #region Login e PIN

        /// <summary>
        /// The stored password decrypts with Chave to "segredo". The comparison is case-sensitive,
        /// an empty password is refused, and an unknown login gets its own message.
        /// </summary>
        [Theory]
        [InlineData("ana", "segredo", Chave, "ok")]
        [InlineData("ana", "Segredo", Chave, "exp_Password Inválida!")]
        [InlineData("ana", "", "qualquer", "exp_Password Inválida!")]
        [InlineData("rui", "segredo", Chave, "exp_Utilizador Inexistente!")]
        public void CheckPasswordDecifraAPasswordDoUtilizador(string login, string password, string chave, string esperado)
        {
            Assert.Equal(esperado, m_pad.CheckPassword(S, m_db, L, P, login, password, chave));
        }

        [Fact]
        public void SetPinGuardaOPinEEmptyLimpa()
        {
            // The reply echoes the stored PIN; the literal "Empty" clears it to an empty string
            // rather than storing the word.
            Assert.Equal("1234", m_pad.SetPin(S, m_db, L, P, "01", "1234"));
            Assert.Equal("1234", Valor("Select Pin from UtilConfGeral Where Utilizador='01'"));
            Assert.Equal("", m_pad.SetPin(S, m_db, L, P, "01", "Empty"));
            Assert.Equal("", Valor("Select Pin from UtilConfGeral Where Utilizador='01'"));
        }

        #endregion

        #region Mesas

        [Fact]
        public void GetListaEstadoCliMostraDescricaoOcupacaoReservasETaloes()
        {
            JanelaDentroDoDia();
            // The reservation time comes from the database server's clock, not the test machine's.
            DateTime agora = Convert.ToDateTime(Valor("Select getDate()"));
            Exec("Insert Into Rest_TempDescCli (Utilizador, Cliente, DescMesa) Values ('01', 'M01', 'Jantar')");
            // Table 01 is not in the list but ends its M01, and the reserved XM01 ends in M01; neither counts.
            Exec("Insert Into Clientes (Codigo, Descricao, DescricaoOutra, Diversos, FormulaIva) Values ('01', 'Mesa 01', '', '1', 0)");
            // The Cliente column lists tables separated by ';'. Only the M02 entry is a table in
            // user 01's list.
            Exec("Insert Into Clientes_Reservas (Cliente, Data, Hora, Descricao, Contacto, NumPessoas) Values ('XM01;M02;', @Data, @Hora, 'Grupo', '912', 8)",
                "@Data", agora.ToString("yyyy-MM-dd"), "@Hora", agora.AddMinutes(2).ToString("HH:mm"));
            // M02 ends up with a reservation and a receipt on an open line, while M01 has only its
            // temporary description 'Jantar'. The expected reply lists both tables in that order
            // with those texts.
            Talao("M02", Linha("M02", 10, 1));

            Assert.Equal("M01;Jantar;ML;<@>M02;Esplanada;MORC;<@>", m_pad.GetListaEstadoCli(S, m_db, L, P, "01"));
        }

        [Fact]
        public void GetListaCliDocsAbertosListaMesasComLinhasEReservas()
        {
            JanelaDentroDoDia();
            DateTime hora = DateTime.Now.AddMinutes(1);
            Linha("M01", 10, 1);
            Exec("Insert Into Clientes_Reservas (Cliente, Data, Hora, Descricao, Contacto, NumPessoas) Values ('M05;', @Data, @Hora, 'Aniversario', '912', 4)",
                "@Data", hora.ToString("yyyy-MM-dd"), "@Hora", hora.ToString("HH:mm"));
            Exec("Insert Into Clientes_Reservas (Cliente, Data, Hora, Descricao, Contacto, NumPessoas) Values ('M01;', @Data, @Hora, 'Jantar', '913', 2)",
                "@Data", hora.ToString("yyyy-MM-dd"), "@Hora", hora.ToString("HH:mm"));

            // Both reservations share one date and time. M01 is listed once although it has an
            // open line and a reservation, M05 is listed from its reservation alone though no such
            // table exists, and M02, with neither, is absent.
            Assert.Equal(string.Format("Cli:M01#Dat:{0}#Hor:{1}#Des:Jantar#Con:913#Num:2#<@>Cli:M05#Dat:{0}#Hor:{1}#Des:Aniversario#Con:912#Num:4#<@>", hora.ToString("yyyy-MM-dd"), hora.ToString("HH:mm")),
                m_pad.GetListaCliDocsAbertos(S, m_db, L, P, "01"));
        }

        [Fact]
        public void MudaDescMesaGuardaEApagaADescricao()
        {
            Assert.Equal("ok", m_pad.MudaDescMesa(S, m_db, L, P, "01", "M01", "Jantar"));
            Assert.Equal("Jantar", Valor("Select DescMesa from Rest_TempDescCli Where Utilizador='01' and Cliente='M01'"));
            // The word "no_change" deletes the table's description row instead of saving it.
            Assert.Equal("ok", m_pad.MudaDescMesa(S, m_db, L, P, "01", "M01", "no_change"));
            Assert.Equal(0, Conta("Select Count(*) from Rest_TempDescCli"));
        }

        [Fact]
        public void MudaMesaPassaAsLinhasEOsPedidosParaOutraMesa()
        {
            // One kitchen row is already printed and one is not; both must follow the lines to
            // M02.
            Copa(Linha("M01", 10, 2), "S");
            Copa(Linha("M01", 5, 1), "N");
            Exec("Insert Into Rest_TempDescCli (Utilizador, Cliente, DescMesa) Values ('01', 'M01', 'Jantar')");

            Assert.Equal("ok", m_pad.MudaMesa(S, m_db, L, P, "01", "M01", "M02"));
            Assert.Equal(2, Conta("Select Count(*) from MovProduto Where Terceiro='M02'"));
            Assert.Equal(0, Conta("Select Count(*) from MovProduto Where Terceiro='M01'"));
            Assert.Equal(2, Conta("Select Count(*) from HistoricoCopa Where Cliente='M02'"));
            Assert.Equal(0, Conta("Select Count(*) from Rest_TempDescCli"));
        }

        #endregion

        #region Linhas

        [Fact]
        public void CheckLancaMovProContaAsLinhasAbertasDaMesa()
        {
            Linha("M01", 10, 1);
            Linha("M01", 5, 2);
            Linha("M02", 5, 2);
            Linha("M01", 5, 2, fechado: "S");

            // Two of the four lines count: the M02 line belongs to another table and the last one
            // is closed. The reply is the count as text.
            Assert.Equal("2", m_pad.CheckLancaMovPro(S, m_db, L, P, "01", "M01"));
        }

        /// <summary>
        /// With flag 0 the line that has a receipt may change. With flag 1 that line is refused,
        /// the other open line is allowed, and the number '0' is refused as well.
        /// </summary>
        [Theory]
        [InlineData(0, "linha", true)]
        [InlineData(1, "linha", false)]
        [InlineData(1, "outra", true)]
        [InlineData(1, "0", false)]
        public void PodeAlterarLinhaRecusaLinhasComTalaoSoQuandoOUtilizadorEstaImpedido(int naoAltAposTalao, string qual, bool pode)
        {
            Exec("Update UtilConfGeral Set Rest_NaoAltAposTalao=@V", "@V", naoAltAposTalao);
            int linha = Linha("M01", 10, 1);
            int outra = Linha("M01", 10, 1);
            Talao("M01", linha);
            // Only linha gets a receipt; qual picks it, the other line, or passes the literal '0'
            // as the line number.
            string nr = qual == "linha" ? linha.ToString() : qual == "outra" ? outra.ToString() : qual;

            string resposta = m_pad.PodeAlterarLinha(S, m_db, L, P, "01", "M01", nr);
            if (pode)
            {
                Assert.Equal("ok", resposta);
            }
            else
            {
                Assert.StartsWith("exp_O utilizador não dispõe de permissão para alterar linhas", resposta);
            }
        }

        [Fact]
        public void AlteraQuantObsMovProGuardaQuantidadeNotaEProducao()
        {
            // C1 costs 2, and the recipe of P1 takes 0.5 of C1 per unit, so the line's stock use
            // depends on its quantity.
            Produto("C1", 2);
            Exec("Insert Into ProducaoFAC (Produto, Componente, Quantidade) Values ('P1', 'C1', 0.5)");
            int nr = Linha("M01", 10, 2);
            string id = Identifica(nr);
            // A closed row with no table is linked to the order line through MovProduto_Ligacoes;
            // the asserts below require the call to replace it.
            int antiga = Linha("", 2, 1, fechado: "S");
            Exec("Insert Into MovProduto_Ligacoes (Origem_Identifica, Destino_Identifica) Values (@O, @D)", "@O", Identifica(antiga), "@D", id);

            // With true, the given quantity is added to the line's own: 2 + 1 = 3, and 3 × 10 = 30
            // plus 23% VAT gives 36.90.
            string resposta = m_pad.AlteraQuantObsMovPro(S, m_db, L, P, nr, "1", true, "sem gelo", "01");
            decimal[] v = Numeros(resposta, 3);
            Assert.Equal(new decimal[] { 3, 10, 36.90m }, v);
            Assert.EndsWith(";sem gelo;" + id + ";", resposta);
            Assert.Equal("sem gelo", Valor("Select ObsLinha from MovProduto Where NumRegisto=@Nr", "@Nr", nr));
            // The old linked row is gone, and the new C1 rows total 3 × 0.5 = 1.5.
            Assert.Equal(0, Conta("Select Count(*) from MovProduto Where NumRegisto=@Nr", "@Nr", antiga));
            Assert.Equal(1.5m, Convert.ToDecimal(Valor("Select Sum(MovProduto.QuantNormal) from MovProduto Inner Join MovProduto_Ligacoes on MovProduto_Ligacoes.Origem_Identifica = MovProduto.Identifica " +
                "Where MovProduto_Ligacoes.Destino_Identifica=@D and MovProduto.Codigo='C1'", "@D", id)));
        }

        /// <summary>
        /// The line starts at 2 units of 10, with a 5% first discount and no VAT. Adding 4 gives 6
        /// units and the general rule: 60 → 54 → 51.30, a discount of 8.70. Adding 10 gives 12
        /// units and reaches M01's own 20%, 24 of 120. Adding 1 gives 3 units, under every minimum,
        /// so the 5% stays: 1.50. A promotion line keeps its 5% under a 'V' rule (3 of 60) but
        /// takes the quantity discount under 'P'.
        /// </summary>
        [Theory]
        [InlineData(4, "N", "", 10, 8.70)]
        [InlineData(10, "N", "", 20, 24)]
        [InlineData(1, "N", "", 5, 1.50)]
        [InlineData(4, "S", "V", 5, 3)]
        [InlineData(4, "S", "P", 10, 8.70)]
        public void AlteraQuantObsMovProAplicaODescontoDaQuantidade(int mais, string promocao, string tpDesconto, decimal per1, decimal totalDesconto)
        {
            Exec("Insert Into TabDescontosQuant (Produto, Terceiro, QuantMinima, Desconto1, Desconto2, Desconto3) Values ('P1', '', 5, 10, 5, 0)");
            Exec("Insert Into TabDescontosQuant (Produto, Terceiro, QuantMinima, Desconto1, Desconto2, Desconto3) Values ('P1', 'M01', 10, 20, 0, 0)");
            // A 5% promotion of type tpDesconto for P1, valid at any date and hour, so only its
            // type changes the outcome.
            Exec("Insert Into TabDescontos (Nome, TpDesconto, Produto, Terceiro, TipoMov, DataIni, DataFim, HoraIni, HoraFim, DescontoPer, DescRegraTot, DescAcumulado, DescPromocao, Imprime) " +
                "Values ('Promo', @Tp, 'P1', '', '', '2000-01-01', '2999-12-31', '00:00', '23:59', 5, 0, 0, 5, '')", "@Tp", tpDesconto);
            int nr = Linha("M01", 10, 2, taxaIva: 0, promocao: promocao, desc1: 5);

            Assert.False(m_pad.AlteraQuantObsMovPro(S, m_db, L, P, nr, mais.ToString(), true, "", "01").StartsWith("exp_"));
            Assert.Equal(per1, Convert.ToDecimal(Valor("Select DescontoPer1 from MovProduto Where NumRegisto=@Nr", "@Nr", nr)));
            Assert.Equal(totalDesconto, Convert.ToDecimal(Valor("Select TotalDesconto from MovProduto Where NumRegisto=@Nr", "@Nr", nr)));
        }

        [Fact]
        public void DeleteLinhaMovProApagaALinhaEAvisaACozinha()
        {
            int nr = Linha("M01", 10, 2);
            string id = Identifica(nr);
            Copa(nr, "S");
            Copa(nr, "N");

            // Deletion takes a ';'-ended list of line numbers.
            Assert.Equal("ok", m_pad.DeleteLinhaMovPro(S, m_db, L, P, nr + ";", "01", "M01"));
            Assert.Equal(0, Conta("Select Count(*) from MovProduto Where NumRegisto=@Nr", "@Nr", nr));
            // No unprinted, uncancelled row remains for the line. One printable cancellation row
            // carries the table, quantity 2 and the order number of the deleted line.
            Assert.Equal(0, Conta("Select Count(*) from HistoricoCopa Where IdentificaMovPro=@Id and JaImprimiu='N' and Anulacao='N'", "@Id", id));
            Assert.Equal(1, Conta("Select Count(*) from HistoricoCopa Where IdentificaMovPro=@Id and Anulacao='S' and PodeImprimir='S' and JaImprimiu='N' " +
                "and Cliente='M01' and Quantidade=2 and NumeroPedido='0007'", "@Id", id));
        }

        #endregion

        #region Totais

        [Fact]
        public void CalculaLinha_TotaisDaOsTotaisDaLinhaComAQuantidadeSimulada()
        {
            int nr = Linha("M01", 10, 2);

            // The line holds 2 units, but the totals are for the 3 given: 30 net and 36.90 with
            // 23% VAT.
            Assert.Equal(new decimal[] { 3, 10, 36.90m }, Numeros(m_pad.CalculaLinha_Totais(S, m_db, L, P, nr.ToString(), "3"), 3));

            // A tax not computed at price zero leaves no VAT behind either.
            Exec("Insert Into ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA, CalculaPrecoZero) Values ('P1', 'T1', 0.5, 1, 0)");
            int gratis = Linha("M01", 0, 1);
            Imposto(gratis, 0.5m);
            // Even at 3 units the net and total stay 0, because the T1 rule has CalculaPrecoZero
            // 0.
            Assert.Equal(new decimal[] { 3, 0, 0 }, Numeros(m_pad.CalculaLinha_Totais(S, m_db, L, P, gratis.ToString(), "3"), 3));
        }

        [Fact]
        public void SimulaDocAlteraQuantDaOsTotaisDasLinhasEDoDocumento()
        {
            int l1 = Linha("M01", 10, 2);
            int l2 = Linha("M01", 5, 1);

            string resposta = m_pad.SimulaDocAlteraQuant(S, m_db, L, P, string.Format("N{0}:3;N{1}:2;", l1, l2));
            // The regex cuts trailing zeros after the decimal point and Replace drops a point left
            // alone, so 36.900 compares as 36.9 and 49.00 as 49.
            Assert.Equal(string.Format("li:{0}:36.9;li:{1}:12.3;totdoc:49.2;", l1, l2), Regex.Replace(resposta, "(\\.\\d*?)0*;", "$1;").Replace(".;", ";"));

            // VAT formula 1 keeps the taxes that take no VAT in the document total.
            Exec("Update Clientes Set FormulaIva=1 Where Codigo='M01'");
            Exec("Insert Into ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA, CalculaPrecoZero) Values ('P1', 'T1', 0.5, 0, 1)");
            Imposto(l1, 0.5m);
            Imposto(l2, 0.5m);
            resposta = m_pad.SimulaDocAlteraQuant(S, m_db, L, P, string.Format("N{0}:3;N{1}:2;", l1, l2));
            Assert.Equal(string.Format("li:{0}:38.4;li:{1}:13.3;totdoc:51.7;", l1, l2), Regex.Replace(resposta, "(\\.\\d*?)0*;", "$1;").Replace(".;", ";"));
        }

        /// <summary>
        /// M01's ArreMerLin and DecMerLin decide the line total, and VAT 0 leaves price times
        /// quantity. Mode 0 gives -1.125 → -1.13 and 2.345 → 2.35. Mode 1 gives -1.121 → -1.13.
        /// Mode 2 cuts 1.129 to 1.12, or to 1.1 with one decimal. DecMerLin 0 still yields two
        /// decimals.
        /// </summary>
        [Theory]
        [InlineData(0, 2, 1.125, -1, -1.13)]
        [InlineData(1, 2, 1.121, -1, -1.13)]
        [InlineData(2, 2, 1.129, 1, 1.12)]
        [InlineData(2, 1, 1.129, 1, 1.1)]
        [InlineData(0, 0, 2.345, 1, 2.35)]
        public void CalculaLinha_TotaisArredondaPelaRegraDaMesa(int arre, int dec, decimal preco, int quant, decimal total)
        {
            Exec("Update Clientes Set ArreMerLin=@A, DecMerLin=@D Where Codigo='M01'", "@A", arre, "@D", dec);
            int nr = Linha("M01", preco, 1, taxaIva: 0);

            // The third field of the reply is the line total.
            Assert.Equal(total, Numeros(m_pad.CalculaLinha_Totais(S, m_db, L, P, nr.ToString(), quant.ToString()), 3)[2]);
        }

        #endregion

        #region Impressão

        [Fact]
        public void DocToPrinterPoeODocumentoNaFilaDeImpressao()
        {
            // The reply is "ok", and the request becomes one AlbeTorDocs row holding the machine,
            // printer, user and the document's type, number and year.
            Assert.Equal("ok", m_pad.DocToPrinter(S, m_db, L, P, "01", "CAIXA1", "Balcao", "FS", "12", "2026"));
            Assert.Equal(1, Conta("Select Count(*) from AlbeTorDocs Where MachineName='CAIXA1' and Printer='Balcao' and Utilizador='01' and Tipo='FS' and Numero='12' and Ano='2026'"));
        }

        #endregion
    }
}
