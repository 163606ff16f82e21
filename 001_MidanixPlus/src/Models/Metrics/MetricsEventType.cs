/*
 * Whether a metrics event is Immediate or Statistical.
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum MetricsEventType
    {
        Immediate,
        Statistical,
    }
}
