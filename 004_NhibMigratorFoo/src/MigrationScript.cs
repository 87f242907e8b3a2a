/*
 * Holds a migration's up and down SQL; Empty holds only when both are null or empty.
 */
namespace DaldeLia.Nhib.MigratorFoo
{
    public class MigrationScript
    {
        public string UpScript { get; set; }
        public string DownScript { get; set; }

        public bool Empty
        {
            get { return string.IsNullOrEmpty(this.UpScript) && string.IsNullOrEmpty(this.DownScript); }
        }
    }
}
