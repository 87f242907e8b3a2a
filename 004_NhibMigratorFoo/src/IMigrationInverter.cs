/*
 * Defines the contract for turning one SQL command into its inverse.
 */
namespace DaldeLia.Nhib.MigratorFoo
{
    public interface IMigrationInverter
    {
        string InvertCommand(string script);
    }
}
