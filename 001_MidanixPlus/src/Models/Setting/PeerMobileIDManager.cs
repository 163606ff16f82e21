/*
 * Holds the trusted devices in a list that is loaded on first use from the PeerMobileID JSON
 * string in application settings. Add inserts a device with a new ID, or renames a known one, and
 * saves only when something changed. Remove drops the device, rewrites the settings and asks the
 * injected SecureManager to delete the key stored under that device ID. RemoveLastOne goes through
 * Remove. RemoveAll only clears the cached list, so it neither saves nor deletes keys.
 */
namespace Midanix.Plus.Models.Setting
{
    using Midanix.Plus.Models.Interface;
    using Midanix.Plus.Properties;
    using Midanix.Plus.Security;
    using Midanix.Plus.Util;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Peer mobile id manager
    /// </summary>
    public class PeerMobileIDManager : ITrustDeviceCollection
    {
        private IList<TrustDevice> trustDevices;
        /// <summary>
        /// In this class it is used only by Remove, to delete a device's key.
        /// </summary>
        private SecureManager secureManager;

        public PeerMobileIDManager(SecureManager secureManager)
        {
            this.secureManager = secureManager;
        }

        public IEnumerable<TrustDevice> TrustDevices
        {
            get
            {
                if (trustDevices == null)
                {
                    trustDevices = Convertor.FromJson<IList<TrustDevice>>(Settings.Default.PeerMobileID);
                }

                // A null result from FromJson is replaced by a cached empty list, so the JSON is
                // parsed at most once.
                return trustDevices ?? (trustDevices = new List<TrustDevice>());
            }
        }

        /// <summary>
        /// Adds the specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        public void Add(TrustDevice device)
        {
            // Going through TrustDevices first ensures the field is loaded before Add and
            // FirstOrDefault use it directly.
            if (!TrustDevices.Any(d => d.ID.Equals(device.ID)))
            {
                trustDevices.Add(device);
                Save();
            }
            else
            {
                var storedDevice = trustDevices.FirstOrDefault(d => d.ID.Equals(device.ID));
                // A rename is saved only when the name differs. A stored "Phone" with an incoming
                // "Phone" writes nothing. Other values on the incoming device are ignored.
                if (storedDevice != null && storedDevice.Name.Equals(device.Name) == false)
                {
                    storedDevice.Name = device.Name;
                    Save();
                }
            }
        }

        /// <summary>
        /// Removes the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        public void Remove(string id)
        {
            var device = TrustDevices.FirstOrDefault(d => d.ID.Equals(id));
            Remove(device);
        }

        /// <summary>
        /// Removes the specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        public void Remove(TrustDevice device)
        {
            if (device == null || trustDevices == null)
            {
                return;
            }

            trustDevices.Remove(device);
            Save();
            // The key is deleted even if the device was not in the list, because the result of the
            // list's Remove call is not checked.
            secureManager.DeleteKey(device.ID);
        }

        /// <summary>
        /// Removes the last one.
        /// </summary>
        public void RemoveLastOne()
        {
            // Count() also loads the list, so Last() runs on a non-null field. Last() is the final
            // entry in stored order, and for devices added in this session that is the newest one.
            if (TrustDevices.Count() > 0)
            {
                Remove(trustDevices.Last());
            }
        }

        /// <summary>
        /// Removes all.
        /// </summary>
        public void RemoveAll()
        {
            if (TrustDevices.Any())
            {
                // Only the in-memory list is cleared. The empty state reaches settings only when a
                // later Add or Remove calls Save.
                trustDevices.Clear();
            }
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        private void Save()
        {
            // The whole list is serialized, replacing the stored string.
            Settings.Default.PeerMobileID = Convertor.ToJson(trustDevices);
            Settings.Default.Save();
        }
    }
}
