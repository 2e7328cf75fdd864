/*
 * Changes the quantity and notes of one movement line, checks whether a user may alter a line, and
 * deletes a batch of lines together with everything that depends on them. Each public method opens
 * its own SqlConnection objects from the server, database and credential strings it receives. On
 * every return path shown, it closes the connections it has opened. Results are plain strings: an
 * "exp_" prefix marks a failure message, and any other value is the success payload.
 * CheckPodeAlterarTalao runs as a permission gate before any write in both the alter path and the
 * delete path. DeleteLinhaMovPro writes through one transaction on one connection and uses a
 * second connection for reads that run while that transaction is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        /// <summary>
        /// Loads the line by its record number, recomputes quantity discounts for the new quantity,
        /// checks the stock balance and writes the line through UpdateValoresNaLinha. On success it
        /// returns "quantity;price;total;obs;identifica;" with dots as decimal separators. When
        /// Incrementa is true, Quant is added to the stored quantity; otherwise it is subtracted
        /// and the result is floored to 1.
        /// </summary>
        public string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs,
                                           string Utilizador)
        {


            // Resposta is still empty when any of the three connections fails to open, so those
            // early returns yield just "exp_" with no message text.
            string Resposta = "";

            string Vendedor = Utilizador;
            // Three connections are opened in turn: ConnRead for general reads, ConnReadStock for
            // the stock balance and ConnUpdTotAlt for the document-total update. A failure on a
            // later one closes the ones already opened.
            System.Data.SqlClient.SqlConnection ConnRead = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnRead.Open();
            }
            catch (Exception ex)
            {

                return string.Format("exp_{0}", Resposta);
            }

            //agora é para separar o stock da ligação TabDescontos
            System.Data.SqlClient.SqlConnection ConnReadStock = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnReadStock.Open();
            }
            catch (Exception ex)
            {
                ConnRead.Close();
                ConnRead.Dispose();
                return string.Format("exp_{0}", Resposta);
            }


            //nova ligação para atualizar o total documento
            System.Data.SqlClient.SqlConnection ConnUpdTotAlt = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnUpdTotAlt.Open();
            }
            catch (Exception ex)
            {
                ConnRead.Close();
                ConnRead.Dispose();

                ConnReadStock.Close();
                ConnReadStock.Dispose();

                return string.Format("exp_{0}", Resposta);
            }

            // Obs arrives with "<@rn>" standing for a line break, so it is turned into CRLF before
            // it is stored on the line and echoed back in the response.
            Obs = Obs.Replace("<@rn>", "\r\n");

            System.Data.SqlClient.SqlCommand cmd = new SqlCommand();
            cmd.Connection = ConnRead;
            int CasasDecimais = 0;
            int CasasDecimaisPreco = 0;
            string CambioDef = "";
            // Reads the decimal places for quantities and prices and the default exchange setting.
            // If ParamGeral has no row, they stay 0, 0 and "", and those values feed every later
            // calculation.
            cmd.CommandText = "Select CasaDec, CasaDecPreco, CambioDef from ParamGeral";
            System.Data.SqlClient.SqlDataReader dr;
            try
            {
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    CasasDecimais = MainMod.drint(dr["CasaDec"]);
                    CasasDecimaisPreco = MainMod.drint(dr["CasaDecPreco"]);
                    CambioDef = dr["CambioDef"].ToString();
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                cmd.Dispose();
                ConnRead.Close();
                ConnRead.Dispose();

                ConnReadStock.Close();
                ConnReadStock.Dispose();

                ConnUpdTotAlt.Close();
                ConnUpdTotAlt.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            System.Text.StringBuilder sbResposta = new StringBuilder();

            // The filter string is "N" followed by the record number and a semicolon, for example
            // record 57 becomes "N57;". The result is the line's current stored values, and only
            // element 0 is used from here on.
            List<ValoresDaLinha> ListLinha = CarregaValoresDaLinha(ConnRead, ConnRead, null, string.Format("N{0};", numRegisto.ToString()), CasasDecimais, CasasDecimaisPreco);

            // Returns before any write, so a missing line leaves the database untouched.
            if (ListLinha.Count == 0)
            {

                cmd.Dispose();
                ConnRead.Close();
                ConnRead.Dispose();

                ConnReadStock.Close();
                ConnReadStock.Dispose();

                ConnUpdTotAlt.Close();
                ConnUpdTotAlt.Dispose();
                return "exp_docalterado"; //esta resposta serve para sabermos que o doc já não existe ou está em edição, desta forma 
                                          //podemos evitar de sair deste doc estando ele noutro estado.
            }

            bool CalculaDescontos = false;

            // For promotional lines, quantity discounts are recomputed only when the discount
            // table yields an empty type or "P". Non-promotional lines always go on to the
            // quantity-discount step.
            if (ListLinha[0].Promocao.Equals("S"))
            {
                //getDesconto
                //calcular desconto
                string Print = "";
                decimal DescontoRegraTotAlt = 0;
                decimal DescAcumuladoAlt = 0;
                decimal DescPromocaoAlt = 0;
                decimal DescontoPer = 0;
                string TpDesconto = "";
                string NomeRegraDesconto = "";
                int NumRegraDesconto = 0;
                try
                {
                    string DataStr = MainMod.GetServerData(ConnRead, true);
                    // Assumes the server date string holds the date in its first 10 characters and
                    // the hour and minute at positions 11 to 15. Both parts are passed on to the
                    // discount lookup.
                    string HoraStr = DataStr.Substring(11, 5);
                    DataStr = DataStr.Substring(0, 10);

                    // VerTabDescontos is given the connection strings rather than ConnRead. Of its
                    // many out values, only TpDesconto affects this method.
                    MainMod.VerTabDescontos(sqlServer, dbName, uid, pwd, ListLinha[0].Terceiro, ListLinha[0].Codigo, DataStr, out Print, out DescontoPer, out DescontoRegraTotAlt, out DescAcumuladoAlt, out DescPromocaoAlt, out TpDesconto,
                        out NomeRegraDesconto, ListLinha[0].Tipo, HoraStr, out NumRegraDesconto);
                    if (TpDesconto.Equals("") || TpDesconto.Equals("P"))
                    {
                        CalculaDescontos = true;
                    }
                }
                catch (Exception ex)
                {

                    cmd.Dispose();
                    ConnRead.Close();
                    ConnRead.Dispose();

                    ConnReadStock.Close();
                    ConnReadStock.Dispose();

                    ConnUpdTotAlt.Close();
                    ConnUpdTotAlt.Dispose();
                    return string.Format("exp_{0}", ex.Message);
                }
            }
            else
            {
                CalculaDescontos = true;
            }

            //antes de criar o registo vamos ver se com a quant nova conseguimos ver se temos descontos adicionais por ter comprado por uma quantidade 
            try
            {
                if (CalculaDescontos)
                {
                    decimal descpro1 = 0;
                    decimal descpro2 = 0;
                    decimal descpro3 = 0;
                    decimal QuantNova = 0;

                    // QuantNova mirrors the quantity that will be stored further down, so the
                    // quantity discounts match the final value. For example, with a current
                    // quantity of 3 and Quant "2", an increment gives 5 and a decrement gives 1.
                    // With Quant "5", a decrement gives -2, which is floored to 1.
                    if (Incrementa)
                    {
                        QuantNova = (ListLinha[0].QuantNormal) + MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(Quant));
                    }
                    else
                    {
                        QuantNova = (ListLinha[0].QuantNormal) - MainMod.drDecimal(MainMod.AlteraSepValorParaSistema(Quant));
                        if (QuantNova <= 0)
                        {
                            QuantNova = 1;
                        }
                    }

                    // When DescontosProQuant returns true, its three percentages replace the
                    // line's discounts; otherwise the loaded discounts stay. Any exception in this
                    // block is swallowed by the empty catch, so a failure only skips the quantity
                    // discounts and the change still proceeds.
                    if (MainMod.DescontosProQuant(ConnRead, ListLinha[0].Terceiro, ListLinha[0].Codigo, QuantNova, out descpro1, out descpro2, out descpro3))
                    {
                        ListLinha[0].DescontoPer1 = descpro1;
                        ListLinha[0].DescontoPer2 = descpro2;
                        ListLinha[0].DescontoPer3 = descpro3;
                    }
                }
            }
            catch
            {

            }


            decimal currentQuant = 0;

            // The permission check runs after the discount calculation but before any write. A
            // refusal closes all three connections and returns the message text after "exp_".
            if (!CheckPodeAlterarTalao(ConnRead, Utilizador, ListLinha[0].Terceiro, numRegisto))
            {
                cmd.Dispose();
                ConnRead.Close();
                ConnRead.Dispose();

                ConnReadStock.Close();
                ConnReadStock.Dispose();

                ConnUpdTotAlt.Close();
                ConnUpdTotAlt.Dispose();
                return "exp_O utilizador não dispõe de permissão para alterar linhas já incluidas em talões de conferência.\r\nEfetue esta alteração no Verb@";
            }

            // The old quantity is kept before QuantNormal is overwritten, because the stock check
            // must add it back to the balance.
            currentQuant = ListLinha[0].QuantNormal;
            if (ListLinha.Count > 0)
            {
                string sepDecimal = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                // The dot in Quant is swapped for the current culture's decimal separator so that
                // drDecimal parses it. For example, "2.5" becomes "2,5" under a comma culture.
                Quant = Quant.Replace(".", sepDecimal);
                ListLinha[0].ObsLinha = Obs;


                //atualizar os valores dos impostos
                if (Incrementa)
                {
                    ListLinha[0].QuantNormal = ListLinha[0].QuantNormal + MainMod.drDecimal(Quant);
                }
                else
                {
                    ListLinha[0].QuantNormal = ListLinha[0].QuantNormal - MainMod.drDecimal(Quant);
                    if (ListLinha[0].QuantNormal <= 0)
                    {
                        ListLinha[0].QuantNormal = 1;
                    }
                }
                // CalculaValoresLinha recomputes price, taxes and totals from the updated quantity
                // and discounts. vlinha is the object that gets written and reported, not
                // ListLinha[0].
                ValoresDaLinha vlinha = CalculaValoresLinha(ConnRead, ListLinha[0], CasasDecimaisPreco, CasasDecimais);
                try
                {
                    // como a quant anterior teve de ser substituída pela nova, temos de juntar a quantidade anterior e verificar se temos mesmo
                    //existencias
                    if (vlinha.CtrlExistencia == 1)
                    {
                        decimal QuantActual = 0;
                        // The stock balance for the product, location, references and validity
                        // date is read on its own connection. The line's old quantity is then
                        // added back, since the balance already counts it as taken.
                        QuantActual = MainMod.GetSaldoProduto(ConnReadStock, vlinha.Codigo, vlinha.Localizacao, vlinha.Ref0, vlinha.Ref1, vlinha.RefDtValidade);
                        QuantActual = QuantActual + currentQuant;
                        // For example, with a balance of 4, an old quantity of 3 and a new
                        // quantity of 8, the check is 7 - 8 < 0 and the change is rejected. A new
                        // quantity of 7 passes. The check applies only when CtrlExistencia is 1.
                        if (QuantActual - vlinha.QuantNormal < 0)
                        {
                            ConnRead.Close();
                            ConnRead.Dispose();

                            ConnReadStock.Close();
                            ConnReadStock.Dispose();

                            ConnUpdTotAlt.Close();
                            ConnUpdTotAlt.Dispose();
                            return "exp_Sem existencia para a alteração pretendida!";
                        }
                    }

                    //Impostos
                    UpdateValoresNaLinha(ConnReadStock, ConnUpdTotAlt, ConnRead, null, vlinha, CasasDecimais, CasasDecimaisPreco, CambioDef, vlinha.Utilizador, false, Vendedor, false, false);

                    ConnRead.Close();
                    ConnRead.Dispose();

                    ConnReadStock.Close();
                    ConnReadStock.Dispose();

                    ConnUpdTotAlt.Close();
                    ConnUpdTotAlt.Dispose();
                }
                catch (Exception ex)
                {
                    ConnRead.Close();
                    ConnRead.Dispose();

                    ConnReadStock.Close();
                    ConnReadStock.Dispose();

                    ConnUpdTotAlt.Close();
                    ConnUpdTotAlt.Dispose();

                    return string.Format("exp_{0}", ex.Message);
                }

                // Each number is formatted with "G" and its separator is converted to a dot. For
                // example, 2.5 formatted as "2,5" under a comma culture is sent as "2.5". Obs is
                // sent as stored, with real CRLF characters.
                sbResposta.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(vlinha.QuantNormal.ToString("G")));

                sbResposta.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(vlinha.Preco.ToString("G")));
                sbResposta.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto(vlinha.ValorTotal.ToString("G")));
                sbResposta.AppendFormat("{0};", Obs);
                sbResposta.AppendFormat("{0};", vlinha.Identifica);
            }
            else
            {
                sbResposta.AppendFormat("exp_{0}", "Linha não encontrada ou já encerrada!");
            }

            return sbResposta.ToString();
        }
        /// <summary>
        /// Runs only the permission check for one record and returns "ok" or the refusal message.
        /// Because Resposta starts as "ok", a connection failure returns "exp_ok".
        /// </summary>
        public string PodeAlterarLinha(string sqlServer, string dbName, string uid, string pwd,
                            string Utilizador, string Terceiro, string NumRegAltera)
        {
            string Resposta = "ok";
            System.Data.SqlClient.SqlConnection ConnRead = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnRead.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", Resposta);
            }

            // NumRegAltera is converted with drint before it is passed to the permission check.
            int numRegisto = MainMod.drint(NumRegAltera);
            if (!CheckPodeAlterarTalao(ConnRead, Utilizador, Terceiro, numRegisto))
            {
                Resposta = "exp_O utilizador não dispõe de permissão para alterar linhas já incluidas em talões de conferência.\r\nEfetue esta alteração no Verb@";
            }
            ConnRead.Close();
            ConnRead.Dispose();
            return Resposta;
        }

        /// <summary>
        /// listaNumRegisto is a semicolon-separated list of record numbers, and blank entries are
        /// skipped, so "12;15;" processes 12 and 15. Permission is checked for every entry before
        /// the transaction starts, so a single refusal deletes nothing.
        /// </summary>
        public string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto,
                                        string Utilizador, string Terceiro)
        {
            string Resposta = "";
            string Vendedor = Utilizador;

            // ConnTrans carries the transaction and all deletions. ConnQueryMP serves reads: the
            // permission checks, the Disponivel lookup and the link reading in DeleteProducao.
            System.Data.SqlClient.SqlConnection ConnTrans = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnTrans.Open();
            }
            catch (Exception ex)
            {

                return string.Format("exp_{0}", Resposta);
            }


            System.Data.SqlClient.SqlConnection ConnQueryMP = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                ConnQueryMP.Open();
            }
            catch (Exception ex)
            {
                ConnTrans.Close();
                ConnTrans.Dispose();

                return string.Format("exp_{0}", Resposta);
            }

            // Splitting "12;15;" yields "12", "15" and an empty last entry, which the Trim checks
            // in both loops skip.
            string[] numRegistos = listaNumRegisto.Split(";".ToCharArray());
            //verificar se o utilizador pode
            for (int i = 0; i < numRegistos.Length; i++)
            {
                if (numRegistos[i].Trim() != "")
                {
                    if (!CheckPodeAlterarTalao(ConnQueryMP, Utilizador, Terceiro, MainMod.drint(numRegistos[i])))
                    {
                        ConnQueryMP.Close();
                        ConnQueryMP.Dispose();

                        ConnTrans.Close();
                        ConnTrans.Dispose();

                        return "exp_O utilizador não dispõe de permissão para eliminar linhas já incluidas em talões de conferência.\r\nEfetue esta eliminação no Verb@";
                    }
                }
            }

            System.Data.SqlClient.SqlCommand cmdTrans = new SqlCommand();
            // A single transaction covers all the records. Any exception or missing line rolls
            // back the whole batch, including records already deleted in earlier iterations, and
            // the commit happens only after the loop ends.
            System.Data.SqlClient.SqlTransaction transaction = ConnTrans.BeginTransaction();
            cmdTrans.Connection = ConnTrans;
            cmdTrans.Transaction = transaction;

            for (int i = 0; i < numRegistos.Length; i++)
            {
                if (numRegistos[i].Trim() != "")
                {
                    try
                    {
                        //aqui será um pouco diferente do desktop, na desktop nós temos campos com valores fixos, aqui teremos campos com valores dinâmicos,
                        //o que obriga a uma estrutura que após a seleção dos registos, realiza as instruções que queremos.
                        cmdTrans.Parameters.Clear();
                        // Parameters are rebuilt on each iteration because later steps in the same
                        // iteration clear them and add @Identifica and @UtilCozinha again.
                        cmdTrans.Parameters.Add("@NumRegisto", System.Data.SqlDbType.BigInt);
                        cmdTrans.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50);
                        cmdTrans.Parameters["@NumRegisto"].Value = MainMod.drint(numRegistos[i]);
                        cmdTrans.Parameters["@Identifica"].Value = "";

                        System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                        // Only open lines (Fechado='N') are selected. ContaRegsCopa counts this
                        // line's printed, non-cancelled HistoricoCopa rows, and that count later
                        // decides whether a cancellation entry is created.
                        sb1.AppendLine("Select MovProduto.Identifica, MovProduto.QuantNormal, MovProduto.Descricao, MovProduto.Codigo, MovProduto.ObsLinha, ");
                        sb1.AppendLine("MovProduto.Utilizador, MovProduto.Terceiro, ");
                        sb1.AppendLine("(Select Count(HistoricoCopa.NumRegisto) from HistoricoCopa Where HistoricoCopa.IdentificaMovPro=MovProduto.Identifica and JaImprimiu='S' and Anulacao='N') as ContaRegsCopa");
                        sb1.AppendLine("from MovProduto ");
                        sb1.AppendLine("Where NumRegisto=@NumRegisto and Fechado='N' ");
                        cmdTrans.CommandText = sb1.ToString();

                        // identifica stays null when no open row matches, and that null is turned
                        // into "" below, which selects the abort branch.
                        string identifica = null;
                        string desccopa = "";
                        decimal qcopa = 0;
                        string codigocopa = "";
                        string terceirocopa = "";
                        string obslinha = "";
                        string utilizadorcopa = "";
                        int ContaRegsCopa = 0;

                        System.Data.SqlClient.SqlDataReader drTrans = null;
                        try
                        {
                            drTrans = cmdTrans.ExecuteReader();
                            if (drTrans.Read())
                            {
                                identifica = drTrans["Identifica"].ToString();
                                desccopa = drTrans["descricao"].ToString();
                                qcopa = MainMod.drDecimal(drTrans["QuantNormal"]);
                                codigocopa = drTrans["Codigo"].ToString();
                                terceirocopa = drTrans["Terceiro"].ToString();
                                obslinha = drTrans["ObsLinha"].ToString();
                                utilizadorcopa = drTrans["Utilizador"].ToString();
                                ContaRegsCopa = MainMod.drint(drTrans["ContaRegsCopa"]);
                            }
                            drTrans.Close();
                        }
                        catch (Exception ex)
                        {
                            if (drTrans != null)
                            {
                                if (!drTrans.IsClosed)
                                {
                                    drTrans.Close();
                                    drTrans.Dispose();
                                }
                            }
                            // A read failure rolls back and closes both connections before
                            // returning the exception message.
                            transaction.Rollback();
                            cmdTrans.Dispose();

                            ConnTrans.Close();
                            ConnTrans.Dispose();

                            ConnQueryMP.Close();
                            ConnQueryMP.Dispose();

                            return string.Format("exp_{0}", ex.Message);
                        }

                        drTrans.Dispose();

                        //aqui é para encurralar o valor nulo que a base de dados por vezes não contesta.
                        if (identifica == null)
                        {
                            identifica = "";
                        }


                        if (identifica.Trim().Length != 0)
                        {
                            cmdTrans.Parameters["@Identifica"].Value = identifica;


                            // Deletion order on the transaction is taxes, then other-data rows
                            // keyed by the line's Identifica, then the line itself by record
                            // number, then its production links.
                            cmdTrans.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
                            cmdTrans.ExecuteNonQuery();


                            //aqui é para eliminar os registos "outros dados"
                            //MovProdutoOutrosDados
                            cmdTrans.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@Identifica";
                            cmdTrans.ExecuteNonQuery();


                            cmdTrans.CommandText = "Delete from MovProduto Where NumRegisto=@NumRegisto";
                            cmdTrans.ExecuteNonQuery();

                            // Receives ConnQueryMP to read the links and cmdTrans to delete within
                            // the same transaction.
                            DeleteProducao(ConnQueryMP, cmdTrans, identifica, MainMod.drint(numRegistos[i]));
                        }
                        else
                        {
                            // A record that is not found or belongs to a closed document aborts
                            // the whole batch with a rollback, not just that record.
                            transaction.Rollback();
                            transaction.Dispose();
                            cmdTrans.Dispose();

                            ConnTrans.Close();
                            ConnTrans.Dispose();

                            ConnQueryMP.Close();
                            ConnQueryMP.Dispose();
                            return string.Format("exp_{0}", "Linha já eliminada ou pertencente a documento encerrado");
                        }

                        //aqui é algo delicado, temos de ver o estado da COPA, um cliente pode estar a pagar as diferenças
                        //logo ao longo da elaboração da venda, ao realizar o delete é preciso ir ver o ponto em que está 
                        //o pedido para criar ou não um cancelamento
                        //aqui estamos a ver se o pedido foi entregue antes do eliminar


                        cmdTrans.Parameters.Clear();
                        // The transaction is reassigned after the parameters are cleared. The next
                        // commands reuse cmdTrans with only @Identifica, and later @UtilCozinha,
                        // bound.
                        cmdTrans.Transaction = transaction;
                        cmdTrans.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                        System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
                        // Kitchen history rows not yet printed are removed outright. The
                        // @@RowCount selected by the second statement is returned by ExecuteScalar
                        // but not read.
                        sb2.AppendLine("Delete from HistoricoCopa Where IdentificaMovPro=@Identifica and JaImprimiu='N'");
                        sb2.AppendLine("Select @@RowCount as Contagem");
                        cmdTrans.CommandText = sb2.ToString();
                        cmdTrans.ExecuteScalar();

                        // The remaining printable, non-cancelled rows that are not yet delivered
                        // are marked as delivered and stamped with the current user as Utilizador.
                        cmdTrans.Parameters.Add("@UtilCozinha", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                        //se este pedido tiver entregue a
                        string cmdup = "Update HistoricoCopa Set Entregue='S', Utilizador=@UtilCozinha Where IdentificaMovPro=@identifica and Anulacao='N' and PodeImprimir='S' and Entregue <> 'S' ";
                        //se este estiver disponivel no copa logo irá ser para cancelar o pedido existente
                        string cmdDispo = "Select top 1 IsNull(Disponivel,'N') as Disponivel from HistoricoCopa with(nolock) Where IdentificaMovPro=@Identifica and Anulacao='N' and PodeImprimir='S' Order By NumRegisto Desc ";
                        cmdTrans.CommandText = cmdup;
                        cmdTrans.ExecuteNonQuery();

                        //se não tiver disponivel então o histórico copa tem de acusar isso, desta forma a emissão de talões 
                        System.Data.SqlClient.SqlCommand cmdQueryDispo = new SqlCommand(cmdDispo, ConnQueryMP);
                        cmdQueryDispo.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                        string disponivel = Convert.ToString(cmdQueryDispo.ExecuteScalar());
                        cmdQueryDispo.Dispose();
                        if (!disponivel.Equals("S"))
                        {
                            //aqui temos de ver se o pedido alguma vez foi emitido, só assim saberemos se este artigo necessita de ir parar ao talão
                            //na ordem de cancelamento destes pedidos
                            if (ContaRegsCopa > 0)
                            {
                                // desde que este pedido tenha algum registo no copa
                                //aqui temos a criação de um registo à mesma
                                LancaProdutoCopa(ConnTrans, transaction, codigocopa, desccopa, qcopa, terceirocopa,
                                                 obslinha, Vendedor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "S", "S", "N", identifica);
                            }
                        }



                    }
                    catch (Exception ex)
                    {
                        // Any failure in the per-record steps, including errors thrown from
                        // DeleteProducao or LancaProdutoCopa, rolls back every record in the
                        // batch.
                        transaction.Rollback();
                        transaction.Dispose();
                        cmdTrans.Dispose();
                        ConnTrans.Close();
                        ConnTrans.Dispose();
                        ConnQueryMP.Close();
                        ConnQueryMP.Dispose();

                        return string.Format("exp_{0}", ex.Message);
                    }
                }
            }

            // Nothing in the loop sets Resposta, so a completed batch always returns "ok".
            transaction.Commit();
            transaction.Dispose();
            cmdTrans.Dispose();

            ConnTrans.Close();
            ConnTrans.Dispose();

            ConnQueryMP.Close();
            ConnQueryMP.Dispose();

            if (Resposta.Trim() == "")
            {
                Resposta = "ok";
            }

            return Resposta;

        }

        /// <summary>
        /// Finds the origin lines linked to this line through MovProduto_Ligacoes, deletes each of
        /// those MovProduto rows through the caller's transactional command, and then deletes the
        /// link rows themselves. The reader runs on connRead while the deletes run on cmd's
        /// connection, so both connections are open at the same time.
        /// </summary>
        private void DeleteProducao(System.Data.SqlClient.SqlConnection connRead,
                            System.Data.SqlClient.SqlCommand cmd, string Identifica, int numRegisto)
        {

            //identico à eliminação de um controlo de qualidade....
            try
            {
                // Clears the caller's @NumRegisto and @Identifica from the shared command, because
                // this command is reused for the link deletes.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Origem_Identifica", System.Data.SqlDbType.VarChar, 50).Value = "";
                //aqui é para eliminar todos os registos de origem ligados a esta linha...
                cmd.CommandText = "Delete from MovProduto Where Identifica=@Origem_Identifica";

                System.Data.SqlClient.SqlCommand cmdId = new SqlCommand();
                cmdId.Connection = connRead;
                cmdId.Parameters.Add("@NumRegisto", System.Data.SqlDbType.BigInt).Value = numRegisto;
                cmdId.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = Identifica;
                cmdId.CommandText = "Select Origem_Identifica from MovProduto_Ligacoes With (NoLock) Where Destino_Identifica=@identifica";
                System.Data.SqlClient.SqlDataReader dr = cmdId.ExecuteReader();
                // One delete is issued per linked origin, each reusing the same parameter with a
                // new value. With no links, nothing is deleted here.
                while (dr.Read())
                {
                    cmd.Parameters["@Origem_Identifica"].Value = dr["Origem_Identifica"].ToString();
                    cmd.ExecuteNonQuery();
                }
                dr.Close();
                dr.Dispose();


                //aqui é para eliminar as ligações desta linha...
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Destino_Identifica", System.Data.SqlDbType.VarChar, 50).Value = Identifica;
                cmd.CommandText = "Delete from MovProduto_Ligacoes Where Destino_Identifica=@Destino_Identifica";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception reaches the caller's catch, which rolls back the whole batch.
                throw ex;
            }
        }
    }

}
