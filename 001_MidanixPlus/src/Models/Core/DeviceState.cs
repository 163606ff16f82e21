/*
 * Whether a device is Offline (0) or Online (1).
 */
namespace Midanix.Plus.Models.Core
{
    public enum DeviceState
    {
        Offline,
        Online,
    }
}
