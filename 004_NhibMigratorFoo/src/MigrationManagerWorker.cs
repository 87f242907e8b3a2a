/*
 * Applies, rolls back, generates and deletes versioned SQL migration scripts against the database
 * described by an NHibernate configuration, and records applied versions in a schema-version
 * table. Scripts sit in separate up and down folders and are paired by file name, whose digit
 * groups parse into a sortable 64-bit version. Database access goes through one lazily built
 * session factory tied to the active configuration, which is picked from the reflected
 * configurations and can be switched, dropping the cached factory. Each script runs in one
 * transaction together with its version insert or delete, and the class derives from
 * MarshalByRefObject so it can be called through a proxy from another application domain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DaldeLia.SqlServer;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Context;
using Environment = System.Environment;

namespace DaldeLia.Nhib.MigratorFoo
{
    public class MigrationManagerWorker : MarshalByRefObject, IDisposable
    {
        #region Services
        /// <summary>
        /// Gives 19 digits once the underscores are dropped (8 + 6 + 5), which matches the 19-digit
        /// width ParseVersion pads to and the offsets PrettyPrintVersion slices.
        /// </summary>
        private const string VersionFormat = "yyyyMMdd_HHmmss_fffff";

        private readonly ILog _logger;

        /// <summary>
        /// Null until ActiveDbConfig first resolves it or SetActiveDbConfig replaces it.
        /// </summary>
        private Configuration _activeDbConfig;

        /// <summary>
        /// Filled once by the reflector on first access to DbConfigs and kept for the worker's
        /// lifetime.
        /// </summary>
        private IEnumerable<DbConfiguration> _dbConfigs;

        /// <summary>
        /// Built on first access from ActiveDbConfig; DestroySessionFactory closes it and resets it
        /// to null so the next access rebuilds it from the then-active configuration.
        /// </summary>
        private ISessionFactory _sessionFactory;

        public MigrationManagerWorker(
            MigrationConfiguration configuration)
        {
            this.Configuration = configuration;
            this.DbConfigurationReflector = new DbConfigurationReflector(this.Configuration.DbConfigAssemblyPath);
            // Reading ActiveDbConfig here already loads the reflected configurations, so
            // construction throws InvalidOperationException when the configuration assembly yields
            // none.
            this.Generator = new MigrationGenerator
            {
                Config = this.ActiveDbConfig,
                MigrationInverter = new SimpleMigrationInverter()
            };

            _logger = LogManager.GetLogger("MigratorFoo");
        }
        #endregion

        #region Properties

        /// <summary>
        /// Creates the version table with its seed row '0' if missing, so a fresh database reports
        /// a single 0 rather than nothing; the values come from a list already loaded by
        /// query.List(), so enumerating them after the session closes still works.
        /// </summary>
        public IEnumerable<ulong> AllAppliedVersions
        {
            get
            {
                using (var session = this.SessionFactory.OpenSession())
                {
                    this.EnsureSchemaVersionTable(session);
                    var ret = this.GetAllAppliedVersions(session);
                    session.Close();
                    
                    return ret;
                }
            }
        }

        public MigrationConfiguration Configuration { get; private set; }

        public string[] DbConfigNames
        {
            get
            {
                return this.DbConfigs.Select(x => x.Name).ToArray();
            }
        }

        /// <summary>
        /// True when either script folder holds a .sql file whose parsed version is above the last
        /// applied one; the folders are created first so Directory.GetFiles does not fail on a
        /// missing path.
        /// </summary>
        public bool HasPendingMigrations
        {
            get
            {
                this.EnsureFolders();
                var pendingMigrations = this.GetPendingMigrations();
                return pendingMigrations.Count() > 0;
            }
        }

        /// <summary>
        /// Opens its own session; the seed row from EnsureSchemaVersionTable guarantees at least
        /// one row, so GetLastAppliedVersion's First() yields 0 on a fresh database instead of
        /// throwing.
        /// </summary>
        public ulong LastAppliedVersion
        {
            get
            {
                using (var session = this.SessionFactory.OpenSession())
                {
                    this.EnsureSchemaVersionTable(session);
                    var ret = this.GetLastAppliedVersion(session);
                    
                    session.Close();
                    return ret;
                }
            }
        }

        private Configuration ActiveDbConfig
        {
            get
            {
                if (this._activeDbConfig == null)
                {
                    if (DbConfigs.Count() == 0)
                    {
                        throw new InvalidOperationException("No IDbConfigRelfector set, can't generate a db config.  This is probably because there is no NHibernate configuration in the migration project.");
                    }

                    // A configuration flagged IsDefault wins; otherwise the first reflected one is
                    // used.
                    this._activeDbConfig = (
                        this.DbConfigs.FirstOrDefault(x => x.IsDefault)
                        ?? DbConfigs.First()).NhibConfig;
                }

                return this._activeDbConfig;
            }
        }
        private IEnumerable<DbConfiguration> DbConfigs
        {
            get
            {
                return (this._dbConfigs ?? (this._dbConfigs = this.DbConfigurationReflector.GetAllConfigurations()));
            }
        }

        private DbConfigurationReflector DbConfigurationReflector { get; set; }

        private MigrationGenerator Generator { get; set; }

        private ISessionFactory SessionFactory
        {
            get
            {
                return this._sessionFactory ?? (this._sessionFactory = ActiveDbConfig.BuildSessionFactory());
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs up scripts newer than the last applied version and no newer than toVersion, oldest
        /// first; the default UInt64.MaxValue means no upper bound, and all=true also searches
        /// subfolders of the up folder.
        /// </summary>
        public void Apply(ulong toVersion = UInt64.MaxValue, bool all = false)
        {
            _logger.Info(string.Format("Applying migrations to version: {0}", toVersion));

            var files = Directory.GetFiles(this.Configuration.UpScriptsDirectory, "*.sql", all ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            var allVersions = AllAppliedVersions;
            var lastVersion = LastAppliedVersion;

            _logger.Debug(string.Format("Last migration applied: {0}", lastVersion));
            // With versions A < B < C < D, applied {0, B} and up scripts A, C and D, Apply(C)
            // reports A as orphaned (below B, never recorded) and runs nothing; without A it runs
            // only C.
            var orphanedScripts = files.Select(ParseVersionFromFilePath).Where(v => v < lastVersion && v <= toVersion && !allVersions.Contains(v)).ToArray();
            if (orphanedScripts.Count() > 0)
            {
                string badVersions = orphanedScripts.Select(v => v.ToString()).Aggregate((c, n) => c + '\n' + n);
                _logger.ErrorFormat("Cannot apply when you have orphaned scripts.\nAn orphaned script is one that is less that the last applied version but has not been applied.\nThis script will never be applied, and probably signals that there is merge issue.\nOrphans:\n\n{0}", badVersions);
                return;
            }

            // Each script commits in its own transaction inside ExecuteUpMigration, so an
            // exception stops the loop with earlier scripts committed and later ones not run.
            var toRun = files.Where(f => 
            {
                var version = ParseVersionFromFilePath(f);
                return version > lastVersion && version <= toVersion;
            }).OrderBy(ParseVersionFromFilePath);
            foreach(var f in toRun)
            {
                this.ExecuteUpMigration(f);
            }
        }

        public void ApplyAll()
        {
            this.Apply(all: true);
        }

        /// <summary>
        /// Runs the generator's up script straight against the database without writing files or
        /// recording a version, so Apply, Rollback and Undo never see it; an empty script does
        /// nothing.
        /// </summary>
        public void Create()
        {
            var script = this.Generator.GenerateMigration();

            if (script.Empty)
            {
                return;
            }

            using (var session = this.SessionFactory.OpenSession())
            {
                var createSql = script.UpScript;
                this._logger.Info("Appling one off create: " + createSql);

                using (var trans = session.BeginTransaction())
                {
                    var query = session.CreateSQLQuery(createSql);
                    query.ExecuteUpdate();
                    trans.Commit();
                }
                session.Close();
            }
        }

        /// <summary>
        /// Closes the session factory before disposing the reflector that supplied its
        /// configuration.
        /// </summary>
        public void Dispose()
        {
            DestroySessionFactory();
            this.DbConfigurationReflector.Dispose();
        }

        /// <summary>
        /// Refuses to generate while newer scripts exist on disk unless force is set, in which case
        /// those scripts are deleted first; the up and down files share one timestamped name, which
        /// is how Rollback and Undo later pair a down script with the version AddVersion recorded.
        /// </summary>
        public void Generate(bool force = false)
        {
            if (this.HasPendingMigrations)
            {
                if (!force)
                {
                    throw new InvalidOperationException("There are pending migrations.  Use 'force' to delete them and rerun");
                }
                else
                {
                    // Cleanup outstanding migrations
                    this.RemovePendingMigrations();
                }
            }
            
            this.EnsureFolders();
            
            // UTC and the invariant culture keep the names sorting in time order whatever the
            // machine's time zone or locale.
            var newVersion = DateTime.UtcNow.ToString(VersionFormat, CultureInfo.InvariantCulture);
            _logger.Debug("Generating scripts for migration: " + newVersion);
            var dbScripts = this.Generator.GenerateMigration();

            if (!dbScripts.Empty)
            {
                using (var writer = File.CreateText(Path.Combine(this.Configuration.UpScriptsDirectory, newVersion + ".sql")))
                {
                    _logger.Debug("Writing UP scripts");
                    writer.Write(dbScripts.UpScript);

                    writer.Flush();
                    writer.Close();
                }

                // The down file is written even when only the up script has content; running it
                // later executes no batches but still removes the version row.
                using (var writer = File.CreateText(Path.Combine(this.Configuration.DownScriptsDirectory, newVersion + ".sql")))
                {
                    _logger.Debug("Writing DOWN scripts");
                    writer.Write(dbScripts.DownScript);

                    writer.Flush();
                    writer.Close();
                }
            }
            else
            {
                _logger.Info("No database migration changes found.");
            }
        }

        /// <summary>
        /// Takes the database name from the Initial Catalog entry of the active connection string
        /// and passes it, with a master-database connection string, to
        /// DbTestingUtil.NukeMsSqlDatabase, then reapplies every up script including subfolders;
        /// without a master string, one is built by rewriting Initial Catalog to master in the
        /// active string.
        /// </summary>
        public void Nuke(string masterConnectionString)
        {
            string dbConnectionString = ActiveDbConfig.GetProperty("connection.connection_string");
            var match = System.Text.RegularExpressions.Regex.Match(dbConnectionString, @"Initial Catalog=([^;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var dbName = match.Groups[1].Value;

            // Not going to concern myself with generic SQL for now...
            Console.WriteLine(string.Format("About to nuke database {0}", dbName));

            // Make the assumption that the master connection works
            if (string.IsNullOrWhiteSpace(masterConnectionString))
            {
                masterConnectionString = System.Text.RegularExpressions.Regex.Replace(dbConnectionString, string.Format(@"Initial Catalog={0}", dbName), @"Initial Catalog=master", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                Console.WriteLine("Assuming master connection string:");
                Console.WriteLine(masterConnectionString);
            }

            DbTestingUtil.NukeMsSqlDatabase(dbName, masterConnectionString);

            this.ApplyAll();
        }
        /// <summary>
        /// Rolls back every recorded version above 0, then reapplies top-level up scripts only,
        /// unlike Nuke's ApplyAll.
        /// </summary>
        public void Reset()
        {
            this.Rollback(0);
            this.Apply(all: false);
        }
        /// <summary>
        /// Runs down scripts for recorded versions above backToVersion, newest first, each deleting
        /// its version row; the seed version 0 is never above backToVersion, so it always stays.
        /// </summary>
        public void Rollback(ulong backToVersion = 0)
        {
            _logger.Info("Rolling back database to version: " + backToVersion);
            var files = Directory.GetFiles(this.Configuration.DownScriptsDirectory, "*.sql", SearchOption.TopDirectoryOnly);
            var allVersions = AllAppliedVersions.ToArray();
            var lastAppliedVersion = LastAppliedVersion;

            var rollbackVersions = allVersions.Where(v => v > backToVersion);
            // lastAppliedVersion is the highest recorded version, so a down script above it can
            // never be in rollbackVersions; any such script alone is reported and stops the
            // rollback before anything runs.
            var orphanedScripts = files.Select(ParseVersionFromFilePath)
                .Where(v => !rollbackVersions.Contains(v) && v > lastAppliedVersion)
                .ToArray();
            if (orphanedScripts.Count() > 0)
            {
                string badVersions = orphanedScripts.Select(x => x.ToString()).Aggregate((c, n) => c + '\n' + n);
                _logger.ErrorFormat("Orphaned script versions detected.\nOrphaned scripts in a rollback are down script .sql files that don't have a corresponding apply version in the database.\nScripts:\n\n{0}", badVersions);
                return;
            }
            
            var toRun = files.Where(f => {
                var version = ParseVersionFromFilePath(f);

                return allVersions.Contains(version) && version > backToVersion;
            })
            .OrderByDescending(ParseVersionFromFilePath);

            // Count and ElementAt re-run the query on every pass, but files and allVersions are
            // fixed arrays, so the sequence and its order stay the same across iterations.
            for(int i = 0; i < toRun.Count(); i++)
            {
                var filePath = toRun.ElementAt(i);
                Console.WriteLine("Rolling back: {0}", filePath);
                this.ExecuteDownMigration(filePath);
            }
        }

        /// <summary>
        /// Matches the name case-insensitively; the old session factory is closed so the next
        /// SessionFactory access builds against the new configuration, and the generator is pointed
        /// at the same configuration.
        /// </summary>
        public void SetActiveDbConfig(string dbConfigName)
        {
            var config = this.DbConfigs.FirstOrDefault(x => string.Equals(x.Name, dbConfigName, StringComparison.OrdinalIgnoreCase));
            if (config == null)
            {
                throw new ArgumentOutOfRangeException("dbConfigName", dbConfigName, "Unknown dbConfigName key.");
            }

            this.DestroySessionFactory();
            this._activeDbConfig = config.NhibConfig;

            this.Generator.Config = this.ActiveDbConfig;
        }

        /// <summary>
        /// Reverts only the highest recorded version, and only when a down script with that parsed
        /// version exists; otherwise it logs a warning and changes nothing.
        /// </summary>
        public void Undo()
        {
            var files = Directory.GetFiles(this.Configuration.DownScriptsDirectory, "*.sql", SearchOption.TopDirectoryOnly);

            var lastVersion = this.LastAppliedVersion;
            var scriptFile = files.Where(f => ParseVersionFromFilePath(f) == lastVersion).FirstOrDefault();
            if (scriptFile == null)
            {
                _logger.WarnFormat("No down script for version {0}: nothing to undo.", lastVersion);
                return;
            }

            this.ExecuteDownMigration(scriptFile);
        }

        /// <summary>
        /// Joins the all-digit underscore-separated parts and normalizes them to 19 digits by
        /// truncating or right-padding with zeros, so names compare by leading digits and always
        /// fit in UInt64. Example: "1_23_x" keeps "1" and "23", gives "123", and pads to
        /// 1230000000000000000. "0" and empty map to 0; a name with no all-digit part makes
        /// Aggregate throw InvalidOperationException.
        /// </summary>
        private static UInt64 ParseVersion(string version)
        {
            if (string.IsNullOrEmpty(version) || version == "0")
            {
                return 0;
            }

            var versionParts = version.Split('_');
            var versionString = versionParts
                .Where(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+$"))
                .Aggregate((c, n) => c + n);
            return UInt64.Parse(versionString.Substring(0, Math.Min(19, versionString.Length)).PadRight(19, '0'));
        }

        private static UInt64 ParseVersionFromFilePath(string filePath)
        {
            var filename = Path.GetFileNameWithoutExtension(filePath);
            return ParseVersion(filename);
        }

        /// <summary>
        /// Expects the VersionFormat layout, skipping the underscores at offsets 8 and 15; the seed
        /// version "0" is returned unchanged.
        /// </summary>
        private static string PrettyPrintVersion(string version)
        {
            if (version == "0")
            {
                return "0";
            }

            return string.Format(
                "{0}-{1}-{2} {3}:{4}:{5}.{6}",
                version.Substring(0, 4), // Year
                version.Substring(4, 2), // Month
                version.Substring(6, 2), // Day
                version.Substring(9, 2), // Hour
                version.Substring(11, 2), // Min
                version.Substring(13, 2), // Sec
                version.Substring(16, 5) // Ms
            );
        }

        /// <summary>
        /// Stores the raw file name, not the parsed number, and relies on the table's column order
        /// of version then createdat; version is the primary key, so inserting a name already
        /// present fails and the enclosing transaction is not committed.
        /// </summary>
        private void AddVersion(ISession session, string version)
        {
            var insertSql = string.Format("insert into [{0}] values (:version, :createdAt)", this.Configuration.SchemaVersionTableName);
            this._logger.Debug(string.Format("Updating schema version: {0}{1}", Environment.NewLine, insertSql));
            var query = session.CreateSQLQuery(insertSql);
            query.SetString("version", version);
            query.SetDateTime("createdAt", DateTime.UtcNow);
            query.ExecuteUpdate();
        }

        private void DestroySessionFactory()
        {
            if (this._sessionFactory != null)
            {
                _sessionFactory.Close();
                _sessionFactory.Dispose();
                _sessionFactory = null;
            }
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist.
        /// </summary>
        private void EnsureFolders()
        {
            Directory.CreateDirectory(this.Configuration.UpScriptsDirectory);
            Directory.CreateDirectory(this.Configuration.DownScriptsDirectory);
        }

        /// <summary>
        /// Creates the table and its seed row '0' only when object_id finds no such object, so it
        /// can run before every query and later reads can assume at least one row.
        /// </summary>
        private void EnsureSchemaVersionTable(ISession session)
        {
            var query = session.CreateSQLQuery(string.Format(
                @"if object_id('{0}') is null
                  BEGIN
                      create table [{0}] (
                        version varchar(2000) not null,
                        createdat datetime not null,
                        primary key (version)
                      );
                      INSERT INTO {0}
                      VALUES ('0', :createdAt);
                  END"
                , this.Configuration.SchemaVersionTableName));
            query.SetDateTime("createdAt", DateTime.UtcNow);
            query.ExecuteUpdate();
        }

        private void ExecuteDownMigration(string filePath, string version = null)
        {
            ExecuteMigration(filePath, version, RemoveVersion);
        }

        /// <summary>
        /// Uses one session and one transaction for the whole file: the version-table check, every
        /// GO-separated batch and the version insert or delete commit together, and a failing batch
        /// throws before Commit, so nothing from this file is committed.
        /// </summary>
        private void ExecuteMigration(string filePath, string version, Action<ISession, string> versionUpdater)
        {
            var script = File.ReadAllText(filePath);
            if (string.IsNullOrEmpty(script))
            {
                this._logger.Info(string.Format("Skipping empty migration file: {0}", filePath));
            }

            this._logger.Info(string.Format("Applying migration: {0}{1}{2}", filePath, Environment.NewLine, script));
            using (var session = this.SessionFactory.OpenSession())
            {
                using (var trans = session.BeginTransaction())
                {
                    this._logger.Debug("Ensuring schema table...");
                    this.EnsureSchemaVersionTable(session);
                    // Splits on lines holding only GO (case-sensitive, optional surrounding
                    // whitespace) and drops blank pieces; "a\nGO\nb" yields "a\n" and "\nb".
                    var subScripts = System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline).Where(x => !string.IsNullOrWhiteSpace(x));

                    foreach (var subScript in subScripts)
                    {
                        this._logger.DebugFormat("Running sub part of migration script:\n{0}", subScript);
                        using (var cmd = session.Connection.CreateCommand())
                        {
                            // Enlist attaches the open NHibernate transaction to this raw ADO.NET
                            // command so it runs inside that transaction.
                            trans.Enlist(cmd);
                            cmd.CommandText = subScript;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    this._logger.Debug("Updating schema version...");
                    {
                        // An explicit version overrides the file name; the callers shown pass
                        // none, so the recorded string is the file name without extension.
                        var createdVersion = version ?? Path.GetFileNameWithoutExtension(filePath);
                        _logger.InfoFormat("update to version: {0}", PrettyPrintVersion(createdVersion));

                        versionUpdater(session, createdVersion);
                        trans.Commit();
                    }
                }
            }
        }

        private void ExecuteUpMigration(string filePath, string version = null)
        {
            this.ExecuteMigration(filePath, version, this.AddVersion);
        }

        /// <summary>
        /// Orders by parsed numeric value, descending, whatever order the SQL returns, so First()
        /// is the highest version rather than the most recently inserted; once the seed row exists
        /// the empty branch is not reached.
        /// </summary>
        private IEnumerable<ulong> GetAllAppliedVersions(ISession session)
        {
            var query = session.CreateSQLQuery(string.Format(
                @"select version from [{0}]
                        order by createdat desc;", this.Configuration.SchemaVersionTableName))
                        .AddScalar("version", NHibernateUtil.String);

            var versions = query.List();
            var ret = new List<UInt64>();
            
            if ( versions == null || versions.Count == 0)
            {
                return ret;
            }

            return versions.Cast<string>().Select(ParseVersion).OrderByDescending(x => x);
        }

        private UInt64 GetLastAppliedVersion(ISession session)
        {
            return this.GetAllAppliedVersions(session).First();
        }

        /// <summary>
        /// Reads the last applied version first, then keeps .sql files from both folders whose
        /// version is above it; the Where is deferred and runs over the already-built list when
        /// iterated.
        /// </summary>
        private IEnumerable<string> GetPendingMigrations()
        {
            var version = this.LastAppliedVersion;
            var files = Directory.GetFiles(this.Configuration.UpScriptsDirectory, "*.sql")
                .Concat(Directory.GetFiles(this.Configuration.DownScriptsDirectory, "*.sql"))
                .ToList();
            var pendingMigrations = files.Where(f => ParseVersionFromFilePath(f) > version);
            return pendingMigrations;
        }

        /// <summary>
        /// Deletes every up and down script newer than the last applied version; Generate calls it
        /// when force is set.
        /// </summary>
        public void RemovePendingMigrations()
        {
            this.EnsureFolders();
            _logger.Debug("Last applied version: " + this.LastAppliedVersion);
            var pendingMigrations = this.GetPendingMigrations();
            foreach (var migration in pendingMigrations)
            {
                _logger.Warn(string.Format("Deleting migration script: {0}", migration));
                File.Delete(migration);
            }
        }

        /// <summary>
        /// Deletes by exact string, so it matches only when the down file's name equals the up file
        /// name recorded by AddVersion.
        /// </summary>
        private void RemoveVersion(ISession session, string version)
        {
            var deleteSql = string.Format("delete from [{0}] where version = :version", this.Configuration.SchemaVersionTableName);
            this._logger.Debug(string.Format("rolling back version: {0}\n{1}", version, deleteSql));
            var query = session.CreateSQLQuery(deleteSql);
            query.SetString("version", version);
            query.ExecuteUpdate();
        }
        #endregion
    }
}
