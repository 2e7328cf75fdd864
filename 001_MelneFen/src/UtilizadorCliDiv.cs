namespace MelneFen
{
    /// <summary>
    /// A user and the list of table (client) codes of his quick-sale screen, each followed by "£".
    /// </summary>
    public class UtilizadorCliDiv
    {
        public string Utilizador = "";
        public string ListaCliDiv = "";
    }
}
