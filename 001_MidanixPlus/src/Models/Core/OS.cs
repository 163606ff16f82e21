/*
 * Flags for operating systems; each value is a power of two, so values combine.
 */
using System;

namespace Midanix.Plus.Models.Core
{
    [Flags]
    public enum OS
    {
        Windows = 0x0001,
        Android = 0x0002,
        iOS     = 0x0004
    }
}
