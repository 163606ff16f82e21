/*
 * Network manager status values, including soft AP success and failure.
 */
namespace Midanix.Plus.Models.Network
{
    public enum NetworkManagerStatus
    {
        Idle,
        HasConnection,
        NoAdapter,
        SoftAPFailed,
        SoftAPSuccess,
        Initial,
        Success,
        NoConnection,
    };
}
