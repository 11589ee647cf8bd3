using System.Xml;
using Pelsatec.UI;

namespace Pelsatec.Photos
{
    /// <summary>
    /// One photo of Photoset.xml, read from the Filename, Caption, By and From children of its
    /// element; a missing child leaves its value null.
    /// </summary>
    public class ClientPhoto : IPhoto
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
        public string By { get; set; }
        public string From { get; set; }

        public ClientPhoto(XmlNode photoNode)
        {
            Filename = ChildText(photoNode, "Filename");
            Caption = ChildText(photoNode, "Caption");
            By = ChildText(photoNode, "By");
            From = ChildText(photoNode, "From");
        }

        private static string ChildText(XmlNode photoNode, string name)
        {
            XmlNode child = photoNode.SelectSingleNode(name);
            return child == null ? null : child.InnerText;
        }
    }
}
