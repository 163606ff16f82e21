/*
 * XML shapes for a version range with inclusive bounds. IsMatched parses both bound strings on
 * every call, and returns false when either is null or unparsable because the exception is
 * swallowed.
 */
using System.Xml.Serialization;

namespace Midanix.Plus.Update.xml
{
    [XmlRoot("VersionScope")]
    public class VersionScope
    {
        [XmlAttribute("minimum")]
        public string Minimum { get; set; }
        [XmlAttribute("maximum")]
        public string Maximum { get; set; }

        public bool IsMatched(System.Version version)
        {
            bool isMatched = false;

            try
            {
                System.Version maximum = new System.Version(Maximum);
                System.Version minimum = new System.Version(Minimum);
                // With minimum "1.2" and maximum "2.0", version 1.5.0 matches. Version 2.0.0 does
                // not, because "2.0" has an undefined build component that compares below 0.
                isMatched = version >= minimum && version <= maximum;
            }
            catch { };

            return isMatched;
        }
    }

    [XmlRoot("AppVersionScopes")]
    public class AppVersionScopes
    {
        [XmlElement("VersionScope")]
        public VersionScope VersionScope { get; set; }
    }
}
