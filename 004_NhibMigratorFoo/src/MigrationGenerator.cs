/*
 * Builds paired up and down migration scripts by letting NHibernate's SchemaUpdate compare the
 * configured mappings with the database and emit the statements it would run. Each statement is
 * inverted through the pluggable MigrationInverter.
 */
using System;
using System.Text;
using log4net;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using Environment = System.Environment;

namespace DaldeLia.Nhib.MigratorFoo
{
    public class MigrationGenerator : IMigrationGenerator
    {
        public Configuration Config { get; set; }
        public IMigrationInverter MigrationInverter { get; set; }
        private readonly ILog _log = LogManager.GetLogger("MigratorFoo");

        public MigrationGenerator()
        {
            // SimpleMigrationInverter is the default, and the property can be replaced before
            // GenerateMigration runs.
            MigrationInverter = new SimpleMigrationInverter();
        }

        public MigrationScript GenerateMigration()
        {
            if (Config == null)
            {
                _log.Error("No configuration set");
                throw new InvalidOperationException("No database configurations found.");
            }

            var schemaUpdate = new SchemaUpdate(Config);

            var schemaBuilder = new StringBuilder();
            var downBuilder = new StringBuilder();

            // Passing false as the second argument makes SchemaUpdate only hand each statement to
            // the callback instead of running it.
            schemaUpdate.Execute(
                           s =>
                           {
                               _log.Info("Up Script Part: " + Environment.NewLine + s);

                               // add command to up script
                               schemaBuilder.Append(s + ";");

                               // Each inverse is prepended, so up statements A then B yield the
                               // down script inv(B) inv(A), undoing changes newest first.
                               var downCommand = MigrationInverter.InvertCommand(s);

                               _log.Info("Down Script Part: " + Environment.NewLine + downCommand);

                               // add reverse command to the front of the down script so the order is reversed
                               downBuilder.Insert(0, downCommand);
                           },
                           false);

            return new MigrationScript
            {
                UpScript = schemaBuilder.ToString(),
                DownScript = downBuilder.ToString()
            };
        }
    }
}
