/*
 * Internal service with only an empty constructor; no behaviour yet.
 */
namespace Brireria.Bll.DataMigration;

internal class DataMigrationService
{
    public DataMigrationService()
    {
    }
}
