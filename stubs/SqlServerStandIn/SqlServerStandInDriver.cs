// Stands in for Microsoft SQL Server on NHibernate's side: a driver for connection.driver_class whose
// connections open the SQLite file named by Initial Catalog in an ordinary SQL Server connection string.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using NHibernate.Driver;

namespace SqlServerStandIn
{
    public class SqlServerStandInDriver : DriverBase
    {
        public override bool UseNamedPrefixInSql
        {
            get { return true; }
        }

        public override bool UseNamedPrefixInParameter
        {
            get { return true; }
        }

        public override string NamedPrefix
        {
            get { return "@"; }
        }

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new StandInCommand();
        }
    }

    public class StandInConnection : SqliteConnection
    {
        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set
            {
                object catalog;
                // Unlike SqlConnection, this drops the User ID and Password and never checks them;
                // only Initial Catalog is kept, and it names the SQLite file.
                base.ConnectionString = new DbConnectionStringBuilder { ConnectionString = value }.TryGetValue("Initial Catalog", out catalog)
                    ? new SqliteConnectionStringBuilder { DataSource = StandInDatabases.PathOf((string)catalog), Pooling = false }.ToString()
                    : value;
            }
        }

        // Answers what NHibernate's MsSqlDataBaseSchema reads, with SQL Server's column names.
        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            string sql;
            switch (collectionName)
            {
                case "Tables":
                    // Catalog and schema come back null and are never matched, whereas SQL Server
                    // reports them and filters on them; the table name here matches regardless of
                    // case.
                    sql = "select null TABLE_CATALOG, null TABLE_SCHEMA, name TABLE_NAME, 'BASE TABLE' TABLE_TYPE from sqlite_master where type = 'table' and name = $table collate nocase";
                    break;
                case "Columns":
                    sql = "select $table TABLE_NAME, name COLUMN_NAME, type DATA_TYPE, case when \"notnull\" then 'NO' else 'YES' end IS_NULLABLE, null CHARACTER_MAXIMUM_LENGTH, null NUMERIC_PRECISION from pragma_table_info($table)";
                    break;
                case "Indexes":
                    sql = "select $table TABLE_NAME, name INDEX_NAME from pragma_index_list($table)";
                    break;
                case "IndexColumns":
                    sql = "select $table TABLE_NAME, $index INDEX_NAME, name COLUMN_NAME from pragma_index_info($index)";
                    break;
                case "ForeignKeys":
                    sql = "select distinct $table TABLE_NAME, id CONSTRAINT_NAME from pragma_foreign_key_list($table)";
                    break;
                default:
                    throw new NotSupportedException("The SQL Server stand-in has no schema collection " + collectionName);
            }

            using (var command = CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("$table", restrictionValues[2]);
                command.Parameters.AddWithValue("$index", restrictionValues.Length > 3 ? (object)restrictionValues[3] ?? DBNull.Value : DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    var table = new DataTable(collectionName);
                    table.Load(reader);
                    return table;
                }
            }
        }
    }

    public class StandInCommand : SqliteCommand
    {
        private static readonly Regex IfObjectIdIsNull = new Regex(@"^\s*if\s+object_id\('([^']*)'\)\s+is\s+null\s+begin(.*)end\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Runs the body of "if object_id('X') is null BEGIN ... END" only where no table X exists.
        public override int ExecuteNonQuery()
        {
            var match = IfObjectIdIsNull.Match(CommandText);
            if (match.Success)
            {
                if (Connection.GetSchema("Tables", new[] { null, null, match.Groups[1].Value }).Rows.Count > 0)
                {
                    return -1;
                }

                CommandText = match.Groups[2].Value;
            }

            return base.ExecuteNonQuery();
        }
    }
}
