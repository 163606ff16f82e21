/*
 * Item transfer states; FileIOError and SocketError come after Completed.
 */
namespace Midanix.Plus.Models.Core
{
    public enum ItemInfoState
    {
        Idle,
        Pending,
        Transfering,
        Cancel,
        Completed,

        FileIOError,
        SocketError,
    }
}
