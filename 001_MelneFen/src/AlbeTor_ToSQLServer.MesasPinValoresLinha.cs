/*
 * Moves open customer order lines from one customer code to another, keeps a per-user temporary
 * table description, sets a user's PIN, queues print requests, and reloads and rewrites MovProduto
 * lines together with their taxes and HistoricoCopa rows. Each public method opens its own
 * connection from MainMod.ConnStrManual and runs parameterized statements. On failure it returns
 * "exp_" plus the exception message instead of throwing. The private helpers take their
 * connections and transaction from the caller and let exceptions propagate. CarregaValoresDaLinha
 * builds ValoresDaLinha objects that UpdateValoresNaLinha writes back, and MudaMesa calls
 * MudaDescMesa to clear the old table's description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLServer
    {
        #region Métodos Albetor
        /// <summary>
        /// Replaces the temporary description stored for one Utilizador/Cliente pair in
        /// Rest_TempDescCli. Returns "ok" on success and "exp_" plus the message on any exception,
        /// including a null NovaDesc, because the Trim call is inside the try.
        /// </summary>
        public string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc)
        {
            string Resposta = "";

            SqlConnection myConnect = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                myConnect.Open();

                SqlCommand mySqlCmd = new SqlCommand();
                mySqlCmd.Connection = myConnect;
                // Parametros sql
                mySqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                mySqlCmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;

                // Delete runs first and unconditionally, so the pair is left with no row or with
                // exactly the one inserted below. Calling again with the same values never piles
                // up duplicates from this method.
                mySqlCmd.CommandText = "Delete from Rest_TempDescCli Where Utilizador = @Utilizador and Cliente=@Cliente ";
                mySqlCmd.ExecuteNonQuery();
                // "no_change" is a sentinel compared after trimming and case-sensitively. With "
                // no_change " the method only clears the description, while "No_change" would be
                // stored as a literal description.
                if (!NovaDesc.Trim().Equals("no_change"))
                {
                    // The parameter is added only on the insert path because the delete above does
                    // not reference it. The same command object keeps @Utilizador and @Cliente for
                    // both statements.
                    mySqlCmd.Parameters.Add("@TempDescCli", SqlDbType.VarChar, 50).Value = NovaDesc;
                    mySqlCmd.CommandText = "Insert Into Rest_TempDescCli (Utilizador, Cliente, DescMesa) values (@Utilizador, @Cliente, @TempDescCli)";
                    mySqlCmd.ExecuteNonQuery();
                }
                mySqlCmd.Dispose();

                myConnect.Close();
                myConnect.Dispose();
                Resposta = "ok";
            }
            catch (Exception Ex)
            {
                myConnect.Dispose();
                // The command object is not disposed here. The caller only sees the message text,
                // never the exception.
                return String.Format("exp_{0}", Ex.Message);
            }

            return Resposta;
        }

        /// <summary>
        /// Moves a table's open lines from Cliente to NovoCliente and reassigns them to Utilizador.
        /// It then clears the old table's description and repoints the kitchen history rows of the
        /// moved lines. Returns "ok" or "exp_" plus the message.
        /// </summary>
        public string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente)
        {
            string Resposta = "";

            SqlConnection myConnect = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                myConnect.Open();
                SqlCommand mySqlCmd = new SqlCommand();
                mySqlCmd.Connection = myConnect;
                // Parametros sql
                mySqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                mySqlCmd.Parameters.Add("@NovoCliente", SqlDbType.VarChar, 10).Value = NovoCliente;
                mySqlCmd.Parameters.Add("@CliAnt", SqlDbType.VarChar, 10).Value = Cliente;
                // 1 - Muda a Mesa
                StringBuilder Cmd = new StringBuilder();
                // The update sets both the user and the customer, so the lines now belong to
                // whoever made the move. For example, lines of customer "M05" moved by user "03"
                // to "M07" become Terceiro "M07", Utilizador "03".
                Cmd.AppendLine("Update MovProduto Set ");
                Cmd.AppendLine("Utilizador = @Utilizador");
                Cmd.AppendLine(", Terceiro = @NovoCliente");
                // Only customer lines ('C') still open (Fechado='N') and without a document Numero
                // are moved. Lines already turned into a document stay with the old customer.
                Cmd.AppendLine("Where CliFor='C' and Terceiro = @CliAnt and Fechado = 'N' and IsNull(Numero,'') = '' ");
                mySqlCmd.CommandText = Cmd.ToString();
                mySqlCmd.ExecuteNonQuery();

                // 2 - Muda a Descrição se existir para alterar
                MudaDescMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, "no_change");

                //3 - Actualiza a Cozinha para mudar o Cliente para os pedidos da mesa 
                //      se nao listar os pedidos ficam numa mesa (tanto o antigo como o novo).
                Cmd = new StringBuilder();
                // This query runs after the move, so it looks the lines up under the new customer
                // and user. The MudaDescMesa call just before it uses its own connection and its
                // returned text is discarded, so a failure there does not stop this step. The
                // inner join keeps only moved lines that have HistoricoCopa rows and SelecFecha=1.
                Cmd.AppendLine("Select Identifica from MovProduto With (NoLock) ");
                Cmd.AppendLine("Inner Join HistoricoCopa With (NoLock) on HistoricoCopa.IdentificaMovPro = MovProduto.Identifica");
                Cmd.AppendLine("where MovProduto.Terceiro=@Cliente ");
                Cmd.AppendLine("and MovProduto.CliFor='C' ");
                Cmd.AppendLine("and IsNull(MovProduto.numero,'')='' ");
                Cmd.AppendLine("and MovProduto.utilizador=@Utilizador");
                Cmd.AppendLine("and MovProduto.fechado<>'S' ");
                Cmd.AppendLine(" and SelecFecha=1");
                // Parameters are cleared and rebuilt because this query names the new customer
                // @Cliente, while the move used @NovoCliente and @CliAnt.
                mySqlCmd.Parameters.Clear();
                mySqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                mySqlCmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = NovoCliente;

                mySqlCmd.CommandText = Cmd.ToString();
                List<string> ListaIdentifica = new List<string>();
                SqlDataReader DrIdentifica = mySqlCmd.ExecuteReader();
                while (DrIdentifica.Read())
                {
                    ListaIdentifica.Add(DrIdentifica["Identifica"].ToString());
                }
                // The reader must be closed before the updates below, because a SqlConnection
                // without MARS cannot run another command while a reader is open on it. That is
                // why the identifiers are buffered in a list first.
                DrIdentifica.Close();
                DrIdentifica.Dispose();

                // The parameter is added once and only its value changes per iteration. With an
                // empty list the loop does nothing and the method still returns "ok".
                mySqlCmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40);
                for (int i = 0; i < ListaIdentifica.Count; i++)
                {
                    mySqlCmd.Parameters["@Identifica"].Value = ListaIdentifica[i];
                    mySqlCmd.CommandText = "Update HistoricoCopa Set Cliente=@Cliente , Utilizador=@Utilizador Where HistoricoCopa.IdentificaMovPro=@Identifica";
                    mySqlCmd.ExecuteNonQuery();
                }
                
                // None of these statements share a transaction, so each one takes effect on its
                // own. An exception midway leaves the lines already moved while their
                // HistoricoCopa rows still point to the old customer.
                myConnect.Close();
                myConnect.Dispose();
                Resposta = "ok";
            }
            catch (Exception Ex)
            {
                myConnect.Dispose();
                return String.Format("exp_{0}", Ex.Message);
            }

            return Resposta;
        }

        /// <summary>
        /// Writes a PIN into UtilConfGeral for one user and returns the PIN as sent, or "exp_" plus
        /// the message. Pin must not be null, because the "empty" check runs before the try block
        /// and would throw to the caller instead of returning "exp_".
        /// </summary>
        public string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin)
        {
            string Resposta = "";

            SqlConnection myConnect = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // "empty" in any letter case means clear the PIN. For example, "EMPTY" stores "" and
            // the method returns "".
            if (Pin.ToLower().Equals("empty"))
            {
                Pin = "";
            }
            try
            {
                myConnect.Open();
                SqlCommand mySqlCmd = new SqlCommand();
                mySqlCmd.Connection = myConnect;
                // Parametros sql
                mySqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                mySqlCmd.Parameters.Add("@Pin", SqlDbType.VarChar, 4).Value = Pin;

                StringBuilder Cmd = new StringBuilder();

                Cmd.AppendLine("Update UtilConfGeral Set ");
                Cmd.AppendLine("Pin = @Pin");
                Cmd.AppendLine("Where Utilizador=@Utilizador ");                
                mySqlCmd.CommandText = Cmd.ToString();
                mySqlCmd.ExecuteNonQuery();

                myConnect.Close();
                myConnect.Dispose();
                // The returned value is the PIN, not "ok". A caller cannot distinguish a cleared
                // PIN from any other result except by the empty string, and an unknown Utilizador
                // updates no row yet still returns the PIN.
                Resposta = Pin;
            }
            catch (Exception Ex)
            {
                myConnect.Dispose();
                return String.Format("exp_{0}", Ex.Message);
            }

            return Resposta;
        }

        /// <summary>
        /// Queues a document for printing by adding a row to AlbeTorDocs. Nothing is printed here.
        /// Returns "ok", or "exp_" followed by the message.
        /// </summary>
        public string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano)
        {
            string Resposta = "";

            SqlConnection myConnect = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                myConnect.Open();
                SqlCommand mySqlCmd = new SqlCommand();
                mySqlCmd.Connection = myConnect;
                // Parametros sql
                mySqlCmd.Parameters.Add("@MachineName", SqlDbType.VarChar, 128).Value = MachineName;
                mySqlCmd.Parameters.Add("@Printer", SqlDbType.VarChar, 128).Value = Printer;
                mySqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                mySqlCmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                mySqlCmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                mySqlCmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                StringBuilder Cmd = new StringBuilder();

                // Each call inserts a new row with no check for an existing one, so calling twice
                // queues the same Tipo/Numero/Ano twice for that machine and printer.
                Cmd.AppendLine("Insert Into AlbeTorDocs (");
                Cmd.AppendLine("MachineName, Printer, Utilizador, Tipo, Numero, Ano ");
                Cmd.AppendLine(") Values (");
                Cmd.AppendLine("@MachineName, @Printer, @Utilizador, @Tipo, @Numero, @Ano ");
                Cmd.AppendLine(")");
                mySqlCmd.CommandText = Cmd.ToString();
                mySqlCmd.ExecuteNonQuery();

                myConnect.Close();
                myConnect.Dispose();
                Resposta = "ok";
            }
            catch (Exception Ex)
            {
                myConnect.Dispose();
                return String.Format("exp_{0}", Ex.Message);
            }

            return Resposta;
        }

        /// <summary>
        /// Writes the edited values of one MovProduto line back inside the caller's transaction,
        /// recalculates its taxes and, unless consultamesa is set, redoes production and updates or
        /// extends the HistoricoCopa rows. It returns true or throws; it never returns false. The
        /// caller owns the connections and transaction and decides whether to commit.
        /// </summary>
        private bool UpdateValoresNaLinha(SqlConnection connRead, SqlConnection connRead2, SqlConnection connSave, SqlTransaction trans, ValoresDaLinha valUpdate, int CasaDecGeral, int CasaDecPreco, String Cambio, string Utilizador, bool consultamesa, string UtilCozinha, bool EmDuplicacao, bool DuplicacaoAlteraQuant)
        {
            Boolean resp = false;
            SqlCommand mySqlCmd = new SqlCommand();
            mySqlCmd.Connection = connSave;
            mySqlCmd.Transaction = trans;

            // Production for the old quantity is removed before the line changes, and ProducaoFAC
            // below produces the new quantity. Both calls are skipped together when consultamesa
            // is true, so that mode changes only MovProduto and its taxes.
            if (!consultamesa)
            {
                DeleteProducao(connRead, mySqlCmd, valUpdate.Identifica, valUpdate.NumRegisto);
            }
          
            StringBuilder UpdtCmd = new StringBuilder();
            // The row is located by NumRegisto alone. Product, document and customer columns are
            // not touched, and only quantity, price, discount, VAT, IRS and the observation text
            // are written.
            UpdtCmd.Append("Update MovProduto Set ");
            UpdtCmd.Append(" QuantNormal = @QuantNormal");
            UpdtCmd.Append(", Preco = @Preco");
            UpdtCmd.Append(", ValorIliq = @ValorIliq ");
            UpdtCmd.Append(", ValorIva = @ValorIva");
            UpdtCmd.Append(", DescontoPer1 = @DescontoPer1");
            UpdtCmd.Append(", DescontoPer2 = @DescontoPer2");
            UpdtCmd.Append(", DescontoPer3 = @DescontoPer3");
            UpdtCmd.Append(", ValDesconto1 = @ValDesconto1");
            UpdtCmd.Append(", ValDesconto2 = @ValDesconto2");
            UpdtCmd.Append(", ValDesconto3 = @ValDesconto3");
            UpdtCmd.Append(", TotalDesconto = @TotalDesconto");
            UpdtCmd.Append(", IncidIRS = @IncidIRS ");
            UpdtCmd.Append(", ValorIRS = @ValorIRS ");
            UpdtCmd.Append(", ObsLinha = @ObsLinha ");
            UpdtCmd.Append(" Where NumRegisto = @NumRegisto ");

          
            SqlCommand mySqlCmd2 = new SqlCommand();
            mySqlCmd2.Connection = connSave;
            // The transaction is attached only when one is given, so the method also works on an
            // autocommit connection. The HistoricoCopa command below assigns trans directly either
            // way.
            if (trans != null)
            {
                mySqlCmd2.Transaction = trans;
            }           
     
            mySqlCmd2.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = valUpdate.NumRegisto;
            mySqlCmd2.Parameters.Add("@Preco", SqlDbType.Money).Value = valUpdate.Preco;
            mySqlCmd2.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = valUpdate.QuantNormal;
            mySqlCmd2.Parameters.Add("@ValorIva", SqlDbType.Money).Value = valUpdate.IvaValor;
            mySqlCmd2.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = valUpdate.DescontoPer1;
            mySqlCmd2.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = valUpdate.DescontoPer2;
            mySqlCmd2.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = valUpdate.DescontoPer3;
            mySqlCmd2.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = valUpdate.ValDesconto1;
            mySqlCmd2.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = valUpdate.ValDesconto2;
            mySqlCmd2.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = valUpdate.ValDesconto3;
            mySqlCmd2.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = valUpdate.TotalDesconto;
            mySqlCmd2.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = valUpdate.ValorIliq;
            mySqlCmd2.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = valUpdate.ObsLinha;
            mySqlCmd2.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = valUpdate.IrsIncide;
            mySqlCmd2.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = valUpdate.IrsValor;

            mySqlCmd2.CommandText = UpdtCmd.ToString();
            try
            {
                mySqlCmd2.ExecuteNonQuery();
                // resp becomes true as soon as the update succeeds. Any exception from the tax,
                // production or kitchen steps that follow still goes to the catch and is rethrown,
                // so callers never see true for a half-finished line. CalculaImpostosMovProduto
                // receives this same command, already bound to connSave and the transaction.
                resp = true;

                //Calcula Impostos
                CalculaImpostosMovProduto(mySqlCmd2, "C", valUpdate.Terceiro, valUpdate.Codigo,
                                        valUpdate.NumRegisto, valUpdate.Tipo, valUpdate.Numero, valUpdate.Ano, valUpdate.Utilizador, valUpdate.dataSys);

                // ProducaoFAC is passed CasaDecGeral twice, once in the position after
                // Cambio-related arguments and once before Identifica. CasaDecPreco is not passed.
                if (!consultamesa)
                {
                    // Produzir nova quantidade
                    ProducaoFAC(connRead, connRead2, connSave, trans, CasaDecGeral, Cambio, Utilizador, valUpdate.Codigo, valUpdate.QuantNormal, valUpdate.Tipo, CasaDecGeral, valUpdate.Identifica);
                }

                if (!consultamesa)
                {
                    // Criar Nova Linha no HistoricoCopa
                    SqlCommand mySqlDependente = new SqlCommand();
                    mySqlDependente.Connection = connSave;
                    mySqlDependente.Transaction = trans;

                    // The kitchen rows are stamped with UtilCozinha, not the Utilizador argument
                    // used for production. These four parameters are shared by every statement in
                    // the branches below.
                    mySqlDependente.Parameters.Add("@QuantUpd", SqlDbType.Money).Value = valUpdate.QuantNormal;
                    mySqlDependente.Parameters.Add("@ObsLinha", SqlDbType.VarChar, 100).Value = valUpdate.ObsLinha;
                    mySqlDependente.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = valUpdate.Identifica;
                    mySqlDependente.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = UtilCozinha;

                    int LinhasAlteradas = 0;
                    // Outside duplication, an unprinted, non-cancelled kitchen row is edited in
                    // place. Only when none exists does the code write a cancellation copy plus a
                    // new order row.
                    if (!EmDuplicacao)
                    {
                        // HoraPedido is built as HH:MM by prefixing "0" and keeping the right two
                        // characters. For example, hour 9 gives "09" → "09" and hour 14 gives
                        // "014" → "14", so 14:05 becomes "14:05".
                        mySqlDependente.CommandText = "Update HistoricoCopa Set Utilizador=@Utilizador, DataSys=getDate(),HoraPedido=Right('0' + convert(varchar(2), DatePart(HOUR, getDate())),2) + ':' + Right('0' + convert(varchar(2), DatePart(MINUTE, getDate())),2), Quantidade=@QuantUpd, ObsLinha=@ObsLinha Where IdentificaMovPro=@Identifica and JaImprimiu='N' and Anulacao='N'";
                        LinhasAlteradas = mySqlDependente.ExecuteNonQuery();
                        // Zero rows means every matching kitchen row was already printed or
                        // cancelled. Those printed rows are then marked delivered, and the latest
                        // delivered one is used as the template for the two inserts that follow.
                        if (LinhasAlteradas == 0)
                        {
                            // Marcar as Entregues como SIM
                            mySqlDependente.CommandText = "Update HistoricoCopa Set Entregue='S' Where IdentificaMovPro= @Identifica and Anulacao='N' and PodeImprimir='S' and Entregue <>'S' ";
                            mySqlDependente.ExecuteNonQuery();

                            // obter ultimo registo
                            mySqlDependente.CommandText = "Select top 1 NumRegisto from HistoricoCopa Where IdentificaMovPro=@Identifica and Anulacao='N' and PodeImprimir='S' and Entregue='S' Order By NumRegisto Desc";
                            // The newest printable, delivered, non-cancelled row is picked by
                            // descending NumRegisto. Both INSERT…SELECT statements copy a row only
                            // when @NumRegCopia matches an existing HistoricoCopa row.
                            int NumRegCopia = MainMod.drint(mySqlDependente.ExecuteScalar());

                            // The first copy records the cancellation of the old request. It keeps
                            // the old quantity and text and sets Anulacao='S', JaImprimiu='N', and
                            // DataSysAnulacao to the current time as text "yyyy-MM-dd HH:mm", for
                            // example "2024-03-07 09:05" built with the same zero-padding trick.
                            StringBuilder Cmd0 = new StringBuilder();
                            Cmd0.AppendLine("Insert Into HistoricoCopa (");
                            Cmd0.AppendLine("Produto, Descricao, Quantidade, Cliente, ObsLinha, Utilizador, DataSys, PodeImprimir, Anulacao, JaImprimiu, Disponivel, ");
                            Cmd0.AppendLine("IdentificaMovPro, DataSysDisponivel, ");
                            Cmd0.AppendLine("DataSysAnulacao, ");
                            Cmd0.AppendLine("DataPedido, NumeroPedido, HoraPedido, Entregue");
                            Cmd0.AppendLine(") (");
                            Cmd0.AppendLine("Select top 1 Produto, Descricao, Quantidade, Cliente, ObsLinha, @Utilizador, DataSys, 'S', 'S', 'N', 'N',  ");
                            Cmd0.AppendLine("IdentificaMovPro, '', ");
                            Cmd0.AppendLine("convert(varchar(4), DatePart(YEAR, getDate())) + '-' + Right('0' + convert(varchar(2), DatePart(MONTH, getDate())),2) + '-' +  Right('0' + convert(varchar(2), DatePart(DAY, getDate())),2) + ' '+ Right('0' + convert(varchar(2), DatePart(HOUR, getDate())),2) + ':' + Right('0' + convert(varchar(2), DatePart(MINUTE, getDate())),2),");
                            Cmd0.AppendLine("DataPedido, NumeroPedido, HoraPedido, 'N' from HistoricoCopa Where NumRegisto=@NumRegCopia ");
                            Cmd0.AppendLine(")");

                            // This parameter is added inside the branch because only these
                            // statements need it. Adding it again on the same command would fail
                            // with a duplicate name, so this branch can run only once per command.
                            mySqlDependente.Parameters.Add("@NumRegCopia", SqlDbType.Int).Value = NumRegCopia;
                            mySqlDependente.CommandText = Cmd0.ToString();
                            mySqlDependente.ExecuteNonQuery();

                            // The second copy is the replacement request. It carries the new
                            // quantity and observation, DataSys=getDate(), a fresh HH:MM order
                            // time and Anulacao='N', and keeps DataPedido and NumeroPedido of the
                            // template so it stays in the same order.
                            Cmd0 = new StringBuilder();
                            Cmd0.AppendLine("Insert Into HistoricoCopa (");
                            Cmd0.AppendLine("Produto, Descricao, Quantidade, Cliente, ObsLinha, Utilizador, DataSys, PodeImprimir, Anulacao, JaImprimiu, Disponivel, ");
                            Cmd0.AppendLine("IdentificaMovPro, DataSysDisponivel, DataSysAnulacao, DataPedido, NumeroPedido, ");
                            Cmd0.AppendLine("HoraPedido, ");
                            Cmd0.AppendLine("Entregue");
                            Cmd0.AppendLine(") (");
                            Cmd0.AppendLine("Select top 1 Produto, Descricao, @QuantUpd, Cliente, @ObsLinha, @Utilizador, getDate(), 'S', 'N', 'N', 'N',  ");
                            Cmd0.AppendLine("IdentificaMovPro, '', '', DataPedido, NumeroPedido, ");
                            Cmd0.AppendLine("Right('0' + convert(varchar(2), DatePart(HOUR, getDate())),2) + ':' + Right('0' + convert(varchar(2), DatePart(MINUTE, getDate())),2),");
                            Cmd0.AppendLine("'N'  from HistoricoCopa Where NumRegisto=@NumRegCopia");
                            Cmd0.AppendLine(")");
                            mySqlDependente.CommandText = Cmd0.ToString();
                            mySqlDependente.ExecuteNonQuery();

                        }
                    }
                    else
                    {
                        //em duplicacao

                        if (DuplicacaoAlteraQuant)
                        {
                            //verificar qual foi o ultimo registo introduzido
                            // obter ultimo registo
                            mySqlDependente.CommandText = "Select top 1 NumRegisto from HistoricoCopa Where IdentificaMovPro=@Identifica and Anulacao='N'  Order By NumRegisto Desc";
                            // During duplication only the newest non-cancelled kitchen row is
                            // touched, whether printed or not, and only its quantity changes. When
                            // DuplicacaoAlteraQuant is false, HistoricoCopa is left as is.
                            int NumRegCopia = MainMod.drint(mySqlDependente.ExecuteScalar());

                            mySqlDependente.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = NumRegCopia;
                            mySqlDependente.CommandText = "Update HistoricoCopa Set Quantidade=@QuantUpd Where NumRegisto=@NumRegisto ";
                            mySqlDependente.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                mySqlCmd2.Dispose();
                // The exception is passed on unchanged in type so that the caller can roll back
                // the transaction. Only the update command is disposed here.
                throw Ex;
            }

            return resp;
        }

        /// <summary>
        /// Loads the still-open MovProduto lines whose record numbers appear in ListaNumRegisto, in
        /// NumRegisto order, each with its tax entries. The query runs on connTrans, inside trans
        /// when one is given, so it sees the caller's uncommitted changes.
        /// </summary>
        private List<ValoresDaLinha> CarregaValoresDaLinha(SqlConnection connRead, SqlConnection connTrans, SqlTransaction trans, string ListaNumRegisto, int CasaDecGeral, int CasaDecPreco)
        {
            List<ValoresDaLinha> listaLinhas = new List<ValoresDaLinha>();
            SqlCommand mySqlCmd = new SqlCommand();

            StringBuilder Cmd = new StringBuilder();

            Cmd.Append("Select MovProduto.NumRegisto as NumReg, MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, ");
            Cmd.AppendLine("MovProduto.Ano, MovProduto.Terceiro,  MovProduto.Utilizador, MovProduto.DataSys, ");
            Cmd.AppendLine("MovProduto.Identifica, ");
            Cmd.AppendLine("MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.QuantNormal, ");
            Cmd.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
            Cmd.AppendLine("MovProduto.ValDesconto1, MovProduto.ValDesconto2, MovProduto.ValDesconto3, ");
            Cmd.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.IvaTabela, MovProduto.IvaTaxa,");
            Cmd.AppendLine("TabIva.Incluido as IvaIncluido, MovProduto.IncidIRS, MovProduto.TaxaIRS, MovProduto.ValorIRS, MovProduto.ObsLinha,");
            Cmd.AppendLine("IsNull(ImpostosMovProduto.CodigoImposto,'') as CodigoImposto, ImpostosMovProduto.ValorUnitario, ImpostosMovProduto.Factor1, ");
            Cmd.AppendLine("ImpostosMovProduto.Factor2, ImpostosMovProduto.Factor3, ProdutosImpostos.Incid_Iliquido, ProdutosImpostos.Incid_Desconto, ");
            Cmd.AppendLine("ProdutosImpostos.ValorResulSujeitoIVA, ProdutosImpostos.CalculaPrecoZero, ");
            Cmd.AppendLine("ImpostosMovProduto.Incidencia, ImpostosMovProduto.Imposto, ImpostosMovProduto.ValorIva as ValorIvaImpostosMovPro, ImpostosMovProduto.TabIva as TabIvaImpostosMovPro, ");
            Cmd.AppendLine("v_ProdutosCtrlExistencia.CtrlExistencia, MovProduto.Localizacao, MovProduto.Ref0, MovProduto.Ref1, MovProduto.RefDtValidade, MovProduto.Promocao ");

            Cmd.AppendLine("From MovProduto With (NoLock) ");
            Cmd.AppendLine("Inner Join v_ProdutosCtrlExistencia on v_ProdutosCtrlExistencia.Codigo = MovProduto.Codigo ");
            Cmd.AppendLine("Inner Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
            Cmd.AppendLine("Left Outer Join ImpostosMovProduto on ImpostosMovProduto.Tipo = MovProduto.Tipo and ImpostosMovProduto.Identifica = MovProduto.Identifica and ImpostosMovProduto.Produto = MovProduto.Codigo ");
            Cmd.AppendLine("Left Outer Join ProdutosImpostos on ProdutosImpostos.Produto = MovProduto.Codigo and ProdutosImpostos.Codigo = ImpostosMovProduto.CodigoImposto ");

            Cmd.AppendLine("Where MovProduto.Fechado <> 'S'");
            // ListaNumRegisto must list each record as "N" + number + ";". For example,
            // "N12;N150;" matches records 12 and 150, while the delimiters stop record 15 from
            // matching inside "N150;". A record missing either delimiter is not loaded.
            Cmd.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");

            Cmd.AppendLine("Order by NumReg ");

            mySqlCmd.CommandText = Cmd.ToString();
            mySqlCmd.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegisto;

            // The command is bound to connTrans rather than connRead, so it can run inside the
            // open transaction.
            mySqlCmd.Connection = connTrans;
            if (trans != null)
            {
                mySqlCmd.Transaction = trans;
            }

            SqlDataReader DrGeral = mySqlCmd.ExecuteReader();
            int numRegistoAnterior = 0;
            ValoresDaLinha linhaMovPro = new ValoresDaLinha();
            // The tax left join returns one row per tax, so a line with two taxes arrives as two
            // consecutive rows. Ordering by NumReg lets the code start a new ValoresDaLinha only
            // when the number changes and attach each tax row to the current line.
            while (DrGeral.Read())
            {
                if (numRegistoAnterior != MainMod.drint(DrGeral["NumReg"]))
                {
                    linhaMovPro = new ValoresDaLinha();
                    linhaMovPro.NumRegisto = MainMod.drint(DrGeral["NumReg"]);
                    linhaMovPro.Codigo = DrGeral["Codigo"].ToString();
                    linhaMovPro.Tipo = DrGeral["Tipo"].ToString();
                    linhaMovPro.Numero = DrGeral["Numero"].ToString();
                    linhaMovPro.Ano = DrGeral["Ano"].ToString();
                    linhaMovPro.Terceiro = DrGeral["Terceiro"].ToString();
                    linhaMovPro.Utilizador = DrGeral["Utilizador"].ToString();
                    linhaMovPro.dataSys = MainMod.drDateTime(DrGeral["DataSys"]);
                    linhaMovPro.Identifica = DrGeral["Identifica"].ToString();
                    linhaMovPro.Preco = MainMod.drDecimal(DrGeral["Preco"]);
                    linhaMovPro.PrecoAplicado = MainMod.drDecimal(DrGeral["PrecoAplicado"]);
                    linhaMovPro.QuantNormal = MainMod.drDecimal(DrGeral["QuantNormal"]);
                    linhaMovPro.DescontoPer1 = MainMod.drDecimal(DrGeral["DescontoPer1"]);
                    linhaMovPro.DescontoPer2 = MainMod.drDecimal(DrGeral["DescontoPer2"]);
                    linhaMovPro.DescontoPer3 = MainMod.drDecimal(DrGeral["DescontoPer3"]);
                    linhaMovPro.ValDesconto1 = MainMod.drDecimal(DrGeral["ValDesconto1"]);
                    linhaMovPro.ValDesconto2 = MainMod.drDecimal(DrGeral["ValDesconto2"]);
                    linhaMovPro.ValDesconto3 = MainMod.drDecimal(DrGeral["ValDesconto3"]);
                    linhaMovPro.TotalDesconto = MainMod.drDecimal(DrGeral["TotalDesconto"]);
                    linhaMovPro.ValorIliq = MainMod.drDecimal(DrGeral["ValorIliq"]);
                    linhaMovPro.IvaValor = MainMod.drDecimal(DrGeral["ValorIva"]);
                    linhaMovPro.IvaTabela = DrGeral["IvaTabela"].ToString();
                    linhaMovPro.IvaTaxa = MainMod.drDecimal(DrGeral["IvaTaxa"]);
                    linhaMovPro.IvaIncluido = MainMod.drint(DrGeral["IvaIncluido"]);
                    linhaMovPro.IrsIncide = MainMod.drDecimal(DrGeral["IncidIrs"]);
                    linhaMovPro.IrsTaxa = MainMod.drDecimal(DrGeral["TaxaIRS"]);
                    linhaMovPro.IrsValor = MainMod.drDecimal(DrGeral["ValorIRS"]);
                    linhaMovPro.ObsLinha = DrGeral["ObsLinha"].ToString();
                    
                    linhaMovPro.CtrlExistencia = MainMod.drint(DrGeral["CtrlExistencia"]);
                    linhaMovPro.Localizacao = DrGeral["Localizacao"].ToString();
                    linhaMovPro.Ref0 = DrGeral["Ref0"].ToString();
                    linhaMovPro.Ref1 = DrGeral["Ref1"].ToString();
                    linhaMovPro.RefDtValidade = DrGeral["RefDtValidade"].ToString();
                    linhaMovPro.Promocao = DrGeral["Promocao"].ToString();
                    numRegistoAnterior = linhaMovPro.NumRegisto;
                    listaLinhas.Add(linhaMovPro);
                }

                // An empty CodigoImposto, produced by IsNull when the left join finds no tax,
                // means the line has no tax, so no ProdutosImpostos entry is added.
                if (DrGeral["CodigoImposto"].ToString().Length > 0)
                {
                    ProdutosImpostos linImp = new ProdutosImpostos();

                    linImp.Codigo = DrGeral["CodigoImposto"].ToString();
                    linImp.ValorUnitario = MainMod.drDecimal(DrGeral["ValorUnitario"]);
                    linImp.Factor1 = MainMod.drDecimal(DrGeral["Factor1"]);
                    linImp.Factor2 = MainMod.drDecimal(DrGeral["Factor2"]);
                    linImp.Factor3 = MainMod.drDecimal(DrGeral["Factor3"]);
                    linImp.Incidencia = MainMod.drDecimal(DrGeral["Incidencia"]);
                    linImp.ValorImposto = MainMod.drDecimal(DrGeral["Imposto"]);
                    linImp.TabIva = DrGeral["TabIvaImpostosMovPro"].ToString();
                    // The tax's own VAT is read through its alias, since "ValorIva" alone would
                    // resolve to the first matching column, MovProduto.ValorIva.
                    linImp.ValorIva = MainMod.drDecimal(DrGeral["ValorIvaImpostosMovPro"]);
                    linImp.ValorResulSujeitoIva = MainMod.drint(DrGeral["ValorResulSujeitoIVA"]);
                    linImp.Incid_Iliquido = MainMod.drint(DrGeral["Incid_Iliquido"]);
                    linImp.Incid_Desconto = MainMod.drint(DrGeral["Incid_Desconto"]);
                    linImp.CalculaPrecoZero = MainMod.drint(DrGeral["CalculaPrecoZero"]);
                    linhaMovPro.ImpostosMovProduto.Add(linImp);
                }
            }
            DrGeral.Close();
            DrGeral.Dispose();

            mySqlCmd.Dispose();

            return listaLinhas;
        }
        #endregion
        #region SuporteDados
        /// <summary>
        /// Groups a MovProduto record number with a quantity and a duplicate flag.
        /// </summary>
        private class NrQuant
        {
            public int numRegisto = 0;
            public decimal quantNormal = 0;
            public Boolean duplica = false;
        }

        /// <summary>
        /// Holds one MovProduto line in memory as filled by CarregaValoresDaLinha and written back
        /// by UpdateValoresNaLinha. PromocaoPrecoValor and ValorTotal are not set by the loader and
        /// keep their defaults, and dataSys starts as the creation time until the loader overwrites
        /// it.
        /// </summary>
        public class ValoresDaLinha
        {
            public string PromocaoPrecoValor;
            public int NumRegisto = 0;
            public string Codigo = "";
            public string Tipo = "";
            public string Numero = "";
            public string Ano = "";
            public string Terceiro = "";
            public string Utilizador = "";
            public DateTime dataSys = DateTime.Now;
            public string Identifica = "";
            public decimal Preco = 0;
            public decimal PrecoAplicado = 0;
            public decimal QuantNormal = 0;
            public decimal DescontoPer1 = 0;
            public decimal DescontoPer2 = 0;
            public decimal DescontoPer3 = 0;
            public decimal ValDesconto1 = 0;
            public decimal ValDesconto2 = 0;
            public decimal ValDesconto3 = 0;
            public decimal TotalDesconto = 0;
            public decimal ValorIliq = 0;
            public decimal IvaValor = 0;
            public string IvaTabela = "";
            public decimal IvaTaxa = 0;
            public int IvaIncluido = 0;
            public decimal ValorTotal = 0;
            public decimal IrsIncide = 0;
            public decimal IrsTaxa = 0;
            public decimal IrsValor = 0;
            public string ObsLinha = "";
            public int CtrlExistencia = 0;
            public string Localizacao = "";
            public string Ref0 = "";
            public string Ref1 = "";
            public string RefDtValidade = "";
            public string Promocao = "";
            /// <summary>
            /// Holds one entry per tax row of the line and is empty when the line has no taxes. It
            /// is initialized here so the loader can add to it without a null check.
            /// </summary>
            public List<ProdutosImpostos> ImpostosMovProduto = new List<ProdutosImpostos>();
        }

        /// <summary>
        /// Holds one tax applied to a line, combining ImpostosMovProduto amounts with
        /// ProdutosImpostos flags, which the loader reads as 0/1 integers.
        /// </summary>
        public class ProdutosImpostos
        {
            public string Codigo = "";
            public decimal ValorUnitario = 0;
            public decimal Factor1 = 0;
            public decimal Factor2 = 0;
            public decimal Factor3 = 0;
            public int Incid_Iliquido = 0;
            public int Incid_Desconto = 0;
            public int ValorResulSujeitoIva = 0;
            public int CalculaPrecoZero = 0;
            /// <summary>
            /// The ConvertePV fields, MotivoIseIva and UltValorComIva are not filled by
            /// CarregaValoresDaLinha and stay at their defaults after loading.
            /// </summary>
            public decimal ConvertePV1 = 0;
            public decimal ConvertePV2 = 0;
            public decimal ConvertePV3 = 0;
            public decimal ConvertePV4 = 0;
            public string TabIva = "";
            public decimal Incidencia = 0;
            public decimal ValorImposto = 0;
            public decimal ValorIva = 0;
            public string MotivoIseIva = "";
            public decimal UltValorComIva = 0;
        }
        #endregion
    }
}
