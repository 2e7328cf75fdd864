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
    }
}
