/*
 * Checks DbTestingUtil.NukeMsSqlDatabase against a TdsListener. A database with a table is nuked
 * through a master connection and must end up as an empty file, and a closed port must raise a
 * SqlException. A module initializer gives the test run its own database folder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using DaldeLia.SqlServer;
using SqlServerStandIn;
using Xunit;

namespace MigratorFoo.Tests
{
    public class SqlServerTests
    {
        /// <summary>
        /// Runs once when the test assembly loads, so every StandInDatabases.PathOf call during the
        /// run resolves into one fresh temp folder.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnStandInFolder()
        {
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Directory.CreateTempSubdirectory("standin").FullName);
        }

        [Theory]
        [InlineData("nuked")]
        [InlineData("O'Nuked")]
        public void NukeDropsAndRecreatesTheDatabase(string name)
        {
            using (var listener = new TdsListener(0))
            using (var connection = new StandInConnection { ConnectionString = "Initial Catalog=" + name })
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "create table [Thing] (Id INT not null)";
                    command.ExecuteNonQuery();
                }
                connection.Close();

                DbTestingUtil.NukeMsSqlDatabase(name, "Data Source=127.0.0.1," + listener.Port + ";Initial Catalog=master;User ID=sa;Password=x");

                Assert.Equal(0, new FileInfo(StandInDatabases.PathOf(name)).Length);
            }
        }

        [Fact]
        public void NukeSurfacesAnUnreachableMaster()
        {
            var port = new TdsListener(0);
            // Disposing the listener frees its port so the connection fails; Connect Timeout=2
            // keeps the failure quick.
            port.Dispose();
            Assert.Throws<SqlException>(() => DbTestingUtil.NukeMsSqlDatabase("nuked", "Data Source=127.0.0.1," + port.Port + ";Initial Catalog=master;User ID=sa;Password=x;Connect Timeout=2"));
        }
    }
}
