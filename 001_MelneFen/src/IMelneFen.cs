using System.ServiceModel;

namespace MelneFen
{
    /// <summary>
    /// The operations the order pads call. Each returns its result as text, or "exp_..." on error.
    /// </summary>
    [ServiceContract(Namespace = "http://pt.jalridor.dalnefen/melnefen")]
    public interface IMelneFen
    {
        [OperationContract]
        string ServiceVersion();

        [OperationContract]
        string GetPainelPedidosCliente(string sqlServer, string dbName, string uid, string pwd, string Zona, string utilizador);

        [OperationContract]
        string GetPainelPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Zona, bool paraentrega, string utilizador);

        [OperationContract]
        string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string ftSize, int mvNum);

        [OperationContract]
        string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli);
    }
}
