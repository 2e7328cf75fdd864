// Stand-in for Microsoft SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps each database as one
// SQLite file and translates the T-SQL this project sends.
namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            return 0;
        }
    }
}
