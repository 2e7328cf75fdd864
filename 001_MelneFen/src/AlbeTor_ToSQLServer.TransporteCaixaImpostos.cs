/*
 * Writes the side records of a document through a SqlCommand that the caller passes in, clearing
 * and reusing that command's parameters and CommandText for each statement. LancDadosTransporte
 * reads the company address from ParamGeral. It inserts a DadosTransporte row that loads at the
 * company and unloads at the client address, then stamps Carga/Descarga on the matching MovCliente
 * rows. LancaMovCaixa does nothing when AfectaCaixa is "NA"; otherwise it finds the user's cash
 * register and inserts one MovCaixa row carrying only the total and exchange data.
 * CalculaImpostosMovTerceiro groups the document's ImpostosMovProduto rows by tax code and VAT
 * table, rounds the tax by the third party's settings, and inserts one ImpostosMovTerceiro row per
 * code.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        /// <summary>
        /// Lanca os Elementos do Transporte
        /// </summary>
        /// <param name="cmd">Comando Executar</param>
        /// <param name="dataSys">Data Sistema</param>
        /// <param name="Tipo">Documento</param>
        /// <param name="Numero">Numero</param>
        /// <param name="Ano">Ano</param>
        /// <param name="Modulo">Modulo</param>
        /// <param name="Utilizador">Utilizador</param>
        /// <param name="Morada">Morada</param>
        private void LancDadosTransporte(SqlCommand cmd, string dataSys, string Tipo, string Numero, string Ano, string Modulo, string Utilizador, string Morada, string Local, string CodPostal, string Pais, string Cliente)
        {
            // The same builder variable is replaced by a fresh one before the insert is built, so
            // the select text does not leak into it.
            StringBuilder sb = new StringBuilder();

            #region Dados para preencher os dados do Transporte
            // The select has no Where clause, so only the first row that ParamGeral returns is
            // used; if the table is empty, every company value below stays "".
            sb.Append("Select LocalidadeEmpresa, CodPostEmpresa, RuaEmpresa, PoliciaEmpresa, MoradaEmpresa, DistritoEmpresa, PaisEmpresa, ");
            sb.Append("Carga_ArmazemDescricao, Carga_Localizacao ");
            sb.Append("From ParamGeral ");
            string LocalidadeEmpresa = "";
            string CodPostEmpresa = "";
            string RuaEmpresa = "";
            string MoradaEmpresa = "";
            string DistritoEmpresa = "";
            string PaisEmpresa = "";
            string Carga_ArmazemDescricao = "";
            string Carga_Localizacao = "";
            string PoliciaEmpresa = "";
            // The command belongs to the caller and may still hold parameters from an earlier
            // statement, so they are cleared before the plain select runs.
            cmd.Parameters.Clear();
            cmd.CommandText = sb.ToString();
            // The reader must be closed before the insert runs on the same connection, which is
            // why Close follows right after the single Read.
            SqlDataReader dr = cmd.ExecuteReader();
            // Only the first row is read; any further rows are ignored.
            if (dr.Read())
            {
                LocalidadeEmpresa = dr["LocalidadeEmpresa"].ToString();
                CodPostEmpresa = dr["CodPostEmpresa"].ToString();
                RuaEmpresa = dr["RuaEmpresa"].ToString();
                MoradaEmpresa = dr["MoradaEmpresa"].ToString();
                DistritoEmpresa = dr["DistritoEmpresa"].ToString();
                PaisEmpresa = dr["PaisEmpresa"].ToString();
                Carga_ArmazemDescricao = dr["Carga_ArmazemDescricao"].ToString();
                Carga_Localizacao = dr["Carga_Localizacao"].ToString();
                PoliciaEmpresa = dr["PoliciaEmpresa"].ToString();
            }
            // Closing here frees the connection for the ExecuteNonQuery calls that follow.
            dr.Close();
            #endregion

            //Lanca os dados do Transporte Associado ao Documento
            cmd.Parameters.Clear();
            // The key Tipo/Numero/Ano ties the transport row to the document and is used again in
            // the MovCliente update below.
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Cliente;
            // CliFor is fixed to "C", so the transport row is always recorded against a client,
            // with Cliente as the third party.
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
            // dataSys is split by position: characters 0-9 become the date and everything from
            // index 11 the time, skipping the separator at index 10; a 16-character "date time"
            // value yields a 10-character date and a 5-character time, while a value shorter than
            // 11 characters makes Substring throw ArgumentOutOfRangeException.
            cmd.Parameters.Add("@Data_Inicio", SqlDbType.VarChar, 10).Value = dataSys.Substring(0, 10);
            cmd.Parameters.Add("@Hora_Inicio", SqlDbType.VarChar, 5).Value = dataSys.Substring(11);
            // Start and end get the same date and time, so the transport is recorded as
            // instantaneous at dataSys.
            cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = dataSys.Substring(0, 10);
            cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = dataSys.Substring(11);
            // Reception and delivery dates are sent as empty strings, not as NULL.
            cmd.Parameters.Add("@Data_Recepcao", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Data_Entrega", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Carga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            // Every Carga_* value comes from the ParamGeral row read above, so loading is always
            // at the company's own address.
            cmd.Parameters.Add("@Carga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = Carga_ArmazemDescricao;//descrição do armazem do doc
            cmd.Parameters.Add("@Carga_Localizacao", SqlDbType.VarChar, 30).Value = Carga_Localizacao;//Localizaçao do armazem do doc
            cmd.Parameters.Add("@Carga_CodPostal", SqlDbType.VarChar, 10).Value = CodPostEmpresa;
            cmd.Parameters.Add("@Carga_Rua", SqlDbType.VarChar, 50).Value = RuaEmpresa;
            cmd.Parameters.Add("@Carga_Policia", SqlDbType.VarChar, 10).Value = PoliciaEmpresa;
            cmd.Parameters.Add("@Carga_Morada", SqlDbType.VarChar, 50).Value = MoradaEmpresa;
            cmd.Parameters.Add("@Carga_Localidade", SqlDbType.VarChar, 50).Value = LocalidadeEmpresa;
            cmd.Parameters.Add("@Carga_Distrito", SqlDbType.VarChar, 50).Value = DistritoEmpresa;
            cmd.Parameters.Add("@Carga_Pais", SqlDbType.VarChar, 2).Value = PaisEmpresa;
            // For Descarga, only the postal code, address, locality and country come from the
            // arguments; the other unloading fields get fixed placeholder texts.
            cmd.Parameters.Add("@Descarga_EntregaID", SqlDbType.VarChar, 255).Value = "";
            cmd.Parameters.Add("@Descarga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = "Desconhecido";
            cmd.Parameters.Add("@Descarga_Localizacao", SqlDbType.VarChar, 30).Value = "Desconhecida";
            cmd.Parameters.Add("@Descarga_CodPostal", SqlDbType.VarChar, 10).Value = CodPostal;
            cmd.Parameters.Add("@Descarga_Rua", SqlDbType.VarChar, 50).Value = "Desconhecida";
            cmd.Parameters.Add("@Descarga_Policia", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Descarga_Morada", SqlDbType.VarChar, 50).Value = Morada;
            cmd.Parameters.Add("@Descarga_Localidade", SqlDbType.VarChar, 50).Value = Local;
            cmd.Parameters.Add("@Descarga_Distrito", SqlDbType.VarChar, 50).Value = "Desconhecido";
            // Country is a 2-character VarChar here, for both loading and unloading.
            cmd.Parameters.Add("@Descarga_Pais", SqlDbType.VarChar, 2).Value = Pais;
            // The column list and the Values list must keep the same order and count; Saft_Afecta
            // is the only column filled by a literal instead of a parameter.
            sb = new StringBuilder();
            sb.AppendLine("Insert Into DadosTransporte (");
            sb.AppendLine("Tipo");
            sb.AppendLine(",Numero");
            sb.AppendLine(",Ano");
            sb.AppendLine(",Terceiro");
            sb.AppendLine(",CliFor");
            sb.AppendLine(",Data_Inicio");
            sb.AppendLine(",Hora_Inicio");
            sb.AppendLine(",Data_Fim");
            sb.AppendLine(",Hora_Fim");
            sb.AppendLine(",Data_Recepcao");
            sb.AppendLine(",Data_Entrega");
            sb.AppendLine(",Carga_EntregaID");
            sb.AppendLine(",Carga_ArmazemDescricao");
            sb.AppendLine(",Carga_Localizacao");
            sb.AppendLine(",Carga_CodPostal");
            sb.AppendLine(",Carga_Rua");
            sb.AppendLine(",Carga_Policia");
            sb.AppendLine(",Carga_Morada");
            sb.AppendLine(",Carga_Localidade");
            sb.AppendLine(",Carga_Distrito");
            sb.AppendLine(",Carga_Pais");
            sb.AppendLine(",Descarga_EntregaID");
            sb.AppendLine(",Descarga_ArmazemDescricao");
            sb.AppendLine(",Descarga_Localizacao");
            sb.AppendLine(",Descarga_CodPostal");
            sb.AppendLine(",Descarga_Rua");
            sb.AppendLine(",Descarga_Policia");
            sb.AppendLine(",Descarga_Morada");
            sb.AppendLine(",Descarga_Localidade");
            sb.AppendLine(",Descarga_Distrito");
            sb.AppendLine(",Descarga_Pais");
            sb.AppendLine(",Saft_Afecta");
            sb.AppendLine(") Values (");
            sb.AppendLine("@Tipo");
            sb.AppendLine(",@Numero");
            sb.AppendLine(",@Ano");
            sb.AppendLine(",@Terceiro");
            sb.AppendLine(",@CliFor");
            sb.AppendLine(",@Data_Inicio");
            sb.AppendLine(",@Hora_Inicio");
            sb.AppendLine(",@Data_Fim");
            sb.AppendLine(",@Hora_Fim");
            sb.AppendLine(",@Data_Recepcao");
            sb.AppendLine(",@Data_Entrega");
            sb.AppendLine(",@Carga_EntregaID");
            sb.AppendLine(",@Carga_ArmazemDescricao");
            sb.AppendLine(",@Carga_Localizacao");
            sb.AppendLine(",@Carga_CodPostal");
            sb.AppendLine(",@Carga_Rua");
            sb.AppendLine(",@Carga_Policia");
            sb.AppendLine(",@Carga_Morada");
            sb.AppendLine(",@Carga_Localidade");
            sb.AppendLine(",@Carga_Distrito");
            sb.AppendLine(",@Carga_Pais");
            sb.AppendLine(",@Descarga_EntregaID");
            sb.AppendLine(",@Descarga_ArmazemDescricao");
            sb.AppendLine(",@Descarga_Localizacao");
            sb.AppendLine(",@Descarga_CodPostal");
            sb.AppendLine(",@Descarga_Rua");
            sb.AppendLine(",@Descarga_Policia");
            sb.AppendLine(",@Descarga_Morada");
            sb.AppendLine(",@Descarga_Localidade");
            sb.AppendLine(",@Descarga_Distrito");
            sb.AppendLine(",@Descarga_Pais");
            // Saft_Afecta is written as the constant 'C'.
            sb.AppendLine(",'C'");
            sb.AppendLine(")");
            cmd.CommandText = sb.ToString();
            // Each call inserts a new row; nothing here checks for an existing DadosTransporte row
            // with the same Tipo/Numero/Ano.
            cmd.ExecuteNonQuery();

            //Atualiza Referencia de Carga e Descarga no movimento
            cmd.Parameters.Clear();
            // dataSys is reformatted through MainMod.drDateTime to "dd-MM-yyyy HH:mm" only after
            // the insert, so the insert used the caller's layout and the update below uses this
            // one.
            dataSys = MainMod.drDateTime(dataSys).ToString("dd-MM-yyyy HH:mm");
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            // The label is the address, " - ", then the 10-character date, a space and the time
            // from index 11, which rebuilds the formatted text; for address "Rua A" it reads "Rua
            // A - dd-MM-yyyy HH:mm", sized for a 70-character column.
            cmd.Parameters.Add("@Carga", SqlDbType.VarChar, 70).Value = MoradaEmpresa + " - " + dataSys.Substring(0, 10) + " " + dataSys.Substring(11);
            // Descarga uses the client address passed in, and Carga uses the company address from
            // ParamGeral, with the same timestamp.
            cmd.Parameters.Add("@Descarga", SqlDbType.VarChar, 70).Value = Morada + " - " + dataSys.Substring(0, 10) + " " + dataSys.Substring(11);
            // Every MovCliente row with this Tipo/Numero/Ano is updated; if none match, nothing
            // changes and no error is raised.
            cmd.CommandText = "Update MovCliente Set Carga=@Carga, Descarga=@Descarga Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ";
            cmd.ExecuteNonQuery();
            // Clearing afterwards leaves the shared command free of this method's parameters for
            // the caller's next statement.
            cmd.Parameters.Clear();
        }

        /// <summary>
        /// Lanca Caixa
        /// </summary>
        /// <param name="cmd">Comando executar</param>
        /// <param name="AfectaCaixa">Afecta Caixa</param>
        /// <param name="DataSys">Data Sistema</param>
        /// <param name="Tipo">Documento</param>
        /// <param name="Numero">Numero</param>
        /// <param name="Ano">Ano</param>
        /// <param name="PagaComo">Paga Como</param>
        /// <param name="ValTotal">Valor Total</param>
        /// <param name="Cambio">Cambio</param>
        /// <param name="ValCambio">Valor Cambio</param>
        /// <param name="Utilizador">Utilizador</param>
        /// <param name="NomeEntidade">Nome Entidade</param>
        private void LancaMovCaixa(SqlCommand cmd, string AfectaCaixa, DateTime DataSys, string Tipo, string Numero, string Ano, string PagaComo, decimal ValTotal, string Cambio, decimal ValCambio, string Utilizador, string NomeEntidade)
        {

            // The "NA" check ignores case through ToUpper, so "na" also skips every database call;
            // a null AfectaCaixa throws NullReferenceException here.
            if (AfectaCaixa.ToUpper().Equals("NA"))
            {
                return;
            }
            #region Caixa Associada ao utilizador
            cmd.Parameters.Clear();
            // The cash register is not a parameter of the method; it is taken from the user's row
            // in UtilConfGeral.
            cmd.CommandText = "Select Caixa from UtilConfGeral Where Utilizador=@Utilizador";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // If the user has no UtilConfGeral row, Caixa stays "" and the MovCaixa insert still
            // runs with an empty register code.
            string Caixa = "";
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    Caixa = dr["Caixa"].ToString();
                }
                // The reader is closed before the insert because the command and its connection
                // are reused.
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion

            // Only the total, the exchange fields, the identity fields and the timestamps carry
            // real values; every per-rate amount, discount, VAT value and table code is sent as 0
            // or "".
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            // @Data is the date part of DataSys in "yyyy-MM-dd" form.
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DataSys.ToString("yyyy-MM-dd");
            // @Ano is taken from the year of DataSys.
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = DataSys.ToString("yyyy");
            cmd.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = AfectaCaixa;
            cmd.Parameters.Add("@PagaComo", SqlDbType.VarChar, 1).Value = PagaComo;
            cmd.Parameters.Add("@Valor1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TabIva1", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva2", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva3", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva4", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValorTotal", SqlDbType.Money).Value = ValTotal;
            cmd.Parameters.Add("@IvaIntra1", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra2", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra3", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra4", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
            // Observa is sent as an empty Text value.
            cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = "";
            cmd.Parameters.Add("@NomeEntidade", SqlDbType.VarChar, 50).Value = NomeEntidade;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // @DataSys and @Utilizador are also reused in the Values list for Estado_DataSys and
            // Estado_Utilizador.
            cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
            // Hora keeps hours and minutes, and HoraSys adds the seconds, both in 24-hour form.
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = DataSys.ToString("HH:mm");
            cmd.Parameters.Add("@HoraSys", SqlDbType.VarChar, 8).Value = DataSys.ToString("HH:mm:ss");
            cmd.Parameters.Add("@Valor5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TabIva5", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TaxIva5", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva6", SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TabIva6", SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TaxIva6", SqlDbType.Money).Value = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("INSERT INTO MovCaixa ");
            // After HoraSys the list names Estado, Estado_DataSys, Estado_Utilizador,
            // Estado_Motivo and IdentificaMovBanco, which the Values list fills with 'N',
            // @DataSys, @Utilizador, '' and ''; IvaIntra5 and IvaIntra6 get the literal 0.
            sb.Append(" (Caixa,Data,Tipo ,Numero,Ano ,PagaComo ,Cambio ,Observa ,Valor1 ,Valor2 ,Valor3 ,Valor4 ,Desconto1 ,Desconto2 ,Desconto3 ,ValIva1 ,ValIva2 ,ValIva3 ,ValIva4 ,TaxIva1 ,TaxIva2 ,TaxIva3 ,TaxIva4 ,Afecta ,ValorTotal ,Utilizador ,DataSys ,Desconto4 , Tabiva1 ,Tabiva2 ,Tabiva3 ,Tabiva4  ,ValCambio ,NomeEntidade ,IvaIntra1 ,IvaIntra2  ,IvaIntra3,IvaIntra4 ,Hora ,HoraSys, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, IdentificaMovBanco, ");
            sb.Append("Valor5, ValIva5, TaxIva5, Desconto5, Tabiva5, IvaIntra5, ");
            sb.Append("Valor6, ValIva6, TaxIva6, Desconto6, Tabiva6, IvaIntra6 ");
            sb.Append(") Values ");
            // Values must line up with the column list one by one; for example, the 24th value
            // @Afecta lands in the 24th column Afecta, so inserting a column means inserting its
            // value at the same position.
            sb.Append(" (@Caixa,@Data,@Tipo ,@Numero,@Ano ,@PagaComo ,@Cambio ,@Observa ,@Valor1 ,@Valor2 ,@Valor3 ,@Valor4 , @Desconto1 ,@Desconto2 ,@Desconto3 ,@ValIva1 ,@ValIva2 ,@ValIva3 ,@ValIva4 ,@TaxIva1 ,@TaxIva2 ,@TaxIva3 ,@TaxIva4 ,@Afecta ,@ValorTotal ,@Utilizador ,@DataSys ,@Desconto4 , @Tabiva1 ,@Tabiva2 ,@Tabiva3 ,@Tabiva4  ,@ValCambio ,@NomeEntidade ,@IvaIntra1 ,@IvaIntra2  ,@IvaIntra3, @IvaIntra4 ,@Hora ,@HoraSys, 'N', @DataSys, @Utilizador, '','', ");
            sb.Append("@Valor5, @ValIva5, @TaxIva5, @Desconto5, @Tabiva5, 0, ");
            sb.Append("@Valor6, @ValIva6, @TaxIva6, @Desconto6, @Tabiva6, 0 ");
            sb.Append(") ");
            cmd.CommandText = sb.ToString();
            try
            {
                // One MovCaixa row is inserted per call.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Calcula Impostos do Movimento do Terceiro
        /// </summary>
        /// <param name="cmd">Comando</param>
        /// <param name="CliFor">Cliente/Fornecedor</param>
        /// <param name="Terceiro">Terceiro</param>
        /// <param name="Tipo">Documento</param>
        /// <param name="Numero">Numero</param>
        /// <param name="Ano">Ano</param>
        /// <param name="DataSys">Data Sistema</param>
        /// <param name="Utilizador">Utilizador</param>
        private void CalculaImpostosMovTerceiro(SqlCommand cmd, string CliFor, string Terceiro, string Tipo, string Numero, string Ano, DateTime DataSys, string Utilizador)
        {
            // HaImpostos turns true on the first row read; if the document has no rows with
            // Processa='S', the method returns before any lookup or insert.
            bool HaImpostos = false;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

            // Only rows marked Processa='S' for this document are summed. NoLock reads them
            // without waiting for locks held by other transactions. They come ordered by tax code,
            // so all rows of one code arrive together.
            cmd.CommandText = "Select * from ImpostosMovProduto With (NoLock) Where Processa='S' and Tipo=@Tipo and Numero=@Numero and Ano=@Ano Order By CodigoImposto";

            #region Inicializa Variaveis
            // The grouping holds at most 20 distinct tax codes, each with up to 6 VAT tables; a
            // 21st code moves Elem to 20 and CodigoImposto[20] throws IndexOutOfRangeException.
            const int MaxCodigosImposto = 20, MaxTabelasIva = 6;
            // For each code slot i, column j holds one VAT table's code, its rate, the summed
            // incidence and the summed VAT value.
            string[,] TabIva = new string[MaxCodigosImposto, MaxTabelasIva];
            decimal[,] TaxaIva = new decimal[MaxCodigosImposto, MaxTabelasIva];
            decimal[,] IncidIva = new decimal[MaxCodigosImposto, MaxTabelasIva];
            decimal[,] ValorIva = new decimal[MaxCodigosImposto, MaxTabelasIva];
            string[] CodigoImposto = new string[MaxCodigosImposto];
            decimal[] Incidencia = new decimal[MaxCodigosImposto];
            decimal[] Imposto = new decimal[MaxCodigosImposto];
            decimal[] ValorIvaT = new decimal[MaxCodigosImposto];

            // Arrays of string start as null, so every slot is set to "" because the grouping code
            // calls ToUpper, Equals and Trim on these entries.
            for (int i = 0; i < MaxCodigosImposto; i++)
            {
                CodigoImposto[i] = "";
                Incidencia[i] = 0;
                Imposto[i] = 0;
                ValorIvaT[i] = 0;
                for (int j = 0; j < MaxTabelasIva; j++)
                {
                    TabIva[i, j] = "";
                    TaxaIva[i, j] = 0;
                    IncidIva[i, j] = 0;
                    ValorIva[i, j] = 0;
                }
            }
            #endregion

            #region Actualiza os impostos para os artigos
            // Elem -1 marks that no row has been read yet.
            int Elem = -1;
            SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                HaImpostos = true;
                // On the first row Elem becomes 0; slot 0 still has code "", so this row always
                // enters the branch below but does not advance Elem.
                if (Elem == -1)
                {
                    Elem = 0;
                }
                // A new slot opens only when the tax code differs, ignoring case, from the code in
                // the current slot; the ordering by code brings rows of the same code one after
                // another. For example, rows A/X, A/Y, B/X fill slot 0 with code A and rates
                // X and Y, and slot 1 with code B and rate X.
                if (CodigoImposto[Elem].ToUpper() != dr["CodigoImposto"].ToString().ToUpper())
                {
                    // Elem advances only when the current slot already holds a code, so the first
                    // code fills slot 0 and later codes take the following slots in order.
                    if (CodigoImposto[Elem].ToUpper() != "")
                        Elem++;

                    CodigoImposto[Elem] = dr["CodigoImposto"].ToString();

                }
                // The row's VAT table goes to the first column that already holds the same table
                // or is still empty; columns fill left to right, so the first empty one follows
                // all used ones. Tables N, R, N give column 0 = N, summed from two rows, and
                // column 1 = R.
                for (int i = 0; i < MaxTabelasIva; i++)
                {
                    // Table codes are compared with case, unlike tax codes, so "n" and "N" take
                    // separate columns.
                    if (TabIva[Elem, i].Equals(dr["TabIva"].ToString()) || TabIva[Elem, i].Equals(""))
                    {
                        // A row with an empty TabIva adds nothing to any table column but still
                        // counts in the per-code totals below; a row with a 7th distinct table
                        // finds no column and is likewise left out of the breakdown only.
                        if (!dr["TabIva"].ToString().Equals(""))
                        {
                            TabIva[Elem, i] = dr["TabIva"].ToString();

                            // The rate is overwritten by each matching row, so the column keeps
                            // the rate of the last row read for that table.
                            TaxaIva[Elem, i] = MainMod.drDecimal(dr["TaxaIVa"]);
                            // The per-table incidence accumulates the row's Imposto column, while
                            // the per-table VAT value accumulates ValorIva.
                            IncidIva[Elem, i] = IncidIva[Elem, i] + MainMod.drDecimal(dr["Imposto"]);
                            ValorIva[Elem, i] = ValorIva[Elem, i] + MainMod.drDecimal(dr["ValorIva"]);
                            break;
                        }
                    }
                }
                // Per-code totals add every row of the code, whatever its VAT table.
                Incidencia[Elem] = Incidencia[Elem] + MainMod.drDecimal(dr["Incidencia"]);
                Imposto[Elem] = Imposto[Elem] + MainMod.drDecimal(dr["Imposto"]);
                ValorIvaT[Elem] = ValorIvaT[Elem] + MainMod.drDecimal(dr["ValorIva"]);
            }
            dr.Close();
            dr.Dispose();
            #endregion
            // Also reached when every row had been read but none was kept; nothing further runs
            // and no rows are written.
            if (!HaImpostos)
            {
                return;
            }
            #region Arredonda Impostos
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;

            // Only CliFor "C", with exact case, reads Clientes; any other value, including "c",
            // reads Fornece.
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Clientes with (NoLock) where codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Fornece with (NoLock) where codigo=@Codigo";
            }
            // Rounding settings default to 0 when the third party is not found, and those zeros
            // are still passed to ArredondaVal.
            int ArredondaIvaGeral = 0, DecIvaGeral = 0;
            dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                ArredondaIvaGeral = MainMod.drint(dr["ArreIvaGeral"]);
                DecIvaGeral = MainMod.drint(dr["DecIvaGeral"]);
            }
            dr.Close();
            dr.Dispose();
            // All 20 slots are scanned, and empty codes are skipped; because slots fill in order,
            // the loop writes one row per distinct code found.
            for (Elem = 0; Elem < MaxCodigosImposto; Elem++)
            {
                if (CodigoImposto[Elem].Trim().Length != 0)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 20).Value = CodigoImposto[Elem];
                    cmd.Parameters.Add("@Incidencia", SqlDbType.Money).Value = Incidencia[Elem];
                    // Only the per-code tax total passes through MainMod.ArredondaVal with the
                    // third party's decimals and rounding mode; incidence and all VAT amounts are
                    // written as summed.
                    cmd.Parameters.Add("@Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(Imposto[Elem], DecIvaGeral, ArredondaIvaGeral);
                    // Unused table columns send "" for the code and 0 for rate, incidence and
                    // value.
                    cmd.Parameters.Add("@TabIva1", SqlDbType.VarChar, 3).Value = TabIva[Elem, 0];
                    cmd.Parameters.Add("@TabIva2", SqlDbType.VarChar, 3).Value = TabIva[Elem, 1];
                    cmd.Parameters.Add("@TabIva3", SqlDbType.VarChar, 3).Value = TabIva[Elem, 2];
                    cmd.Parameters.Add("@TabIva4", SqlDbType.VarChar, 3).Value = TabIva[Elem, 3];
                    cmd.Parameters.Add("@TabIva5", SqlDbType.VarChar, 3).Value = TabIva[Elem, 4];
                    cmd.Parameters.Add("@TabIva6", SqlDbType.VarChar, 3).Value = TabIva[Elem, 5];
                    cmd.Parameters.Add("@TaxaIva1", SqlDbType.Money).Value = TaxaIva[Elem, 0];
                    cmd.Parameters.Add("@TaxaIva2", SqlDbType.Money).Value = TaxaIva[Elem, 1];
                    cmd.Parameters.Add("@TaxaIva3", SqlDbType.Money).Value = TaxaIva[Elem, 2];
                    cmd.Parameters.Add("@TaxaIva4", SqlDbType.Money).Value = TaxaIva[Elem, 3];
                    cmd.Parameters.Add("@TaxaIva5", SqlDbType.Money).Value = TaxaIva[Elem, 4];
                    cmd.Parameters.Add("@TaxaIva6", SqlDbType.Money).Value = TaxaIva[Elem, 5];
                    cmd.Parameters.Add("@IncidIva1", SqlDbType.Money).Value = IncidIva[Elem, 0];
                    cmd.Parameters.Add("@IncidIva2", SqlDbType.Money).Value = IncidIva[Elem, 1];
                    cmd.Parameters.Add("@IncidIva3", SqlDbType.Money).Value = IncidIva[Elem, 2];
                    cmd.Parameters.Add("@IncidIva4", SqlDbType.Money).Value = IncidIva[Elem, 3];
                    cmd.Parameters.Add("@IncidIva5", SqlDbType.Money).Value = IncidIva[Elem, 4];
                    cmd.Parameters.Add("@IncidIva6", SqlDbType.Money).Value = IncidIva[Elem, 5];
                    cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = ValorIva[Elem, 0];
                    cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = ValorIva[Elem, 1];
                    cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = ValorIva[Elem, 2];
                    cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = ValorIva[Elem, 3];
                    cmd.Parameters.Add("@ValIva5", SqlDbType.Money).Value = ValorIva[Elem, 4];
                    cmd.Parameters.Add("@ValIva6", SqlDbType.Money).Value = ValorIva[Elem, 5];
                    // ValorIva is the per-code total from every row, which can exceed the sum of
                    // the six ValIva columns when rows had an empty or overflowing table.
                    cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = ValorIvaT[Elem];
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    // A fresh builder is made for each code; the Values order must match the
                    // columns, with Estado 'N', Estado_DataSys and Estado_Utilizador reusing
                    // @DataSys and @Utilizador, and an empty Estado_Motivo.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Insert Into ImpostosMovTerceiro (");
                    sb.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, CodigoImposto, Incidencia, Imposto, ");
                    sb.AppendLine("TabIva1, TabIva2, TabIva3, TabIva4,TabIva5,TabIva6, TaxaIva1, TaxaIva2, TaxaIva3, TaxaIva4,TaxaIva5,TaxaIva6, ");
                    sb.AppendLine("IncidIva1, IncidIva2, IncidIva3, IncidIva4, IncidIva5, IncidIva6,  ");
                    sb.AppendLine("ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, ValorIva, ");
                    sb.AppendLine("DataSys, Utilizador, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo ");
                    sb.AppendLine(") Values (");
                    sb.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @CodigoImposto, @Incidencia, @Imposto, ");
                    sb.AppendLine("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, @TaxaIva1, @TaxaIva2, @TaxaIva3, @TaxaIva4, @TaxaIva5, @TaxaIva6,");
                    sb.AppendLine("@IncidIva1, @IncidIva2, @IncidIva3, @IncidIva4, @IncidIva5, @IncidIva6, ");
                    sb.AppendLine("@ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @ValorIva, ");
                    sb.AppendLine("@DataSys, @Utilizador, 'N', @DataSys, @Utilizador, ''");
                    sb.AppendLine(")");
                    cmd.CommandText = sb.ToString();
                    try
                    {
                        // Rows are only inserted, so calling this twice for the same document adds
                        // a second set of ImpostosMovTerceiro rows.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            #endregion
        }
    }
}
