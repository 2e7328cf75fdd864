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
    }
}
