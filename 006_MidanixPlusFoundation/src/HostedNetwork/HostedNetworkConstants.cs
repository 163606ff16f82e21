using System;

namespace Midanix.Plus.Foundation.HostedNetwork
{
    public static class HostedNetworkConstants
    {
        /// <summary>
        /// Custom event that starts the hotspot service.
        /// </summary>
        public static readonly Guid ServiceStartGuid = new Guid("5b1ed3a4-61c2-4f4e-9b57-2e0c8a4d7f10");

        /// <summary>
        /// Custom event that stops the hotspot service.
        /// </summary>
        public static readonly Guid ServiceStopGuid = new Guid("5b1ed3a4-61c2-4f4e-9b57-2e0c8a4d7f11");
    }
}
