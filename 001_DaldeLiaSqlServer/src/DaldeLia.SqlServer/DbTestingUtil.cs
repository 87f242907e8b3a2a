/*
 * Drops and recreates a SQL Server database by connecting to master, forcing other sessions off,
 * dropping it and creating an empty one. SQL errors are written to standard error, then rethrown.
 */
using System;
using System.Data.SqlClient;
using DaldeLia.Core;

namespace DaldeLia.SqlServer {
    public static class DbTestingUtil {
        public static void NukeMsSqlDatabase(string dbName, string masterConnectionString = @"Data Source=(local);Initial Catalog=master;Integrated Security=True;Pooling=False") {
            // Clearing the pools first closes idle pooled connections from this process, so they
            // don't keep the database in use.
            SqlConnection.ClearAllPools();
            using (var cn = new SqlConnection(masterConnectionString)) {
                try {
                    cn.Open();
                    using (var cmd = cn.CreateCommand()) {
                        // The name is escaped twice: quotes are doubled for the DB_ID string
                        // literal, and brackets for the identifier, e.g. a]b becomes [a]]b].
                        var literalName = (dbName ?? string.Empty).Replace("'", "''");
                        var identifierName = (dbName ?? string.Empty).Replace("]", "]]");
                        cmd.CommandText = @"if DB_ID('{0}') is not null
ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;

if DB_ID('{0}') is not null
drop database [{1}];

if DB_ID('{0}') is null
create database [{1}];".DoFormat(literalName, identifierName);
                        cmd.ExecuteNonQuery();
                    }
                } catch (SqlException x) {
                    Console.Error.WriteLine(x);
                    throw;
                } finally {
                    cn.Close();
                }
            }
        }
    }
}
