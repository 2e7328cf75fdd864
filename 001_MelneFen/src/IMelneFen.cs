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
    }
}
