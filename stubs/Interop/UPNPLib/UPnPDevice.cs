// Stand-in for Windows' UPnP control point COM library (UPNPLib): the device object a device finder
// hands out, read from the device description document at the device's location URL.
namespace UPNPLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Xml;

    /// <summary>
    /// Only part of the real IUPnPDevice is here: the Windows interface also has Type, Children,
    /// HasChildren, ParentDevice, RootDevice, IsRootDevice, SerialNumber, PresentationURL and more,
    /// while this stub keeps Type internal to UPnPDevice and has no device tree navigation.
    /// </summary>
    public interface IUPnPDevice
    {
        string UniqueDeviceName { get; }
        string FriendlyName { get; }
        string ModelName { get; }
        string ModelNumber { get; }
        string ManufacturerName { get; }
        string Description { get; }
        UPnPServices Services { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    /// <summary>
    /// The real IUPnPService also has Id, InvokeAction, QueryStateVariable and AddCallback. This
    /// stub exposes only the type, and actions go through the toolkit's SoapService, which posts to
    /// the control URL kept here.
    /// </summary>
    public interface IUPnPService
    {
        string ServiceTypeIdentifier { get; }
    }

    /// <summary>
    /// One device of a description document, the root device or an embedded one. It is also the
    /// toolkit's device, which binds its service proxies to the services listed here.
    /// </summary>
    public class UPnPDevice : IUPnPDevice, IUPnPDeviceDocumentAccess, UPNPAVTOOLKITlib.IUPnPDevice
    {
        private const string DeviceNamespace = "urn:schemas-upnp-org:device-1-0";

        private readonly string documentUrl;

        private UPnPDevice(XmlElement device, Uri baseUrl, string documentUrl)
        {
            this.documentUrl = documentUrl;
            this.Type = Text(device, "deviceType");
            this.UniqueDeviceName = Text(device, "UDN");
            this.FriendlyName = Text(device, "friendlyName");
            this.ModelName = Text(device, "modelName");
            this.ModelNumber = Text(device, "modelNumber");
            this.ManufacturerName = Text(device, "manufacturer");
            this.Description = Text(device, "modelDescription");
            this.Services = new UPnPServices();
            foreach (XmlElement service in Children(device, "serviceList", "service"))
            {
                this.Services.Add(new UPnPService(
                    Text(service, "serviceType"),
                    new Uri(baseUrl, Text(service, "controlURL")),
                    new Uri(baseUrl, Text(service, "eventSubURL"))));
            }
        }

        public string UniqueDeviceName { get; private set; }
        public string FriendlyName { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string ManufacturerName { get; private set; }
        public string Description { get; private set; }
        public UPnPServices Services { get; private set; }

        internal string Type { get; private set; }

        public string GetDocumentURL()
        {
            return this.documentUrl;
        }

        internal UPnPService FindService(string serviceType)
        {
            foreach (UPnPService service in this.Services)
            {
                if (service.ServiceTypeIdentifier == serviceType)
                {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// Fetches the description at location and returns its root device followed by every
        /// embedded device, depth first.
        /// </summary>
        internal static List<UPnPDevice> Load(string location, string requestHeaders)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(location);
            request.Proxy = null;
            request.Timeout = 5000;
            foreach (string line in requestHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                    request.UserAgent = value;
                else
                    request.Headers[name] = value;
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            using (WebResponse response = request.GetResponse())
            {
                doc.Load(response.GetResponseStream());
            }

            XmlElement root = doc.DocumentElement;
            Uri baseUrl = new Uri(location);
            string urlBase = Text(root, "URLBase");
            if (urlBase.Length > 0)
            {
                baseUrl = new Uri(urlBase);
            }

            var devices = new List<UPnPDevice>();
            foreach (XmlElement device in Children(root, "device"))
            {
                AddDevice(devices, device, baseUrl, location);
            }
            return devices;
        }

        private static void AddDevice(List<UPnPDevice> devices, XmlElement device, Uri baseUrl, string location)
        {
            devices.Add(new UPnPDevice(device, baseUrl, location));
            foreach (XmlElement embedded in Children(device, "deviceList", "device"))
            {
                AddDevice(devices, embedded, baseUrl, location);
            }
        }

        private static IEnumerable<XmlElement> Children(XmlElement parent, params string[] path)
        {
            var level = new List<XmlElement> { parent };
            foreach (string name in path)
            {
                var next = new List<XmlElement>();
                foreach (XmlElement element in level)
                {
                    foreach (XmlNode node in element.ChildNodes)
                    {
                        if (node is XmlElement && node.LocalName == name && node.NamespaceURI == DeviceNamespace)
                            next.Add((XmlElement)node);
                    }
                }
                level = next;
            }
            return level;
        }

        private static string Text(XmlElement parent, string name)
        {
            foreach (XmlElement element in Children(parent, name))
            {
                return element.InnerText.Trim();
            }
            return string.Empty;
        }
    }

    public class UPnPService : IUPnPService
    {
        internal UPnPService(string serviceType, Uri controlUrl, Uri eventUrl)
        {
            this.ServiceTypeIdentifier = serviceType;
            this.ControlUrl = controlUrl;
            this.EventUrl = eventUrl;
        }

        public string ServiceTypeIdentifier { get; private set; }

        internal Uri ControlUrl { get; private set; }

        internal Uri EventUrl { get; private set; }
    }

    /// <summary>
    /// The real UPnPServices also has an Item lookup by service ID. This stub can only be counted
    /// and enumerated, and it does not record service IDs.
    /// </summary>
    public class UPnPServices : IEnumerable
    {
        private readonly List<UPnPService> services = new List<UPnPService>();

        public int Count
        {
            get { return this.services.Count; }
        }

        internal void Add(UPnPService service)
        {
            this.services.Add(service);
        }

        public IEnumerator GetEnumerator()
        {
            return this.services.GetEnumerator();
        }
    }

    public class UPnPDevices : IEnumerable
    {
        private readonly List<UPnPDevice> devices;

        internal UPnPDevices(List<UPnPDevice> devices)
        {
            this.devices = devices;
        }

        public IEnumerator GetEnumerator()
        {
            return this.devices.GetEnumerator();
        }
    }
}
