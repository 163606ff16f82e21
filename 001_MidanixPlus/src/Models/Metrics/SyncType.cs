/*
 * Sync mode passed to StartAutoSync: Manual (0) or Auto (1).
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum SyncType
    {
        Manual,
        Auto,
    }
}
