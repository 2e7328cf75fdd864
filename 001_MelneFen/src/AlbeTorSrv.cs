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
    }
}
