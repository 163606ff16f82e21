namespace Midanix.Plus.Properties
{
    using System;
    using System.Configuration;

    /// <summary>
    /// Mono saves an empty value for every setting still at its default, so that next start
    /// reads "" instead of the default. Under Mono those settings are set to their own value
    /// before a save, which writes the default out.
    /// </summary>
    internal sealed partial class Settings
    {
        public Settings()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                this.SettingsSaving += (sender, e) =>
                {
                    foreach (SettingsPropertyValue value in this.PropertyValues)
                    {
                        value.PropertyValue = value.PropertyValue;
                    }
                };
            }
        }
    }
}
