/*
 * Protocol error kinds: Unknown (0) or PermissionDenied (1).
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum ErrorType
    {
        Unknown,
        PermissionDenied,
    }
}
