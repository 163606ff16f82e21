using System.Runtime.CompilerServices;

namespace Midanix.Plus.Models.SMS
{
    /// <summary>
    /// None is -1 for no status. The other values are explicit and must not be renumbered.
    /// </summary>
    public enum SMS_Status
    {
        None = -1,
        Complete = 0, /* delivered successfully */
        Pending = 64, /* message is in transit */
        Failed = 128  /* delivery failed */
    }
}
