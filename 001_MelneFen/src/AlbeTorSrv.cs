namespace MelneFen
{
    /// <summary>
    /// The web service: each operation is handed to AlbeTor_ToSQLServer or AlbeTor_ToSQLite.
    /// </summary>
    public class AlbeTorSrv : IMelneFen
    {
        public string ServiceVersion()
        {
            return MainMod.assembly.GetName().Version.ToString();
        }

        public string GetPainelPedidosCliente(string sqlServer, string dbName, string uid, string pwd, string Zona, string utilizador)
        {
            return new AlbeTor_ToSQLite().GetPainelPedidosCliente(sqlServer, dbName, uid, pwd, Zona, utilizador);
        }

        public string GetPainelPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Zona, bool paraentrega, string utilizador)
        {
            return new AlbeTor_ToSQLite().GetPainelPedidosCozinha(sqlServer, dbName, uid, pwd, Zona, paraentrega, utilizador);
        }

        public string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string ftSize, int mvNum)
        {
            return new AlbeTor_ToSQLite().GetTabelas(sqlServer, dbName, uid, pwd, ListaTabelas, Pars, ftSize, mvNum);
        }

        public string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli)
        {
            return new AlbeTor_ToSQLite().SQLToSQLite(i_pp, i_ser, i_db, i_l, i_p, imgSize, ftSize, usaFichasCli);
        }
    }
}
