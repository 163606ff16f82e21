/*
 * Metrics connection kinds: ETHERNET (0) and SMS (1).
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum ConnectionType
    {
        ETHERNET,
        SMS,
    }
}
