/*
 * Keeps the auto sync properties in a cached list. The list is loaded on first use from the
 * AutoSyncSetting JSON string in application settings, and the whole list is written back after
 * each change. AddOrUpdate and both Remove overloads match entries by ID, edit the cached list and
 * then call Save, which serializes it and persists the settings store. Only AddOrUpdate raises
 * AutoSyncPropertyChanged.
 */
namespace Midanix.Plus.Models.Setting
{
    using Midanix.Plus.Models.Interface;
    using Midanix.Plus.Properties;
    using Midanix.Plus.Util;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Auto sync setting manager
    /// </summary>
    public class AutoSyncSettingManager : IAutoSyncCollection
    {
        private IList<AutoSyncProperty> settings;

        public IEnumerable<AutoSyncProperty> AutoSyncProperties
        {
            get
            {
                if (settings == null)
                {
                    // If FromJson returns null, the next line caches an empty list instead, so the
                    // getter never returns null and the JSON is parsed at most once per instance.
                    settings = Convertor.FromJson<IList<AutoSyncProperty>>(Settings.Default.AutoSyncSetting);
                }

                return settings ?? (settings = new List<AutoSyncProperty>());
            }
        }

        /// <summary>
        /// Adds the specified property.
        /// </summary>
        /// <param name="property">The property.</param>
        public void AddOrUpdate(AutoSyncProperty property)
        {
            // Reading AutoSyncProperties here also loads the settings field, which the Add branch
            // below uses directly and would otherwise find null.
            if (AutoSyncProperties.Any(d => d.ID.Equals(property.ID)))
            {
                var oldProperty = AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(property.ID));
                if (oldProperty != null)
                {
                    // Only Action and Kinds are copied into the stored entry; the passed object
                    // itself is not kept, so any other values on it are not copied.
                    oldProperty.Action = property.Action; oldProperty.Kinds = property.Kinds;
                }
            }
            else
            {
                settings.Add(property);
            }

            if (this.AutoSyncPropertyChanged != null)
            {
                // Handlers get the argument object, not the stored entry, and run before Save.
                this.AutoSyncPropertyChanged(property);
            }

            Save();
        }

        public event Action<AutoSyncProperty> AutoSyncPropertyChanged;

        /// <summary>
        /// Get auto sync property based on GUID
        /// </summary>
        /// <param name="id">GUID</param>
        /// <returns>Return auto sync property</returns>
        public AutoSyncProperty Get(string id)
        {
            return AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(id));
        }

        /// <summary>
        /// Removes the specified property.
        /// </summary>
        /// <param name="property">The property.</param>
        public void Remove(AutoSyncProperty property)
        {
            // A null list means the getter was never read, so there is nothing loaded to remove.
            if (property == null || settings == null)
            {
                return;
            }

            settings.Remove(property);
            Save();
        }

        /// <summary>
        /// Removes the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        public void Remove(string id)
        {
            // An unknown id yields null, which the overload below returns on without saving.
            var property = AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(id));
            Remove(property);
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        private void Save()
        {
            // The whole list is serialized, replacing the stored string.
            Settings.Default.AutoSyncSetting = Convertor.ToJson(settings);
            Settings.Default.Save();
        }
    }
}
