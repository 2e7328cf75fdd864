namespace MelneFen
{
    /// <summary>
    /// A SQL Server whose Dalnefen databases the update check reads. Pwd is kept encrypted
    /// (MainMod.EncryptData).
    /// </summary>
    public class UpdateSQLServer
    {
        public string Server = "";
        public string Login = "";
        public string Pwd = "";
    }
}
