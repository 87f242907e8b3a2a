/*
 * Console entry point that turns command-line arguments into one migration action. Main wraps
 * RunMigratorFoo, which parses arguments, sets log levels, finds or takes a config file, loads it,
 * builds the worker and dispatches on the target. The worker is held in a static field so the
 * failure paths in Main can dispose it. The process exit code is 0 on success and -1 for usage
 * errors, refused actions or exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;

namespace DaldeLia.Nhib.MigratorFoo.Console
{
    internal class Program
    {
        private static readonly ILog Log = LogManager.GetLogger("MigratorFoo");

        /// <summary>
        /// Set only by RunMigratorFoo; read by both failure handlers in Main so they can dispose
        /// it, and stays null if loading fails first.
        /// </summary>
        private static MigrationManagerWorker _worker;

        private static FileInfo FindFirstMigratorFooConfig()
        {
            // Searches only the current directory, not subdirectories; any *.migratorfoo file wins
            // over migratorfoo.xml, and null means neither exists.
            string s =Directory.GetFiles(".", "*.migratorfoo")
                .Concat(Directory.GetFiles(".", "migratorfoo.xml"))
                .FirstOrDefault();
            return s != null ? new FileInfo(s) : null;
        }

        private static MigrationConfiguration LoadMigrationConfig(CommandArgs inputs)
        {
            MigrationConfiguration config;

            try
            {
                config = MigrationConfiguration.Load(inputs.ConfigPath, inputs.BuildConfig);
            }
            catch (Exception e)
            {
                Log.Fatal(e);
                System.Console.WriteLine(Resources.Program_Main_ErrorLoadingConfig, e);
                // Rethrown so Main's catch reports the failure and returns -1.
                throw;
            }

            // Checked here so a missing assembly fails at startup with its path named.
            if (!File.Exists(config.DbConfigAssemblyPath))
            {
                Log.FatalFormat("DbConfigAssemblyPath does not exist: {0}", config.DbConfigAssemblyPath);
                //this is a fatal error, but let's let the error bubble up
                throw new FileNotFoundException("Database config assembly doesn't exist: " + config.DbConfigAssemblyPath);
            }

            return config;
        }

        private static int Main(string[] args)
        {
            // Covers exceptions outside the try below, such as those on other threads; it only
            // reports and disposes, and does not stop the process from ending.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                System.Console.Error.WriteLine(Resources.Program_Main_Unhandled_exception___See_error_messages);
                if (_worker != null)
                    _worker.Dispose();
                return;
            };
            try
            {
                return RunMigratorFoo(args);
            }
            catch (Exception e)
            {
                // Echoes every raw argument so a parsing mistake can be spotted in the error
                // output.
                System.Console.Error.WriteLine(@"Number of args: " + args.Length);
                foreach (var s in args)
                {
                    System.Console.Error.WriteLine(@"arg: " + s);
                }
                System.Console.Error.WriteLine(Resources.Program_Main_Unhandled_exception___See_error_messages);
                System.Console.Error.WriteLine(e.ToString());
                if (_worker != null)
                {
                    _worker.Dispose();
                    _worker = null;
                }

                return -1;
            }
        }

        private static int RunMigratorFoo(string[] args)
        {
            // Must run before ConfigureLogging, which overrides the levels this loads from the
            // application config.
            XmlConfigurator.Configure();

            CommandArgs inputs = CommandArgs.Parse(args);
            ConfigureLogging(inputs);

            // Without /c, a config file in the current directory is used; with none found, usage
            // is printed and -1 returned before anything is loaded.
            if (string.IsNullOrWhiteSpace(inputs.ConfigPath))
            {
                var file = FindFirstMigratorFooConfig();
                if (file == null || !file.Exists)
                {
                    Log.Debug("No config found?");
                    System.Console.WriteLine(CommandArgs.Usage);
                    return -1;
                }
                Log.DebugFormat("Found migratorfoo configuration file: {0}", file.FullName);
                System.Console.WriteLine(Resources.Program_Main_UsingConfigFile_0_, file.FullName);
                inputs.ConfigPath = file.FullName;
            }

            MigrationConfiguration defaultConfig = LoadMigrationConfig(inputs);

            PrintConfig(defaultConfig);

            _worker = new MigrationManagerWorker(defaultConfig);

            if (!string.IsNullOrWhiteSpace(inputs.ConfigName))
            {
                // ConfigName is already lowercased by CommandArgs.Parse.
                _worker.SetActiveDbConfig(inputs.ConfigName);
            }

            return RunTarget(inputs, _worker);
        }

        private static void ConfigureLogging(CommandArgs inputs)
        {
            var repos = LogManager.GetAllRepositories();
            foreach (var repo in repos)
            {
                // Debug with /verbose, otherwise Info, applied to each repository and each of its
                // existing loggers.
                var threshold = inputs.Verbose ? log4net.Core.Level.Debug : log4net.Core.Level.Info;
                repo.Threshold = threshold;
                foreach (var logger in repo.GetCurrentLoggers())
                {
                    ((log4net.Repository.Hierarchy.Logger)logger).Level = threshold;
                }
            }
        }

        private static void PrintConfig(MigrationConfiguration defaultConfig)
        {
            Log.DebugFormat("Assembly Path: {0}, exists: {1}", defaultConfig.DbConfigAssemblyPath, File.Exists(defaultConfig.DbConfigAssemblyPath) ? "true" : "false");
            Log.DebugFormat("Down Scripts Path: {0}", defaultConfig.DownScriptsDirectory);
            Log.DebugFormat("Up Scripts Path: {0}", defaultConfig.UpScriptsDirectory);
            Log.DebugFormat("Schema Table Name: {0}", defaultConfig.SchemaVersionTableName);
        }

        private static int RunTarget(CommandArgs inputs, MigrationManagerWorker manager)
        {
            // Target is lowercased and has any "=version" split off, so "/t:apply=5" arrives as
            // "apply" with Version 5; "apply=abc" keeps its suffix and falls to default. A missing
            // target is null and also reaches default.
            switch (inputs.Target)
            {
                case CommandArgs.TargetCommands.Generate:
                    return RunGen(manager);
                case CommandArgs.TargetCommands.Regen:
                    RunReGen(manager, inputs);
                    break;
                case CommandArgs.TargetCommands.RemovePending:
                    manager.RemovePendingMigrations();
                    break;
                case CommandArgs.TargetCommands.Apply:
                    // Version is ulong.MaxValue when no number was given; an explicit "apply=0" is
                    // also treated as apply everything.
                    if (inputs.Version != 0)
                        manager.Apply(inputs.Version, false);
                    else
                        manager.Apply(ulong.MaxValue, false);
                    break;
                case CommandArgs.TargetCommands.ApplyAll:
                    manager.ApplyAll();
                    break;
                case CommandArgs.TargetCommands.Rollback:
                    // ulong.MaxValue means no version was given, so rollback behaves like undo;
                    // "rollback=3" rolls back to 3.
                    if (inputs.Version != ulong.MaxValue)
                        manager.Rollback(inputs.Version);
                    else
                        manager.Undo();
                    break;
                case CommandArgs.TargetCommands.Reset:
                    manager.Reset();
                    break;
                case CommandArgs.TargetCommands.ListDbConfigs:
                    System.Console.WriteLine();
                    System.Console.WriteLine(Resources.List_DBConfigNames_Header);
                    manager.DbConfigNames.ToList().ForEach(System.Console.WriteLine);
                    System.Console.WriteLine();
                    break;
                case CommandArgs.TargetCommands.Undo:
                    manager.Undo();
                    break;
                case CommandArgs.TargetCommands.Nuke:
                    RunNuke(inputs, manager);
                    break;
                default:
                    // Unknown or missing targets print usage and return -1, which is the only
                    // non-zero result here apart from generate.
                    System.Console.WriteLine(Resources.Program_Main_NoMigrationTargetSelected + CommandArgs.Usage);
                    return -1;
            }
            return 0;
        }

        private static void RunNuke(CommandArgs inputs, MigrationManagerWorker manager)
        {
            // /force skips the prompt; the master connection string may still be null if /m was
            // not given.
            if (inputs.Force)
            {
                manager.Nuke(inputs.MasterConnectionString);
            }
            else
            {
                System.Console.Write(Resources.ConfirmNuke);

                // End of input counts as "N"; only an answer starting with Y or y proceeds.
                string input = (System.Console.ReadLine() ?? "N").ToUpperInvariant();

                if (input.StartsWith("Y"))
                    manager.Nuke(inputs.MasterConnectionString);
            }
        }

        private static int RunGen(MigrationManagerWorker manager)
        {
            // Generate is refused while migrations are pending; regen is the target that replaces
            // them.
            if (manager.HasPendingMigrations)
            {
                System.Console.Error.WriteLine("You have pending migrations, remove them.");
                return -1;
            }
            manager.Generate(false);
            return 0;
        }

        private static void RunReGen(MigrationManagerWorker manager, CommandArgs inputs)
        {
            // With pending migrations and no /force the user must confirm; any other answer does
            // nothing and RunTarget still returns 0.
            if (manager.HasPendingMigrations && !inputs.Force)
            {
                System.Console.WriteLine(Resources.Program_RunReGen_You_have_pending_migrations__delete_them___Y_N_);
                if ((System.Console.ReadLine() ?? "").ToUpperInvariant().StartsWith("Y"))
                    manager.Generate(true);
            }
            else
                manager.Generate(true);
        }
    }
}
