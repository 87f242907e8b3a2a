/*
 * Runs the MigratorFoo console as a child dotnet process in a temp folder made for each test. That
 * folder holds migratorfoo.xml, the Up and Down script folders, and a db folder that
 * SQLSERVER_STANDIN_DIR points at. Run returns stdout and stderr together and fails the test when
 * the exit code is not the expected one. Script and ScriptTables write paired up and down scripts,
 * and Query, Example and Tables read the SQLite files the runs leave behind. A few tests call
 * MigrationManagerWorker in-process instead, using TailConfigurations, whose port a test sets
 * before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DaldeLia.Nhib.MigratorFoo;
using DaldeLia.Nhib.MigratorFoo.Console;
using Microsoft.Data.Sqlite;
using Configuration = NHibernate.Cfg.Configuration;
using SqlServerStandIn;
using Xunit;

namespace MigratorFoo.Tests
{
    [DbConfigurationFixture]
    public class TailConfigurations
    {
        /// <summary>
        /// Static so a test can copy a listener's port here before the worker reads Tail; the
        /// getter reads it on every call, and it is zero until set.
        /// </summary>
        public static int Port;

        [DbConfiguration(isDefault: true)]
        public static Configuration Tail
        {
            get
            {
                return new Configuration().SetProperty("dialect", "NHibernate.Dialect.MsSql2008Dialect")
                    .SetProperty("connection.driver_class", typeof(SqlServerStandInDriver).AssemblyQualifiedName)
                    .SetProperty("connection.connection_string", "Data Source=127.0.0.1," + Port + ";Initial Catalog=MigratorFooTail");
            }
        }
    }

    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// Script versions in the tool's naming form; ScriptTables uses the last character as the
        /// table number, so V1 creates T1.
        /// </summary>
        private const string V1 = "20200101_000000_00001", V2 = "20200101_000000_00002", V3 = "20200101_000000_00003";
        /// <summary>
        /// Test output folder; the tool, the example assembly and the SqlServerStandIn helper are
        /// all found by rewriting this path, so it must contain /tests/ and
        /// tests/MigratorFoo.Tests.
        /// </summary>
        private static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own scripts and
        /// databases.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("migratorfoo").FullName;
        private readonly string _db;
        private Process _standIn;
        /// <summary>
        /// Set by a test before Run to pass LC_ALL to the child; null leaves the inherited
        /// environment.
        /// </summary>
        private string _locale;

        public ConsoleTests()
        {
            _db = Path.Combine(_folder, "db");
            // {config} is left for the tool to fill in; the missing-assembly test shows
            // /buildConfig:gone turning it into /bin/gone/.
            var assembly = Bin.Substring(0, Bin.IndexOf("/tests/")) + "/example/bin/{config}/Example.dll";
            WriteConfig(_folder, assembly);
        }

        public void Dispose()
        {
            // The helper process is killed and waited for before the folder under it is deleted.
            _standIn?.Kill();
            _standIn?.WaitForExit();
            Directory.Delete(_folder, true);
        }

        private static void WriteConfig(string folder, string assembly)
        {
            // ./Up and ./Down resolve against the config file's folder; ConfigIsFoundByPath runs
            // from another folder and still finds the script in this one.
            File.WriteAllText(Path.Combine(folder, "migratorfoo.xml"), "<MigrationConfiguration><DbConfigAssemblyPath>" + assembly
                + "</DbConfigAssemblyPath><UpScriptsDirectory>./Up</UpScriptsDirectory><DownScriptsDirectory>./Down</DownScriptsDirectory></MigrationConfiguration>");
        }

        private Process Start(string dll, string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            args.ToList().ForEach(start.ArgumentList.Add);
            // Database names then map to SQLite files under _db, which Example and Tables read.
            start.Environment["SQLSERVER_STANDIN_DIR"] = _db;
            if (_locale != null)
            {
                start.Environment["LC_ALL"] = _locale;
            }

            return Process.Start(start);
        }

        private string Run(int expectedCode, string input, string folder, params string[] args)
        {
            // MigratorFoo.dll is found by swapping tests/MigratorFoo.Tests for 005_Source/src in
            // Bin.
            using (var process = Start(Bin.Replace("tests/MigratorFoo.Tests", "005_Source/src") + "MigratorFoo.dll", folder, args))
            {
                // Input is written and the stream closed before reading, so a prompt such as
                // regen's y/n gets its answer and then end of input.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Stderr is read asynchronously while stdout is read to the end, so a child that
                // fills one pipe cannot stall on the other.
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                // The combined output is the failure message, showing what the tool printed when
                // the exit code is wrong.
                Assert.True(expectedCode == process.ExitCode, output);
                return output;
            }
        }

        private string Run(params string[] args)
        {
            // Expects exit code 0 and gives no input, running from the test's own folder.
            return Run(0, "", _folder, args);
        }

        /// <summary>
        /// Up scripts may sit in a subfolder, while Down scripts always go straight into Down; both
        /// are named version.sql.
        /// </summary>
        private void Script(string version, string up, string down, string subFolder = "")
        {
            Directory.CreateDirectory(Path.Combine(_folder, "Up", subFolder));
            Directory.CreateDirectory(Path.Combine(_folder, "Down"));
            File.WriteAllText(Path.Combine(_folder, "Up", subFolder, version + ".sql"), up);
            File.WriteAllText(Path.Combine(_folder, "Down", version + ".sql"), down);
        }

        private void ScriptTables(params string[] versions)
        {
            foreach (var version in versions)
            {
                // version[^1] is the last character, so V3 gives create table [T3] (x int); with
                // drop table [T3]; as its down script.
                Script(version, "create table [T" + version[^1] + "] (x int);", "drop table [T" + version[^1] + "];");
            }
        }

        private static List<string> Query(string file, string sql)
        {
            // Pooling=False means the SQLite file is not held open after each query.
            using (var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first column is kept, as text, so an integer 1 comes back as
                        // "1".
                        rows.Add(Convert.ToString(reader[0]));
                    }
                }

                return rows;
            }
        }

        private List<string> Example(string sql)
        {
            return Query(Path.Combine(_db, "MigratorFooExample.db"), sql);
        }

        private List<string> Tables(string database = "MigratorFooExample")
        {
            // Leaves out the tool's SchemaVersion table and sorts by name, so results compare
            // directly with ordered arrays.
            return Query(Path.Combine(_db, database + ".db"), "select name from sqlite_master where type = 'table' and name <> 'SchemaVersion' order by name");
        }

        private string[] Scripts(string folder)
        {
            return Directory.GetFiles(Path.Combine(_folder, folder)).Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        [Fact]
        public void UsageForHelpNoConfigAndUnknownTarget()
        {
            // Error and usage exits return 255; /h prints usage even from an empty folder with no
            // config.
            Assert.Contains(CommandArgs.Usage, Run(255, "", Directory.CreateTempSubdirectory().FullName, "/h"));
            Assert.Contains("No migration target selected" + CommandArgs.Usage, Run(255, "", _folder, "/t:bogus"));
        }

        [Fact]
        public void ConfigIsFoundByPathWithItsRelativeFoldersOrFailsOnAMissingAssembly()
        {
            var elsewhere = Directory.CreateTempSubdirectory().FullName;
            Run(0, "", elsewhere, "/c:" + _folder + "/migratorfoo.xml", "/t:generate");
            Assert.Single(Scripts("Up"));
            // The config in the other folder names an assembly that does not exist, so the target
            // fails before doing anything.
            WriteConfig(elsewhere, "./bin/{config}/Missing.dll");
            var missing = Run(255, "", elsewhere, "/t:list-dbconfigs", "/buildConfig:gone");
            Assert.Contains("Database config assembly doesn't exist", missing);
            Assert.Contains("/bin/gone/Missing.dll", missing);
        }

        [Fact]
        public void ListsConfigurationsAndPicksOneByName()
        {
            // Configuration names print one per line, Example then Other.
            Assert.Contains("\nExample\nOther\n", Run("/t:list-dbconfigs"));
            ScriptTables(V1);
            // /n:OTHER selects Other regardless of case, and its scripts land in MigratorFooOther.
            Run("/n:OTHER", "/t:apply");
            Assert.Equal(new[] { "T1" }, Tables("MigratorFooOther"));
            Assert.Contains("Unknown dbConfigName key", Run(255, "", _folder, "/n:nope", "/t:apply"));
        }

        [Fact]
        public void GenerateWritesScriptsForChangesOnlyAndNotWhilePending()
        {
            Run("/t:generate");
            // generate compares the example mapping with the empty database: the up script creates
            // Shop and the down script only drops it.
            Assert.Contains("create table [Shop]", File.ReadAllText(Directory.GetFiles(_folder + "/Up")[0]));
            Assert.Equal("drop table [Shop];", File.ReadAllText(Directory.GetFiles(_folder + "/Down")[0]).Trim());
            // A second generate is refused while the first script is still unapplied.
            Assert.Contains("You have pending migrations", Run(255, "", _folder, "/t:generate"));
            Run("/t:apply");
            Assert.Contains("No database migration changes found.", Run("/t:generate"));
            Assert.Single(Scripts("Up"));
            Assert.Equal(new[] { "Shop" }, Tables());
        }

        [Fact]
        public void DatesAreWrittenInOneFormatWhateverTheCulture()
        {
            // Thai culture's default calendar does not use Gregorian years, so a prefix equal to
            // the UTC year shows that the script name and SchemaVersion.createdat ignore the
            // culture.
            _locale = "th_TH.UTF-8";
            Run("/t:generate");
            var year = DateTime.UtcNow.Year.ToString();
            Assert.StartsWith(year, Scripts("Up").Single());
            Assert.StartsWith(year, Example("select createdat from SchemaVersion").Single());
        }

        [Fact]
        public void RegenReplacesPendingScriptsWhenConfirmedOrForced()
        {
            ScriptTables(V1);
            // Answering n keeps the pending V1 script; y replaces it with a generated one under a
            // new version, and /force replaces it again without asking.
            Run(0, "n\n", _folder, "/t:regen");
            Assert.Equal(new[] { V1 }, Scripts("Up"));
            Run(0, "y\n", _folder, "/t:regen");
            var generated = Scripts("Down");
            Assert.DoesNotContain(V1, generated);
            Run("/t:regen", "/force");
            Assert.NotEqual(generated, Scripts("Down"));
            Assert.Single(Scripts("Down"));
        }

        [Fact]
        public void ApplyRunsScriptsInVersionOrderUpToAVersionAndRemovePendingDeletesTheRest()
        {
            // V2 has two batches separated by GO and an empty down script; it alters T1, which V1
            // creates, so the scripts must run in version order.
            Script(V2, "alter table [T1] add y varchar(9);\nGO\ninsert into [T1] values (1, 'GOLD');", "");
            ScriptTables(V1, V3);
            // The target is V2 with its underscores dropped, so V1 and V2 run but V3 does not, and
            // SchemaVersion holds 0 plus those two.
            Run("/t:apply=2020010100000000002");
            Assert.Equal(new[] { "T1" }, Tables());
            Assert.Equal(new[] { "GOLD" }, Example("select y from T1"));
            Assert.Equal(new[] { "0", V1, V2 }, Example("select version from SchemaVersion order by version"));
            // remove-pending deletes the one unapplied script, V3, leaving V1 and V2.
            Run("/t:remove-pending");
            Assert.Equal(new[] { V1, V2 }, Scripts("Down").OrderBy(v => v));
        }

        [Fact]
        public void ApplyAllTakesScriptsInSubFolders()
        {
            // A script under Up/legacy is skipped by apply and run only by apply-all.
            Script(V1, "create table [Legacy] (x int);", "", "legacy");
            Run("/t:apply");
            Assert.Empty(Tables());
            Run("/t:apply-all");
            Assert.Equal(new[] { "Legacy" }, Tables());
        }

        [Fact]
        public void UndoRollbackAndResetRunDownScripts()
        {
            ScriptTables(V1, V2, V3);
            // V1 is rewritten to insert a row as well, so reset's re-run can be checked by finding
            // x = 1.
            Script(V1, "create table [T1] (x int); insert into [T1] values (1);", "drop table [T1];");
            // With nothing applied yet, undo reports nothing to undo and still exits 0.
            Assert.Contains("nothing to undo", Run("/t:undo"));
            Run("/t:apply");
            // undo reverts only the last applied version, V3.
            Run("/t:undo");
            Assert.Equal(new[] { "T1", "T2" }, Tables());
            Run("/t:apply");
            // Rolling back to V1 runs the down scripts above it, leaving T1.
            Run("/t:rollback=2020010100000000001");
            Assert.Equal(new[] { "T1" }, Tables());
            Run("/t:apply");
            // A row inserted straight into the file must be gone after reset, which runs the down
            // scripts and then the up scripts again.
            Example("insert into [T1] values (2)");
            Run("/t:reset");
            Assert.Equal(new[] { "T1", "T2", "T3" }, Tables());
            Assert.Equal(new[] { "1" }, Example("select x from T1"));
            // V4 adds an index and has an empty down script; reset still leaves exactly T1 to T3
            // afterwards.
            Script("20200101_000000_00004", "create index [IX_T1] on [T1] (x);", "");
            Run("/t:apply");
            Run("/t:reset");
            Assert.Equal(new[] { "T1", "T2", "T3" }, Tables());
            // rollback=0 goes back to before V1 and drops every table.
            Run("/t:rollback=0");
            Assert.Empty(Tables());
        }

        [Fact]
        public void OrphanedScriptsAreRefused()
        {
            ScriptTables(V1, V3);
            Run("/t:apply");
            ScriptTables(V2);
            // V2 sorts below the applied V3, so apply refuses it as orphaned and changes nothing.
            Assert.Contains("Cannot apply when you have orphaned scripts", Run("/t:apply"));
            Assert.Equal(new[] { "T1", "T3" }, Tables());
            File.Delete(Path.Combine(_folder, "Up", V2 + ".sql"));
            // V2's down file remains without its up file, and a later script is added; rollback
            // then reports orphaned versions and leaves the tables untouched.
            Script("20300101_000000_00000", "", "");
            Assert.Contains("Orphaned script versions detected", Run("/t:rollback=2020010100000000001"));
            Assert.Equal(new[] { "T1", "T3" }, Tables());
        }

        [Fact]
        public void NukeRecreatesTheDatabaseThenAppliesAll()
        {
            // Starts the SqlServerStandIn helper with a port argument and blocks until it prints
            // its first line.
            _standIn = Start(Bin.Replace("tests/MigratorFoo.Tests", "stubs/SqlServerStandIn") + "SqlServerStandIn.dll", _folder, "14330");
            _standIn.StandardOutput.ReadLine();
            ScriptTables(V1);
            // Three nuke forms are tried: forced with no master string, forced with an explicit /m
            // master connection, and unforced with y on input. Each must drop Junk and leave only
            // T1.
            foreach (var nuke in new[] { new[] { "/force" }, new[] { "/m:Data Source=127.0.0.1,14330;Initial Catalog=master;User ID=sa;Password=x", "/force" }, new string[0] })
            {
                Run("/t:apply");
                Example("create table Junk (x int)");
                Run(0, "y\n", _folder, nuke.Append("/t:nuke").ToArray());
                Assert.Equal(new[] { "T1" }, Tables());
            }
        }

        [Fact]
        public void NukeTakesTheCatalogThatEndsTheConnectionStringAndNamesFromTheProperty()
        {
            // The configuration ends in Initial Catalog=MigratorFooTail, so that file is the
            // database the nuke must recreate.
            var database = StandInDatabases.PathOf("MigratorFooTail");
            using (var listener = new TdsListener(0))
            {
                // The listener's port must be in place before the worker reads the Tail
                // configuration.
                TailConfigurations.Port = listener.Port;
                ScriptTables(V1);
                // Junk is created straight in the file first, so its absence afterwards shows the
                // nuke ran.
                Query(database, "create table Junk (x int)");
                using (var worker = new MigrationManagerWorker(new MigrationConfiguration { DbConfigAssemblyPath = typeof(TailConfigurations).Assembly.Location, UpScriptsDirectory = _folder + "/Up", DownScriptsDirectory = _folder + "/Down" }))
                {
                    Assert.Equal(new[] { "Tail" }, worker.DbConfigNames);
                    // Nuke runs in-process; the tables are checked only after the worker and the
                    // listener are disposed.
                    worker.Nuke(null);
                }
            }

            Assert.Equal(new[] { "T1" }, Query(database, "select name from sqlite_master where type = 'table' and name <> 'SchemaVersion'"));
        }

        [Fact]
        public void VerboseLogsDebugMessages()
        {
            Assert.DoesNotContain("DEBUG", Run("/t:list-dbconfigs"));
            Assert.Contains("DEBUG Assembly Path:", Run("/t:list-dbconfigs", "/verbose"));
        }

        [Fact]
        public void CreateAppliesTheGeneratedScriptAtOnce()
        {
            using (var worker = new MigrationManagerWorker(MigrationConfiguration.Load(_folder + "/migratorfoo.xml")))
            {
                // Create writes the generated script and applies it in the same call, so Shop
                // exists without a separate apply.
                worker.Create();
            }

            Assert.Contains("Shop", Query(StandInDatabases.PathOf("MigratorFooExample"), "select name from sqlite_master"));
        }

        [Fact]
        public void CommandArgsKeepThePathAndSplitTheVersion()
        {
            // The target is lower-cased and its =version part parsed into a ulong, while the /c
            // path keeps its case and slashes.
            var inputs = CommandArgs.Parse(new[] { "/c:/Tmp/My.xml", "/t:Apply=2020010100000000002", "/n:Other", "/force" });
            Assert.Equal("/Tmp/My.xml", inputs.ConfigPath);
            Assert.Equal("apply", inputs.Target);
            Assert.Equal(2020010100000000002UL, inputs.Version);
            Assert.True(inputs.Force && !inputs.Verbose);
        }

        [Fact]
        public void InverterUndoesCreatesAndAdditionsOnly()
        {
            var inverter = new SimpleMigrationInverter();
            // Only create table and alter table add, whether of a constraint or a column, get an
            // inverse. Newlines inside the command are accepted, and alter column or create index
            // give an empty string.
            Assert.Equal("drop table [Shop];" + Environment.NewLine, inverter.InvertCommand("create table [Shop] (Id INT not null)"));
            Assert.Equal("alter table [Shop] drop constraint FK_A;" + Environment.NewLine, inverter.InvertCommand("alter table [Shop] \n add constraint FK_A foreign key (A) references [B]"));
            Assert.Equal("alter table [Shop] drop column Zone;" + Environment.NewLine, inverter.InvertCommand("alter table [Shop] \n add Zone NVARCHAR(255) null"));
            Assert.Equal("", inverter.InvertCommand("alter table [Shop] alter column Zone NVARCHAR(10)"));
            Assert.Equal("", inverter.InvertCommand("create index IX_Name on [Shop] (Name)"));
        }
    }
}
