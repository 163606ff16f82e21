/*
 * Flags for device kinds; Desktop|Mobile is 3, and no member is zero.
 */
using System;

namespace Midanix.Plus.Models.Core
{
    [Flags]
    public enum DeviceType
    {
        Desktop = 0x0001,
        Mobile = 0x0002
    }
}
