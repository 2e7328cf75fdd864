/*
 * Declares the WCF contract the service exposes, with a fixed contract namespace that forms part
 * of each operation's SOAP action and message names, so changing it breaks existing callers. All
 * operations but ServiceVersion and SQLToSQLite take sqlServer, dbName, uid and pwd first, so each
 * call names the database and login it works on. Every argument and result is plain text, apart
 * from a few typed values.
 */
using System.ServiceModel;

namespace MelneFen
{
    /// <summary>
    /// The operations the order pads call. Each returns its result as text, or "exp_..." on error.
    /// </summary>
    [ServiceContract(Namespace = "http://pt.jalridor.dalnefen/melnefen")]
    public interface IMelneFen
    {
        /// <summary>
        /// ServiceVersion is the only operation with no arguments, so a caller can use it before it
        /// has any database details.
        /// </summary>
        [OperationContract]
        string ServiceVersion();

        [OperationContract]
        string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente);

        [OperationContract]
        string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp);

        [OperationContract]
        string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador);

        [OperationContract]
        string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador);

        /// <summary>
        /// WCF sends each parameter as an element named after it, so renaming a parameter here
        /// changes the message just as retyping one does. This is the only operation taking a
        /// record number as int, with Incrementa as bool, while the others pass record numbers as
        /// text.
        /// </summary>
        [OperationContract]
        string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs, string Utilizador);

        [OperationContract]
        string PodeAlterarLinha(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Terceiro, string NumRegAltera);

        [OperationContract]
        string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto, string Utilizador, string Terceiro);

        [OperationContract]
        string CalculaLinha_Totais(string sqlServer, string dbName, string uid, string pwd, string nr, string quantsimula);

        [OperationContract]
        string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula);

        [OperationContract]
        string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc);

        [OperationContract]
        string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente);

        [OperationContract]
        string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin);

        [OperationContract]
        string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano);

        [OperationContract]
        string GetPainelPedidosCliente(string sqlServer, string dbName, string uid, string pwd, string Zona, string utilizador);

        /// <summary>
        /// paraentrega is a bool, so callers must send a boolean value rather than text for it.
        /// </summary>
        [OperationContract]
        string GetPainelPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Zona, bool paraentrega, string utilizador);

        /// <summary>
        /// mvNum is the only int argument here; the other settings, ftSize included, travel as
        /// strings.
        /// </summary>
        [OperationContract]
        string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string ftSize, int mvNum);

        /// <summary>
        /// SQLToSQLite names its connection arguments i_ser, i_db, i_l and i_p rather than
        /// sqlServer, dbName, uid and pwd. It puts an extra i_pp argument before them and passes
        /// imgSize, ftSize and usaFichasCli as text.
        /// </summary>
        [OperationContract]
        string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli);

        [OperationContract]
        string PodeEliminarLinha(string sqlServer, string dbName, string uid, string pwd, string id);

        [OperationContract]
        string EntregaPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string listapedidos);

        [OperationContract]
        string CheckPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string utilizador);

        [OperationContract]
        string PedidosCozinhaPronto(string sqlServer, string dbName, string uid, string pwd, string numeropedido, string datapedido, string disponivel, string nrhistcopa, string zonaconfig);

        /// <summary>
        /// FechaDocCli has 23 parameters that clients must send in this order.
        /// </summary>
        [OperationContract]
        string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegFechar, string iSujeitoPassivo);

        /// <summary>
        /// FechaDocCli2 stands beside FechaDocCli as a separate operation, so callers of either
        /// keep working. It replaces ListaNumRegFechar with ListaNumRegQuantFechar and appends
        /// iSetRGPD, iRGPD_Value and iMbWayTlm.
        /// </summary>
        [OperationContract]
        string FechaDocCli2(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegQuantFechar, string iSujeitoPassivo, string iSetRGPD, string iRGPD_Value, string iMbWayTlm);
    }
}
