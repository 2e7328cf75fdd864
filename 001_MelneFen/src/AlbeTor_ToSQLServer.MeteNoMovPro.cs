/*
 * Writes one product movement line to SQL Server, then derives the extra per-line tax rows that
 * depend on the third party and the product. MeteNoMovPro inserts the movproduto row and reads
 * back its identity. When SAFT_SerialNumber or SAFT_ArcNo is non-blank, it also adds a
 * MovProdutoOutrosDados row, and it then passes the new record number to
 * CalculaImpostosMovProduto. That method keeps the product's ProdutosImpostos rules whose code
 * appears in the client's or supplier's Impostos text, rereads the stored line, deletes the line's
 * ImpostosMovProduto rows and inserts a recomputed row for each rule that yields a value. Every
 * statement runs through the single SqlCommand the caller supplies, so the caller's connection and
 * any transaction on that command cover the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.ServiceModel;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Data.SQLite;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        /// <summary>
        /// The returned number is the identity produced by the insert. Only some movproduto columns
        /// come from parameters; the rest get literals or values derived in SQL from Data, Hora,
        /// AfectaStk, DataSys and Utilizador. SAFT_SerialNumber and SAFT_ArcNo are stored only in
        /// MovProdutoOutrosDados, never on movproduto itself.
        /// </summary>
        public int MeteNoMovPro(SqlCommand cmd, string Codigo, string Descricao, string Tipo, string Numero, string Ano, string Data,
            decimal Preco, decimal QuantNormal, string IvaTabela, decimal IvaTaxa, decimal ValorIva, decimal DescontoPer1,
            decimal DescontoPer2, decimal DescontoPer3, decimal DescontoPerGeral, decimal ValDescontoGeral, decimal ValDesconto1,
            decimal ValDesconto2, decimal ValDesconto3, decimal TotalDesconto, decimal ValDespesa, decimal DespesaPer, string PVPAplicado,
            decimal PrecoAplicado, decimal PMCusto, decimal UPCompra, decimal UPCusto, decimal Portes, string Terceiro, string CliFor,
            string Unidade, string Vendedor, string AfectaCli, string AfectaFor, string AfectaStk, string Caixa, string Aplic,
            string TipoGuia, string NumGuia, string DataGuia, string ObsLinha, string Fechado, string ProdDiversos, string Localizacao,
            string Cambio, decimal ValCambio, int Sinal, string Utilizador, string DataSys, string NumOrdemGuias, decimal QtyBase,
            decimal ValorIliq, decimal TaxaIRS, decimal IncidIRS, decimal ValorIRS, int SelecFecha, string Identifica,
            decimal CalculoFacturaDesconto, string Promocao, decimal IvaCustos_Taxa, decimal IvaCustos_Valor, string IdentificaRelacionado,
            string Hora, int LancadoObs, string IdentificaProPrinc, string SAFT_SerialNumber, string SAFT_ArcNo, string NumeroPedido)
        {
            int Registo = -1;
            // DataSys is read by fixed character positions, so it must be at least 19 characters
            // laid out as yyyy-MM-dd HH:mm:ss, with any single separator between fields. A shorter
            // string makes Substring throw, and out-of-range parts make the DateTime constructor
            // throw, both before any SQL runs.
            int A = MainMod.drint(DataSys.Substring(0, 4));
            int M = MainMod.drint(DataSys.Substring(5, 2));
            int D = MainMod.drint(DataSys.Substring(8, 2));
            int H = MainMod.drint(DataSys.Substring(11, 2));
            int Mi = MainMod.drint(DataSys.Substring(14, 2));
            int S = MainMod.drint(DataSys.Substring(17, 2));
            DateTime dtSys = new DateTime(A, M, D, H, Mi, S);

            StringBuilder sbb = new StringBuilder();

            // The column list and the VALUES list must stay aligned position by position. The
            // columns after Hora are filled mostly with literals, so adding or removing a column
            // means editing both lists at the same place.
            sbb.Append("INSERT INTO movproduto ");
            sbb.Append("(Codigo, Descricao, Tipo, Numero, Ano, Data, Preco, QuantNormal, IvaTabela, IvaTaxa, ");
            sbb.Append("ValorIva, DescontoPer1, DescontoPer2, DescontoPer3, DescontoPerGeral, ValDescontoGeral, ValDesconto1, ");
            sbb.Append("ValDesconto2, ValDesconto3, TotalDesconto, ValDespesa, DespesaPer, PVPAplicado, PrecoAplicado, PMCusto,");
            sbb.Append("UPCompra, UPCusto, Portes, Terceiro, CliFor, Unidade, Vendedor, AfectaCli, AfectaFor, AfectaStk, Caixa,");
            sbb.Append("Aplic, TipoGuia, NumGuia, DataGuia, ObsLinha, Fechado, ProdDiversos, Localizacao, Cambio, ValCambio, ");
            sbb.Append("Sinal, Utilizador, DataSys, NumOrdemGuias, QtyBase, ValorIliq, TaxaIRS, IncidIRS, ValorIRS, SelecFecha,");
            sbb.Append("Identifica, CalculoFacturaDesconto, Promocao, IvaCustos_Taxa, IvaCustos_Valor, IdentificaRelacionado,Hora, ChaveDevolucao, ");
            sbb.Append("RestDataPedido, RestHoraPedido, RestNumeroPedido, GuiaRef, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, Ref0, Ref1, ");
            sbb.Append("EntradaSaida, CodigoBarras, NumPontosTroca, HoraPontos, IDLinhaEnc, IDEnc, OutUniCod, OutUniQuant, IdentificaProPrinc, LancadoObs, ");
            sbb.Append("DataDisposicao, RefDtValidade, FitoFarmaceutico_Aplicador, ");
            sbb.Append("TrfLocOrigem, DocID, WebSVar, QuantConvert, Cubicagem1, Cubicagem2, Cubicagem3, QuantCubicagem, Paletes, Pecas");
            sbb.Append(") ");
            sbb.Append("VALUES ");
            sbb.Append("(@Codigo, @Descricao, @Tipo, @Numero, @Ano, @Data, @Preco, @QuantNormal, @IvaTabela, @IvaTaxa,");
            sbb.Append("@ValorIva, @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoPerGeral, @ValDescontoGeral, @ValDesconto1,");
            sbb.Append("@ValDesconto2, @ValDesconto3, @TotalDesconto, @ValDespesa, @DespesaPer, @PVPAplicado, @PrecoAplicado, @PMCusto,");
            sbb.Append("@UPCompra, @UPCusto, @Portes, @Terceiro, @CliFor, @Unidade, @Vendedor, @AfectaCli, @AfectaFor, @AfectaStk, @Caixa,");
            sbb.Append("@Aplic, @TipoGuia, @NumGuia, @DataGuia, @ObsLinha, @Fechado, @ProdDiversos, @Localizacao, @Cambio, @ValCambio, ");
            sbb.Append("@Sinal, @Utilizador, @DataSys, @NumOrdemGuias, @QtyBase, @ValorIliq, @TaxaIRS, @IncidIRS, @ValorIRS, @SelecFecha, ");
            sbb.Append("@Identifica, @CalculoFacturaDesconto, @Promocao, @IvaCustos_Taxa, @IvaCustos_Valor, @IdentificaRelacionado, @Hora, @ChaveDevolucao, ");
            // RestDataPedido repeats @Data. RestHoraPedido and later HoraPontos take the first
            // five characters of @Hora, since SQL Substring is 1-based, so 14:32:10 becomes 14:32.
            // RestNumeroPedido takes @NumeroPedido, and the Estado columns start as 'N', stamped
            // with the line's own DataSys and Utilizador.
            sbb.Append("@Data, Substring(@Hora,1,5), @NumeroPedido, '', 'N', @DataSys, @Utilizador, '', '', '', ");
            // EntradaSaida is the first character of AfectaStk, computed in SQL with Left.
            sbb.Append("Left(@AfectaStk,1), '', 0, Substring(@Hora,1,5), '', '', '', 0, @IdentificaProPrinc, @LancadoObs, ");
            sbb.Append("'', '', '', ");
            // The final seven zeros fill QuantConvert, Cubicagem1 to Cubicagem3, QuantCubicagem,
            // Paletes and Pecas.
            sbb.Append("'', '', '', 0, 0, 0, 0, 0, 0, 0 ");
            sbb.Append(") ");
            sbb.AppendLine("");
            // The identity query sits in the same batch as the insert, which returns no result set
            // of its own, so ExecuteScalar below receives the new row's number.
            sbb.Append("Select @@Identity as NumReg");

            cmd.CommandText = sbb.ToString();
            // Parameters are appended to whatever cmd already holds; this method clears the
            // collection only before its later statements. For VarChar parameters the declared
            // size limits what is sent, so longer strings are truncated to that length.
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Codigo;
            cmd.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
            cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = Preco;
            cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = QuantNormal;
            cmd.Parameters.Add("@IvaTabela", SqlDbType.VarChar, 2).Value = IvaTabela;
            cmd.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = IvaTaxa;
            cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = ValorIva;
            cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = DescontoPer1;
            cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = DescontoPer2;
            cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = DescontoPer3;
            cmd.Parameters.Add("@DescontoPerGeral", SqlDbType.Money).Value = DescontoPerGeral;
            cmd.Parameters.Add("@ValDescontoGeral", SqlDbType.Money).Value = ValDescontoGeral;
            cmd.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = ValDesconto1;
            cmd.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = ValDesconto2;
            cmd.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = ValDesconto3;
            cmd.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = TotalDesconto;
            cmd.Parameters.Add("@ValDespesa", SqlDbType.Money).Value = ValDespesa;
            cmd.Parameters.Add("@DespesaPer", SqlDbType.Money).Value = DespesaPer;
            cmd.Parameters.Add("@PVPAplicado", SqlDbType.VarChar, 1).Value = PVPAplicado;
            cmd.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = PrecoAplicado;
            cmd.Parameters.Add("@PMCusto", SqlDbType.Money).Value = PMCusto;
            cmd.Parameters.Add("@UPCompra", SqlDbType.Money).Value = UPCompra;
            cmd.Parameters.Add("@UPCusto", SqlDbType.Money).Value = UPCusto;
            cmd.Parameters.Add("@Portes", SqlDbType.Money).Value = Portes;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
            cmd.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = Unidade;
            cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
            cmd.Parameters.Add("@AfectaCli", SqlDbType.VarChar, 2).Value = AfectaCli;
            cmd.Parameters.Add("@AfectaFor", SqlDbType.VarChar, 2).Value = AfectaFor;
            cmd.Parameters.Add("@AfectaStk", SqlDbType.VarChar, 2).Value = AfectaStk;
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Aplic", SqlDbType.VarChar, 2).Value = Aplic;
            cmd.Parameters.Add("@TipoGuia", SqlDbType.VarChar, 3).Value = TipoGuia;
            cmd.Parameters.Add("@NumGuia", SqlDbType.VarChar, 8).Value = NumGuia;
            cmd.Parameters.Add("@DataGuia", SqlDbType.VarChar, 10).Value = DataGuia;
            cmd.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = ObsLinha;
            cmd.Parameters.Add("@Fechado", SqlDbType.VarChar, 1).Value = Fechado;
            cmd.Parameters.Add("@ProdDiversos", SqlDbType.VarChar, 1).Value = ProdDiversos;
            cmd.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = Sinal;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // The parsed dtSys is sent as a real DateTime, and the SQL reuses it for
            // Estado_DataSys.
            cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = dtSys;
            cmd.Parameters.Add("@NumOrdemGuias", SqlDbType.VarChar, 8).Value = NumOrdemGuias;
            cmd.Parameters.Add("@QtyBase", SqlDbType.Money).Value = QtyBase;
            cmd.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = ValorIliq;
            cmd.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = TaxaIRS;
            cmd.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = IncidIRS;
            cmd.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = ValorIRS;
            cmd.Parameters.Add("@SelecFecha", SqlDbType.SmallInt).Value = SelecFecha;
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar,50).Value = Identifica;
            cmd.Parameters.Add("@CalculoFacturaDesconto", SqlDbType.Money).Value = CalculoFacturaDesconto;
            cmd.Parameters.Add("@Promocao", SqlDbType.VarChar, 2).Value = Promocao;
            cmd.Parameters.Add("@IvaCustos_Taxa", SqlDbType.Money).Value = IvaCustos_Taxa;
            cmd.Parameters.Add("@IvaCustos_Valor", SqlDbType.Money).Value = IvaCustos_Valor;
            cmd.Parameters.Add("@IdentificaRelacionado", SqlDbType.VarChar, 50).Value = IdentificaRelacionado;
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 8).Value = Hora;
            cmd.Parameters.Add("@ChaveDevolucao", SqlDbType.VarChar, 20).Value = "";
            cmd.Parameters.Add("@IdentificaProPrinc", SqlDbType.VarChar, 50).Value = IdentificaProPrinc;
            cmd.Parameters.Add("@LancadoObs", SqlDbType.SmallInt).Value = LancadoObs;
            cmd.Parameters.Add("@NumeroPedido", SqlDbType.VarChar, 4).Value = NumeroPedido;
            try
            {
                // The NumReg value is converted through MainMod.drint. This number is what
                // CalculaImpostosMovProduto later uses to find the line again.
                Registo = MainMod.drint(cmd.ExecuteScalar());
                // The extra-data row is written when either SAFT value is non-blank after
                // trimming; when both are blank, no MovProdutoOutrosDados row is created. Both
                // strings must be non-null, because Trim is called on them.
                if (SAFT_SerialNumber.Trim().Length + SAFT_ArcNo.Trim().Length > 0)
                {
                    // The movproduto parameters are cleared because the next statement reuses the
                    // same cmd with a different parameter set.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    // IdentificaMP links this row to the movement line through the line's
                    // Identifica value, not through the numeric record number.
                    cmd.Parameters.Add("@IdentificaMP", SqlDbType.VarChar,50).Value = Identifica;
                    cmd.Parameters.Add("@SAFT_SerialNumber", SqlDbType.Text).Value = SAFT_SerialNumber;
                    cmd.Parameters.Add("@SAFT_ArcNo", SqlDbType.Text).Value = SAFT_ArcNo;
                    cmd.Parameters.Add("@SAFT_Reason", SqlDbType.VarChar, 50).Value = "";
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    StringBuilder SQL = new StringBuilder();
                    SQL.AppendLine("Insert Into MovProdutoOutrosDados ");
                    SQL.AppendLine("(Tipo, Numero, Ano, IdentificaMP, SAFT_SerialNumber, SAFT_ArcNo, SAFT_Reason, Utilizador, DataSys)");
                    SQL.AppendLine("values ");
                    SQL.AppendLine("(@Tipo, @Numero, @Ano, @IdentificaMP, @SAFT_SerialNumber, @SAFT_ArcNo, @SAFT_Reason, @Utilizador, @DataSys)");
                    cmd.CommandText = SQL.ToString();
                    cmd.ExecuteNonQuery();
                }
                // The tax step runs only after the inserts have succeeded, and it receives the new
                // record number so it can reread the line just written; DataSys goes through
                // MainMod.drDateTime first.
                CalculaImpostosMovProduto(cmd, CliFor, Terceiro, Codigo, Registo, Tipo, "", Ano, Utilizador, MainMod.drDateTime(DataSys));
            }
            catch (Exception Erro)
            {
                // The exception goes back to the caller and nothing is rolled back here, so
                // undoing partly written rows depends on a transaction the caller attached to cmd.
                throw Erro;
            }
            return Registo;
        }

        /// <summary>
        /// Returns without writing anything when the third party has no Impostos text or when
        /// NumRegMovPro matches no movproduto row. In both cases any existing tax rows for the line
        /// are left as they are. Otherwise the line's old rows are replaced, so repeated calls do
        /// not duplicate them.
        /// </summary>
        void CalculaImpostosMovProduto(SqlCommand cmd, string CliFor, string Terceiro,
            string Produto, int NumRegMovPro, string Tipo, string Numero, string Ano, string Utilizador, DateTime DataSys)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // Only an exact "C" selects the Clientes table; any other CliFor value, including a
            // lowercase c, reads Fornece.
            if (CliFor.Equals("C"))
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes Where Codigo=@Codigo";
            else
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Fornece Where Codigo=@Codigo";
            string impostosTerceiro = "";
            // ArreIvaLin and DecIvaLin are the third party's rounding settings. They are later
            // passed to MainMod.ArredondaVal for Imposto, ValorIVA and UltValorComIva.
            int ArreIvaLin = 0, DecIvaLin = 0;
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // If the third party is not found, impostosTerceiro stays empty and the method returns at
                    // the next check. Rounding settings keep their default of 0 in that case.
                    impostosTerceiro = dr["Impostos"].ToString();
                    ArreIvaLin = MainMod.drint(dr["ArreIvaLin"]);
                    DecIvaLin = MainMod.drint(dr["DecIvaLin"]);
                }
                // The reader is closed before cmd is reused, because a SqlConnection without
                // multiple active result sets allows only one open reader at a time.
                dr.Close();
                dr.Dispose();
            }
            catch (Exception) 
            {
                throw;
            }
            if (impostosTerceiro.Trim().Equals(""))
                return;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
            // Matching rules are buffered in a list because this reader must be closed before the
            // later query and inserts run on the same cmd.
            List<ProdutosImpostos> lprodutosImpostos = new List<ProdutosImpostos>();
            cmd.CommandText = "Select * from ProdutosImpostos Where Produto=@Codigo";
            SqlDataReader drProdutosImpostos = cmd.ExecuteReader();
            ProdutosImpostos pi;
            while (drProdutosImpostos.Read())
            {
                // A rule applies when its code appears inside the third party's Impostos text.
                // This is a substring search, not a split into separate codes; a code at the
                // very start of the text counts too.
                if (impostosTerceiro.IndexOf(drProdutosImpostos["Codigo"].ToString()) >= 0)
                {
                    // A rule with an empty Codigo also reaches here, since IndexOf of an empty
                    // string returns 0. So does a code that is only part of a longer one, e.g.
                    // rule AB against Impostos text holding ABC.
                    pi = new ProdutosImpostos();
                    pi.Codigo = drProdutosImpostos["Codigo"].ToString();
                    pi.ValorUnitario = MainMod.drDecimal(drProdutosImpostos["ValorUnitario"]);
                    pi.Factor1 = MainMod.drDecimal(drProdutosImpostos["Factor1"]);
                    pi.Factor2 = MainMod.drDecimal(drProdutosImpostos["Factor2"]);
                    pi.Factor3 = MainMod.drDecimal(drProdutosImpostos["Factor3"]);
                    pi.Incid_Iliquido = MainMod.drint(drProdutosImpostos["Incid_Iliquido"]);
                    pi.Incid_Desconto = MainMod.drint(drProdutosImpostos["Incid_Desconto"]);
                    pi.ValorResulSujeitoIva = MainMod.drint(drProdutosImpostos["ValorResulSujeitoIVA"]);
                    pi.CalculaPrecoZero = MainMod.drint(drProdutosImpostos["CalculaPrecoZero"]);
                    pi.ConvertePV1 = MainMod.drDecimal(drProdutosImpostos["ConvertePV1"]);
                    pi.ConvertePV2 = MainMod.drDecimal(drProdutosImpostos["ConvertePV2"]);
                    pi.ConvertePV3 = MainMod.drDecimal(drProdutosImpostos["ConvertePV3"]);
                    pi.ConvertePV4 = MainMod.drDecimal(drProdutosImpostos["ConvertePV4"]);
                    pi.MotivoIseIva = drProdutosImpostos["MotivoIseIva"].ToString();
                    pi.UltValorComIva = MainMod.drDecimal(drProdutosImpostos["UltValorComIva"]);
                    lprodutosImpostos.Add(pi);
                }
            }
            drProdutosImpostos.Close();
            drProdutosImpostos.Dispose();
            // These values are taken from the stored movproduto row, so the tax is computed from
            // what the insert actually wrote.
            decimal ValorIliquido = 0, TotalDesconto = 0, QuantNormal = 0, TaxaIVA =0;
            string TabIVA = "", identificaLinha="";
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = NumRegMovPro;
            cmd.CommandText = "Select tipo,Numero,Ano,Codigo,TotalDesconto,QuantNormal,Preco,ValorIliQ,Identifica,IvaTabela,IvaTaxa,Aplic,Terceiro, Identifica " +
                " from MovProduto With (NoLock) Where NumRegisto=@NumRegisto";
            SqlDataReader drMovProduto = cmd.ExecuteReader();
            if (drMovProduto.Read())
            {
                ValorIliquido = MainMod.drDecimal(drMovProduto["ValorIliq"]);
                TotalDesconto = MainMod.drDecimal(drMovProduto["TotalDesconto"]);
                QuantNormal = MainMod.drDecimal(drMovProduto["QuantNormal"]);
                TabIVA = drMovProduto["IvaTabela"].ToString();
                TaxaIVA = MainMod.drDecimal(drMovProduto["IvaTaxa"]);
                identificaLinha = drMovProduto["Identifica"].ToString();
            }
            else
            {
                drMovProduto.Close();
                drMovProduto.Dispose();
                return;
            }
            drMovProduto.Close();
            drMovProduto.Dispose();
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = identificaLinha;
            // Old tax rows are removed even when no rule matched, so an empty rule list leaves the
            // line with no tax rows at all.
            cmd.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
            cmd.ExecuteNonQuery();
            foreach (ProdutosImpostos item in lprodutosImpostos)
            {
                // The local Factor1 to Factor3 are what get stored. They stay 0 unless the
                // quantity-factor branch fills them, so rows from the fixed-amount and percentage
                // branches record zero factors.
                decimal incidencia = 0, Imposto = 0, Factor1 =0, Factor2 =0, Factor3=0;
                decimal ValorIVA=0;
                // A positive ValorUnitario takes precedence over every factor. The tax is then a
                // fixed amount per unit, e.g. 0.50 × 12 units = 6.00, and incidencia stays 0.
                if (item.ValorUnitario > 0)
                {
                    Imposto = item.ValorUnitario * QuantNormal;
                }
                else
                {
                    // Percentage branch: the base starts at ValorIliq when Incid_Iliquido is 1,
                    // and TotalDesconto is subtracted when Incid_Desconto is 1. With only
                    // Incid_Desconto set, the base is the negative discount.
                    if (item.Incid_Iliquido == 1 || item.Incid_Desconto == 1)
                    {
                        if (item.Incid_Iliquido == 1)
                            incidencia = ValorIliquido;
                        if (item.Incid_Desconto == 1)
                            incidencia = incidencia - TotalDesconto;
                        // Each positive factor is applied in turn as a percentage, and factors of
                        // 0 or less are skipped. If Factor1 is not positive, Imposto stays 0, so
                        // Factor2 and Factor3 change nothing. Example: ValorIliq 200,
                        // TotalDesconto 20, both flags 1, Factor1 10, Factor2 50 gives a base of
                        // 180, then 18, then 9.
                        if (item.Factor1 > 0)
                            Imposto = incidencia * (item.Factor1 / 100);
                        if (item.Factor2 > 0)
                            Imposto = Imposto * (item.Factor2 / 100);
                        if (item.Factor3 > 0)
                            Imposto = Imposto * (item.Factor3 / 100);
                    }
                    // Quantity-factor branch, used only when both flags are exactly 0. Flags
                    // holding any other value fall through both branches and leave Imposto at 0.
                    if (item.Incid_Iliquido == 0 && item.Incid_Desconto == 0)
                    {
                        Imposto = 0;
                        if (item.Factor1>0 || item.Factor2 >0 || item.Factor3>0)
                        {
                            Factor1 = item.Factor1;
                            Factor2 = item.Factor2;
                            Factor3 = item.Factor3;
                            // Zero factors become 1 so they do not cancel the product, and unlike
                            // the percentage branch nothing is divided by 100. Example:
                            // QuantNormal 12, Factor1 0.5, Factor2 0, Factor3 2 gives 12 × 0.5 × 1
                            // × 2 = 12.
                            if (Factor1 == 0)
                                Factor1 = 1;
                            if (Factor2 == 0)
                                Factor2 = 1;
                            if (Factor3 == 0)
                                Factor3 = 1;
                            Imposto = QuantNormal * Factor1;
                            Imposto = Imposto * Factor2;
                            Imposto = Imposto * Factor3;
                        }
                    }
                }
                // IVA on the tax applies the line's IvaTaxa as a percentage of the unrounded
                // Imposto, e.g. 9 at 23 gives 2.07. Both amounts are rounded separately when
                // stored.
                if (item.ValorResulSujeitoIva == 1 && Imposto!=0)
                {
                    ValorIVA = Imposto * (TaxaIVA / 100);
                }
                // A positive UltValorComIva is per unit and becomes a line total here, e.g. 1.20 ×
                // 12 = 14.40. The scaled value is written back onto the rule object before it is
                // stored.
                if (item.UltValorComIva > 0)
                {
                    item.UltValorComIva = QuantNormal * item.UltValorComIva;
                }
                // A row is written only when the tax or its base is non-zero. A percentage rule
                // with a base but no positive Factor1 still produces a row with Imposto 0, while a
                // fixed-amount rule on zero quantity produces none.
                if (Imposto != 0 || incidencia != 0)
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert Into ImpostosMovProduto (");
                    sqlInsert.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, Produto, Identifica, CodigoImposto, ValorUnitario, Factor1, Factor2, Factor3, ");
                    sqlInsert.AppendLine("Incidencia, Imposto, ValorIVA, TaxaIVA, TabIVA, Processa, Act_UPC, Utilizador, DataSys, Estado, Estado_DataSys, ");
                    sqlInsert.AppendLine("Estado_Utilizador, Estado_Motivo, MotivoIseIva, UltValorComIva ");
                    sqlInsert.AppendLine(") Values (");
                    sqlInsert.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @Produto, @Identifica, @CodigoImposto, @ValorUnitario, @Factor1, @Factor2, @Factor3, ");
                    sqlInsert.AppendLine("@Incidencia, @Imposto,  @ValorIVA, @TaxaIVA, @TabIVA, @Processa, @Act_UPC, @Utilizador, @DataSys, 'N', @DataSys, ");
                    sqlInsert.AppendLine("@Utilizador, '', @MotivoIseIva, @UltValorComIva");
                    sqlInsert.AppendLine(")");
                    // Cleared on every pass because cmd still carries the previous iteration's
                    // insert parameters.
                    cmd.Parameters.Clear();
                    cmd.CommandText = sqlInsert.ToString();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 3).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    cmd.Parameters.Add("@Identifica", SqlDbType.VarChar,40).Value = identificaLinha;
                    cmd.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 10).Value = item.Codigo;
                    cmd.Parameters.Add("@ValorUnitario", SqlDbType.Money).Value =item.ValorUnitario ;
                    cmd.Parameters.Add("@Factor1", SqlDbType.Money).Value = Factor1;
                    cmd.Parameters.Add("@Factor2", SqlDbType.Money).Value = Factor2;
                    cmd.Parameters.Add("@Factor3", SqlDbType.Money).Value = Factor3;
                    cmd.Parameters.Add("@Incidencia", SqlDbType.Money).Value = incidencia;
                    // Imposto is rounded with the third party's DecIvaLin and ArreIvaLin, while
                    // incidencia is stored unrounded.
                    cmd.Parameters.Add("@Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(Imposto, DecIvaLin, ArreIvaLin);
                    // When the rule is subject to IVA, the line's IVA rate and table are copied
                    // and the exemption reason is left blank. Otherwise the IVA fields are zero or
                    // empty and the rule's MotivoIseIva is stored instead.
                    if (item.ValorResulSujeitoIva == 1)
                    {
                        cmd.Parameters.Add("@ValorIVA", SqlDbType.Money).Value = MainMod.ArredondaVal(ValorIVA, DecIvaLin, ArreIvaLin);
                        cmd.Parameters.Add("@TaxaIVA", SqlDbType.Money).Value = TaxaIVA;
                        cmd.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2).Value = TabIVA;
                        cmd.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3).Value = "";
                    }
                    else
                    {
                        cmd.Parameters.Add("@ValorIVA", SqlDbType.Money).Value = 0d;
                        cmd.Parameters.Add("@TaxaIVA", SqlDbType.Money).Value = 0d;
                        cmd.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2).Value = "";
                        cmd.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3).Value = item.MotivoIseIva;
                    }
                    // Rows created here always get Processa S and Act_UPC N. The SQL sets Estado
                    // to N and stamps it with the same DataSys and Utilizador.
                    cmd.Parameters.Add("@Processa", SqlDbType.VarChar, 1).Value = "S";
                    cmd.Parameters.Add("@Act_UPC", SqlDbType.VarChar, 1).Value = "N";
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@UltValorComIva", SqlDbType.Money).Value = MainMod.ArredondaVal(item.UltValorComIva, DecIvaLin, ArreIvaLin);
                    cmd.ExecuteNonQuery();
                }
            }

        }

    }

}
