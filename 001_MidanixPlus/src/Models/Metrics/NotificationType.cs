/*
 * Notification kinds in metrics: Simple (0) or SMS (1).
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum NotificationType
    {
        Simple,
        SMS,
    }
}
