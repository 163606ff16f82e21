/*
 * SMS image kinds: ContactImage (0) or MMSImage (1).
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum SMSImageMessageType
    {
        ContactImage,
        MMSImage,
    }
}
