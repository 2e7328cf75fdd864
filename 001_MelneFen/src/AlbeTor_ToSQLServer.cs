/*
 * Runs SQL Server commands for HistoricoCopa lines and inserts client movement rows into
 * MovCliente. The first four methods each build a connection from their four connection arguments
 * through MainMod.ConnStrManual, open it, and run parameterised commands. They report through a
 * returned string: "" for success or nothing found, a value such as "1" or a count for a result,
 * and "exp_" plus the exception message when opening or a command fails. MeteNoMovCli instead
 * works on a connection and optional transaction supplied by the caller, and hands that command on
 * to several follow-up steps. It throws on failure rather than returning a string. The methods
 * shown keep no state between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        /// <summary>
        /// Returns "1" when a non-annulled HistoricoCopa line linked to MovProduto row id, either
        /// directly or through IdentificaProPrinc, has Disponivel equal to "S". It returns ""
        /// otherwise, and "exp_" plus the message if opening or querying fails. Callers must test
        /// for the "exp_" prefix before treating a non-"1" result as "not ready".
        /// </summary>
        public string PodeEliminarLinha(string sqlServer, string dbName, string uid, string pwd, string id)
        {
            // Stays "" unless a ready line is found or an error message is stored below.
            string ret = "";
            // Ligação ao SQL Server
            SqlConnection connS = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // A failed Open returns at once with the message, so none of the query code below
            // runs.
            try
            {
                connS.Open();
            }
            catch (Exception exS)
            {
                return string.Format("exp_{0}", exS.Message);
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = connS;
            // The one parameter is referenced twice in the query, so the id is matched both as the
            // row itself and as its main product.
            comm.Parameters.Add("@idmp", System.Data.SqlDbType.VarChar).Value = id;
            StringBuilder sb = new StringBuilder();
            // With Top 1 and Order By Disponivel Desc, "S" sorts after "N". Whenever any matching
            // row has "S", that row is the one returned. For example, linked rows with N, S and N
            // give "S".
            sb.AppendLine("Select Top 1 Disponivel from HistoricoCopa ");
            sb.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HistoricoCopa.IdentificaMovPro ");
            sb.AppendLine(" Where HistoricoCopa.Anulacao='N' ");
            sb.AppendLine(" and (MovProduto.Identifica = @idmp or MovProduto.IdentificaProPrinc = @idmp)");
            sb.AppendLine("Order By HistoricoCopa.Disponivel Desc ");
            comm.CommandText = sb.ToString();
            try
            {
                string disponivel = "";
                try
                {
                    // ExecuteScalar gives null when no row matches, and the ToString call then
                    // throws; this catch keeps disponivel as "", which is treated the same as "N". A failing
                    // query goes on to the catch below.
                    disponivel = comm.ExecuteScalar().ToString();
                }
                catch (NullReferenceException)
                {
                }
                if (disponivel == null) disponivel = "N";
                // string.Equals here is ordinal and case-sensitive. Only exactly "S" yields "1";
                // an empty result from the no-row case, "N" or any other value leaves ret as "".
                if (disponivel.Equals("S"))
                {
                    ret = "1";
                }
            }
            catch (Exception exS)
            {
                // Any failure of ExecuteScalar other than the null case above ends up here and
                // replaces the result with the "exp_" message.
                ret = string.Format("exp_{0}", exS.Message);
            }

            // fecha
            comm.Dispose();
            // Reached on every path after a successful Open, because both query failures are
            // caught above.
            connS.Close();
            connS.Dispose();
            return ret;
        }

        /// <summary>
        /// Marks as delivered each HistoricoCopa line whose NumRegisto is in listapedidos, a list
        /// of numbers separated by ";". Lines whose Disponivel is not "S" are matched by no row and
        /// stay unchanged without any error. The method returns "" on success or "exp_" plus the
        /// message of the first failure.
        /// </summary>
        public string EntregaPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string listapedidos)
        {
            string ret = "";
            // Ligação ao SQL Server
            SqlConnection connS = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connS.Open();
            }
            catch (Exception exS)
            {
                return string.Format("exp_{0}", exS.Message);
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = connS;
            // The parameter is added once and only its value changes per entry. The string entry
            // is converted to Int when the command executes, so a non-numeric entry such as "abc"
            // fails there and is caught below.
            comm.Parameters.Add("@nr", System.Data.SqlDbType.Int);
            StringBuilder sb;
            // RemoveEmptyEntries drops blanks: "12;;15;" gives ["12","15"] and two updates. An
            // empty list gives no entries, so no update runs and "" is returned.
            string[] nrspedidos = listapedidos.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string nrpedido in nrspedidos)
            {
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Update HistoricoCopa Set Entregue='S' Where NumRegisto=@nr and Disponivel='S' ");
                    comm.Parameters["@nr"].Value = nrpedido;
                    comm.CommandText = sb.ToString();
                    // Each update runs on its own with no transaction. If a later entry fails, the
                    // updates already made for earlier entries stay in the table.
                    comm.ExecuteNonQuery();
                }
                catch (Exception exS)
                {
                    ret = string.Format("exp_{0}", exS.Message);
                    // The first failure stops the loop, so entries after it are not attempted and
                    // ret keeps that failure's message.
                    break;
                }
            }
            // fecha
            comm.Dispose();
            connS.Close();
            connS.Dispose();
            return ret;
        }

        /// <summary>
        /// Counts HistoricoCopa lines that are not annulled, have Disponivel "S" and are not yet
        /// delivered, for the clients listed in the user's UtilConfGeral row. It returns the count
        /// as text, for example "3", or "0" when nothing matches, and "exp_" plus the message on
        /// failure.
        /// </summary>
        public string CheckPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string ret = "";
            // Ligação ao SQL Server
            SqlConnection connS = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connS.Open();
            }
            catch (Exception exS)
            {
                return string.Format("exp_{0}", exS.Message);
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = connS;
            comm.Parameters.Add("@utilizador", System.Data.SqlDbType.VarChar).Value = utilizador;
            StringBuilder sb = new StringBuilder();
            sb.Append("Select count(HistoricoCopa.NumRegisto) from HistoricoCopa ");
            // The join condition filters only on the user. If the user has no UtilConfGeral row,
            // no rows join and the count is "0".
            sb.Append(" inner Join UtilConfGeral on UtilConfGeral.Utilizador=@utilizador");
            // ClientesDiv is a list of client codes, each followed by '£'; the code is framed by '£' on
            // both sides and the list gets a leading '£', so "7£" is not found in "17£".
            sb.Append(" Where CHARINDEX('£'+HistoricoCopa.Cliente+'£','£'+UtilConfGeral.ClientesDiv)>0 ");
            // Entregue <> 'S' is not true when Entregue is NULL in SQL, so lines with a NULL
            // Entregue are not counted either.
            sb.Append(" and HistoricoCopa.Anulacao='N' and HistoricoCopa.Disponivel='S' and HistoricoCopa.Entregue <>'S' ");
            comm.CommandText = sb.ToString();
            try
            {
                // An aggregate query without GROUP BY always returns one row, and COUNT returns
                // int, so the result is a non-null boxed Int32 and the cast holds.
                Int32 res = (Int32)comm.ExecuteScalar();
                ret = res.ToString();
            }
            catch (Exception exS)
            {
                ret = string.Format("exp_{0}", exS.Message);
            }

            // fecha
            comm.Dispose();
            connS.Close();
            connS.Dispose();
            return ret;
        }

        /// <summary>
        /// Sets Disponivel to the given value and stamps DataSysDisponivel with the server's
        /// current time on undelivered HistoricoCopa lines. It then sets Entregue to "S" on
        /// annulled lines in the same scope. It returns "" on success or "exp_" plus the message.
        /// </summary>
        public string PedidosCozinhaPronto(string sqlServer, string dbName, string uid, string pwd, string numeropedido, string datapedido, string disponivel, string nrhistcopa, string zonaconfig)
        {
            string ret = "";
            // A positive result selects single-line mode by NumRegisto. Any other result selects
            // order mode, where lines are matched by order number, order date and product zone.
            int numRegisto = MainMod.drint(nrhistcopa);
            
            // Ligação ao SQL Server
            SqlConnection connS = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connS.Open();
            }
            catch (Exception exS)
            {
                return string.Format("exp_{0}", exS.Message);
            }

            SqlCommand comm = new SqlCommand();
            comm.Connection = connS;
            // Every mode uses @disponivel. The other parameters are added only by the branch that
            // uses them, so each statement below finds exactly the names it references.
            comm.Parameters.Add("@disponivel", System.Data.SqlDbType.VarChar).Value = disponivel;
            StringBuilder sb = new StringBuilder();
            if (numRegisto > 0)
            {
                // Convert style 126 gives ISO 8601 text with a "T" and milliseconds. Left(...,19)
                // keeps "yyyy-mm-ddThh:mi:ss", and the replace turns it into "yyyy-mm-dd
                // hh:mi:ss". Lines already delivered are excluded, so their state is not changed.
                sb.Append("Update HistoricoCopa Set Disponivel=@disponivel, DataSysDisponivel=replace(Left(convert(varchar(30), getDate(),126 ),19), 'T', ' ') Where NumRegisto=@NumRegisto and Entregue <> 'S' ");
                comm.Parameters.Add("@NumRegisto", System.Data.SqlDbType.Int).Value = numRegisto;
            }
            else
            {
                sb.AppendLine("Update HistoricoCopa Set Disponivel=@disponivel, DataSysDisponivel=replace(Left(convert(varchar(30), getDate(),126 ),19), 'T', ' ') Where datapedido=@datapedido and numeropedido=@numeropedido  and Entregue <> 'S' ");
                // The subquery yields the line's own product code only when that product's Zona
                // equals the configured zone, and yields NULL otherwise. As a result, only this
                // zone's lines of the order are updated.
                sb.AppendLine("and Produto = (Select Codigo from Produtos Where Produtos.Codigo = HistoricoCopa.Produto and Produtos.Zona=@ZonaConfig)");
                comm.Parameters.Add("@datapedido", System.Data.SqlDbType.VarChar).Value = datapedido;
                comm.Parameters.Add("@numeropedido", System.Data.SqlDbType.VarChar).Value = numeropedido;
                comm.Parameters.Add("@ZonaConfig", System.Data.SqlDbType.VarChar).Value = zonaconfig;
            }
            comm.CommandText = sb.ToString();
            try
            {
                // Both updates run with no transaction. If the second one fails, the first stays
                // applied and the caller still receives the "exp_" message.
                comm.ExecuteNonQuery();
                sb = new StringBuilder();
                // AppendLine ends this text with a line break, so the "and" clause appended next
                // is separated from 'S'. In order mode this second update has no zone filter, so
                // annulled lines of the whole order are marked delivered.
                sb.AppendLine("Update HistoricoCopa Set Entregue='S' Where Anulacao='S'");
                if (numRegisto > 0)
                {
                    // @NumRegisto exists here because the first branch above added it under the
                    // same condition.
                    sb.AppendLine("and NumRegisto=@NumRegisto");
                }
                else
                {
                    // @datapedido and @numeropedido were added by the else branch above, whose
                    // condition matches this one.
                    sb.AppendLine("and datapedido=@datapedido and numeropedido=@numeropedido");
                }
                comm.CommandText = sb.ToString();
                comm.ExecuteNonQuery();
            }
            catch (Exception exS)
            {
                ret = string.Format("exp_{0}", exS.Message);
            }

            // fecha
            comm.Dispose();
            connS.Close();
            connS.Dispose();
            return ret;
        }

        /// <summary>
        /// Inserts one MovCliente row from the arguments plus fixed defaults, then runs the caixa,
        /// tax, transport, MB WAY and QR code steps. conn must already be open. When trans is given
        /// it must belong to conn. The method never commits, closes or disposes either, so the
        /// caller decides on commit or rollback. Every failure leaves the method as an exception.
        /// </summary>
        public void MeteNoMovCli(SqlConnection conn, SqlTransaction trans, string Codigo, 
            string Descricao, string Morada, string Local, string CodPostal, string Deferencia, 
            string Contribuinte, string Data, string Tipo, string Numero, string Ano, string Vendedor, Int32 CondPag, 
            string DataVenc, decimal DescFinPer, decimal DescFinVal, decimal Valor, decimal Iva, 
            decimal TotalDoc, decimal SaldoDoc, decimal Entregou, string Afecta, string Modulo, 
            string PagaComo, decimal Valor1, 
            decimal Valor2, decimal Valor3, decimal Valor4, decimal Desconto1, decimal Desconto2, 
            decimal Desconto3, decimal Desconto4, decimal ValIva1, decimal ValIva2, decimal ValIva3, 
            decimal ValIva4, decimal TaxIva1, decimal TaxIva2, decimal TaxIva3, decimal TaxIva4, 
            string Tabiva1, string Tabiva2, string Tabiva3, string Tabiva4, string ObservaExt, 
            string Observa, string Cambio, decimal ValCambio, string Utilizador, 
            string DataSys, decimal Desconto, string Carga, string Descarga, decimal Portes, 
            string DataVencComb, string ObsVencComb, string Matricula, decimal IncidIRS, 
            decimal ValorIRS, string Caixa, decimal IvaIntra1, decimal IvaIntra2, decimal IvaIntra3, 
            decimal IvaIntra4, string CodigoMorada, string Expedicao, string Pais, decimal DescontoPP, 
            decimal DescontoFinanceiroPerc, decimal DescontoFinanceiro, string Hash, int HashControl, 
            string NotaCertificacao, string VersaoApp, string Hash_Elsif, decimal ValorVencComb, 
            string TabIva1MotivoIse, string TabIva2MotivoIse, string TabIva3MotivoIse, string TabIva4MotivoIse,
            int SujeitoPassivo, 
            string TipoRetencao, string MotivoRetencao, string CAE,
            string SAFT_IvaIseRegiao, string AfectaCaixa,
            string TipoMovClassifica, string NumDocAT, int FormulaCalcCambioB,
            string keyp, string contribempresa,
            decimal Valor5,
            decimal Desconto5,
            decimal ValIva5,
            decimal TaxIva5,
            string Tabiva5,
            decimal IvaIntra5,
            string TabIva5MotivoIse,
            decimal Valor6,
            decimal Desconto6,
            decimal ValIva6,
            decimal TaxIva6,
            string Tabiva6,
            decimal IvaIntra6,
            string TabIva6MotivoIse,
            string MBWayTransID)
        {
            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            // SqlClient rejects a command run on a connection that has an active local transaction
            // unless the command is enlisted in it. Setting Transaction here also carries the
            // transaction into every helper that receives this command.
            if(trans!=null) comm.Transaction=trans;

            StringBuilder sb = new StringBuilder();
            // The column list and the VALUES list must stay in the same order and count. Several
            // columns receive literals rather than parameters: the Atribuicoes and AT_ columns get
            // ''/0, ATDocCodeID, ModeloFact and QRCode get '', Estado gets 'N', and Juro and
            // ImpSelo get 0.
            sb.Append("INSERT INTO MovCliente ");
            sb.Append("(Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano,");
            sb.Append("Vendedor, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, Afecta, ");
            sb.Append("Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4, Desconto1, Desconto2, Desconto3, Desconto4, ValIva1, ");
            sb.Append("ValIva2, ValIva3, ValIva4, TaxIva1, TaxIva2, TaxIva3, TaxIva4, Tabiva1, Tabiva2, Tabiva3, Tabiva4, ");
            sb.Append("ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Desconto, Carga, Descarga, Portes, ");
            sb.Append("DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, ");
            sb.Append("IvaIntra4, CodigoMorada, Expedicao, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro,");
            sb.Append("Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, ValorVencComb, NumeroRecuperado, SerieRecuperado, CustomerID, ");
            sb.Append("TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, SujeitoPassivo, Atribuicoes,AT_Enviou, AT_RetError, AT_RetMsg, ");
            sb.Append("FormCaption, TipoRetencao, MotivoRetencao, ATDocCodeID, Cae, ModeloFact, ModeloFactDocID, SAFT_IvaIseRegiao, IvaCaixa_DataVenc, CtrlTFS, ");
            sb.Append("Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, ReferenciaMB, DataPrint, TotalDocPrint, SAFT_MovementComments, TipoMovClassifica, ");
            sb.Append("QRCode, NumDocAT, FormulaCalcCambioB, Juro, ImpSelo, DataJuro, ATCUD, Registo, ");
            sb.Append("Valor5, Desconto5, ValIva5, TaxIva5, Tabiva5, IvaIntra5, TabIva5MotivoIse, ");
            sb.Append("Valor6, Desconto6, ValIva6, TaxIva6, Tabiva6, IvaIntra6, TabIva6MotivoIse ");
            sb.Append(") VALUES (");
            sb.Append("@Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano,");
            sb.Append("@Vendedor, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @Afecta, ");
            sb.Append("@Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @ValIva1, ");
            sb.Append("@ValIva2, @ValIva3, @ValIva4, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, ");
            sb.Append("@ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Desconto, @Carga, @Descarga, @Portes, ");
            sb.Append("@DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, ");
            sb.Append("@IvaIntra4, @CodigoMorada, @Expedicao, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, ");
            sb.Append("@Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @ValorVencComb, @NumeroRecuperado, @SerieRecuperado, @CustomerID,");
            sb.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @SujeitoPassivo,'',0,0, '', ");
            sb.Append("@FormCaption, @TipoRetencao, @MotivoRetencao,'', @CAE, '', '', @SAFT_IvaIseRegiao, '',0, ");
            // Estado starts as 'N'. Its date and user reuse @DataSys and @Utilizador, so these
            // equal the document's own system date and user at insert time.
            sb.Append("'N', @DataSys, @Utilizador, '', '','', 0,  '', @TipoMovClassifica, ");
            sb.Append("'', @NumDocAT, @FormulaCalcCambioB, 0,0,'', @ATCUD, @Registo, ");
            sb.Append("@Valor5, @Desconto5, @ValIva5, @TaxIva5, @Tabiva5, @IvaIntra5, @TabIva5MotivoIse, ");
            sb.Append("@Valor6, @Desconto6, @ValIva6, @TaxIva6, @Tabiva6, @IvaIntra6, @TabIva6MotivoIse ");
            sb.Append(")");

            comm.CommandText = sb.ToString();
            // Values are assigned directly to the parameters. A null string argument leaves its
            // parameter without a value, and SqlClient then fails the insert as a missing
            // parameter, so callers pass "" rather than null.
            comm.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 10).Value = Codigo;
            comm.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar, 50).Value = Descricao;
            comm.Parameters.Add("@Morada", System.Data.SqlDbType.VarChar, 50).Value = Morada;
            comm.Parameters.Add("@Local", System.Data.SqlDbType.VarChar, 50).Value = Local;
            comm.Parameters.Add("@CodPostal", System.Data.SqlDbType.VarChar, 10).Value = CodPostal;
            comm.Parameters.Add("@Deferencia", System.Data.SqlDbType.VarChar, 20).Value = Deferencia;
            comm.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar, 30).Value = Contribuinte;
            comm.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = Data;
            comm.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            comm.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            comm.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
            comm.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
            comm.Parameters.Add("@CondPag", System.Data.SqlDbType.SmallInt).Value = CondPag;
            comm.Parameters.Add("@DataVenc", System.Data.SqlDbType.VarChar, 10).Value = DataVenc;
            comm.Parameters.Add("@DescFinPer", System.Data.SqlDbType.Money).Value = DescFinPer;
            comm.Parameters.Add("@DescFinVal", System.Data.SqlDbType.Money).Value = DescFinVal;
            comm.Parameters.Add("@Valor", System.Data.SqlDbType.Money).Value = Valor;
            comm.Parameters.Add("@Iva", System.Data.SqlDbType.Money).Value = Iva;
            comm.Parameters.Add("@TotalDoc", System.Data.SqlDbType.Money).Value = TotalDoc;
            comm.Parameters.Add("@SaldoDoc", System.Data.SqlDbType.Money).Value = SaldoDoc;
            comm.Parameters.Add("@Entregou", System.Data.SqlDbType.Money).Value = Entregou;
            comm.Parameters.Add("@Afecta", System.Data.SqlDbType.VarChar, 2).Value = Afecta;
            comm.Parameters.Add("@Modulo", System.Data.SqlDbType.VarChar, 2).Value = Modulo;
            comm.Parameters.Add("@PagaComo", System.Data.SqlDbType.VarChar, 1).Value = PagaComo;
            comm.Parameters.Add("@Valor1", System.Data.SqlDbType.Money).Value = Valor1;
            comm.Parameters.Add("@Valor2", System.Data.SqlDbType.Money).Value = Valor2;
            comm.Parameters.Add("@Valor3", System.Data.SqlDbType.Money).Value = Valor3;
            comm.Parameters.Add("@Valor4", System.Data.SqlDbType.Money).Value = Valor4;
            comm.Parameters.Add("@Desconto1", System.Data.SqlDbType.Money).Value = Desconto1;
            comm.Parameters.Add("@Desconto2", System.Data.SqlDbType.Money).Value = Desconto2;
            comm.Parameters.Add("@Desconto3", System.Data.SqlDbType.Money).Value = Desconto3;
            comm.Parameters.Add("@Desconto4", System.Data.SqlDbType.Money).Value = Desconto4;
            comm.Parameters.Add("@ValIva1", System.Data.SqlDbType.Money).Value = ValIva1;
            comm.Parameters.Add("@ValIva2", System.Data.SqlDbType.Money).Value = ValIva2;
            comm.Parameters.Add("@ValIva3", System.Data.SqlDbType.Money).Value = ValIva3;
            comm.Parameters.Add("@ValIva4", System.Data.SqlDbType.Money).Value = ValIva4;
            comm.Parameters.Add("@TaxIva1", System.Data.SqlDbType.Money).Value = TaxIva1;
            comm.Parameters.Add("@TaxIva2", System.Data.SqlDbType.Money).Value = TaxIva2;
            comm.Parameters.Add("@TaxIva3", System.Data.SqlDbType.Money).Value = TaxIva3;
            comm.Parameters.Add("@TaxIva4", System.Data.SqlDbType.Money).Value = TaxIva4;
            comm.Parameters.Add("@Tabiva1", System.Data.SqlDbType.VarChar, 2).Value = Tabiva1;
            comm.Parameters.Add("@Tabiva2", System.Data.SqlDbType.VarChar, 2).Value = Tabiva2;
            comm.Parameters.Add("@Tabiva3", System.Data.SqlDbType.VarChar, 2).Value = Tabiva3;
            comm.Parameters.Add("@Tabiva4", System.Data.SqlDbType.VarChar, 2).Value = Tabiva4;
            comm.Parameters.Add("@ObservaExt", System.Data.SqlDbType.VarChar, 30).Value = ObservaExt;
            comm.Parameters.Add("@Observa", System.Data.SqlDbType.Text).Value = Observa;
            comm.Parameters.Add("@Cambio", System.Data.SqlDbType.VarChar, 1).Value = Cambio;
            comm.Parameters.Add("@ValCambio", System.Data.SqlDbType.Money).Value = ValCambio;
            comm.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            // The DataSys string is converted through MainMod.drDateTime for this DateTime column.
            // The same conversion is repeated for the caixa and tax steps, while the transport
            // step receives the raw string.
            comm.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
            comm.Parameters.Add("@Desconto", System.Data.SqlDbType.Money).Value = Desconto;
            comm.Parameters.Add("@Carga", System.Data.SqlDbType.VarChar, 60).Value = Carga;
            comm.Parameters.Add("@Descarga", System.Data.SqlDbType.VarChar, 60).Value = Descarga;
            comm.Parameters.Add("@Portes", System.Data.SqlDbType.Money).Value = Portes;
            comm.Parameters.Add("@DataVencComb", System.Data.SqlDbType.VarChar, 10).Value = DataVencComb;
            comm.Parameters.Add("@ObsVencComb", System.Data.SqlDbType.Text).Value = ObsVencComb;
            comm.Parameters.Add("@Matricula", System.Data.SqlDbType.VarChar, 30).Value = Matricula;
            comm.Parameters.Add("@IncidIRS", System.Data.SqlDbType.Money).Value = IncidIRS;
            comm.Parameters.Add("@ValorIRS", System.Data.SqlDbType.Money).Value = ValorIRS;
            comm.Parameters.Add("@Caixa", System.Data.SqlDbType.VarChar, 2).Value = Caixa;
            comm.Parameters.Add("@IvaIntra1", System.Data.SqlDbType.Money).Value = IvaIntra1;
            comm.Parameters.Add("@IvaIntra2", System.Data.SqlDbType.Money).Value = IvaIntra2;
            comm.Parameters.Add("@IvaIntra3", System.Data.SqlDbType.Money).Value = IvaIntra3;
            comm.Parameters.Add("@IvaIntra4", System.Data.SqlDbType.Money).Value = IvaIntra4;
            comm.Parameters.Add("@CodigoMorada", System.Data.SqlDbType.VarChar, 3).Value = CodigoMorada;
            comm.Parameters.Add("@Expedicao", System.Data.SqlDbType.VarChar, 3).Value = Expedicao;
            comm.Parameters.Add("@Pais", System.Data.SqlDbType.VarChar, 5).Value = Pais;
            comm.Parameters.Add("@DescontoPP", System.Data.SqlDbType.Money).Value = DescontoPP;
            comm.Parameters.Add("@DescontoFinanceiroPerc", System.Data.SqlDbType.Money).Value = DescontoFinanceiroPerc;
            comm.Parameters.Add("@DescontoFinanceiro", System.Data.SqlDbType.Money).Value = DescontoFinanceiro;
            comm.Parameters.Add("@Hash", System.Data.SqlDbType.Text).Value = Hash;
            comm.Parameters.Add("@HashControl", System.Data.SqlDbType.SmallInt).Value = HashControl;
            comm.Parameters.Add("@NotaCertificacao", System.Data.SqlDbType.VarChar, 100).Value = NotaCertificacao;
            comm.Parameters.Add("@VersaoApp", System.Data.SqlDbType.VarChar, 50).Value = VersaoApp;
            comm.Parameters.Add("@Hash_Elsif", System.Data.SqlDbType.Text).Value = Hash_Elsif;
            comm.Parameters.Add("@ValorVencComb", System.Data.SqlDbType.Money).Value = ValorVencComb;
            // These three columns are always written as empty strings, whatever the caller holds.
            comm.Parameters.Add("@NumeroRecuperado", System.Data.SqlDbType.VarChar, 10).Value = "";
            comm.Parameters.Add("@SerieRecuperado", System.Data.SqlDbType.VarChar, 3).Value = "";
            comm.Parameters.Add("@CustomerID", System.Data.SqlDbType.VarChar, 10).Value = "";
            comm.Parameters.Add("@TabIva1MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva1MotivoIse;
            comm.Parameters.Add("@TabIva2MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva2MotivoIse;
            comm.Parameters.Add("@TabIva3MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva3MotivoIse;
            comm.Parameters.Add("@TabIva4MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva4MotivoIse;
            comm.Parameters.Add("@SujeitoPassivo", System.Data.SqlDbType.SmallInt).Value = SujeitoPassivo;
            // FormCaption is fixed to "AlbeTor" for every row inserted by this method.
            comm.Parameters.Add("@FormCaption", System.Data.SqlDbType.Text).Value = "AlbeTor";
            comm.Parameters.Add("@TipoRetencao", System.Data.SqlDbType.VarChar, 3).Value = TipoRetencao;
            comm.Parameters.Add("@MotivoRetencao", System.Data.SqlDbType.VarChar, 60).Value = MotivoRetencao;
            comm.Parameters.Add("@CAE", System.Data.SqlDbType.VarChar, 5).Value = CAE;
            comm.Parameters.Add("@SAFT_IvaIseRegiao", System.Data.SqlDbType.VarChar, 5).Value = SAFT_IvaIseRegiao;
            comm.Parameters.Add("@TipoMovClassifica", System.Data.SqlDbType.VarChar, 5).Value = TipoMovClassifica;
            comm.Parameters.Add("@NumDocAT", System.Data.SqlDbType.VarChar, 30).Value = NumDocAT;
            comm.Parameters.Add("@FormulaCalcCambioB", System.Data.SqlDbType.SmallInt).Value = FormulaCalcCambioB;
            // The value is computed by MainMod.GetATCUD on the same connection and transaction
            // when the parameter is added, before the insert runs. An exception from it therefore
            // leaves the method before the try below.
            comm.Parameters.Add("@ATCUD", System.Data.SqlDbType.Text).Value = MainMod.GetATCUD(conn, trans, Tipo, Numero, Data);
            // keyp and contribempresa are used only here, passed with Tipo, Numero, Ano and
            // VersaoApp to MainMod.HashRegisto_Gera. That call also runs before the try.
            comm.Parameters.Add("@Registo", System.Data.SqlDbType.Text).Value = MainMod.HashRegisto_Gera(Tipo, Numero, Ano, VersaoApp, contribempresa, keyp);
            comm.Parameters.Add("@Valor5", System.Data.SqlDbType.Money).Value = Valor5;
            comm.Parameters.Add("@Desconto5", System.Data.SqlDbType.Money).Value = Desconto5;
            comm.Parameters.Add("@ValIva5", System.Data.SqlDbType.Money).Value = ValIva5;
            comm.Parameters.Add("@TaxIva5", System.Data.SqlDbType.Money).Value = TaxIva5;
            comm.Parameters.Add("@Tabiva5", System.Data.SqlDbType.VarChar, 2).Value = Tabiva5;
            comm.Parameters.Add("@IvaIntra5", System.Data.SqlDbType.Money).Value = IvaIntra5;
            comm.Parameters.Add("@TabIva5MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva5MotivoIse;
            comm.Parameters.Add("@Valor6", System.Data.SqlDbType.Money).Value = Valor6;
            comm.Parameters.Add("@Desconto6", System.Data.SqlDbType.Money).Value = Desconto6;
            comm.Parameters.Add("@ValIva6", System.Data.SqlDbType.Money).Value = ValIva6;
            comm.Parameters.Add("@TaxIva6", System.Data.SqlDbType.Money).Value = TaxIva6;
            comm.Parameters.Add("@Tabiva6", System.Data.SqlDbType.VarChar, 2).Value = Tabiva6;
            comm.Parameters.Add("@IvaIntra6", System.Data.SqlDbType.Money).Value = IvaIntra6;
            comm.Parameters.Add("@TabIva6MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva6MotivoIse;
            try
            {
                // The insert runs first. The follow-up calls receive this same command, and with
                // it the connection and transaction, so they share the insert's transaction scope.
                comm.ExecuteNonQuery();
                // Movimentos de caixa
                LancaMovCaixa(comm, AfectaCaixa, MainMod.drDateTime(DataSys), Tipo, Numero, Ano, 
                    PagaComo, TotalDoc, Cambio, ValCambio, Utilizador, Descricao);
                // Impostos de movimento de terceiros
                CalculaImpostosMovTerceiro(comm, "C", Codigo,  Tipo, Numero, Ano, MainMod.drDateTime(DataSys), Utilizador);
                // Eventual informação de transporte(ATdoc v4)
                LancDadosTransporte(comm, DataSys, Tipo, Numero, Ano, Modulo, Utilizador, Morada,  Local,  CodPostal,  Pais, Codigo);
                // Atualiza o código do documento da eventual transação MB WAY
                if (MBWayTransID.Trim().Length > 0)
                {
                    // Clearing the parameters ensures only these four are sent, whatever the
                    // command holds after the helper calls above. The update runs only when a
                    // non-blank MB WAY transaction id was passed.
                    comm.Parameters.Clear();
                    comm.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
                    comm.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                    comm.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
                    comm.Parameters.Add("@TransID", System.Data.SqlDbType.VarChar, 50).Value = MBWayTransID;
                    comm.CommandText = "Update ECU4_EPagamentos_Transactions set Tipo=@Tipo, Numero=@Numero,Ano=@Ano Where TransactionID=@TransID";
                    comm.ExecuteNonQuery();
                }
                // QRCode - Gera e grava a tag no MovCliForn
                String retMessage = "";
                // A false result stops the method with the message from MainMod.QRCode_Check. Rows
                // already written through this transaction stay until the caller rolls back or
                // commits.
                if( !MainMod.QRCode_Check(Tipo,Numero,Ano,conn, trans,false, ref retMessage))
                {
                    // The catch below passes this exception to the caller along with any other
                    // failure from the steps above.
                    throw new Exception(string.Format("QRCode:\r\n{0}",retMessage));
                }
            }
            catch (Exception ex)
            {
                // devolve a excepção para cima
                throw ex;
            }
        }
    }
}
