// Stand-in UPnP MediaServer:1 device. It listens on 127.0.0.1 at the port given on its command line,
// serves its device description at /description.xml and answers the ContentDirectory:1 actions
// Browse and Search over SOAP from a DIDL-Lite content file, whose items and containers carry id
// and parentID. It runs until stopped.
//
//   mono MediaServer.exe <port> <content file> [<UDN> [<friendly name>]]
namespace MediaServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// Each request runs Handle on a thread-pool work item, and Handle routes it by method and
    /// path. Description builds the device XML. Control reads the SOAP body into an argument map
    /// keyed by element name, runs Browse or Search over the objects indexed once in the
    /// constructor, pages the result, and wraps Didl's escaped XML in a SOAP envelope. A UPnPError
    /// becomes a SOAP fault with status 500, and any other exception gives an empty 500.
    /// </summary>
    internal class Program
    {
        private const string DidlNamespace = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private const string ContentDirectoryType = "urn:schemas-upnp-org:service:ContentDirectory:1";
        private const string ConnectionManagerType = "urn:schemas-upnp-org:service:ConnectionManager:1";

        private static readonly Regex ContainsCriteria = new Regex("^\\s*([\\w:@]+)\\s+contains\\s+\"((?:[^\"\\\\]|\\\\.)*)\"\\s*$");

        private readonly List<XmlElement> objects = new List<XmlElement>();
        private readonly Dictionary<string, XmlElement> byId = new Dictionary<string, XmlElement>();
        private readonly string udn;
        private readonly string friendlyName;
        private readonly uint updateId;

        private Program(string contentFile, string udn, string friendlyName)
        {
            this.udn = udn;
            this.friendlyName = friendlyName;
            XmlDocument content = new XmlDocument();
            content.XmlResolver = null;
            content.Load(contentFile);
            foreach (XmlElement element in content.GetElementsByTagName("*"))
            {
                if (element.NamespaceURI == DidlNamespace && (element.LocalName == "item" || element.LocalName == "container"))
                {
                    this.objects.Add(element);
                    this.byId[element.GetAttribute("id")] = element;
                }
            }
            // The content is read once, so the system update id is that of the file's version.
            this.updateId = (uint)(File.GetLastWriteTimeUtc(contentFile).Ticks / TimeSpan.TicksPerSecond % int.MaxValue);
        }

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MediaServer.exe <port> <content file> [<UDN> [<friendly name>]]");
                return 2;
            }
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            string udn = args.Length > 2 ? args[2] : "uuid:6d1f3a52-8c1e-4f0b-9a57-3c2b5e7d9f10";
            string name = args.Length > 3 ? args[3] : "Stand-in Media Server";
            Program server = new Program(args[1], udn, name);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
            // Only HTTP is served: the program sends no SSDP announcements and answers no SSDP
            // searches, as a UPnP device does, so a client must be given the description URL some
            // other way.
            listener.Start();
            Console.WriteLine("Media server {0} at http://127.0.0.1:{1}/description.xml", udn, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET" && path == "/description.xml")
                {
                    Send(response, 200, this.Description());
                }
                else if (context.Request.HttpMethod == "POST" && (path == "/ContentDirectory/control" || path == "/ConnectionManager/control"))
                {
                    this.Control(context.Request, response, path == "/ContentDirectory/control" ? ContentDirectoryType : ConnectionManagerType);
                }
                else
                {
                    Send(response, 404, string.Empty);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try
                {
                    Send(response, 500, string.Empty);
                }
                catch (Exception)
                {
                }
            }
        }

        private string Description()
        {
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("root", "urn:schemas-upnp-org:device-1-0");
                writer.WriteStartElement("specVersion");
                writer.WriteElementString("major", "1");
                writer.WriteElementString("minor", "0");
                writer.WriteEndElement();
                writer.WriteStartElement("device");
                writer.WriteElementString("deviceType", "urn:schemas-upnp-org:device:MediaServer:1");
                writer.WriteElementString("friendlyName", this.friendlyName);
                writer.WriteElementString("manufacturer", "DMCStack");
                writer.WriteElementString("modelDescription", "Stand-in media server for tests and examples");
                writer.WriteElementString("modelName", "Stand-in Media Server");
                writer.WriteElementString("modelNumber", "1.0");
                writer.WriteElementString("UDN", this.udn);
                writer.WriteStartElement("serviceList");
                foreach (string service in new[] { "ContentDirectory", "ConnectionManager" })
                {
                    writer.WriteStartElement("service");
                    writer.WriteElementString("serviceType", "urn:schemas-upnp-org:service:" + service + ":1");
                    writer.WriteElementString("serviceId", "urn:upnp-org:serviceId:" + service);
                    // The description lists SCPD and event URLs for both services, but Handle
                    // answers them with 404, whereas a UPnP device serves its service descriptions
                    // and accepts event subscriptions there.
                    writer.WriteElementString("SCPDURL", "/" + service + ".xml");
                    writer.WriteElementString("controlURL", "/" + service + "/control");
                    writer.WriteElementString("eventSubURL", "/" + service + "/event");
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + text;
        }

        private void Control(HttpListenerRequest request, HttpListenerResponse response, string serviceType)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.XmlResolver = null;
            envelope.Load(request.InputStream);
            XmlElement body = envelope.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body");
            XmlElement action = body.ChildNodes.OfType<XmlElement>().First();
            var args = action.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.LocalName, e => e.InnerText);

            List<XmlElement> matches;
            uint total;
            try
            {
                // Every ConnectionManager action gets error 401 here, although ConnectionManager:1
                // defines actions such as GetProtocolInfo that a device answers.
                if (serviceType != ContentDirectoryType || (action.LocalName != "Browse" && action.LocalName != "Search"))
                {
                    throw new UPnPError(401, "Invalid Action");
                }
                uint start = Number(args, "StartingIndex");
                uint count = Number(args, "RequestedCount");
                List<XmlElement> all = action.LocalName == "Browse"
                    ? this.Browse(Arg(args, "ObjectID"), Arg(args, "BrowseFlag"))
                    : this.Search(Arg(args, "ContainerID"), Arg(args, "SearchCriteria"));
                total = (uint)all.Count;
                matches = all.Skip((int)Math.Min(start, total)).Take(count == 0 ? all.Count : (int)Math.Min(count, int.MaxValue)).ToList();
            }
            catch (UPnPError e)
            {
                Send(response, 500, Envelope(string.Format(
                    "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{0}</errorCode><errorDescription>{1}</errorDescription></UPnPError></detail></s:Fault>",
                    e.Code, e.Message)));
                return;
            }

            string result = Escape(this.Didl(matches));
            Send(response, 200, Envelope(string.Format(
                "<u:{0}Response xmlns:u=\"{1}\"><Result>{2}</Result><NumberReturned>{3}</NumberReturned><TotalMatches>{4}</TotalMatches><UpdateID>{5}</UpdateID></u:{0}Response>",
                action.LocalName, serviceType, result, matches.Count, total, this.updateId)));
        }

        private List<XmlElement> Browse(string objectId, string browseFlag)
        {
            XmlElement target = this.Find(objectId, 701, "No such object");
            if (browseFlag == "BrowseMetadata")
            {
                return new List<XmlElement> { target };
            }
            if (browseFlag == "BrowseDirectChildren")
            {
                return this.objects.Where(o => o.GetAttribute("parentID") == objectId).ToList();
            }
            throw new UPnPError(402, "Invalid Args");
        }

        /// <summary>
        /// "*" or `property contains "text"` (case-insensitive) over the container's descendants.
        /// </summary>
        private List<XmlElement> Search(string containerId, string criteria)
        {
            this.Find(containerId, 710, "No such container");
            Match match = ContainsCriteria.Match(criteria);
            if (criteria.Trim() != "*" && !match.Success)
            {
                throw new UPnPError(708, "Unsupported or invalid search criteria");
            }
            string property = match.Groups[1].Value;
            string text = Regex.Replace(match.Groups[2].Value, "\\\\(.)", "$1");

            var found = new List<XmlElement>();
            var pending = new Stack<string>();
            pending.Push(containerId);
            while (pending.Count > 0)
            {
                string parent = pending.Pop();
                List<XmlElement> children = this.objects.Where(o => o.GetAttribute("parentID") == parent).ToList();
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    pending.Push(children[i].GetAttribute("id"));
                }
                found.AddRange(children.Where(o => !match.Success || Values(o, property).Any(v => v.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)));
            }
            return found;
        }

        private static IEnumerable<string> Values(XmlElement obj, string property)
        {
            int at = property.IndexOf('@');
            string name = at < 0 ? property : property.Substring(0, at);
            if (name.Length == 0)
            {
                return new[] { obj.GetAttribute(property.Substring(1)) };
            }
            return obj.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name)
                .Select(e => at < 0 ? e.InnerText : e.GetAttribute(property.Substring(at + 1)));
        }

        private XmlElement Find(string id, int error, string description)
        {
            XmlElement element;
            if (!this.byId.TryGetValue(id, out element))
            {
                throw new UPnPError(error, description);
            }
            return element;
        }

        /// <summary>
        /// The objects as a DIDL-Lite document, each without any objects nested in it.
        /// </summary>
        private string Didl(List<XmlElement> matches)
        {
            XmlDocument didl = new XmlDocument();
            didl.LoadXml("<DIDL-Lite xmlns=\"" + DidlNamespace + "\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"/>");
            foreach (XmlElement match in matches)
            {
                XmlElement copy = (XmlElement)didl.ImportNode(match, true);
                foreach (XmlElement nested in copy.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "item" || e.LocalName == "container").ToList())
                {
                    copy.RemoveChild(nested);
                }
                didl.DocumentElement.AppendChild(copy);
            }
            return didl.OuterXml;
        }

        private static string Arg(Dictionary<string, string> args, string name)
        {
            string value;
            if (!args.TryGetValue(name, out value))
            {
                throw new UPnPError(402, "Invalid Args");
            }
            return value;
        }

        private static uint Number(Dictionary<string, string> args, string name)
        {
            uint value;
            if (!uint.TryParse(Arg(args, name), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                throw new UPnPError(402, "Invalid Args");
            }
            return value;
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        private static string Envelope(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                + body + "</s:Body></s:Envelope>";
        }

        private static void Send(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=\"utf-8\"";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class UPnPError : Exception
        {
            public UPnPError(int code, string description)
                : base(description)
            {
                this.Code = code;
            }

            public int Code { get; private set; }
        }
    }
}
