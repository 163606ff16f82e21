// Stand-in for the WinRT Windows.Data.Xml.Dom.XmlDocument: the toast content as an XML document.
namespace Windows.Data.Xml.Dom
{
    /// <summary>
    /// An XML document loaded from text.
    /// </summary>
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument document = new System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            document.LoadXml(xml);
        }

        public string GetXml()
        {
            return document.OuterXml;
        }
    }
}
