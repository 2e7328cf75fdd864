using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MelneFen
{
    public static partial class MainMod
    {
        #region Arredondamentos

        /// <summary>
        /// The kinds of value a third party rounds by its own rule. Each has a pair of columns in
        /// Clientes (and Fornece): Arre&lt;X&gt; holds the rounding mode and Dec&lt;X&gt; the
        /// decimals, X being the suffix named beside each member.
        /// </summary>
        public enum TipoArredondamento
        {
            ValorProdutos_Iliquido, // MerLin: a line's net value
            ValorProdutos_Desconto, // DescLin: a line's discount
            ValorProdutos_IVA,      // IvaLin: a line's VAT and taxes
            Valor_Iliquido,         // Valor: a VAT group's base
            Valor_Desconto,         // Desc: a VAT group's discount
            Valor_IVA,              // Iva: a VAT group's VAT
            Total_Iliquido,         // MerGeral: the document's net total
            Total_Desconto,         // DescGeral: the document's discount total
            Total_IVA,              // IvaGeral: the document's VAT total
            Total_Total             // TotalGeral: the document's total
        }

        /// <summary>
        /// Rounds valor to casasDec decimals. tipoArredonda is a third party's Arre* mode: 0 to
        /// the nearest, halves away from zero (2.345 gives 2.35); 1 up, away from zero ("por
        /// excesso": 2.341 gives 2.35, -2.341 gives -2.35); 2 down, toward zero ("por defeito":
        /// 2.349 gives 2.34). Any other mode rounds to the nearest.
        /// </summary>
        public static decimal ArredondaVal(decimal valor, int casasDec, int tipoArredonda = 0)
        {
            decimal factor = 1;
            for (int i = 0; i < casasDec; i++)
            {
                factor = factor * 10;
            }
            switch (tipoArredonda)
            {
                case 1:
                    return Math.Sign(valor) * Math.Ceiling(Math.Abs(valor) * factor) / factor;
                case 2:
                    return Math.Truncate(valor * factor) / factor;
                default:
                    return Math.Round(valor, casasDec, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Rounds a value by the third party's rule for its kind: the mode in Arre&lt;X&gt; and
        /// the decimals in Dec&lt;X&gt; of Clientes (cliFor "C") or Fornece (any other). A third
        /// party that is not found, or whose Dec&lt;X&gt; is 0 or empty, takes casasDec, the
        /// company's decimals. ivaIncluido marks the two parts of a VAT-included amount: they are
        /// rounded to the nearest whatever the mode, so that they still add up to the amount.
        /// </summary>
        public static decimal Arredonda_Valores(SqlConnection c, string cliFor, string terceiro, decimal valor, TipoArredondamento tipo, int casasDec, bool ivaIncluido = false)
        {
            string sufixo = SufixoArredondamento(tipo);
            int modo = 0;
            int decimais = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = string.Format("Select Arre{0}, Dec{0} from {1} With (NoLock) Where Codigo=@Codigo", sufixo, cliFor.Equals("C") ? "Clientes" : "Fornece");
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = terceiro;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                modo = drint(dr["Arre" + sufixo]);
                decimais = drint(dr["Dec" + sufixo]);
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();
            if (decimais <= 0)
            {
                decimais = casasDec;
            }
            if (ivaIncluido)
            {
                modo = 0;
            }
            return ArredondaVal(valor, decimais, modo);
        }

        private static string SufixoArredondamento(TipoArredondamento tipo)
        {
            switch (tipo)
            {
                case TipoArredondamento.ValorProdutos_Iliquido: return "MerLin";
                case TipoArredondamento.ValorProdutos_Desconto: return "DescLin";
                case TipoArredondamento.ValorProdutos_IVA: return "IvaLin";
                case TipoArredondamento.Valor_Iliquido: return "Valor";
                case TipoArredondamento.Valor_Desconto: return "Desc";
                case TipoArredondamento.Valor_IVA: return "Iva";
                case TipoArredondamento.Total_Iliquido: return "MerGeral";
                case TipoArredondamento.Total_Desconto: return "DescGeral";
                case TipoArredondamento.Total_IVA: return "IvaGeral";
                default: return "TotalGeral";
            }
        }

        /// <summary>
        /// The three discounts of a line, one after the other: the first on the net value, the
        /// second on what the first leaves, the third on what the second leaves, each rounded to
        /// casasDec. 100 at 10%, 10% and 0% gives 10, 9 and 0.
        /// </summary>
        public static void CalculaValoresDescontos(decimal valorIliq, int casasDec, decimal descPer1, decimal descPer2, decimal descPer3, out decimal val1, out decimal val2, out decimal val3)
        {
            val1 = ArredondaVal(valorIliq * descPer1 / 100, casasDec);
            val2 = ArredondaVal((valorIliq - val1) * descPer2 / 100, casasDec);
            val3 = ArredondaVal((valorIliq - val1 - val2) * descPer3 / 100, casasDec);
        }

        #endregion

        #region Servidor, descontos e stock

        /// <summary>
        /// The server's clock: "yyyy-MM-dd HH:mm:ss" with comHora, "yyyy-MM-dd" without.
        /// </summary>
        public static string GetServerData(SqlConnection c, bool comHora)
        {
            SqlCommand cmd = new SqlCommand("Select getDate() as DataServidor", c);
            DateTime agora = drDateTime(cmd.ExecuteScalar());
            cmd.Dispose();
            return agora.ToString(comHora ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd");
        }

        /// <summary>
        /// The discount rule (TabDescontos) in force for the product on that date and time: the
        /// newest whose product, third party and document type match or are empty (any), with
        /// DataIni &lt;= data &lt;= DataFim and HoraIni &lt;= hora &lt;= HoraFim. Without one,
        /// the texts are "" and the values 0.
        /// </summary>
        public static void VerTabDescontos(string server, string db, string uid, string pwd, string terceiro, string codigo, string data,
            out string print, out decimal descontoPer, out decimal descRegraTotAlt, out decimal descAcumuladoAlt, out decimal descPromocaoAlt,
            out string tpDesconto, out string nomeRegra, string tipo, string hora, out int numRegra)
        {
            print = "";
            descontoPer = 0;
            descRegraTotAlt = 0;
            descAcumuladoAlt = 0;
            descPromocaoAlt = 0;
            tpDesconto = "";
            nomeRegra = "";
            numRegra = 0;
            using (SqlConnection c = new SqlConnection(ConnStrManual(server, db, uid, pwd)))
            {
                c.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = c;
                cmd.CommandText = "Select Top 1 NumRegisto, Nome, TpDesconto, DescontoPer, DescRegraTot, DescAcumulado, DescPromocao, Imprime " +
                    "from TabDescontos With (NoLock) " +
                    "Where (Produto=@Codigo or Produto='') and (Terceiro=@Terceiro or Terceiro='') and (TipoMov=@Tipo or TipoMov='') " +
                    "and DataIni<=@Data and DataFim>=@Data and HoraIni<=@Hora and HoraFim>=@Hora " +
                    "Order By NumRegisto Desc";
                cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codigo;
                cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = hora;
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    numRegra = drint(dr["NumRegisto"]);
                    nomeRegra = dr["Nome"].ToString();
                    tpDesconto = dr["TpDesconto"].ToString();
                    descontoPer = drDecimal(dr["DescontoPer"]);
                    descRegraTotAlt = drDecimal(dr["DescRegraTot"]);
                    descAcumuladoAlt = drDecimal(dr["DescAcumulado"]);
                    descPromocaoAlt = drDecimal(dr["DescPromocao"]);
                    print = dr["Imprime"].ToString();
                }
                dr.Close();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// The quantity discount (TabDescontosQuant) for the product at that quantity: among the
        /// rows with QuantMinima &lt;= quant, one of the third party's own before the general ones
        /// (empty Terceiro), then the highest QuantMinima. False, with zeros, when none applies.
        /// </summary>
        public static bool DescontosProQuant(SqlConnection c, string terceiro, string codigo, decimal quant, out decimal d1, out decimal d2, out decimal d3)
        {
            d1 = 0;
            d2 = 0;
            d3 = 0;
            bool encontrou = false;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select Top 1 Desconto1, Desconto2, Desconto3 from TabDescontosQuant With (NoLock) " +
                "Where Produto=@Codigo and (Terceiro=@Terceiro or Terceiro='') and QuantMinima<=@Quant " +
                "Order By Terceiro Desc, QuantMinima Desc";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codigo;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
            cmd.Parameters.Add("@Quant", SqlDbType.Money).Value = quant;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                encontrou = true;
                d1 = drDecimal(dr["Desconto1"]);
                d2 = drDecimal(dr["Desconto2"]);
                d3 = drDecimal(dr["Desconto3"]);
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();
            return encontrou;
        }

        /// <summary>
        /// The product's stock at that location and references: the quantities of every line that
        /// is not cancelled (Estado 'A'), open ones included, entries (AfectaStk starting with
        /// 'E') added and exits ('S') taken away.
        /// </summary>
        public static decimal GetSaldoProduto(SqlConnection c, string codigo, string localizacao, string ref0, string ref1, string refDtValidade)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = c;
            cmd.CommandText = "Select IsNull(Sum(Case When Left(AfectaStk,1)='E' Then QuantNormal When Left(AfectaStk,1)='S' Then 0 - QuantNormal Else 0 End),0) as Saldo " +
                "from MovProduto With (NoLock) " +
                "Where Codigo=@Codigo and Localizacao=@Localizacao and Ref0=@Ref0 and Ref1=@Ref1 and RefDtValidade=@RefDtValidade and Estado<>'A'";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codigo;
            cmd.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = localizacao;
            cmd.Parameters.Add("@Ref0", SqlDbType.VarChar, 50).Value = ref0;
            cmd.Parameters.Add("@Ref1", SqlDbType.VarChar, 50).Value = ref1;
            cmd.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 50).Value = refDtValidade;
            decimal saldo = drDecimal(cmd.ExecuteScalar());
            cmd.Dispose();
            return saldo;
        }

        #endregion

        #region Classes de suporte

        /// <summary>
        /// The totals of one VAT group of a document.
        /// </summary>
        public class TotaisIva
        {
            public string Tabela = "";
            public decimal Taxa = 0;
            public decimal Incidencia = 0;
            public decimal Desconto = 0;
            public decimal Valor = 0;
            public string MotivoIse = "";
            public int Incluido = 0;
        }

        /// <summary>
        /// One table reservation (Clientes_Reservas).
        /// </summary>
        public class Reservas
        {
            public string Data = "";
            public string Hora = "";
            public string Descricao = "";
            public string Contacto = "";
            public int NumPessoas = 0;
        }

        /// <summary>
        /// A table with open lines or a reservation, with its reservations.
        /// </summary>
        public class CliDocAbertoReservas
        {
            public string Cliente = "";
            public List<Reservas> Res = new List<Reservas>();

            public CliDocAbertoReservas(string cliente)
            {
                Cliente = cliente;
            }

            public CliDocAbertoReservas(string cliente, Reservas res)
            {
                Cliente = cliente;
                Res.Add(res);
            }
        }

        #endregion
    }
}
