using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Drawing;
using System.Text;

namespace MelneFen
{
    public partial class AlbeTor_ToSQLite
    {
        /// <summary>
        /// Cria a DB de GetTabelas (MovProduto, MovCliente, v_tabpostal e Printers) e devolve a string
        /// de conexão, "exp_exists" se o nome já existe (após Espera) ou "exp_..." se houve erro.
        /// </summary>
        private string CriaDBVebaTransf(string db, string uid, ref string filecreated, SqlConnection connSQL)
        {
            string baseServerFolder = MainMod.GetServerBasePath();
            string FileDBName = String.Format(@"{0}\{1}_{2}_{3}.db3", baseServerFolder, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // db e uid vêm do pedido: o ficheiro tem de ficar na pasta base.
            if (!FicheiroNaPasta(baseServerFolder, FileDBName))
            {
                return "exp_Invalid database file name";
            }
            if (System.IO.File.Exists(FileDBName))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = FileDBName;
            string sqliteconstring = string.Format("Data Source={0};", FileDBName);

            string[] Tabelas =
            {
                "Create Table MovProduto (NumRegisto integer primary key autoincrement, Tipo text null COLLATE NOCASE, Numero text null COLLATE NOCASE, " +
                "Data text null COLLATE NOCASE, Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE, QuantNormal real null, Preco real null, " +
                "TotalLinha real null, ObsLinha text null COLLATE NOCASE, PrecoMov real null, TotalDesconto real null, DescontoPer1 real null, " +
                "DescontoPer2 real null, DescontoPer3 real null, ValDesconto1 real null, ValDesconto2 real null, ValDesconto3 real null, " +
                "PrecoAplicado real null, ValorIliq real null, ValorIva real null, IvaTaxa real null, IvaTabela text null COLLATE NOCASE, " +
                "LancadoObs integer null, Identifica text null COLLATE NOCASE, IdentificaProPrinc text null COLLATE NOCASE, " +
                "OutImpLinha text null COLLATE NOCASE, Unidade text null COLLATE NOCASE, RestNumeroPedido text null COLLATE NOCASE)",
                "CREATE INDEX MovProduto0 ON MovProduto (Tipo, Numero, Data)",

                "Create Table MovCliente (NumRegisto integer primary key autoincrement, Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE, " +
                "Deferencia text null COLLATE NOCASE, Morada text null COLLATE NOCASE, Local text null COLLATE NOCASE, CodPostal text null COLLATE NOCASE, " +
                "CodPostalDesc text null COLLATE NOCASE, Contribuinte text null COLLATE NOCASE, Tipo text null COLLATE NOCASE, TipoDesc text null COLLATE NOCASE, " +
                "Data text null COLLATE NOCASE, Numero text null COLLATE NOCASE, Vendedor text null COLLATE NOCASE, VendedorDesc text null COLLATE NOCASE, " +
                ColunasSeis("Tabiva{0} text null COLLATE NOCASE") + ColunasSeis("Tabiva{0}MotivoIse text null COLLATE NOCASE") + ColunasSeis("TaxIva{0} real null") +
                ColunasSeis("Valor{0} real null") + ColunasSeis("ValIva{0} real null") + ColunasSeis("Desconto{0} real null") +
                "Valor real null, Iva real null, Desconto real null, TotalDoc real null, OutrosImp real null, NotaCertificacao text null COLLATE NOCASE, " +
                "Observa text null COLLATE NOCASE, ValorIRS real null, TipoRetencao text null COLLATE NOCASE, DataSys text null COLLATE NOCASE, " +
                "TipoMovClassifica text null COLLATE NOCASE, NumDocAT text null COLLATE NOCASE, QRCode text null COLLATE NOCASE, ATCUD text null COLLATE NOCASE)",
                "CREATE INDEX MovCliente0 ON MovCliente (Tipo, Numero, Data)",

                "Create Table v_tabpostal (NumRegisto integer primary key autoincrement, Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE, " +
                "Img BLOB null, ImgHi BLOB null)",
                "CREATE UNIQUE INDEX v_tabpostal0 ON v_tabpostal (Codigo)",
                "CREATE INDEX v_tabpostal1 ON v_tabpostal (Descricao)",

                "Create Table Printers (NumRegisto integer primary key autoincrement, MachineName text null COLLATE NOCASE, Printer text null COLLATE NOCASE)",
                "CREATE INDEX Printers0 ON Printers (MachineName)"
            };

            try
            {
                // Um pedido que criou o mesmo nome depois do teste acima é o mesmo conflito.
                if (!MainMod.CriaFicheiroNovo(FileDBName))
                {
                    return "exp_exists";
                }
                using (SQLiteConnection currentConnSqlite = new SQLiteConnection(sqliteconstring))
                {
                    currentConnSqlite.Open();
                    using (SQLiteCommand cmdDb = new SQLiteCommand(currentConnSqlite))
                    {
                        cmdDb.CommandText = "PRAGMA journal_mode = OFF";
                        cmdDb.ExecuteNonQuery();
                        cmdDb.CommandText = "PRAGMA synchronous = 0";
                        cmdDb.ExecuteNonQuery();
                        foreach (string Sql in Tabelas)
                        {
                            cmdDb.CommandText = Sql;
                            cmdDb.ExecuteNonQuery();
                        }
                    }
                    currentConnSqlite.Close();
                }
            }
            catch (Exception Ex)
            {
                return String.Format("exp_{0}", Ex.Message);
            }
            return sqliteconstring;
        }

        /// <summary>
        /// "Col1 ..., Col2 ..., ... Col6 ..., ": the six per-VAT-rate columns of a document.
        /// </summary>
        private static string ColunasSeis(string coluna)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 1; i <= 6; i++)
            {
                s.Append(string.Format(coluna, i)).Append(", ");
            }
            return s.ToString();
        }

        /// <summary>
        /// Copia uma tabela de código/descrição para a tabela SQLite do mesmo nome. Com Imagens,
        /// cada registo leva o botão desenhado com a descrição (Img) e o seu realce (ImgHi), no
        /// tamanho dos botões de SQLToSQLite para o nível de letra FtSize. TabCodigo e TabDescricao,
        /// quando dados, filtram os códigos que começam por TabCodigo e as descrições que contêm
        /// TabDescricao. Devolve "" ou "exp_..."; as conexões ficam abertas.
        /// </summary>
        private string CopiaTabelaCodDesc(ref SqlConnection cn, ref SQLiteConnection cnSQLite, string Tabela, bool Imagens, string TabCodigo, string TabDescricao, int FtSize)
        {
            StringBuilder SQL = new StringBuilder();
            SQL.Append(string.Format("Select Codigo, Descricao From {0} ", Tabela));
            string Ligacao = "Where";
            if (TabCodigo.Trim() != "")
            {
                SQL.Append("Where Codigo Like @Codigo ");
                Ligacao = "and";
            }
            if (TabDescricao.Trim() != "")
            {
                SQL.Append(string.Format("{0} Descricao Like @Descricao ", Ligacao));
            }
            SQL.Append("Order By Codigo");

            double Escala = 1;
            if (FtSize > 1) Escala = FtSize / 10d + 1;
            Font fnt = new Font("Arial", getFontSize(22f, FtSize));
            Color corFundo = Color.FromArgb(200, 55, 55, 55);
            Color corMargemTexto = Color.FromArgb(255, 169, 169, 169);

            SqlCommand selectCommand = new SqlCommand(SQL.ToString(), cn);
            selectCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 20).Value = TabCodigo.Trim() + "%";
            selectCommand.Parameters.Add("@Descricao", SqlDbType.VarChar, 100).Value = "%" + TabDescricao.Trim() + "%";
            SQLiteCommand insertCommand = new SQLiteCommand(string.Format("Insert Into {0} (Codigo, Descricao, Img, ImgHi) Values (@Codigo, @Descricao, @Img, @ImgHi)", Tabela), cnSQLite);
            insertCommand.Parameters.Add("@Codigo", DbType.String);
            insertCommand.Parameters.Add("@Descricao", DbType.String);
            insertCommand.Parameters.Add("@Img", DbType.Object).Value = DBNull.Value;
            insertCommand.Parameters.Add("@ImgHi", DbType.Object).Value = DBNull.Value;
            return CopiaRegistos(selectCommand, insertCommand, Tabela, delegate (SqlDataReader dr)
            {
                if (Imagens)
                {
                    Image img = MainMod.DrawButton((int)(240 * Escala), (int)(80 * Escala), fnt, dr["Descricao"].ToString(), corFundo, corMargemTexto, corMargemTexto);
                    insertCommand.Parameters["@Img"].Value = MainMod.ImageToDB(img);
                    insertCommand.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(img, 1.5f, 1f));
                }
            });
        }

        /// <summary>
        /// Copia as impressoras registadas para o ano (AlbeTorPrinters) para a tabela Printers: as
        /// máquinas e impressoras a que DocToPrinter pode enviar documentos. Devolve "" ou
        /// "exp_..."; as conexões ficam abertas.
        /// </summary>
        private string CopiaPrinters(ref SqlConnection cn, ref SQLiteConnection cnSQLite, string Ano)
        {
            SqlCommand selectCommand = new SqlCommand("Select MachineName, Printer From AlbeTorPrinters Where Ano=@Ano Order By MachineName, Printer", cn);
            selectCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            SQLiteCommand insertCommand = new SQLiteCommand("Insert Into Printers (MachineName, Printer) Values (@MachineName, @Printer)", cnSQLite);
            insertCommand.Parameters.Add("@MachineName", DbType.String);
            insertCommand.Parameters.Add("@Printer", DbType.String);
            return CopiaRegistos(selectCommand, insertCommand, "Printers", null);
        }

        /// <summary>
        /// Insere com insertCommand cada registo lido por selectCommand: cada parâmetro de texto
        /// "@Coluna" recebe a coluna do mesmo nome e Preenche, se dado, acerta os restantes.
        /// Devolve "" ou "exp_Tabela ..."; os dois comandos são libertados.
        /// </summary>
        private string CopiaRegistos(SqlCommand selectCommand, SQLiteCommand insertCommand, string Tabela, Action<SqlDataReader> Preenche)
        {
            SqlDataReader dr = null;
            try
            {
                dr = selectCommand.ExecuteReader();
                while (dr.Read())
                {
                    foreach (SQLiteParameter p in insertCommand.Parameters)
                    {
                        if (p.DbType == DbType.String)
                        {
                            p.Value = dr[p.ParameterName.Substring(1)].ToString();
                        }
                    }
                    if (Preenche != null)
                    {
                        Preenche(dr);
                    }
                    insertCommand.ExecuteNonQuery();
                }
                dr.Close();
            }
            catch (Exception Ex)
            {
                if (dr != null) dr.Close();
                return string.Format("exp_{0} {1}", Tabela, Ex.Message);
            }
            finally
            {
                insertCommand.Dispose();
                selectCommand.Dispose();
            }
            return "";
        }

        /// <summary>
        /// Tamanho do ficheiro em bytes.
        /// </summary>
        private long GetFileLength(string path)
        {
            return new System.IO.FileInfo(path).Length;
        }
    }
}
