/*
 * Names of extra metrics values: DeviceID, Type and Count.
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum MetricsEvarName
    {
        DeviceID,
        Type,
        Count
    };
}
