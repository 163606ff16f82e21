/*
 * Flags for media kinds to sync; combine them with |, e.g. Photo|Audio is 3.
 */
using System;

namespace Midanix.Plus.Models.Core
{
    [Flags]
    public enum AutoSyncKindType
    {
        None    = 0x0000,
        Photo   = 0x0001,
        Audio   = 0x0002,
        Video   = 0x0004
    }
}
