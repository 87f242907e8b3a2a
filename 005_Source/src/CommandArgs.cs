using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Nhib.MigratorFoo.Console
{
    /// <summary>
    /// casing is important!
    /// </summary>
    public class CommandArgs
    {
        //drop public for now, only used from main
        private const string BuildConfigCommand = "buildconfig";

        //drop public for now, only used from main
        private const string ConfigNameCommand = "n";

        //drop public for now, only used from main
        private const string ConfigPathCommand = "c";

        //drop public for now, only used from main
        private const string MasterConnectionStringCommand = "m";

        //drop public for now, only used from main
        private const string PretendCommand = "pretend";

        //drop public for now, only used from main
        private const string TargetCommand = "t";

        //drop public for now, only used from main
        private const string VerboseCommand = "verbose";

        //drop public for now, only used from main
        private const string ForceCommand = "force";

        /// <summary>
        /// Parse reads only the exact keys c, t, n, m, buildconfig, pretend, verbose and force.
        /// "/h" is not read; it shows this text only because no target or config leads to Usage.
        /// </summary>
        public static string Usage
        {
            get
            {
                return string.Concat(
                    "\n",
                    "/h Help (this)\n",
                    "/c[onfig]:[path to migratorFoo config file]\n",
                    "/t[arget]:generate -- generates scripts based on the last applied db schema\n",
                    "/t[arget]:regen -- deletes any scripts not already applied, and then runs generate\n",
                    "/t[arget]:apply[=version] -- applies all scripts not already applied, or to a specific version\n",
                    "/t[arget]:apply-all -- applies all scripts not already applied, including any legacy scripts in sub dirs\n",
                    "/t[arget]:undo -- rolls back to the previous version\n",
                    "/t[arget]:rollback[=version] -- rolls back to the previous version (same as 'undo'), or to a specific version\n",
                    "/t[arget]:reset -- rolls back to 0, then runs apply\n",
                    "/t[arget]:remove-pending -- removes any pending migrations\n",
                    "/t[arget]:list-dbconfigs -- list the known db configs to run migrations against\n",
                    "/t[arget]:nuke -- drops the entire database and recreates it using apply-all\n",
                    "/n[ame]:[dbconfig name] -- runs against a specific db config; runs agianst the default (or first config) if not specified\n",
                    "/m[aster]:[master connection string] -- if nuking/dropping db, provide a full master connection string (not a config name)\n",
                    "/verbose -- turns on verbose\n",
                    "/force -- assumes YES to any prompts\n"
                    );
            }
        }

        public string BuildConfig { get; private set; }
        public string ConfigName { get; private set; }
        /// <summary>
        /// Set from outside when Program finds a config file by searching the working folder.
        /// </summary>
        public string ConfigPath { get; set; }
        public string MasterConnectionString { get; private set; }
        public bool Pretend { get; private set; }
        public string Target { get; private set; }
        public bool Verbose { get; private set; }
        /// <summary>
        /// ulong.MaxValue means no version was given. RunTarget reads it as "latest" for apply and
        /// as "undo" for rollback.
        /// </summary>
        public ulong Version { get; private set; }
        public bool Force { get; set; }

        public static CommandArgs Parse(string[] args)
        {
            // Keys are lowercased, so "/buildConfig:gone" is read as buildconfig. Values keep
            // their case here, which leaves ConfigPath and the master connection string unchanged.
            // Only target, name and build config are lowered below.
            IDictionary<string, string> commandArgs = ParseCommandArgs(args, '/', ':', true, false);

            var inputs = new CommandArgs
            {
                ConfigPath = commandArgs.FirstOrDefault(x => x.Key == ConfigPathCommand).Value,
                Target = ToLower(commandArgs.FirstOrDefault(x => x.Key == TargetCommand).Value),
                Pretend = commandArgs.ContainsKey(PretendCommand),
                ConfigName = ToLower(commandArgs.FirstOrDefault(x => x.Key == ConfigNameCommand).Value),
                MasterConnectionString = commandArgs.FirstOrDefault(x => x.Key == MasterConnectionStringCommand).Value,
                BuildConfig = ToLower(commandArgs.FirstOrDefault(x => x.Key == BuildConfigCommand).Value),
                Verbose = commandArgs.Any(x => x.Key == VerboseCommand),
                Force = commandArgs.Any(x => x.Key == ForceCommand),
                Version = ulong.MaxValue,
            };

            if (!string.IsNullOrWhiteSpace(inputs.Target))
            {
                // "apply=2020010100000000002" becomes Target "apply" and Version
                // 2020010100000000002. If the part after '=' is not a ulong, or there is more than
                // one '=', Target keeps the whole text and matches no target.
                var parts = inputs.Target.Split('=');
                ulong version;
                if (parts.Length == 2 && ulong.TryParse(parts[1], out version))
                {
                    inputs.Version = version;
                    inputs.Target = parts[0];
                }
            }

            return inputs;
        }

        /// <summary>
        /// Parses Windows/VMS/DOD-Style Command Line Arguments
        /// </summary>
        /// <param name="args">args from program main</param>
        /// <param name="prefix">prefix that denotes the start of a "command": [/], [-], etc.</param>
        /// <param name="equalSymbol">symbool that denotes the start of an "argValue": [=], [:], [ ]</param>
        /// <param name="commandsToLowerInvariant">lowercase the "commands" in the commandArgs (left side of the =)</param>
        /// <param name="valuesToLowerInvariant">lowercase the "argValues" in the commandArgs (right side of the =)</param>
        public static IDictionary<string, string> ParseCommandArgs(string[] args, char prefix = '/', char equalSymbol = '=',
                                                                   bool commandsToLowerInvariant = true, bool valuesToLowerInvariant = false)
        {
            // Arguments without the prefix are dropped. Splitting into at most two parts keeps
            // later separators in the value, so "/c:C:\x.xml" gives "C:\x.xml".
            return args
                .Where(s => s.StartsWith(prefix.ToString()))
                .Select(s => s.Substring(1).Split(new[] { equalSymbol }, 2))
                .Where(x =>
                {
                    switch (x.Length)
                    {
                        case 1:
                        case 2:
                            return true;
                        default:
                            return false;
                    }
                })
                .ToDictionary(x => commandsToLowerInvariant ? x[0].ToLowerInvariant() : x[0],
                              x => valuesToLowerInvariant
                                       ? x.Length == 2 ? x[1].ToLowerInvariant() : string.Empty
                                       : x.Length == 2 ? x[1] : string.Empty);
        }

        /// <summary>
        /// helper for null strings
        /// </summary>
        private static string ToLower(string p)
        {
            // Null passes through, so absent options stay null for the IsNullOrWhiteSpace checks.
            return p == null ? null : p.ToLower();
        }

        /// <summary>
        /// These must stay lowercase, because they are compared with the lowercased Target.
        /// </summary>
        public struct TargetCommands
        {
            public const string Apply = "apply";
            public const string ApplyAll = "apply-all";
            public const string Generate = "generate";
            public const string ListDbConfigs = "list-dbconfigs";
            public const string Nuke = "nuke";
            public const string Regen = "regen";
            public const string Reset = "reset";
            public const string Rollback = "rollback";
            public const string Undo = "undo";
            public const string RemovePending = "remove-pending";
        }
    }
}
