/*
 * Creates a new SQLite database file for one database name and user id, gives it an empty fixed
 * schema, and returns the connection string that opens it. The single method builds a timestamped
 * file name under the server base path and stops if that name is already taken. It then creates
 * the file, opens it with journaling and disk syncing switched off, and runs one block per table
 * in a fixed order: a CREATE TABLE followed by its indexes. When SQLite raises an exception, a
 * block closes everything and returns an "exp_" text carrying the SQLite message. Once past the
 * name check, the ref parameter holds the file path whatever the outcome.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;


namespace MelneFen
{
   /// <summary>
    /// Cria um ficheiro SQLIte com os dados d eum user login
    /// </summary>
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Cria a DB para este user e Devolve a string de Conexão com esta DB
        /// </summary>
        /// <param name="db">database</param>
        /// <param name="uid">user id</param>
        /// <param name="filecreated">nome do ficheiro criado</param>
        /// <returns>Devolve a string de Conexão com esta DB, texto começado por exp_ se houve erro</returns>
        private string CriaDBVeba(string db, string uid, ref string filecreated, SqlConnection connSQL)
        {
            // Every per-user file goes into this one folder, so the name built next must be unique
            // within it on its own terms.
            string baseServerFolder = MainMod.GetServerBasePath();

            // The name joins folder, db, uid and the local time down to the second, with a literal
            // backslash as separator. For db "Loja", uid "12" at 14:05:09 it ends in "Loja_12_"
            // followed by the date part and "_14_05_09.db3". Two calls for the same db and uid in
            // the same second get the same name, so the second call takes the branch below.
            string FileDBName = String.Format(@"{0}\{1}_{2}_{3}.db3", baseServerFolder, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // The check and the creation further down are separate steps. Creation is the point
            // that settles a clash between two requests that pass this check together.
            if (System.IO.File.Exists(FileDBName))
            {
                // se existe tira erro e nao continua para dar tempo a que o ficheiro seja sempre diferente
                MainMod.Espera(1000);
                // At this return the ref parameter has not been assigned yet, so the caller still
                // holds whatever value it passed in.
                return "exp_exists";
            }

            // The path is handed back before the file exists. Every later return, the "exp_exists"
            // one just below included, therefore leaves the caller with this name even when no
            // usable database was produced.
            filecreated = FileDBName;
            // This connection string is both the success result and what the caller uses to reopen
            // the file. It names only the data source, so every other connection setting takes the
            // provider's defaults.
            string sqliteconstring = string.Format("Data Source={0};", FileDBName);

            // This creates an empty file so the connection below opens an existing database
            // instead of depending on the provider's create-on-open behaviour. A request that
            // created the same name after the check above makes it fail, and that is the same
            // name clash. Any other failure leaves the method without an exp_ text.
            if (!MainMod.CriaFicheiroNovo(FileDBName))
            {
                // Unlike the earlier "exp_exists" return, this one happens after the ref parameter
                // was set, so the caller receives a path it did not create.
                return "exp_exists";
            }

            // The connection is disposed on each return path below, and then reopened by the
            // caller through the returned string.
            SQLiteConnection currentConnSqlite = new SQLiteConnection(sqliteconstring);
            
            currentConnSqlite.Open();
            // A single command object is reused for every statement in the method. Only its
            // CommandText changes, so each ExecuteNonQuery runs whatever text was assigned just
            // before it.
            SQLiteCommand cmdDb = new SQLiteCommand(currentConnSqlite);

            // With the journal off, SQLite keeps no rollback journal for this file. Nothing runs
            // inside an explicit transaction, so each statement commits on its own and a failure
            // midway cannot undo tables already created.
            cmdDb.CommandText = "PRAGMA journal_mode = OFF";
            cmdDb.ExecuteNonQuery();
            // Synchronous 0 stops SQLite from waiting for the operating system to flush writes to
            // disk after each commit. That removes one disk wait per CREATE statement here.
            cmdDb.CommandText = "PRAGMA synchronous = 0";
            cmdDb.ExecuteNonQuery();

            //*********************** cria TABELA PARAMETROS GERAIS *****************************************
            StringBuilder Sql = new StringBuilder();

            // ParamGeral holds general parameters: decimal-place settings, company identification
            // and print texts, and a set of integer option flags.
            Sql.Append("Create Table ParamGeral (");
            // In SQLite an "integer primary key" becomes an alias of the rowid. AUTOINCREMENT also
            // keeps a per-table counter in sqlite_sequence, so ids of deleted rows are never
            // handed out again.
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", CasaDec integer");
            Sql.Append(", CasaDecPreco integer");
            Sql.Append(", CasaDecQuant integer");

            // COLLATE NOCASE makes comparisons, sorting and indexes on this column ignore ASCII
            // letter case. The same clause is used on nearly every text column in this method.
            Sql.Append(", NomeEmpresa text null COLLATE NOCASE");         
            Sql.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
            Sql.Append(", MoradaEmpresa text null COLLATE NOCASE");
            Sql.Append(", LocalidadeEmpresa text null COLLATE NOCASE");
            Sql.Append(", CodPostEmpresa text null COLLATE NOCASE");
            Sql.Append(", CodPostEmpresaDesc text null COLLATE NOCASE");
            Sql.Append(", PaisEmpresa text null COLLATE NOCASE");
            // SQLite "real" columns hold 8-byte floating-point values, so amounts stored here are
            // not fixed-point decimals.
            Sql.Append(", CapitalSocial real null ");
            Sql.Append(", RegistoComercial text null COLLATE NOCASE");
            Sql.Append(", Certificacao text null COLLATE NOCASE");
            Sql.Append(", LocalCarga text null COLLATE NOCASE");
            Sql.Append(", LocalDescarga text null COLLATE NOCASE");
            Sql.Append(", RodapeObserva text null COLLATE NOCASE");
            Sql.Append(", NomeEmpresaPrint text null COLLATE NOCASE");
            // SQLite has no boolean type, so flag-like columns such as this one are declared
            // integer and store whatever integer the writer puts in.
            Sql.Append(", DocCliRapid2Linhas integer null ");
            Sql.Append(", DocCliRapidImpObsLinha integer null ");
            Sql.Append(", ZerarClientes integer null ");
            Sql.Append(", DocCliRapid_ConfImpDescAlt integer null ");
            Sql.Append(", ClassificaRGPD_FT integer null ");
            Sql.Append(", DocCliRapidSubsContribDiv integer null ");
            Sql.Append(", DocCliRapidSubsContribDiv_TxtImp text null COLLATE NOCASE ");

            // The closing parenthesis ends the column list. Each Append adds its own leading ", ",
            // so a column line added in the middle must keep that prefix.
            Sql.Append(")");


            // The table and its index share one try, so a failure in either one returns the same
            // kind of "exp_" text.
            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // An index name in SQLite must be unique across the whole database, not just
                // within its table. That is why each block below uses its own name.
                cmdDb.CommandText = "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                // The cleanup order is command, then connection close, then connection dispose.
                // The same three calls repeat in every catch so that no return leaves the file
                // open.
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                // A caller tells failure from success only by this "exp_" prefix. A successful
                // result starts with "Data Source=" and never with "exp_".
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA UTILIZADOR *****************************************
            Sql = new StringBuilder();

            // UtilConfGeral holds one configuration row per user: login data, document series,
            // price and discount choices, and integer permission flags.
            Sql.Append("Create Table UtilConfGeral (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Utilizador text null COLLATE NOCASE");
            Sql.Append(", Login text null COLLATE NOCASE");
            Sql.Append(", Password text null COLLATE NOCASE");
            Sql.Append(", Caixa text null COLLATE NOCASE");
            Sql.Append(", AltCaixa text null COLLATE NOCASE");
            Sql.Append(", VendaPronto text null COLLATE NOCASE");
            Sql.Append(", VendaProntoB text null COLLATE NOCASE");
            Sql.Append(", VendaCredito text null COLLATE NOCASE");
            Sql.Append(", VendaCreditoB text null COLLATE NOCASE");
            Sql.Append(", DVendaPronto text null COLLATE NOCASE");
            Sql.Append(", DVendaCredito text null COLLATE NOCASE");
            Sql.Append(", GuiaTransp text null COLLATE NOCASE");
            Sql.Append(", ParaPreco text null COLLATE NOCASE");
            Sql.Append(", ParaQuant text null COLLATE NOCASE");
            Sql.Append(", Precario text null COLLATE NOCASE");
            Sql.Append(", PVP text null COLLATE NOCASE");
            Sql.Append(", Descontos text null COLLATE NOCASE");
            Sql.Append(", Desconto1 text null COLLATE NOCASE");
            Sql.Append(", ParaDesc1 text null COLLATE NOCASE");
            Sql.Append(", Desconto2 text null COLLATE NOCASE");
            Sql.Append(", ParaDesc2 text null COLLATE NOCASE");
            Sql.Append(", Desconto3 text null COLLATE NOCASE");
            Sql.Append(", ParaDesc3 text null COLLATE NOCASE");
            Sql.Append(", ClientesDiv text null COLLATE NOCASE");
            Sql.Append(", ParaObsLinha text null COLLATE NOCASE");
            Sql.Append(", AltDescritPro text null COLLATE NOCASE");
            Sql.Append(", PedePassEncerra integer null ");
            // BLOB columns store raw bytes, so images go in as they are, without text encoding.
            Sql.Append(", Foto BLOB null ");
            Sql.Append(", FotoHi BLOB null ");
            Sql.Append(", RestUsaFav integer null ");
            Sql.Append(", PoeCaption integer null ");
            Sql.Append(", Pin text null COLLATE NOCASE");
            Sql.Append(", POS_FiltroPro text null COLLATE NOCASE");
            Sql.Append(", Rest_UsaOutraDescPro integer null ");
            Sql.Append(", AlbeTor_FechaDoc integer null ");
            Sql.Append(", AlbeTor_ImpConsulta integer null ");
            Sql.Append(", AlbeTor_AddPro integer null ");
            Sql.Append(", AlbeTor_AltPro integer null ");
            Sql.Append(", AlbeTor_DelPro integer null ");
            Sql.Append(")");

            try
            {
                // Tables are created in the order they appear here. A failure in this block leaves
                // ParamGeral already in the file, because each earlier statement was committed by
                // itself.
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Together with NOCASE on Utilizador, this unique index rejects "Ana" after "ana".
                // SQLite unique indexes still accept several rows whose Utilizador is NULL,
                // because NULLs never compare equal.
                cmdDb.CommandText = "CREATE UNIQUE INDEX UtilConfGeral0 ON UtilConfGeral (Utilizador)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABGRUPOCLI *****************************************
            Sql = new StringBuilder();

            // TabGrupoCli, TabFamCli, TabSubFamCli, TabGrupoPro, TabFamPro, TabSubFamPro and
            // TabPais all share one shape: Codigo, Descricao and two image BLOBs.
            Sql.Append("Create Table TabGrupoCli (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            // The "Length" notes are not enforced. SQLite text columns accept strings of any
            // length, so limits have to be applied by the code that writes the data.
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // A unique index on a NOCASE column makes codes distinct regardless of case, so
                // "A1" and "a1" cannot both be stored.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabGrupoCli0 ON TabGrupoCli (Codigo)";
                cmdDb.ExecuteNonQuery();
                // This second index is not unique, so several rows may share a description. It
                // serves lookups and ordering by Descricao.
                cmdDb.CommandText = "CREATE INDEX TabGrupoCli1 ON TabGrupoCli (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABFAMCLI *****************************************
            Sql = new StringBuilder();

            // This block repeats the grouping table shape under another table name and other index
            // names.
            Sql.Append("Create Table TabFamCli (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // This index has the same case-insensitive uniqueness on Codigo as the group table
                // above.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabFamCli0 ON TabFamCli (Codigo)";
                cmdDb.ExecuteNonQuery();
                cmdDb.CommandText = "CREATE INDEX TabFamCli1 ON TabFamCli (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABSUBFAMCLI *****************************************
            Sql = new StringBuilder();

            // This block has the same shape again, for the third grouping level on the client
            // side.
            Sql.Append("Create Table TabSubFamCli (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                cmdDb.CommandText = "CREATE UNIQUE INDEX TabSubFamCli0 ON TabSubFamCli (Codigo)";
                cmdDb.ExecuteNonQuery();
                // This index name does not follow the table name the way the others do. Any code
                // that drops or rebuilds it has to use the name as written here.
                cmdDb.CommandText = "CREATE INDEX TabFamSubFamCli1 ON TabSubFamCli (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TabGrupoPro *****************************************
            Sql = new StringBuilder();

            // The product-side grouping tables start here, with the same columns and index pattern
            // as the client side.
            Sql.Append("Create Table TabGrupoPro (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Unique codes per grouping table mean a product's Grupo value can match at most
                // one row here, under case-insensitive comparison.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabGrupoPro0 ON TabGrupoPro (Codigo)";
                cmdDb.ExecuteNonQuery();
                cmdDb.CommandText = "CREATE INDEX TabGrupoPro1 ON TabGrupoPro (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABFAMPRO *****************************************
            Sql = new StringBuilder();

            // The product family table repeats the same pattern.
            Sql.Append("Create Table TabFamPro (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                cmdDb.CommandText = "CREATE UNIQUE INDEX TabFamPro0 ON TabFamPro (Codigo)";
                cmdDb.ExecuteNonQuery();
                cmdDb.CommandText = "CREATE INDEX TabFamPro1 ON TabFamPro (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABSUBFAMPRO *****************************************
            Sql = new StringBuilder();

            // The product subfamily table repeats the same pattern.
            Sql.Append("Create Table TabSubFamPro (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                cmdDb.CommandText = "CREATE UNIQUE INDEX TabSubFamPro0 ON TabSubFamPro (Codigo)";
                cmdDb.ExecuteNonQuery();
                cmdDb.CommandText = "CREATE INDEX TabSubFamPro1 ON TabSubFamPro (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABPAIS *****************************************
            Sql = new StringBuilder();

            // TabPais reuses the grouping shape, including the two image columns.
            Sql.Append("Create Table TabPais (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Img BLOB null ");   //img
            Sql.Append(", ImgHi BLOB null ");   //img
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // This index keeps country codes unique without regard to case.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabPais0 ON TabPais (Codigo)";
                cmdDb.ExecuteNonQuery();
                cmdDb.CommandText = "CREATE INDEX TabPais1 ON TabPais (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA PAGACOMO *****************************************
            Sql = new StringBuilder();

            // PagaComo has only one image column, named Foto, unlike the Img and ImgHi pair used
            // by the grouping tables.
            Sql.Append("Create Table PagaComo (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 5
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 50
            Sql.Append(", Foto BLOB NULL");   // img do tipo lob
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Only Codigo is indexed here, so searches by Descricao scan the whole table.
                cmdDb.CommandText = "CREATE UNIQUE INDEX PagaComo0 ON PagaComo (Codigo)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABSITUACO *****************************************
            Sql = new StringBuilder();

            // TabSituacao pairs each status code with an integer Movimenta flag and a blocking
            // note text.
            Sql.Append("Create Table TabSituacao (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 5
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 50
            Sql.Append(", Movimenta integer NULL");   //Bool
            Sql.Append(", NotaBloqueio text NULL COLLATE NOCASE");   //Length 300
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Status codes are unique without regard to case. Clientes.Situacao and
                // Produtos.Situacao hold such codes, but no foreign key is declared, so SQLite
                // does not check them.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabSituacao0 ON TabSituacao (Codigo)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA TABTIPOMOV *****************************************
            Sql = new StringBuilder();

            // TabTipoMov stores AfectaCaixa as a text column, not an integer, unlike the flags in
            // other tables.
            Sql.Append("Create Table TabTipoMov (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 5
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 30
            Sql.Append(", AfectaCaixa text null COLLATE NOCASE");         //Length 1
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // This table has only the unique index on Codigo.
                cmdDb.CommandText = "CREATE UNIQUE INDEX TabTipoMov0 ON TabTipoMov (Codigo)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA CLIENTES *****************************************
            Sql = new StringBuilder();

            // Clientes is the widest client table. Grouping, status, payment and seller fields are
            // stored as plain code texts, not as references to the tables above.
            Sql.Append("Create Table Clientes (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 90
            Sql.Append(", Situacao text null COLLATE NOCASE");  //Length 5
            Sql.Append(", Grupo text null COLLATE NOCASE");   // Length 5
            Sql.Append(", Familia text null COLLATE NOCASE");   // Length 5
            Sql.Append(", Diversos text null COLLATE NOCASE");   // Length 1
            Sql.Append(", Subfamilia text null COLLATE NOCASE");   // Length 5
            Sql.Append(", Deferencia text null COLLATE NOCASE");   //Length 10
            Sql.Append(", Morada text null COLLATE NOCASE");   //length 200
            Sql.Append(", Local text null COLLATE NOCASE");   //length 60
            Sql.Append(", CodPost text null COLLATE NOCASE");   //length 9
            Sql.Append(", CodPostDesc text null COLLATE NOCASE");   //length 60
            Sql.Append(", Contribuinte text null COLLATE NOCASE");   //Length 20
            Sql.Append(", Telefone text null COLLATE NOCASE");   //Length 20
            Sql.Append(", Fax text null COLLATE NOCASE");   //Length 20
            Sql.Append(", PrecoStock text null COLLATE NOCASE");   //Length 1
            Sql.Append(", Vendedor text null COLLATE NOCASE");   //Length 5
            // Credit limit, payment terms and the three discounts are floating-point reals. The
            // "Precision 18,2" notes are not enforced.
            Sql.Append(", LimiteCredito real NULL");   //Precision 18,2
            Sql.Append(", CondPag real NULL");   //Precision 18,2
            Sql.Append(", Desconto1 real NULL");   //Precision 18,2
            Sql.Append(", Desconto2 real NULL");   //Precision 18,2
            Sql.Append(", Desconto3 real NULL");   //Precision 18,2
            Sql.Append(", Email text null COLLATE NOCASE");   //Length 30
            Sql.Append(", Site text null COLLATE NOCASE");   //Length 30
            Sql.Append(", TipoCli text null COLLATE NOCASE");   //Length 5
            Sql.Append(", Observa text NULL COLLATE NOCASE");   //Length 4000
            // The Arre and Dec groups are one integer flag per value kind: value, IVA, discount,
            // and line and general totals.
            Sql.Append(", ArreValor integer NULL");   // Bool
            Sql.Append(", ArreIva integer NULL");   // Bool
            Sql.Append(", ArreDesc integer NULL");   //Bool
            Sql.Append(", ArreMerLin integer NULL");   // Bool
            Sql.Append(", ArreDescLin integer NULL");   //Bool
            Sql.Append(", ArreIvaLin integer NULL");   //Bool
            Sql.Append(", ArreMerGeral integer NULL");   //Bool
            Sql.Append(", ArreDescGeral integer NULL");   //Bool
            Sql.Append(", ArreIvaGeral integer NULL");   // Bool
            Sql.Append(", ArreTotalGeral integer NULL");   // Bool
            Sql.Append(", DecValor integer NULL");   // Bool
            Sql.Append(", DecIva integer NULL");   //Bool
            Sql.Append(", DecDesc integer NULL");   //Bool
            Sql.Append(", DecMerLin integer NULL");   // Bool
            Sql.Append(", DecDescLin integer NULL");   //Bool
            Sql.Append(", DecIvaLin integer NULL");   //Bool
            Sql.Append(", DecMerGeral integer NULL");   //Bool
            Sql.Append(", DecDescGeral integer NULL");   //Bool
            Sql.Append(", DecIvaGeral integer NULL");   // Bool
            Sql.Append(", DecTotalGeral integer NULL");   // Bool
            Sql.Append(", CliVendedor integer NULL");   // Bool
            Sql.Append(", Vendedores text NULL COLLATE NOCASE");   //Length 5
            Sql.Append(", PagaComo text null COLLATE NOCASE");         //Length 5
            Sql.Append(", ClienteIRS integer NULL");   // Bool
            Sql.Append(", Telemovel text null COLLATE NOCASE");   //Length 20
            Sql.Append(", DocVencDiasControlo integer NULL");   // Bool
            Sql.Append(", DocVencRecebeAviso integer NULL");   // Bool
            Sql.Append(", DocVencBloqueiaFacturas integer NULL");   // Bool
            Sql.Append(", DocVencBloqueiaDevolucoes integer NULL");   // Bool
            Sql.Append(", DocVencVPronto_NA integer NULL");   // Bool
            Sql.Append(", DocVencRecebimentos integer NULL");   // Bool
            Sql.Append(", DocVencUtilizador text null COLLATE NOCASE");   //Length 30
            Sql.Append(", FormulaIVA integer NULL");   // Bool
            Sql.Append(", Impostos text null COLLATE NOCASE");   //Length 50
            Sql.Append(", DescricaoOutra text null COLLATE NOCASE");   //Length 100
            Sql.Append(", Policia text null COLLATE NOCASE");   //Length 20
            Sql.Append(", Rua text null COLLATE NOCASE");   //Length 60
            Sql.Append(", Distrito text null COLLATE NOCASE");   //Length 30
            Sql.Append(", Pais text null COLLATE NOCASE");   //Length 30
            Sql.Append(", DescontoPP real NULL");   //Precision 18,2
            // Dates are stored as text, so their order and comparison follow string collation.
            // That only matches chronological order if writers use a fixed-width, year-first
            // format.
            Sql.Append(", DataCriacao text null COLLATE NOCASE");   //Length 17
            Sql.Append(", DescontoFinanceiroPerc real NULL");   //Precision 18,2
            Sql.Append(", TaxaAgravamento real NULL");   //Precision 18,2
            Sql.Append(", DescontoTabelado text null COLLATE NOCASE");   //Length 10
            Sql.Append(", DataNascimento text null COLLATE NOCASE");   //Length 17
            Sql.Append(", DocVencBloqueiaGuias integer NULL");   // Bool
            Sql.Append(", SujeitoPassivo integer NULL");   // Bool
            Sql.Append(", TempDesc text null COLLATE NOCASE");   //Length 10
            Sql.Append(", ImgUse text null COLLATE NOCASE");   //Length 300
            Sql.Append(", Ordem integer null"); 
            // RGPD is a nullable integer like the other flags.
            Sql.Append(", RGPD integer null");   //Modulo RGPD
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Only Codigo is indexed for clients. Uniqueness is case-insensitive, and NULL
                // codes may repeat.
                cmdDb.CommandText = "CREATE UNIQUE INDEX Clientes0 ON Clientes (Codigo)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA PRODUTOS *****************************************
            Sql = new StringBuilder();

            // Produtos stores prices, margins, discounts, tax rates, stock limits, unit
            // conversion, dates as text and three image BLOBs, all in one row per product.
            Sql.Append("Create Table Produtos (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Descricao text null COLLATE NOCASE");   //Length 200
            Sql.Append(", Situacao text null COLLATE NOCASE");  //Length 5
            Sql.Append(", Servico text null COLLATE NOCASE");   //Length 1
            Sql.Append(", Portes text null COLLATE NOCASE");   // Length 1
            Sql.Append(", Especial text null COLLATE NOCASE");   // Length 1
            Sql.Append(", Grupo text null COLLATE NOCASE");   //Length 5
            Sql.Append(", Familia text null COLLATE NOCASE");   //Length 5
            Sql.Append(", SubFamilia text null COLLATE NOCASE");   //Length 5
            Sql.Append(", ForneceExterno text null COLLATE NOCASE");   // Length 1
            Sql.Append(", CodigoProForneceExterno text null COLLATE NOCASE");   //Length 20
            Sql.Append(", UltPrecoCompra real NULL");   //Precision 18,2
            Sql.Append(", UltPrecoCusto real NULL");   //Precision 18,2
            Sql.Append(", UltPrecoFactura real NULL");   //Precision 18,2
            Sql.Append(", PrecoMedioCusto real NULL");   //Precision 18,2
            Sql.Append(", UnidadeCompra text null COLLATE NOCASE");    //Length 50
            Sql.Append(", UnidadeVenda text null COLLATE NOCASE");    //Length 50
            Sql.Append(", PrecoVenda1 real NULL");    //Precision 18,2
            Sql.Append(", PrecoVenda2 real NULL");   //Precision 18,2
            Sql.Append(", PrecoVenda3 real NULL");   //Precision 18,2
            Sql.Append(", PrecoVenda4 real NULL");    //Precision 18,2
            Sql.Append(", Margem1 real NULL");    //Precision 18,2
            Sql.Append(", Margem2 real NULL");    //Precision 18,2
            Sql.Append(", Margem3 real NULL");    //Precision 18,2
            Sql.Append(", Margem4 real NULL");    //Precision 18,2
            Sql.Append(", DescontoCompra1 real NULL");    //Precision 18,2
            Sql.Append(", DescontoCompra2 real NULL");    //Precision 18,2
            Sql.Append(", DescontoCompra3 real NULL");    //Precision 18,2
            Sql.Append(", DescontoVenda1 real NULL");    //Precision 18,2
            Sql.Append(", DescontoVenda2 real NULL");    //Precision 18,2
            Sql.Append(", DescontoVenda3 real NULL");    //Precision 18,2
            Sql.Append(", IvaTabVenda text null COLLATE NOCASE");   //Length 1
            // IVA rates are reals. The text columns IvaTabVenda and IvaTabCompra next to them hold
            // a one-character table code.
            Sql.Append(", IvaTaxaVenda real NULL");    //Precision 5,2
            Sql.Append(", IvaTabCompra text null COLLATE NOCASE");   //Length 1
            Sql.Append(", IvaTaxaCompra real NULL");    //Precision 5,2
            Sql.Append(", ActualizaPreco text null COLLATE NOCASE");   //Length 1
            Sql.Append(", ActualizaTudo text null COLLATE NOCASE");   //Length 1
            Sql.Append(", StkMaximo real NULL");    //Precision 18,2
            Sql.Append(", StkMinimo real NULL");    //Precision 18,2
            Sql.Append(", StkPontoEncomenda real NULL");    //Precision 18,2
            Sql.Append(", VendedorHabitual text null COLLATE NOCASE");   //Length 5
            Sql.Append(", DespesaUnidade real NULL");    //Precision 18,2
            Sql.Append(", Observa text null COLLATE NOCASE");   //Length 300
            Sql.Append(", CtrlExistencia text null COLLATE NOCASE");   //Length 1
            Sql.Append(", PropoeDespesa text null COLLATE NOCASE");   //Length 1
            Sql.Append(", DespesaUnidadePerc real NULL");    //Precision 18,2
            Sql.Append(", DespValor text null COLLATE NOCASE");   //Length 1
            Sql.Append(", DespPercent text null COLLATE NOCASE");   //Length 1
            Sql.Append(", ActualizaPorUPCusto integer NULL");   // Bool
            Sql.Append(", ActualizaPorPMC integer NULL");   // Bool
            Sql.Append(", ConverteUnidade integer NULL");   // Bool
            Sql.Append(", ConverteUnidadeVal real NULL");    //Precision 18,2
            // The notes on these lines give differing precisions, 18,3 and 15,6. SQLite keeps
            // every such value as an 8-byte float all the same.
            Sql.Append(", QtyConverteEtiquetas real NULL");    //Precision 18,3
            Sql.Append(", UltPrecoCompraCIva real NULL");    //Precision 15,6
            Sql.Append(", DataUltCompra text null COLLATE NOCASE");   //Length 17
            Sql.Append(", DataUltVenda text null COLLATE NOCASE");   //Length 17
            Sql.Append(", TaxaIRS real NULL");    //Precision 18,2
            Sql.Append(", ImpCopa integer NULL");   // Bool
            Sql.Append(", DescricaoAgeMar text null COLLATE NOCASE");   //Length 100
            Sql.Append(", OrderEtiquetas text null COLLATE NOCASE");   //Length 300
            Sql.Append(", DataCriacao text null COLLATE NOCASE");   //Length 17
            Sql.Append(", LocalizacaoVirtual text null COLLATE NOCASE");   //Length 100
            Sql.Append(", AdicionaOutrosImpostosAoValorDasVendas integer NULL");   // Bool
            Sql.Append(", PrecoActualizado integer NULL");   // Bool
            Sql.Append(", ValorImposto real NULL");    //Precision 18,2
            Sql.Append(", Pesagem integer NULL");   // Bool
            Sql.Append(", DescontoTabelado text null COLLATE NOCASE");   //Length 10
            Sql.Append(", ActualizaPorUPCompra integer NULL");   // Bool
            Sql.Append(", FormulaEncomenda integer NULL");   // Bool
            Sql.Append(", FormulaEncomenda_Percent real NULL");   //Precision 18,2
            Sql.Append(", FormulaEncomenda_Meses integer NULL");
            Sql.Append(", PesagemFAF integer NULL");   //Bool
            Sql.Append(", Rest_Ordena integer NULL");   //Bool
            // Foto, LvwImg and LvwImgHi are three separate BLOB columns in the product row itself,
            // so reading a full row also brings back any stored image bytes.
            Sql.Append(", Foto BLOB NULL");   //Foto
            Sql.Append(", LvwImg BLOB NULL");   //Lvw Img
            Sql.Append(", LvwImgHi BLOB NULL");   //Lvw Img
            Sql.Append(", ControloRef integer NULL");   //Bool
            Sql.Append(", OutUnidades integer NULL");   //Bool
            Sql.Append(", PoeCaption integer NULL");   //Bool
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // The product code is unique without regard to case. It is the key that
                // ProdutosDia, ProdutosFav, Composicao and the history tables store as text in
                // their Produto columns.
                cmdDb.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmdDb.ExecuteNonQuery();
                // Non-unique index on Grupo for lookups by group alone.
                cmdDb.CommandText = "CREATE INDEX Produtos1 ON Produtos (Grupo)";
                cmdDb.ExecuteNonQuery();
                // A composite index serves lookups filtered by Grupo and Familia together, in that
                // column order.
                cmdDb.CommandText = "CREATE INDEX Produtos2 ON Produtos (Grupo, Familia)";
                cmdDb.ExecuteNonQuery();
                // A description index supports searching and ordering products by name without a
                // full scan.
                cmdDb.CommandText = "CREATE INDEX Produtos3 ON Produtos (Descricao)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA PRODUTOSDIA *****************************************
            Sql = new StringBuilder();

            // ProdutosDia stores a product code with a Data text.
            Sql.Append("Create Table ProdutosDia (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Produto text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Data text null COLLATE NOCASE");
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Because Produto is unique, each product can appear only once in this table,
                // whatever its Data. A second insert for the same product fails unless the writer
                // replaces or updates the row.
                cmdDb.CommandText = "CREATE UNIQUE INDEX ProdutosDia0 ON ProdutosDia (Produto)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA PRODUTOSFAV *****************************************
            Sql = new StringBuilder();

            // ProdutosFav keeps a product code and an Ordem integer used for ordering.
            Sql.Append("Create Table ProdutosFav (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Produto text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Ordem integer null ");
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // A unique Produto means a product is a favourite at most once. Ordem itself is
                // neither indexed nor unique, so two rows may share an order value.
                cmdDb.CommandText = "CREATE UNIQUE INDEX ProdutosFav0 ON ProdutosFav (Produto)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA HISTORICOOBS *****************************************
            Sql = new StringBuilder();

            // HistoricoObs stores an observation text under a code, together with a product code.
            Sql.Append("Create Table HistoricoObs (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Observa text null COLLATE NOCASE");   //Length 800
            Sql.Append(", Produto text null COLLATE NOCASE");         //Length 13
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // The unique index is on Codigo alone. A code therefore carries one observation
                // row, whatever product it names.
                cmdDb.CommandText = "CREATE UNIQUE INDEX HistoricoObs0 ON HistoricoObs (Codigo)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA HISTORICOOBSPRO *****************************************
            Sql = new StringBuilder();

            // HistoricoObsPro links codes to products without any extra data.
            Sql.Append("Create Table HistoricoObsPro (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Codigo text null COLLATE NOCASE");         //Length 13
            Sql.Append(", Produto text null COLLATE NOCASE");         //Length 13
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // The uniqueness covers the pair. Code "X" may link to products "P1" and "P2", but
                // not to "P1" twice, or to "p1" after "P1", because of NOCASE.
                cmdDb.CommandText = "CREATE UNIQUE INDEX HistoricoObsPro0 ON HistoricoObsPro (Codigo, Produto)";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA IMGAUX *****************************************
            Sql = new StringBuilder();

            // ImgAux is a keyed image store. Chave is a free text key, noted as up to 500
            // characters.
            Sql.Append("Create Table ImgAux (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(", Chave text null COLLATE NOCASE");  //length 500
            Sql.Append(", Img BLOB NULL");   // img do tipo lob
            Sql.Append(", ImgHi BLOB NULL");   // img do tipo lob
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();
                // Unique keys mean an image for a given Chave is stored once. Storing it again
                // requires an update or replace, not a plain insert.
                cmdDb.CommandText = "CREATE UNIQUE INDEX ImgAux0 ON ImgAux (Chave)";
                cmdDb.ExecuteNonQuery();

            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }


            //*********************** cria TABELA COMPOSICAO *****************************************
            Sql = new StringBuilder();

            // Composicao lists the component products of a product with quantities, prices,
            // validity dates as text, and grouping and colour options for selectable components.
            Sql.Append("Create Table Composicao (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(",Produto text null COLLATE NOCASE");   //Length 13
            Sql.Append(",ProdutoComp text null COLLATE NOCASE");   //Length 13
            // This line uses two spaces before NULL and no space after the comma. SQLite accepts
            // both in the column definition.
            Sql.Append(",Quantidade real  NULL");   //18.3
            Sql.Append(",Preco text null COLLATE NOCASE");   //1
            Sql.Append(",PrecoValor real NULL");   //18.2
            Sql.Append(",ValorFinal real NULL");   //18.2
            Sql.Append(",PrecoVigora integer NULL");   //Bool
            Sql.Append(",InibirMensagemAviso integer NULL");   //Bool
            Sql.Append(",PrecoVigora_Comp integer NULL");   // Bool
            Sql.Append(",DataInicial text null COLLATE NOCASE");   //17
            Sql.Append(",DataFinal text null COLLATE NOCASE");   //17
            Sql.Append(",QtyCtrl real NULL");  // 18.3
            Sql.Append(",ProdutoCompOp integer NULL");
            Sql.Append(",ProdutoCompAgrup text null COLLATE NOCASE"); //maximo 60
            // "int" gets the same integer affinity in SQLite as "integer". This affects nothing
            // here, since none of these columns is a primary key.
            Sql.Append(",ProdutoCompAgrupBackCor int null "); 
            Sql.Append(",ProdutoCompAgrupForeCor int null "); 
            Sql.Append(",ProdutoCompNumMaxSel int null "); 
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // This index is not unique, so a product may have many component rows, and the
                // same component may even repeat. The index speeds fetching all components of one
                // product.
                cmdDb.CommandText = "CREATE INDEX IX_Composicao ON Composicao (Produto) ";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA Config_POSProdutosGFS *****************************************
            Sql = new StringBuilder();

            // Config_POSProdutosGFS maps a code to a table key and a code within that table.
            Sql.Append("Create Table Config_POSProdutosGFS (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(",Codigo text null COLLATE NOCASE");
            Sql.Append(",ChaveTab text null COLLATE NOCASE");   
            Sql.Append(",ChaveCodigo text null COLLATE NOCASE");  
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // The unique index spans all three columns, so a code may point at many entries
                // but never at the same ChaveTab and ChaveCodigo pair twice, with case ignored.
                cmdDb.CommandText = "CREATE Unique INDEX IX_Config_POSProdutosGFS ON Config_POSProdutosGFS (Codigo, ChaveTab, ChaveCodigo) ";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA Config_POSProdutosFAV *****************************************
            Sql = new StringBuilder();

            // Config_POSProdutosFAV holds favourite products per code, each with an Ordem.
            Sql.Append("Create Table Config_POSProdutosFAV (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(",Codigo text null COLLATE NOCASE");
            Sql.Append(",Produto text null COLLATE NOCASE");
            Sql.Append(",Ordem integer null");
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // Uniqueness is per code and product pair. Different codes may list the same
                // product, and one code lists a product at most once.
                cmdDb.CommandText = "CREATE Unique INDEX IX_Config_POSProdutosFAV ON Config_POSProdutosFAV (Codigo, Produto) ";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }

            //*********************** cria TABELA UtilConfGeralCliDiv *****************************************
            Sql = new StringBuilder();

            // UtilConfGeralCliDiv links a user to clients, with an Ordem integer.
            Sql.Append("Create Table UtilConfGeralCliDiv (");
            Sql.Append("NumRegisto integer primary key autoincrement");
            Sql.Append(",Utilizador text null COLLATE NOCASE");
            Sql.Append(",Cliente text null COLLATE NOCASE");
            Sql.Append(",Ordem integer null");
            Sql.Append(")");

            try
            {
                cmdDb.CommandText = Sql.ToString();
                cmdDb.ExecuteNonQuery();

                // A user may be linked to many clients, but each client only once per user. The
                // case-insensitive comparison applies to both columns.
                cmdDb.CommandText = "CREATE Unique INDEX IX_UtilConfGeralCliDiv ON UtilConfGeralCliDiv (Utilizador, Cliente) ";
                cmdDb.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException exSQLite)
            {
                cmdDb.Dispose();
                currentConnSqlite.Close();
                currentConnSqlite.Dispose();
                return String.Format("exp_{0}", exSQLite.Message);
            }



            // This is the only path that reaches the end with every table created. It releases the
            // command and connection in the same order as the catch blocks, so the file is closed
            // before the caller reopens it.
            cmdDb.Dispose();
            currentConnSqlite.Close();
            currentConnSqlite.Dispose();

            // The returned string is the one built before the file was created, so the caller
            // opens exactly the file named in the ref parameter.
            return sqliteconstring;
        }

    }
}
