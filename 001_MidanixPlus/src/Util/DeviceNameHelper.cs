using System;

namespace Midanix.Plus.Util
{
    public static class DeviceNameHelper
    {
        /// <summary>
        /// The PC's name, which the hotspot name is built from.
        /// </summary>
        public static string DeviceDefaultName => Environment.MachineName;
    }
}
