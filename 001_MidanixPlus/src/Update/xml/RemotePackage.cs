/*
 * XML shapes for a publish target: a web package giving a version string, two hash strings and a
 * download address, plus a LocalFilter element. Only data is held; nothing is computed.
 */
using System.Xml.Serialization;

namespace Midanix.Plus.Update.xml
{
    [XmlRoot("PublishTarget")]
    public class PublishTarget
    {
        [XmlElement("WebPackage")]
        public WebPackage WebPackage { get; set; }

        [XmlElement("LocalFilter")]
        public Filter LocalFilter { get; set; }
    }

    [XmlRoot("WebPackage")]
    public class WebPackage
    {
        [XmlElement("Version")]
        public string Version { get; set; }

        [XmlElement("SHA2")]
        public string SHA2 { get; set; }

        [XmlElement("MD5")]
        public string MD5 { get; set; }

        [XmlElement("Address")]
        public string Address { get; set; }

        /// <summary>
        /// Unlike the other members, this is read from an attribute of WebPackage, not a child
        /// element.
        /// </summary>
        [XmlAttribute("timestamp")]
        public string Timestamp { get; set; }
    }
}
