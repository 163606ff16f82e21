/*
 * Message box types with fixed values, from ALL (0) to Queued (6).
 */
namespace Midanix.Plus.Models.SMS
{
    public enum SMS_Type
    {
        ALL = 0,
        Inbox = 1,
        Sent = 2,
        Draft = 3,
        Outbox = 4,
        Failed = 5,
        Queued = 6 // for sms only
    }
}
