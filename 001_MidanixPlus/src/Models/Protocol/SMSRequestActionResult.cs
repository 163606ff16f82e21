/*
 * Result of an SMS request action: Successed or Failed.
 */
namespace Midanix.Plus.Models.Protocol
{
    enum SMSRequestActionResult
    {
        Successed,
        Failed,
    }
}
