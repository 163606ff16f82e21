namespace Midanix.Plus.Models.Core
{
    /// <summary>
    /// Since device doesn't know what kind of network it is in,
    /// add this type to distinguish different situation.
    /// </summary>
    public enum NetworkType
    {
        /// <summary>
        /// Unknown is the zero default when the network kind cannot be told.
        /// </summary>
        Unknown,
        Ethernet,
        Wireless,
        Hotspot,
        VPN,
    }
}
