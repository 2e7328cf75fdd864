/*
 * Simulates sales line and document totals for lines in MovProduto and checks whether VAT changes
 * stop a set of lines from being closed. CalculaLinha_Totais and SimulaDocAlteraQuant each open
 * their own connection and read the decimal places from ParamGeral. They then load lines through
 * CarregaValoresDaLinha, replace each line's quantity with the simulated one and recalculate it
 * with CalculaValoresLinha. The results come back as semicolon-separated text with '.' as the
 * decimal separator, and failures come back as text starting with "exp_". CheckMudaIva instead
 * runs a fixed sequence of queries on a command supplied by the caller, and each query reuses the
 * parameters added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Security.Policy;
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceModel;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {

        /// <summary>
        /// Simulates one line with a new quantity. nr is the register number and quantsimula is the
        /// quantity written with '.' as decimal separator. The result has the form
        /// "quantity;price;total;", for example "2;10.5;97.46;", or an "exp_" message.
        /// </summary>
        public string CalculaLinha_Totais(string sqlServer, string dbName, string uid, string pwd, string nr, string quantsimula)
        {
            string rtn = "";

            int numreg = MainMod.drint(nr);
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cnn.Open();
            }
            catch (Exception ex)
            {
                // Here rtn is still empty, so a failed open returns just "exp_" with no message
                // text.
                return "exp_" + rtn;
            }

            // The incoming quantity always uses '.', so it is rewritten with the current culture's
            // separator before MainMod.drDecimal converts it.
            string _sepDecimal = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cnn;

            int casasdecimaisGeral = 0;
            int casasdecimaisPrc = 0;
            // Only the first row of ParamGeral is read. If there is no row, both decimal-place
            // counts stay 0 for every later calculation.
            cmd.CommandText = "Select CasaDec, CasaDecPreco from ParamGeral";
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    casasdecimaisGeral = MainMod.drint(dr["CasaDec"]);
                    casasdecimaisPrc = MainMod.drint(dr["CasaDecPreco"]);
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                // The outer try/finally further down has not been entered yet, so this failure
                // path has to release the command and connection itself.
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
                return "exp_" + ex.Message;
            }

            quantsimula = quantsimula.Replace(".", _sepDecimal);

            try
            {
                // The selection list uses the same "N<register>;" token format that
                // SimulaDocAlteraQuant and CheckMudaIva use, for example "N12;". The one open
                // connection is passed for both connection arguments.
                List<ValoresDaLinha> vl = CarregaValoresDaLinha(cnn, cnn, null, "N" + numreg.ToString() + ";", casasdecimaisGeral, casasdecimaisPrc);

                StringBuilder sb = new StringBuilder();
                // An empty list means no line matched the register number, which is reported as a
                // line not found or already closed.
                if (vl.Count > 0)
                {
                    // Only the first loaded line is used. Its stored quantity is overwritten
                    // before recalculation, so the price and taxes are worked out for the
                    // simulated quantity.
                    vl[0].QuantNormal = MainMod.drDecimal(quantsimula);
                    ValoresDaLinha vlr = CalculaValoresLinha(cnn, vl[0], casasdecimaisPrc, casasdecimaisGeral);
                    // The line total is ValorTotal plus each tax amount and that tax's VAT, minus
                    // the IRS withholding. For example, 100 + 2 + 0.46 − 5 = 97.46.
                    decimal val = vlr.ValorTotal;

                    for (int i = 0; i < vlr.ImpostosMovProduto.Count; i++)
                    {
                        val = val + vlr.ImpostosMovProduto[i].ValorImposto;
                        val = val + vlr.ImpostosMovProduto[i].ValorIva;
                    }
                    val = val - vlr.IrsValor;

                    // Values are formatted with "G" and then converted so the decimal separator is
                    // '.', whatever the server culture is.
                    sb.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(vlr.QuantNormal.ToString("G")));
                    sb.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(vlr.Preco.ToString("G")));
                    sb.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(val.ToString("G")));
                }
                else
                {
                    // This error text has no trailing ';', unlike the success output.
                    sb.AppendFormat("exp_{0}", "Linha não encontrada ou já encerrada!");
                }
                return (sb.ToString());
            }
            finally
            {
                // There is no catch here, so exceptions from CarregaValoresDaLinha or
                // CalculaValoresLinha reach the caller after the command and connection are
                // released.
                cmd.Dispose();
                cnn.Close();
                cnn.Dispose();
            }
        }

        /// <summary>
        /// Simulates a whole set of lines. listasimula holds entries like "N12:3.5;N13:1;". The
        /// result has one "li:&lt;register&gt;:&lt;total&gt;;" per loaded line followed by
        /// "totdoc:&lt;total&gt;;", or "exp_" plus the exception message.
        /// </summary>
        public string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula)
        {
            string rtn = "";

            string _sepDecimal = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

            int formulaIva = -1;
            string terceiro = "";
            int nrCasasDecGeral = 0;
            int nrCasasDecPrc = 0;

            // Empty segments, such as the one after a trailing ';', are skipped by the Trim check
            // below.
            string[] vendas = listasimula.Split(";".ToCharArray());

            List<NrQuant> lstNrQuant = new List<NrQuant>();
            StringBuilder sbNrReg = new StringBuilder();
            for (int j = 0; j < vendas.Length; j++)
            {
                if (vendas[j].Trim() != "")
                {
                    string[] partesVenda = vendas[j].Split(":".ToCharArray());
                    string qstr = partesVenda[1].Replace(".", _sepDecimal);
                    decimal quantLin = MainMod.drDecimal(qstr);
                    // The token before ':' is kept as written, for example "N12", to build the
                    // selection list. Its first character is dropped to get the register number
                    // 12.
                    sbNrReg.AppendFormat("{0};", partesVenda[0]);
                    NrQuant nrQ = new NrQuant();
                    nrQ.numRegisto = MainMod.drint(partesVenda[0].Substring(1));
                    nrQ.quantNormal = quantLin;
                    lstNrQuant.Add(nrQ);
                }
            }

            // Two connections are used. cnn serves ParamGeral, CalculaValoresLinha and the
            // Clientes lookup, while cnn1 is passed first to CarregaValoresDaLinha and is used for
            // every rounding call.
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection cnn1 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                List<ValoresDaLinha> vl = new List<ValoresDaLinha>();

                cnn.Open();
                cnn1.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn;
                cmd.CommandText = "Select CasaDec, CasaDecPreco from ParamGeral";
                cmd.Parameters.Clear();
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    nrCasasDecGeral = MainMod.drint(dr["CasaDec"]);
                    nrCasasDecPrc = MainMod.drint(dr["CasaDecPreco"]);
                }
                dr.Close();
                dr.Dispose();

                vl = CarregaValoresDaLinha(cnn1, cnn, null, sbNrReg.ToString(), nrCasasDecGeral, nrCasasDecPrc);
                // Each loaded line is matched to its requested quantity by register number. A
                // loaded line with no match gets quantity 0, and if a register number appears
                // twice in the input, its first quantity wins.
                for (int i = 0; i < vl.Count; i++)
                {
                    decimal quantNormal = 0;
                    foreach (NrQuant nrQ in lstNrQuant)
                    {
                        if (vl[i].NumRegisto == nrQ.numRegisto)
                        {
                            quantNormal = nrQ.quantNormal;
                            break;
                        }
                    }
                    vl[i].QuantNormal = quantNormal;
                    vl[i] = CalculaValoresLinha(cnn, vl[i], nrCasasDecPrc, nrCasasDecGeral);

                }
                if (vl.Count > 0)
                {
                    // The customer of the first line decides the VAT formula and the rounding of
                    // every total. formulaIva stays -1 when there are no lines or no Clientes row.
                    terceiro = vl[0].Terceiro;
                    cmd = new SqlCommand();
                    cmd.Connection = cnn;
                    cmd.CommandText = "Select FormulaIva from Clientes Where Codigo=@Cliente";
                    cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = terceiro;
                    SqlDataReader ir = cmd.ExecuteReader();
                    if (ir.Read())
                    {
                        formulaIva = MainMod.drint(ir["FormulaIva"]);
                    }
                    ir.Close();
                    ir.Dispose();
                }

                decimal totliq = 0;
                decimal totdesc = 0;
                decimal totiva = 0;
                decimal totir = 0;
                decimal totimpostos = 0;
                decimal tottotal = 0;
                List<MainMod.TotaisIva> ltotiva = new List<MainMod.TotaisIva>();
                // This loop sums the totals for the whole document and groups net, discount and
                // VAT by VAT table in ltotiva. TotaisIva is a reference type, so later changes to
                // ti also change the group already held in the list.
                foreach (ValoresDaLinha vlr in vl)
                {
                    totliq = totliq + vlr.ValorIliq;
                    totdesc = totdesc + vlr.TotalDesconto;
                    totiva = totiva + vlr.IvaValor;
                    totir = totir + vlr.IrsValor;
                    MainMod.TotaisIva ti = new MainMod.TotaisIva();
                    // This is a linear search for an existing group with the same VAT table. If
                    // none is found, ti stays the new instance created above.
                    for (int i = 0; i < ltotiva.Count; i++)
                    {
                        if (ltotiva[i].Tabela == vlr.IvaTabela)
                        {
                            ti = ltotiva[i];
                            break;
                        }
                    }
                    ti.Tabela = vlr.IvaTabela;
                    // The rate and included flag are overwritten by every line in the group, so
                    // the last line's values are kept.
                    ti.Taxa = vlr.IvaTaxa;
                    ti.Incluido = vlr.IvaIncluido;
                    ti.Incidencia = ti.Incidencia + vlr.ValorIliq;
                    ti.Desconto = ti.Desconto + vlr.TotalDesconto;
                    ti.Valor = ti.Valor + vlr.IvaValor;
                    if (!ltotiva.Contains(ti))
                    {
                        ltotiva.Add(ti);
                    }
                    foreach (ProdutosImpostos pi in vlr.ImpostosMovProduto)
                    {
                        // Taxes flagged ValorResulSujeitoIva == 1 are themselves subject to VAT,
                        // so their amount adds to the net and to the group's incidence, and their
                        // VAT adds to the VAT totals. Other taxes go only into totimpostos, which
                        // is added outside VAT.
                        if (pi.ValorResulSujeitoIva == 1)
                        {
                            totliq = totliq + pi.ValorImposto;
                            totiva = totiva + pi.ValorIva;
                            ti.Incidencia = ti.Incidencia + pi.ValorImposto;
                            ti.Valor = ti.Valor + pi.ValorIva;
                        }
                        else
                        {
                            totimpostos = totimpostos + pi.ValorImposto;
                        }
                    }
                }
                for (int i = 0; i < ltotiva.Count; i++)
                {
                    // Each group's incidence, discount and VAT are rounded with their own rounding
                    // type for customer terceiro, using the price decimal places.
                    ltotiva[i].Incidencia = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ltotiva[i].Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, nrCasasDecPrc);
                    ltotiva[i].Desconto = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ltotiva[i].Desconto, MainMod.TipoArredondamento.Valor_Desconto, nrCasasDecPrc);
                    ltotiva[i].Valor = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ltotiva[i].Valor, MainMod.TipoArredondamento.Valor_IVA, nrCasasDecPrc);
                }
                // Formula 1 recomputes VAT per rate from the grouped totals instead of summing
                // line VAT, so the net, discount and VAT totals are rebuilt from scratch; taxes
                // that take no VAT stay as summed above.
                if (formulaIva == 1)
                {
                    totliq = 0;
                    totdesc = 0;
                    totiva = 0;
                    foreach (MainMod.TotaisIva ti in ltotiva)
                    {
                        // For VAT-included groups with no discount, the net is backed out of the
                        // gross amount. For example, gross 123 at rate 23 gives 123 / 1.23 = 100
                        // net and 23 VAT.
                        if (ti.Incluido == 1 && ti.Desconto == 0)
                        {
                            decimal vtot = ti.Incidencia + ti.Valor;
                            ti.Incidencia = vtot / ((ti.Taxa / 100) + 1);
                            ti.Incidencia = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ti.Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, nrCasasDecPrc);
                            ti.Valor = vtot - ti.Incidencia;
                            ti.Valor = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ti.Valor, MainMod.TipoArredondamento.Valor_IVA, nrCasasDecPrc);
                        }
                        else
                        {
                            // Otherwise VAT is charged on net minus discount. For example, (200 −
                            // 20) × 6 / 100 = 10.8.
                            ti.Valor = (ti.Incidencia - ti.Desconto) * (ti.Taxa / 100);
                            ti.Valor = MainMod.Arredonda_Valores(cnn1, "C", terceiro, ti.Valor, MainMod.TipoArredondamento.Valor_IVA, nrCasasDecPrc);
                        }
                        totliq = totliq + ti.Incidencia;
                        totdesc = totdesc + ti.Desconto;
                        totiva = totiva + ti.Valor;
                    }
                }
                // The document total is rounded net − discount + VAT + non-VAT taxes − IRS. For
                // example, 100 − 10 + 20.7 + 2 − 5 = 107.7. IRS is rounded with the Total_IVA
                // rounding type before it is subtracted, and the final value gets Total_Total
                // rounding.
                totliq = MainMod.Arredonda_Valores(cnn1, "C", terceiro, totliq, MainMod.TipoArredondamento.Total_Iliquido, nrCasasDecPrc);
                totdesc = MainMod.Arredonda_Valores(cnn1, "C", terceiro, totdesc, MainMod.TipoArredondamento.Total_Desconto, nrCasasDecPrc);
                totiva = MainMod.Arredonda_Valores(cnn1, "C", terceiro, totiva, MainMod.TipoArredondamento.Total_IVA, nrCasasDecPrc);
                tottotal = totliq - totdesc + totiva + totimpostos;
                totir = MainMod.Arredonda_Valores(cnn1, "C", terceiro, totir, MainMod.TipoArredondamento.Total_IVA, nrCasasDecPrc);
                tottotal = tottotal - totir;
                tottotal = MainMod.Arredonda_Valores(cnn1, "C", terceiro, tottotal, MainMod.TipoArredondamento.Total_Total, nrCasasDecPrc);

                // Each line total uses the same formula as CalculaLinha_Totais and is written with
                // its register number.
                StringBuilder sbli = new StringBuilder();
                foreach (ValoresDaLinha vlr in vl)
                {
                    decimal vliquido = vlr.ValorTotal;
                    for (int i = 0; i < vlr.ImpostosMovProduto.Count; i++)
                    {
                        vliquido = vliquido + vlr.ImpostosMovProduto[i].ValorImposto;
                        vliquido = vliquido + vlr.ImpostosMovProduto[i].ValorIva;
                    }
                    vliquido = vliquido - vlr.IrsValor;
                    sbli.AppendFormat("li:{0}:{1};", vlr.NumRegisto.ToString(), MainMod.AlteraSepValorParaPonto(vliquido.ToString("G")));
                }
                sbli.AppendFormat("totdoc:{0};", MainMod.AlteraSepValorParaPonto(tottotal.ToString("G")));
                rtn = sbli.ToString();
            }
            catch (Exception ex)
            {
                // Any failure after parsing, including a failed open, comes back as text and is
                // not thrown.
                rtn = "exp_" + ex.Message;
            }
            finally
            {
                // Each connection is closed only if it actually opened, because an exception may
                // happen between the two Open calls.
                if (cnn.State == ConnectionState.Open)
                {
                    cnn.Close();
                }
                cnn.Dispose();
                if (cnn1.State == ConnectionState.Open)
                {
                    cnn1.Close();
                }
                cnn1.Dispose();
            }
            return (rtn);
        }




        /// <summary>
        /// Returns false when a listed line is still affected by a pending VAT change, or by the
        /// latest executed one, and true otherwise. The queries run on the caller's command, and
        /// its parameter collection is cleared and reused.
        /// </summary>
        private bool CheckMudaIva(SqlCommand cmd, string DataEncerraDoc, string Tipo, string Numero, string Cliente,
            string Utilizador, string ListaNumRegFechar, bool FazerSimula2)
        {
            bool resultado = false;
            StringBuilder strNReg = new StringBuilder();

            // Without simulation the list is passed on as given, in "N<register>;" form. With
            // simulation, "N<register>:<quantity>;" entries are parsed, and only lines with a
            // nonzero quantity are rebuilt into that form.
            if (!FazerSimula2)
            {
                strNReg.Append(ListaNumRegFechar);
            }
            else
            {
                List<NrQuant> lstNrQuant = new List<NrQuant>();
                string[] vendas = ListaNumRegFechar.Split(";".ToCharArray());

                for (int j = 0; j < vendas.Length; j++)
                {
                    if (vendas[j].Trim().Length != 0)
                    {
                        string[] partesVenda = vendas[j].Split(":".ToCharArray());
                        // The quantity text goes through MainMod.AlteraSepValorParaSistema before
                        // it is converted to a number.
                        decimal quantLin = MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(partesVenda[1]));
                        if (quantLin != 0)
                        {
                            NrQuant nrQ = new NrQuant();
                            nrQ.numRegisto = MainMod.drint(partesVenda[0].Substring(1));
                            nrQ.quantNormal = quantLin;
                            lstNrQuant.Add(nrQ);
                            strNReg.AppendFormat("N{0};", nrQ.numRegisto.ToString());
                        }
                    }
                }
            }

            int contaAlteracoesIva = 0;
            int contaAlteracoesProdutos = 0;
            // All six parameters are added once here and reused by every later query. Any query
            // that does not reference one of them simply ignores it.
            cmd.Parameters.Clear();
            StringBuilder strSQL = new StringBuilder();
            // This counts pending VAT table changes scheduled exactly for @DataServer that touch
            // closed customer lines of this document. The trailing ';' in the CharIndex token
            // stops "N1;" from matching inside "N12;".
            strSQL.AppendLine("Select IsNull(Count(TabIva_Alteracoes.NumRegisto),0) as contagem ");
            strSQL.AppendLine("from TabIva_Alteracoes With (NoLock) ");
            strSQL.AppendLine("Inner Join MovProduto With (NoLock) on MovProduto.IvaTabela = TabIva_Alteracoes.CodigoIVA ");
            strSQL.AppendLine("Where DataExecucao=@DataServer And JaExecutado=0 ");
            strSQL.AppendLine("and MovProduto.CliFor='C' and MovProduto.Numero=@Numero and MovProduto.Fechado = 'S' and MovProduto.Terceiro=@Cliente ");
            strSQL.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            strSQL.AppendLine("and MovProduto.Utilizador=@Utilizador ");
            cmd.CommandText = strSQL.ToString();
            cmd.Parameters.Add("@DataServer", SqlDbType.VarChar, 10).Value = DataEncerraDoc;
            cmd.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = strNReg.ToString();
            cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;

            try
            {
                contaAlteracoesIva = MainMod.drint(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                throw ex;
            }

            strSQL = new StringBuilder();
            // This counts pending product changes due on or before @DataServer, where the line's
            // product and current VAT table match the change's product and its previous table.
            strSQL.AppendLine("Select IsNull(Count(TabIva_AlteracoesProdutos.NumRegisto),0) as contagem");
            strSQL.AppendLine("from TabIva_AlteracoesProdutos With (NoLock)");
            strSQL.AppendLine("Inner Join MovProduto on MovProduto.Codigo = TabIva_AlteracoesProdutos.Produto and MovProduto.IvaTabela = TabIva_AlteracoesProdutos.IvaTabVendaAnt");
            strSQL.AppendLine("Where TabIva_AlteracoesProdutos.DataExecucao <= @DataServer  and TabIva_AlteracoesProdutos.JaExecutado = 0 ");
            strSQL.AppendLine("and MovProduto.Terceiro= @Cliente and MovProduto.Tipo= @Tipo");
            strSQL.AppendLine("and MovProduto.numero=@Numero  and MovProduto.fechado='S'");
            strSQL.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            strSQL.AppendLine("and MovProduto.Utilizador=@Utilizador");
            cmd.CommandText = strSQL.ToString();

            try
            {
                contaAlteracoesProdutos = MainMod.drint(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Any pending change of either kind makes the lines unclosable for now.
            if (contaAlteracoesIva + contaAlteracoesProdutos > 0)
            {
                return resultado;
            }

            string UltimaAlteracaoIva = "";
            string UltimaAlteracaoIvaProdutos = "";

            strSQL = new StringBuilder();
            // This reads the date of the latest executed VAT table change not after @DataServer.
            // It stays empty if there is none.
            strSQL.AppendLine("Select Top 1 DataExecucao from TabIva_Alteracoes Where JaExecutado=1 ");
            strSQL.AppendLine("and TabIva_Alteracoes.DataExecucao <=@DataServer ");
            strSQL.AppendLine("Order By DataExecucao Desc");
            cmd.CommandText = strSQL.ToString();
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    UltimaAlteracaoIva = dr["DataExecucao"].ToString();
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            strSQL = new StringBuilder();
            strSQL.AppendLine("Select Top 1 DataExecucao from TabIva_AlteracoesProdutos Where JaExecutado=1 ");
            strSQL.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao <=@DataServer ");
            strSQL.AppendLine("Order By TabIva_AlteracoesProdutos.DataExecucao Desc");
            cmd.CommandText = strSQL.ToString();

            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    UltimaAlteracaoIvaProdutos = dr["DataExecucao"].ToString();
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // When no change of either kind has ever been executed, nothing can affect the lines.
            if (UltimaAlteracaoIva.Trim().Length == 0 && UltimaAlteracaoIvaProdutos.Trim().Length == 0)
            {
                return true;
            }
            // This is a string comparison of the two dates. An empty product date sorts first, so
            // having only a VAT table change also returns true here.
            if (UltimaAlteracaoIvaProdutos.CompareTo(UltimaAlteracaoIva) < 0)
            {
                return true;
            }

            // These two parameters are added to the same collection and are only referenced by the
            // final query.
            cmd.Parameters.Add("@UltimaAlteracaoIva", SqlDbType.VarChar, 10).Value = UltimaAlteracaoIva;
            cmd.Parameters.Add("@UltimaAlteracaoIvaProdutos", SqlDbType.VarChar, 10).Value = UltimaAlteracaoIvaProdutos;

            // Either branch of the union returns a row when a listed line still uses a VAT table
            // that the latest executed change touched. For VAT table changes, this only counts
            // customer lines whose change has ActualizaDocAberto_FC set.
            strSQL = new StringBuilder();
            strSQL.AppendLine("Select Top 1 MovProduto.CliFor, MovProduto.NumRegisto from MovProduto With (NoLock)");
            strSQL.AppendLine("Inner Join TabIva_Alteracoes on TabIva_Alteracoes.CodigoIva=MovProduto.IvaTabela");
            strSQL.AppendLine("Where MovProduto.NumRegisto > 0 ");
            strSQL.AppendLine("and MovProduto.Tipo=@Tipo");
            strSQL.AppendLine("and MovProduto.Numero=@Numero ");
            strSQL.AppendLine("and MovProduto.Terceiro=@Cliente");
            strSQL.AppendLine("and MovProduto.Utilizador=@Utilizador");
            strSQL.AppendLine("and TabIva_Alteracoes.JaExecutado=1 ");
            strSQL.AppendLine("and TabIva_Alteracoes.DataExecucao <= @DataServer ");
            strSQL.AppendLine("and TabIva_Alteracoes.DataExecucao = @UltimaAlteracaoIva ");
            strSQL.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            strSQL.AppendLine(" and (MovProduto.CliFor='C' and TabIva_Alteracoes.ActualizaDocAberto_FC = 1) ");
            strSQL.AppendLine("Union");
            strSQL.AppendLine("Select Top 1 MovProduto.CliFor, MovProduto.NumRegisto from MovProduto With (NoLock)");
            strSQL.AppendLine("Inner Join TabIva_AlteracoesProdutos on TabIva_AlteracoesProdutos.Produto = MovProduto.Codigo and TabIva_AlteracoesProdutos.IvaTabVendaAnt=MovProduto.IvaTabela");
            strSQL.AppendLine("Where MovProduto.NumRegisto > 0 ");
            strSQL.AppendLine("and MovProduto.Tipo=@Tipo");
            strSQL.AppendLine("and MovProduto.Numero=@Numero");
            strSQL.AppendLine("and MovProduto.Terceiro=@Cliente");
            strSQL.AppendLine("and MovProduto.Utilizador=@Utilizador");
            strSQL.AppendLine("and TabIva_AlteracoesProdutos.JaExecutado=1 ");
            strSQL.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao <= @DataServer ");
            strSQL.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao = @UltimaAlteracaoIvaProdutos ");
            strSQL.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            cmd.CommandText = strSQL.ToString();

            try
            {
                // The result defaults to true, and any returned row turns it to false.
                resultado = true;
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    resultado = false;
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return resultado;
        }

    }
}
