using System.Xml.Serialization;

namespace Midanix.Plus.Update.xml
{
    /// <summary>
    /// The app versions a published package applies to.
    /// </summary>
    [XmlRoot("Filter")]
    public class Filter
    {
        [XmlElement("AppVersionScopes")]
        public AppVersionScopes AppVersionScopes { get; set; }

        /// <summary>
        /// A filter without a version scope matches every version.
        /// </summary>
        public bool IsMatched(System.Version version)
        {
            return AppVersionScopes?.VersionScope?.IsMatched(version) ?? true;
        }
    }
}
