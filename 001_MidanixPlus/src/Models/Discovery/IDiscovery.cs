using System;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Network;

namespace Midanix.Plus.Models.Discovery
{
    /// <summary>
    /// Broadcasting and listening are separate for PC and mobile peers, and each has its own start
    /// and stop pair.
    /// </summary>
    public interface IDiscovery
    {
        void StartPCBroadcast();
        void StopPCBroadcasting();
        void StartMobileBroadcast();
        void StopMobileBroadcasting();

        void StartPCListen();
        void StopPCListening();
        void StartMobileListen();
        void StopMobileListening();

        /// <summary>
        /// Event for Peer be online or offline,
        /// Peer range is what Discovery can ping to.
        /// </summary>
        event Action<Device, DeviceState> DeviceStatusChanged;

        void CleanUp();
    }
}
