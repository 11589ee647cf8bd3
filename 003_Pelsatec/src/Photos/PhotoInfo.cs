/*
 * Parses Photoset XML text into ClientPhoto objects and looks them up by file name: FromText loads
 * the text, the private constructor builds the list, and FindPhoto searches it.
 */
using System.Xml;
using System.Collections.Generic;

namespace Pelsatec.Photos
{
    public class PhotoInfo
    {

        public IList<ClientPhoto> Photos { get; set; }
        private PhotoInfo(XmlNode xmlNode)
        {
            Photos = new List<ClientPhoto>();
            // The root element must be Photoset; every child node under it becomes one
            // ClientPhoto, in document order.
            XmlNode photoSetNode = xmlNode.SelectSingleNode("Photoset");
            XmlNodeList photoNodes = photoSetNode.ChildNodes;
            foreach(XmlNode photoNode in photoNodes)
            {
                ClientPhoto clientPhoto = new ClientPhoto(photoNode);
                Photos.Add(clientPhoto);
            }
        }

        public static PhotoInfo FromText(string filesetText)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(filesetText);
            PhotoInfo info = new PhotoInfo(doc);
            return info;
        }

        /// <summary>
        /// Returns the first photo whose Filename matches exactly, or null when none does.
        /// </summary>
        public ClientPhoto FindPhoto(string filename)
        {
            foreach(ClientPhoto photo in Photos)
            {
                if (photo.Filename == filename)
                    return photo;
            }
            return null;
        }
    }
}
