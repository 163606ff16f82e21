namespace Midanix.Plus.Models.SMS
{
    public enum SMS_Protocol
    {
        SMS_RPOTO,
        MMS_PROTO,
    }
}
