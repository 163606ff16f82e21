/*
 * Names of metrics events, from app launch, install, update and close to sync, SMS, connection and
 * notification events.
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum MetricsEventName
    {
        LaunchApp,
        InstallApp,
        UpdateApp,
        CreateSoftAp,
        SessionAction,
        CloseApp,
        EvritraID,
        WirelessAdapterInfo,
        NetworkType,
        SMS,
        Sync,
        SyncSettings,
        Connection,
        Notification,
    }
}
