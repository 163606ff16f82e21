/*
 * Context connection states, secured and plain, then end states such as Rejected, Canceled or
 * Failed.
 */
namespace Midanix.Plus.Models.Core
{
    public enum ContextState
    {
        Idle,
        SecureConnecting,
        SecuredConnected,
        SecuredVerifyFailed,
        Connecting,
        Connected,
        LosingConnection,
        Disconnected,
        Rejected,
        Canceled,
        Failed,
    }
}
