/*
 * Sync action saved as an integer: None 0, Copy 1, Move 2.
 */
namespace Midanix.Plus.Models.Core
{
    public enum AutoSyncActionType
    {
        None,
        Copy,
        Move,
    }
}
