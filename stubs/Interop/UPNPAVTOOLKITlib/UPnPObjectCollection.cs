// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): the DIDL-Lite parser and the media objects
// it gives.
namespace UPNPAVTOOLKITlib
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Xml;

    public interface IUPnPObject
    {
        string Id { get; }
        string ParentID { get; }
        string Title { get; }
        string Class { get; }
        bool Container { get; }

        /// <summary>
        /// "name" is the index-th such child element's text, "name@attr" an attribute of it and
        /// "@attr" an attribute of the object itself; anything missing gives "".
        /// </summary>
        string GetPropertyString(string bstrName, int lIndex);

        int GetPropertyLong(string bstrName, int lIndex);
    }

    /// <summary>
    /// Enumerates the items and containers of a DIDL-Lite document, in document order.
    /// </summary>
    public class UPnPObjectCollectionClass : IEnumerable
    {
        private readonly List<IUPnPObject> objects = new List<IUPnPObject>();

        public void Init(string bstrDidlLite)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(bstrDidlLite), settings))
                {
                    doc.Load(reader);
                }
            }
            catch (XmlException e)
            {
                throw new COMException("The DIDL-Lite document could not be parsed: " + e.Message, unchecked((int)0x80004005));
            }
            if (doc.DocumentElement.LocalName != "DIDL-Lite")
            {
                throw new COMException("The document is not DIDL-Lite.", unchecked((int)0x80004005));
            }

            this.objects.Clear();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement && (node.LocalName == "item" || node.LocalName == "container"))
                {
                    this.objects.Add(new UPnPObject((XmlElement)node));
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }

        private class UPnPObject : IUPnPObject
        {
            private readonly XmlElement element;

            public UPnPObject(XmlElement element)
            {
                this.element = element;
            }

            public string Id
            {
                get { return this.element.GetAttribute("id"); }
            }

            public string ParentID
            {
                get { return this.element.GetAttribute("parentID"); }
            }

            public string Title
            {
                get { return this.GetPropertyString("dc:title", 0); }
            }

            public string Class
            {
                get { return this.GetPropertyString("upnp:class", 0); }
            }

            public bool Container
            {
                get { return this.element.LocalName == "container"; }
            }

            public string GetPropertyString(string bstrName, int lIndex)
            {
                int at = bstrName.IndexOf('@');
                string elementName = at < 0 ? bstrName : bstrName.Substring(0, at);
                XmlElement target = null;
                if (elementName.Length == 0)
                {
                    target = lIndex == 0 ? this.element : null;
                }
                else
                {
                    int seen = 0;
                    foreach (XmlNode node in this.element.ChildNodes)
                    {
                        if (node is XmlElement && node.Name == elementName && seen++ == lIndex)
                        {
                            target = (XmlElement)node;
                            break;
                        }
                    }
                }
                if (target == null)
                {
                    return string.Empty;
                }
                return at < 0 ? target.InnerText : target.GetAttribute(bstrName.Substring(at + 1));
            }

            public int GetPropertyLong(string bstrName, int lIndex)
            {
                int value;
                int.TryParse(this.GetPropertyString(bstrName, lIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                return value;
            }
        }
    }
}
