// Stands in for Microsoft SQL Server: database <name> is the SQLite file <name>.db in
// $SQLSERVER_STANDIN_DIR (default <temp>/sqlserver-standin).
using System;
using System.IO;

namespace SqlServerStandIn
{
    public static class StandInDatabases
    {
        public static string PathOf(string databaseName)
        {
            var folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "sqlserver-standin");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, databaseName + ".db");
        }
    }
}
