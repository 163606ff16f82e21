/*
 * Reads the .NET Framework 4.x Release value from the local machine's registry to decide whether
 * 4.5.2 or later is present.
 */
using Microsoft.Win32;

namespace Midanix.Plus.Foundation.Helper
{
    public static class FrameworkHelper
    {
        /// <summary>
        /// .NET Framework 4.5.2 writes Release 379893 or higher under NDP\v4\Full.
        /// </summary>
        public static bool IsNETFramework452Installed()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // A missing key, or a Release value that is not an int, gives false.
                return key?.GetValue("Release") is int release && release >= 379893;
            }
        }
    }
}
