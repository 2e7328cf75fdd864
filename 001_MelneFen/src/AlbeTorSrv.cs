namespace MelneFen
{
    /// <summary>
    /// The web service: each operation is handed to AlbeTor_ToSQLServer or AlbeTor_ToSQLite.
    /// </summary>
    public class AlbeTorSrv : IMelneFen
    {
        /// <summary>
        /// Returns the executing assembly's version. For an assembly version this has all four
        /// parts, such as 1.0.0.0.
        /// </summary>
        public string ServiceVersion()
        {
            return MainMod.assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Every operation creates a fresh AlbeTor_ToSQLServer or AlbeTor_ToSQLite for each call,
        /// so no state is carried between requests through this class. Arguments are passed through
        /// unchanged and in the same order.
        /// </summary>
        public string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente)
        {
            return new AlbeTor_ToSQLServer().CheckLancaMovPro(sqlServer, dbName, uid, pwd, utilizador, cliente);
        }

        public string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp)
        {
            return new AlbeTor_ToSQLServer().CheckPassword(sqlServer, dbName, uid, pwd, uidvalid, pwdvalid, keyp);
        }

        public string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            return new AlbeTor_ToSQLServer().GetListaEstadoCli(sqlServer, dbName, uid, pwd, utilizador);
        }

        public string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            return new AlbeTor_ToSQLServer().GetListaCliDocsAbertos(sqlServer, dbName, uid, pwd, utilizador);
        }

        /// <summary>
        /// Quant arrives as text with a dot as the decimal separator. The conversion to the
        /// server's separator happens inside AlteraQuantObsMovPro, not here.
        /// </summary>
        public string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs, string Utilizador)
        {
            return new AlbeTor_ToSQLServer().AlteraQuantObsMovPro(sqlServer, dbName, uid, pwd, numRegisto, Quant, Incrementa, Obs, Utilizador);
        }

        public string PodeAlterarLinha(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Terceiro, string NumRegAltera)
        {
            return new AlbeTor_ToSQLServer().PodeAlterarLinha(sqlServer, dbName, uid, pwd, Utilizador, Terceiro, NumRegAltera);
        }

        /// <summary>
        /// listaNumRegisto is a ";"-separated list of line numbers. All of them are deleted in one
        /// transaction or none are.
        /// </summary>
        public string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto, string Utilizador, string Terceiro)
        {
            return new AlbeTor_ToSQLServer().DeleteLinhaMovPro(sqlServer, dbName, uid, pwd, listaNumRegisto, Utilizador, Terceiro);
        }

        public string CalculaLinha_Totais(string sqlServer, string dbName, string uid, string pwd, string nr, string quantsimula)
        {
            return new AlbeTor_ToSQLServer().CalculaLinha_Totais(sqlServer, dbName, uid, pwd, nr, quantsimula);
        }

        public string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula)
        {
            return new AlbeTor_ToSQLServer().SimulaDocAlteraQuant(sqlServer, dbName, uid, pwd, listasimula);
        }

        public string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc)
        {
            return new AlbeTor_ToSQLServer().MudaDescMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, NovaDesc);
        }

        public string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente)
        {
            return new AlbeTor_ToSQLServer().MudaMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, NovoCliente);
        }

        public string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin)
        {
            return new AlbeTor_ToSQLServer().SetPin(sqlServer, dbName, uid, pwd, Utilizador, Pin);
        }

        public string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano)
        {
            return new AlbeTor_ToSQLServer().DocToPrinter(sqlServer, dbName, uid, pwd, Utilizador, MachineName, Printer, Tipo, Numero, Ano);
        }

        /// <summary>
        /// Only GetPainelPedidosCliente, GetPainelPedidosCozinha, GetTabelas and SQLToSQLite go to
        /// AlbeTor_ToSQLite. These still receive the SQL Server connection arguments. All other
        /// operations go to AlbeTor_ToSQLServer.
        /// </summary>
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

        /// <summary>
        /// The parameters keep their odd names here and are handed on in the same order.
        /// </summary>
        public string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli)
        {
            return new AlbeTor_ToSQLite().SQLToSQLite(i_pp, i_ser, i_db, i_l, i_p, imgSize, ftSize, usaFichasCli);
        }

        /// <summary>
        /// The line id arrives as text, unlike AlteraQuantObsMovPro, which takes the line number as
        /// an int.
        /// </summary>
        public string PodeEliminarLinha(string sqlServer, string dbName, string uid, string pwd, string id)
        {
            return new AlbeTor_ToSQLServer().PodeEliminarLinha(sqlServer, dbName, uid, pwd, id);
        }

        public string EntregaPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string listapedidos)
        {
            return new AlbeTor_ToSQLServer().EntregaPedidosProntos(sqlServer, dbName, uid, pwd, listapedidos);
        }

        public string CheckPedidosProntos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            return new AlbeTor_ToSQLServer().CheckPedidosProntos(sqlServer, dbName, uid, pwd, utilizador);
        }

        public string PedidosCozinhaPronto(string sqlServer, string dbName, string uid, string pwd, string numeropedido, string datapedido, string disponivel, string nrhistcopa, string zonaconfig)
        {
            return new AlbeTor_ToSQLServer().PedidosCozinhaPronto(sqlServer, dbName, uid, pwd, numeropedido, datapedido, disponivel, nrhistcopa, zonaconfig);
        }

        public string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegFechar, string iSujeitoPassivo)
        {
            return new AlbeTor_ToSQLServer().FechaDocCli(sqlServer, dbName, uid, pwd, keyp, TipoMov, Utilizador, Cliente, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib, LocalCarga, LocalDescarga, CliFechaPais, CliPagaComo, Entregou, Observacoes, ListaNumRegFechar, iSujeitoPassivo);
        }

        /// <summary>
        /// Compared with FechaDocCli, this takes ListaNumRegQuantFechar in place of
        /// ListaNumRegFechar and adds iSetRGPD, iRGPD_Value and iMbWayTlm at the end. Callers of
        /// the older operation keep working unchanged.
        /// </summary>
        public string FechaDocCli2(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegQuantFechar, string iSujeitoPassivo, string iSetRGPD, string iRGPD_Value, string iMbWayTlm)
        {
            return new AlbeTor_ToSQLServer().FechaDocCli2(sqlServer, dbName, uid, pwd, keyp, TipoMov, Utilizador, Cliente, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib, LocalCarga, LocalDescarga, CliFechaPais, CliPagaComo, Entregou, Observacoes, ListaNumRegQuantFechar, iSujeitoPassivo, iSetRGPD, iRGPD_Value, iMbWayTlm);
        }
    }
}
