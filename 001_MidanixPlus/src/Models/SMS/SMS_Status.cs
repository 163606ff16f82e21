using System.Runtime.CompilerServices;

namespace Midanix.Plus.Models.SMS
{
    /// <summary>
    /// None is -1 for no status. The other values are the phone's and must not be renumbered.
    /// </summary>
    public enum SMS_Status
    {
        None = -1,
        Complete = 0, /* delivered successfully */
        Pending = 32, /* message is in transit */
        Failed = 64   /* delivery failed */
    }
}
