using System.Collections.Generic;

namespace Midanix.Plus.Models.Interface
{
    /// <summary>
    /// This is the interface that all Device Collection handles.
    /// </summary>
    public interface ITrustDeviceCollection
    {
        IEnumerable<TrustDevice> TrustDevices { get; }
        void Add(TrustDevice device);
        void Remove(string id);
        void Remove(TrustDevice device);
        /// <summary>
        /// Removes one device; which one counts as last depends on the collection's order.
        /// </summary>
        void RemoveLastOne();
        void RemoveAll();
    }
}
