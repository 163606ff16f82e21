/*
 * Read state with explicit values: Unread 0, AlreadyRead 1.
 */
namespace Midanix.Plus.Models.SMS
{
    public enum SMS_ReadStatus
    {
        Unread = 0,
        AlreadyRead = 1
    }
}
