/*
 * Enumerates two purge stored procedure identifiers as plain enum values: PurgeMonitoring and
 * PurgeTask.
 */
namespace Miletia.Dao.Purge
{
    public enum StoredProc
    {
        PurgeMonitoring,
        PurgeTask
    }
}
