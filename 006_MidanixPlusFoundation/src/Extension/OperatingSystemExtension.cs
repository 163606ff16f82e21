/*
 * Tells whether an OperatingSystem value is an NT-family Windows at version 10 or later.
 */
using System;

namespace Midanix.Plus.Foundation.Extension
{
    public static class OperatingSystemExtension
    {
        public static bool IsWindows10(this OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 10;
        }
    }
}
