/*
 * Channel manager states: Idle, Running, Closing, Closed and Faulted.
 */
namespace Midanix.Plus.Models.Channel
{
    public enum ChannelManagerState
    {
        Idle,
        Running,
        Closing,
        Closed,
        Faulted,
    }
}
