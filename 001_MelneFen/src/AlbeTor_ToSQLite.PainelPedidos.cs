/*
 * Builds a throwaway SQLite database holding order-panel lines copied from the SQL Server
 * HistoricoCopa table, and returns that database file as a base64 string. Each public method opens
 * SQL Server and calls CriaDBPainelPedidosCozinhaTransf to create a uniquely named file with an
 * empty HistoricoCopa table, trying again while the name is taken. It then runs a SELECT, copies
 * every row through one reused parameterized INSERT, closes the database, reads the file into
 * base64 and deletes it. Most failures come back as a string starting with "exp_" rather than as
 * an exception. The kitchen variant also marks each copied line as printed on the server, using a
 * second connection.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Script.Serialization; // JavaScriptSerializer
using System.Runtime.Serialization.Json; // DataContractJsonSerializer


namespace MelneFen
{
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Creates the empty SQLite file and its schema. Returns either an "exp_" error string or
        /// the SQLite connection string for the new file, so callers must test StartsWith("exp_")
        /// before using the result. On success the path is also passed back through filecreated, so
        /// the caller can read and delete the file later.
        /// </summary>
        private string CriaDBPainelPedidosCozinhaTransf(string db, string uid, ref string filecreated)
        {
            string dbpath = MainMod.GetServerBasePath();
            string cDB = @"{0}\{1}_{2}_{3}.db3";
            // The name is base path, then db, uid and a timestamp down to the second, for example
            // "<base>\Loja_u1_<yyyy_MM_dd_HH_mm_ss>.db3". Two calls in the same second with the
            // same db and uid produce the same name.
            string ficheiro = string.Format(cDB, dbpath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // db and uid go into the file name, so a value holding a path separator or ".." could
            // move the file out of the base folder. Such a name is refused before anything is
            // written.
            if (!FicheiroNaPasta(dbpath, ficheiro))
            {
                return "exp_Invalid database file name";
            }
            // "exp_exists" tells the caller to try again. A fresh name only appears once the clock
            // reaches the next second, because the name stops at seconds.
            if (File.Exists(ficheiro))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set before the file exists. The caller only uses it after a
            // non-"exp_" return, which needs CriaFicheiroNovo to have succeeded.
            filecreated = ficheiro;
            string connString = string.Format("Data Source={0};", ficheiro);
            // Another request that created the same name after the check above is the same
            // name clash.
            if (!MainMod.CriaFicheiroNovo(ficheiro))
            {
                return "exp_exists";
            }
            SQLiteConnection connSQLite = new SQLiteConnection(connString);
            connSQLite.Open();
            SQLiteCommand cmdSQLite = new SQLiteCommand(connSQLite);
            // With the journal off and synchronous at 0, no side journal file is kept and writes
            // are not flushed on each step. The whole database lives in the single .db3 file that
            // is later read back.
            cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
            cmdSQLite.ExecuteNonQuery();
            cmdSQLite.CommandText = "PRAGMA synchronous = 0";
            cmdSQLite.ExecuteNonQuery();
            StringBuilder sql = new StringBuilder();

            sql.Append("Create Table HistoricoCopa (");
            sql.Append("NumRegisto integer primary key autoincrement");
            sql.Append(", Produto text null COLLATE NOCASE");
            sql.Append(", Descricao text null COLLATE NOCASE");
            // COLLATE NOCASE on real and datetime columns only affects comparisons that happen to
            // be done as text. Quantidade is still stored as a number.
            sql.Append(", Quantidade real null COLLATE NOCASE");
            sql.Append(", Cliente text null COLLATE NOCASE");
            sql.Append(", CliDesc text null COLLATE NOCASE");
            sql.Append(", CliDescOutra text null COLLATE NOCASE");
            sql.Append(", ObsLinha text null COLLATE NOCASE");
            sql.Append(", Utilizador text null COLLATE NOCASE");
            sql.Append(", UtilDesc text null COLLATE NOCASE");
            sql.Append(", DataSys datetime null");
            sql.Append(", PodeImprimir text null COLLATE NOCASE");
            sql.Append(", Anulacao text null COLLATE NOCASE");
            sql.Append(", JaImprimiu text null COLLATE NOCASE");
            sql.Append(", Disponivel text null COLLATE NOCASE");
            sql.Append(", IdentificaMovPro text null COLLATE NOCASE");
            sql.Append(", DataSysDisponivel datetime null COLLATE NOCASE");
            sql.Append(", DataSysAnulacao datetime null COLLATE NOCASE");
            sql.Append(", DataPedido text null COLLATE NOCASE");
            sql.Append(", NumeroPedido text null COLLATE NOCASE");
            sql.Append(", HoraPedido text null COLLATE NOCASE");
            sql.Append(", Entregue text null COLLATE NOCASE");
            // Holds the server-side HistoricoCopa.NumRegisto of the copied row, so the consumer
            // can refer back to the original record.
            sql.Append(", NumRegistoHC integer null");
            // Holds the 0/1 flag the callers' SELECT computes for the whole order.
            sql.Append(", TodoPronto integer null");
            sql.Append(")");

            try
            {
                // Only SQLiteException is caught here. It is turned into "exp_<message>" after the
                // command and connection are released.
                cmdSQLite.CommandText = sql.ToString();
                cmdSQLite.ExecuteNonQuery();
            }
            catch (SQLiteException e)
            {
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                return string.Format("exp_{0}", e.Message);
            }
            cmdSQLite.Dispose();
            connSQLite.Close();
            connSQLite.Dispose();
            return connString;
        }

        /// <summary>
        /// Reports whether ficheiro lies directly in dbpath and not in a subfolder or a parent
        /// folder. Any path error, such as invalid characters, counts as "no".
        /// </summary>
        private static bool FicheiroNaPasta(string dbpath, string ficheiro)
        {
            try
            {
                // Adding a dummy file name "_" and taking its directory gives the full form of
                // dbpath in the same shape GetDirectoryName returns for the file. That makes the
                // two strings comparable.
                string pasta = Path.GetDirectoryName(Path.GetFullPath(string.Format(@"{0}\_", dbpath)));
                string pastaFicheiro = Path.GetDirectoryName(Path.GetFullPath(ficheiro));
                // The comparison ignores case, as Windows paths do. For example, "C:\Srv" matches
                // "c:\srv", but "c:\srv\sub" does not.
                return string.Equals(pasta, pastaFicheiro, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the lines that are printable, already printed and not cancelled, optionally
        /// limited to one product zone, as a base64 SQLite database. On failure it returns an
        /// "exp_" string. This method only reads from the server.
        /// </summary>
        public string GetPainelPedidosCliente(string sqlServer, string dbName, string uid, string pwd, string Zona, string utilizador)
        {
            // A null Zona becomes empty so the Trim() test below can run. Empty or blank means no
            // zone filter.
            if (Zona == null)
            {
                Zona = "";
            }
            string ret = "";
            SQLiteConnection connSQLite;
            // This SQL Server connection is opened once, outside the retry loop, and is used by
            // every pass.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // The loop repeats only when CriaDBPainelPedidosCozinhaTransf reports "exp_exists".
            // Every other path either breaks or returns, so a single pass does the real work.
            while (true)
            {
                string filecreated = "";
                string cDB = CriaDBPainelPedidosCozinhaTransf(dbName, uid, ref filecreated);
                if (cDB.StartsWith("exp_"))
                {
                    // A name clash is retried with a new call, which builds a new timestamped
                    // name. Any other "exp_" result ends the method with the server connection
                    // released.
                    if (cDB.ToLower() == "exp_exists") continue;
                    conn.Close();
                    conn.Dispose();
                    return cDB;
                }

                SqlCommand servcommand = new SqlCommand();
                servcommand.Connection = conn;
                // cDB here is the "Data Source=...;" string returned by the creator, not an error.
                connSQLite = new SQLiteConnection(cDB);
                try
                {
                    connSQLite.Open();
                }
                catch (Exception e)
                {
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    ret = string.Format("exp_{0}", e.Message);
                    // break leaves the loop and returns ret, which now holds the error text
                    // instead of base64.
                    break;
                }
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = connSQLite;
                try
                {
                    // journal_mode OFF and synchronous apply per connection, and the creator's
                    // connection is already closed, so they are set again before the inserts.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    cmdSQLite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0}", e.Message);
                }

                // The command is new on each pass, so this Clear only makes sure that @zona, when
                // added below, is the only parameter.
                servcommand.Parameters.Clear();
                StringBuilder sqlSelect = new StringBuilder();
                StringBuilder sqlInsert = new StringBuilder();

                sqlSelect.AppendLine("Select HistoricoCopa.*, Clientes.Descricao as CliDesc, Clientes.DescricaoOutra as CliDescOutra, Utilizador.Login as UtilDesc, ");
                sqlSelect.AppendLine("(case ");
                sqlSelect.AppendLine("When ");
                sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                sqlSelect.AppendLine("from HistoricoCopa as HC ");
                sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                sqlSelect.AppendLine("Where HC.Anulacao='N')  -  ");
                sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                sqlSelect.AppendLine("from HistoricoCopa as HC ");
                sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                sqlSelect.AppendLine("Where HC.JaImprimiu='S' and HC.Anulacao='N' and Disponivel='S') > 0 Then 0 ");
                sqlSelect.AppendLine("Else 1 ");
                sqlSelect.AppendLine("End) as TodoPronto ");
                sqlSelect.AppendLine("from HistoricoCopa ");
                // These are inner joins, so a line whose product, client or user code has no match
                // in Produtos, Clientes or Utilizador is left out of the result.
                sqlSelect.AppendLine("inner join Produtos on Produtos.Codigo=HistoricoCopa.Produto ");
                sqlSelect.AppendLine("inner join Clientes on Clientes.Codigo=HistoricoCopa.Cliente ");
                sqlSelect.AppendLine("inner join Utilizador on Utilizador.Codigo=HistoricoCopa.Utilizador ");
                sqlSelect.AppendLine("where PodeImprimir='S' and JaImprimiu='S' and Anulacao='N' ");
                if (Zona.Trim().Length > 0)
                {
                    // The zone is sent as a parameter, not pasted into the SQL text.
                    sqlSelect.AppendLine("and produtos.zona=@zona ");
                    servcommand.Parameters.Add("@zona", SqlDbType.VarChar).Value = Zona;
                }

                servcommand.CommandText = sqlSelect.ToString();


                // Lists exactly the 23 columns of the local table except the autoincrement
                // NumRegisto. The names must stay in step with the parameters added below.
                sqlInsert.Append("Insert into HistoricoCopa (Produto,Descricao,Quantidade,Cliente, CliDesc, CliDescOutra, ObsLinha, Utilizador, UtilDesc, DataSys,PodeImprimir, Anulacao, JaImprimiu, Disponivel, IdentificaMovPro, DataSysDisponivel, DataSysAnulacao, DataPedido, NumeroPedido, HoraPedido, Entregue, NumRegistoHC, TodoPronto) ");
                sqlInsert.Append(" VALUES ");
                sqlInsert.Append("(@Produto,@Descricao,@Quantidade,@Cliente,@CliDesc, @CliDescOutra, @ObsLinha, @Utilizador, @UtilDesc, @DataSys,@PodeImprimir, @Anulacao, @JaImprimiu, @Disponivel, @IdentificaMovPro, @DataSysDisponivel, @DataSysAnulacao, @DataPedido, @NumeroPedido, @HoraPedido, @Entregue, @NumRegistoHC, @TodoPronto) ");

                // The parameters are created once with their types. Inside the read loop only
                // their values change, so the same command runs once per row.
                cmdSQLite.Parameters.Clear();
                cmdSQLite.Parameters.Add("@Produto", DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", DbType.String);
                cmdSQLite.Parameters.Add("@Quantidade", DbType.Double);
                cmdSQLite.Parameters.Add("@Cliente", DbType.String);
                cmdSQLite.Parameters.Add("@CliDesc", DbType.String);
                cmdSQLite.Parameters.Add("@CliDescOutra", DbType.String);
                cmdSQLite.Parameters.Add("@ObsLinha", DbType.String);
                cmdSQLite.Parameters.Add("@Utilizador", DbType.String);
                cmdSQLite.Parameters.Add("@UtilDesc", DbType.String);
                cmdSQLite.Parameters.Add("@DataSys", DbType.DateTime);
                cmdSQLite.Parameters.Add("@PodeImprimir", DbType.String);
                cmdSQLite.Parameters.Add("@Anulacao", DbType.String);
                cmdSQLite.Parameters.Add("@JaImprimiu", DbType.String);
                cmdSQLite.Parameters.Add("@Disponivel", DbType.String);
                cmdSQLite.Parameters.Add("@IdentificaMovPro", DbType.String);
                // The two DataSys* date columns are bound as strings, unlike DataSys, so their
                // values reach SQLite in whatever form the string binding gives.
                cmdSQLite.Parameters.Add("@DataSysDisponivel", DbType.String);
                cmdSQLite.Parameters.Add("@DataSysAnulacao", DbType.String);
                cmdSQLite.Parameters.Add("@DataPedido", DbType.String);
                cmdSQLite.Parameters.Add("@NumeroPedido", DbType.String);
                cmdSQLite.Parameters.Add("@HoraPedido", DbType.String);
                cmdSQLite.Parameters.Add("@Entregue", DbType.String);
                cmdSQLite.Parameters.Add("@NumRegistoHC", DbType.Int32);
                cmdSQLite.Parameters.Add("@TodoPronto", DbType.Int32);

                cmdSQLite.CommandText = sqlInsert.ToString();

                System.Data.SqlClient.SqlDataReader Rec;
                try
                {
                    // A failing query returns "exp_<message>" and releases both databases. The
                    // empty SQLite file stays on disk because only the success path deletes it.
                    Rec = servcommand.ExecuteReader();
                }
                catch (Exception e)
                {
                    cmdSQLite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return string.Format("exp_{0}", e.Message);
                }
                // Each server row becomes one local INSERT. Zero rows still produce a valid
                // database with an empty table.
                while (Rec.Read())
                {
                    try
                    {
                        cmdSQLite.Parameters["@Produto"].Value = Rec["Produto"];
                        cmdSQLite.Parameters["@Descricao"].Value = Rec["Descricao"];
                        cmdSQLite.Parameters["@Quantidade"].Value = Rec["Quantidade"];
                        cmdSQLite.Parameters["@Cliente"].Value = Rec["Cliente"];
                        cmdSQLite.Parameters["@CliDesc"].Value = Rec["CliDesc"];
                        cmdSQLite.Parameters["@CliDescOutra"].Value = Rec["CliDescOutra"];
                        cmdSQLite.Parameters["@ObsLinha"].Value = Rec["ObsLinha"];
                        cmdSQLite.Parameters["@Utilizador"].Value = Rec["Utilizador"];
                        cmdSQLite.Parameters["@UtilDesc"].Value = Rec["UtilDesc"];
                        cmdSQLite.Parameters["@DataSys"].Value = Rec["DataSys"];
                        cmdSQLite.Parameters["@PodeImprimir"].Value = Rec["PodeImprimir"];
                        cmdSQLite.Parameters["@Anulacao"].Value = Rec["Anulacao"];
                        // Written as "S" regardless of the source. The WHERE clause already
                        // requires JaImprimiu='S' here, so it matches the server value.
                        cmdSQLite.Parameters["@JaImprimiu"].Value = "S";
                        cmdSQLite.Parameters["@Disponivel"].Value = Rec["Disponivel"];
                        cmdSQLite.Parameters["@IdentificaMovPro"].Value = Rec["IdentificaMovPro"];
                        cmdSQLite.Parameters["@DataSysDisponivel"].Value = Rec["DataSysDisponivel"];
                        cmdSQLite.Parameters["@DataSysAnulacao"].Value = Rec["DataSysAnulacao"];
                        cmdSQLite.Parameters["@DataPedido"].Value = Rec["DataPedido"];
                        cmdSQLite.Parameters["@NumeroPedido"].Value = Rec["NumeroPedido"];
                        cmdSQLite.Parameters["@HoraPedido"].Value = Rec["HoraPedido"];
                        cmdSQLite.Parameters["@Entregue"].Value = Rec["Entregue"];
                        // The server's NumRegisto goes into NumRegistoHC. The local NumRegisto is
                        // numbered afresh from 1.
                        cmdSQLite.Parameters["@NumRegistoHC"].Value = Rec["NumRegisto"];
                        cmdSQLite.Parameters["@TodoPronto"].Value = Rec["TodoPronto"];

                        cmdSQLite.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // The first row that fails ends the whole call. Its error is prefixed
                        // "exp_HistoricoCopa ", and rows already inserted locally are dropped
                        // along with the result.
                        Rec.Close();
                        cmdSQLite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        servcommand.Dispose();
                        conn.Close();
                        conn.Dispose();
                        return string.Format("exp_{0} {1}", "HistoricoCopa", e.Message);
                    }
                }
                // Every SQLite handle is closed before the file is opened, so the last writes are
                // in the file and it is not held open by the connection.
                Rec.Close();
                conn.Close();
                conn.Dispose();
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                // The whole file is read in one Read call into an array the size of the file, and
                // that array is then encoded as base64.
                System.IO.FileStream fs = System.IO.File.Open(filecreated, FileMode.Open);
                byte[] binaryData = new Byte[fs.Length];
                fs.Read(binaryData, 0, (int)fs.Length);
                ret = Convert.ToBase64String(binaryData);
                fs.Close();
                try
                {
                    // The temporary file is removed once it is encoded. A failed delete is
                    // ignored, so the result is still returned.
                    System.IO.File.Delete(filecreated);
                }
                catch (Exception)
                {
                }

                // Success path: leaves the retry loop with ret holding the base64 database.
                break;
            }
            return ret;
        }


        /// <summary>
        /// Builds the kitchen or delivery panel as a base64 SQLite database. When paraentrega is
        /// false, it also sets JaImprimiu='S' on the server for every line it copies, so fetching
        /// the panel marks those lines as printed.
        /// </summary>
        public string GetPainelPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Zona, bool paraentrega, string utilizador)
        {
            string ret = "";
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // A second connection is needed for the updates, because the reader on conn keeps its
            // connection busy until it is closed.
            SqlConnection connupd = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connupd.Open();
            }
            catch (Exception e)
            {
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            SQLiteConnection connSQLite;
            // As in the client panel, the loop only repeats on a file-name clash. Both server
            // connections stay open across passes.
            while (true)
            {
                string filecreated = "";
                string cDB = CriaDBPainelPedidosCozinhaTransf(dbName, uid, ref filecreated);
                if (cDB.StartsWith("exp_"))
                {
                    if (cDB.ToLower() == "exp_exists") continue;
                    conn.Close();
                    conn.Dispose();
                    connupd.Close();
                    connupd.Dispose();
                    return cDB;
                }

                SqlCommand servcommand = new SqlCommand();
                servcommand.Connection = conn;
                connSQLite = new SQLiteConnection(cDB);
                try
                {
                    connSQLite.Open();
                }
                catch (Exception e)
                {
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connupd.Close();
                    connupd.Dispose();
                    ret = string.Format("exp_{0}", e.Message);
                    break;
                }
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = connSQLite;
                try
                {
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    cmdSQLite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connupd.Close();
                    connupd.Dispose();
                    return string.Format("exp_{0}", e.Message);
                }

                servcommand.Parameters.Clear();
                StringBuilder sqlSelect = new StringBuilder();
                StringBuilder sqlInsert = new StringBuilder();
                // In delivery mode lines are chosen by client, not by zone, and nothing is written
                // back to the server. In kitchen mode they are chosen by zone and marked as
                // printed.
                if (paraentrega)
                {
                    sqlSelect.AppendLine("Select HistoricoCopa.*, Clientes.Descricao as CliDesc, Clientes.DescricaoOutra as CliDescOutra, Utilizador.Login as UtilDesc, ");
                    sqlSelect.AppendLine("(case ");
                    sqlSelect.AppendLine("When ");
                    sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                    sqlSelect.AppendLine("from HistoricoCopa as HC ");
                    sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                    sqlSelect.AppendLine("Where HC.Anulacao='N')  -  ");
                    sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                    sqlSelect.AppendLine("from HistoricoCopa as HC ");
                    sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                    sqlSelect.AppendLine("Where HC.JaImprimiu='S' and HC.Anulacao='N' and Disponivel='S') > 0 Then 0 ");
                    sqlSelect.AppendLine("Else 1 ");
                    sqlSelect.AppendLine("End) as TodoPronto");
                    sqlSelect.AppendLine("from HistoricoCopa ");
                    sqlSelect.AppendLine(" inner join Produtos on Produtos.Codigo=HistoricoCopa.Produto ");
                    sqlSelect.AppendLine(" inner join Utilizador on Utilizador.Codigo=HistoricoCopa.Utilizador ");
                    // The join has no link to HistoricoCopa. It picks the settings row of the
                    // requesting user, whose ClientesDiv list is then tested in the WHERE clause.
                    sqlSelect.AppendLine(" inner Join UtilConfGeral on UtilConfGeral.Utilizador=@utilizador");
                    sqlSelect.AppendLine(" inner join Clientes on Clientes.Codigo=HistoricoCopa.Cliente ");
                    // ClientesDiv is a list of client codes, each ending in '£'. The code is framed
                    // by '£' on both sides and the list gets a leading '£', so only whole codes
                    // match: "£12£" is not found in "£112£".
                    sqlSelect.AppendLine(" Where CHARINDEX('£'+HistoricoCopa.Cliente+'£','£'+UtilConfGeral.ClientesDiv)>0 ");
                    // Delivery mode shows only lines that are not cancelled, not yet delivered (a
                    // null Entregue counts as not delivered), available and printable. Zona is not
                    // used in this branch.
                    sqlSelect.AppendLine(" and Anulacao='N' and isnull(Entregue,'')<>'S' and isnull(Disponivel,'')='S' and PodeImprimir='S' ");
                    servcommand.Parameters.Add("@utilizador", SqlDbType.VarChar).Value = utilizador;
                }
                else
                {
                    sqlSelect.AppendLine("Select HistoricoCopa.*, Clientes.Descricao as CliDesc, Clientes.DescricaoOutra as CliDescOutra, Utilizador.Login as UtilDesc, ");
                    sqlSelect.AppendLine("(case ");
                    sqlSelect.AppendLine("When ");
                    sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                    sqlSelect.AppendLine("from HistoricoCopa as HC ");
                    sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                    sqlSelect.AppendLine("Where HC.Anulacao='N')  -  ");
                    sqlSelect.AppendLine("(Select count(HC.numregisto)  ");
                    sqlSelect.AppendLine("from HistoricoCopa as HC ");
                    sqlSelect.AppendLine("Inner Join MovProduto on MovProduto.Identifica = HC.IdentificaMovPro and HC.NumeroPedido = HistoricoCopa.NumeroPedido and HC.DataPedido = HistoricoCopa.DataPedido ");
                    sqlSelect.AppendLine("Where HC.JaImprimiu='S' and HC.Anulacao='N' and Disponivel='S') > 0 Then 0 ");
                    sqlSelect.AppendLine("Else 1 ");
                    sqlSelect.AppendLine("End) as TodoPronto ");
                    sqlSelect.AppendLine("from HistoricoCopa ");
                    sqlSelect.AppendLine("inner join Produtos on Produtos.Codigo=HistoricoCopa.Produto ");
                    sqlSelect.AppendLine("inner join Clientes on Clientes.Codigo=HistoricoCopa.Cliente ");
                    sqlSelect.AppendLine("inner join Utilizador on Utilizador.Codigo=HistoricoCopa.Utilizador ");
                    // Kitchen mode always filters by zone. Unlike the client panel, it does not
                    // test Anulacao or JaImprimiu, so cancelled and not-yet-printed lines are
                    // included.
                    sqlSelect.AppendLine("where produtos.zona=@zona and isnull(Entregue,'')<>'S' and PodeImprimir='S' ");
                    servcommand.Parameters.Add("@zona", SqlDbType.VarChar).Value = Zona;
                }


                servcommand.CommandText = sqlSelect.ToString();


                sqlInsert.AppendLine("Insert into HistoricoCopa (Produto,Descricao,Quantidade,Cliente, CliDesc, CliDescOutra, ObsLinha, Utilizador, UtilDesc, DataSys,PodeImprimir, Anulacao, JaImprimiu, Disponivel, IdentificaMovPro, DataSysDisponivel, DataSysAnulacao, DataPedido, NumeroPedido, HoraPedido, Entregue, NumRegistoHC, TodoPronto) ");
                sqlInsert.AppendLine(" VALUES ");
                sqlInsert.AppendLine("(@Produto,@Descricao,@Quantidade,@Cliente,@CliDesc, @CliDescOutra, @ObsLinha, @Utilizador, @UtilDesc, @DataSys,@PodeImprimir, @Anulacao, @JaImprimiu, @Disponivel, @IdentificaMovPro, @DataSysDisponivel, @DataSysAnulacao, @DataPedido, @NumeroPedido, @HoraPedido, @Entregue, @NumRegistoHC, @TodoPronto ) ");

                cmdSQLite.Parameters.Clear();
                cmdSQLite.Parameters.Add("@Produto", DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", DbType.String);
                cmdSQLite.Parameters.Add("@Quantidade", DbType.Double);
                cmdSQLite.Parameters.Add("@Cliente", DbType.String);
                cmdSQLite.Parameters.Add("@CliDesc", DbType.String);
                cmdSQLite.Parameters.Add("@CliDescOutra", DbType.String);
                cmdSQLite.Parameters.Add("@ObsLinha", DbType.String);
                cmdSQLite.Parameters.Add("@Utilizador", DbType.String);
                cmdSQLite.Parameters.Add("@UtilDesc", DbType.String);
                cmdSQLite.Parameters.Add("@DataSys", DbType.DateTime);
                cmdSQLite.Parameters.Add("@PodeImprimir", DbType.String);
                cmdSQLite.Parameters.Add("@Anulacao", DbType.String);
                cmdSQLite.Parameters.Add("@JaImprimiu", DbType.String);
                cmdSQLite.Parameters.Add("@Disponivel", DbType.String);
                cmdSQLite.Parameters.Add("@IdentificaMovPro", DbType.String);
                cmdSQLite.Parameters.Add("@DataSysDisponivel", DbType.String);
                cmdSQLite.Parameters.Add("@DataSysAnulacao", DbType.String);
                cmdSQLite.Parameters.Add("@DataPedido", DbType.String);
                cmdSQLite.Parameters.Add("@NumeroPedido", DbType.String);
                cmdSQLite.Parameters.Add("@HoraPedido", DbType.String);
                cmdSQLite.Parameters.Add("@Entregue", DbType.String);
                cmdSQLite.Parameters.Add("@NumRegistoHC", DbType.Int32);
                cmdSQLite.Parameters.Add("@TodoPronto", DbType.Int32);

                cmdSQLite.CommandText = sqlInsert.ToString();

                // Prepared once and run per row on connupd, keyed by the server's NumRegisto. It
                // runs outside any transaction, so each update is committed on its own.
                SqlCommand servcommandupd = new SqlCommand();
                servcommandupd.Connection = connupd;
                servcommandupd.Parameters.Add("@NumReg", SqlDbType.Int);
                servcommandupd.CommandText = "Update HistoricoCopa Set JaImprimiu='S' Where NumRegisto = @NumReg";

                System.Data.SqlClient.SqlDataReader Rec;
                try
                {
                    Rec = servcommand.ExecuteReader();
                }
                catch (Exception e)
                {
                    cmdSQLite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    servcommand.Dispose();
                    conn.Close();
                    conn.Dispose();
                    connupd.Close();
                    connupd.Dispose();
                    return string.Format("exp_{0}", e.Message);
                }
                // Each row is first inserted locally, and only then marked on the server. A row
                // whose local insert fails is therefore not marked.
                while (Rec.Read())
                {
                    try
                    {
                        cmdSQLite.Parameters["@Produto"].Value = Rec["Produto"];
                        cmdSQLite.Parameters["@Descricao"].Value = Rec["Descricao"];
                        cmdSQLite.Parameters["@Quantidade"].Value = Rec["Quantidade"];
                        cmdSQLite.Parameters["@Cliente"].Value = Rec["Cliente"];
                        cmdSQLite.Parameters["@CliDesc"].Value = Rec["CliDesc"];
                        cmdSQLite.Parameters["@CliDescOutra"].Value = Rec["CliDescOutra"];
                        cmdSQLite.Parameters["@ObsLinha"].Value = Rec["ObsLinha"];
                        cmdSQLite.Parameters["@Utilizador"].Value = Rec["Utilizador"];
                        cmdSQLite.Parameters["@UtilDesc"].Value = Rec["UtilDesc"];
                        cmdSQLite.Parameters["@DataSys"].Value = Rec["DataSys"];
                        cmdSQLite.Parameters["@PodeImprimir"].Value = Rec["PodeImprimir"];
                        cmdSQLite.Parameters["@Anulacao"].Value = Rec["Anulacao"];
                        // The local copy is labelled printed even when the server row was not
                        // printed yet. In kitchen mode the update below brings the server into
                        // line.
                        cmdSQLite.Parameters["@JaImprimiu"].Value = "S";
                        cmdSQLite.Parameters["@Disponivel"].Value = Rec["Disponivel"];
                        cmdSQLite.Parameters["@IdentificaMovPro"].Value = Rec["IdentificaMovPro"];
                        cmdSQLite.Parameters["@DataSysDisponivel"].Value = Rec["DataSysDisponivel"];
                        cmdSQLite.Parameters["@DataSysAnulacao"].Value = Rec["DataSysAnulacao"];
                        cmdSQLite.Parameters["@DataPedido"].Value = Rec["DataPedido"];
                        cmdSQLite.Parameters["@NumeroPedido"].Value = Rec["NumeroPedido"];
                        cmdSQLite.Parameters["@HoraPedido"].Value = Rec["HoraPedido"];
                        cmdSQLite.Parameters["@Entregue"].Value = Rec["Entregue"];
                        cmdSQLite.Parameters["@NumRegistoHC"].Value = Rec["NumRegisto"];
                        cmdSQLite.Parameters["@TodoPronto"].Value = Rec["TodoPronto"];

                        cmdSQLite.ExecuteNonQuery();
                        // Only kitchen mode writes back. If a later row fails, the lines already
                        // marked stay marked on the server, even though the method returns an
                        // error and no database.
                        if (!paraentrega)
                        {
                            servcommandupd.Parameters["@NumReg"].Value = Rec["NumRegisto"];
                            servcommandupd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in the insert or the update ends the call with
                        // "exp_HistoricoCopa <message>", after the reader and all three
                        // connections are released.
                        Rec.Close();
                        cmdSQLite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        servcommand.Dispose();
                        conn.Close();
                        conn.Dispose();
                        connupd.Close();
                        connupd.Dispose();
                        return string.Format("exp_{0} {1}", "HistoricoCopa", e.Message);
                    }
                }
                Rec.Close();
                // Both server connections and the SQLite connection are closed before the file is
                // read, so the file is complete and free to open.
                conn.Close();
                conn.Dispose();
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                connupd.Close();
                connupd.Dispose();

                // Reads the finished database whole and encodes it, as in the client panel.
                System.IO.FileStream fs = System.IO.File.Open(filecreated, FileMode.Open);
                byte[] binaryData = new Byte[fs.Length];
                fs.Read(binaryData, 0, (int)fs.Length);
                ret = Convert.ToBase64String(binaryData);
                fs.Close();


                try
                {
                    // The temporary file is deleted after encoding, and a failure to delete is
                    // ignored.
                    System.IO.File.Delete(filecreated);
                }
                catch (Exception)
                {
                }

                // Success path: leaves the retry loop with ret holding the base64 database.
                break;
            }
            return ret;
        }
    }
}
