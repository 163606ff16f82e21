/*
 * Whether a message uses the SMS or MMS protocol.
 */
namespace Midanix.Plus.Models.SMS
{
    public enum SMS_Protocol
    {
        SMS_PROTO,
        MMS_PROTO,
    }
}
