/*
 * Defines the contract for producing a migration's up and down SQL.
 */
namespace DaldeLia.Nhib.MigratorFoo
{
    public interface IMigrationGenerator
    {
        MigrationScript GenerateMigration();
    }
}
