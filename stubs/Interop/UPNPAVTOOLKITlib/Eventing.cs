// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): GENA event subscriptions. Each Advise
// subscribes to the service's event URL with a callback URL on this machine; the device's NOTIFY
// requests arrive at a listener this process opens on a free port.
namespace UPNPAVTOOLKITlib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Xml;

    public interface IUPnPEventSink
    {
        void OnStateChangedLong(string pszStateVariableName, int nValue);
        void OnStateChangedString(string pszStateVariableName, string pszValue);
    }

    public interface IEventSink2 : IUPnPEventSink
    {
        void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue);
    }

    /// <summary>
    /// A service proxy that can subscribe sinks to the service's events.
    /// </summary>
    public abstract class EventedService
    {
        private static readonly Dictionary<string, Action<XmlElement>> Callbacks = new Dictionary<string, Action<XmlElement>>();
        private static TcpListener listener;
        private static int lastCallback;

        private readonly Dictionary<object, string[]> subscriptions = new Dictionary<object, string[]>();

        internal SoapService Service { get; set; }

        internal abstract string ServiceType { get; }

        internal void Bind(IUPnPDevice device)
        {
            this.Service = SoapService.Bind(device, this.ServiceType);
        }

        /// <summary>
        /// Every variable of each LastChange event for the instance goes to the sink.
        /// </summary>
        public void Advise(int InstanceID, IEventSink2 pSubscriber)
        {
            this.Subscribe(Tuple.Create(InstanceID, pSubscriber), property =>
            {
                if (property.LocalName != "LastChange")
                {
                    return;
                }
                XmlDocument lastChange = new XmlDocument();
                lastChange.XmlResolver = null;
                lastChange.LoadXml(property.InnerText);
                foreach (XmlElement instance in lastChange.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    if (instance.LocalName == "InstanceID" && instance.GetAttribute("val") == InstanceID.ToString(CultureInfo.InvariantCulture))
                    {
                        foreach (XmlElement variable in instance.ChildNodes.OfType<XmlElement>())
                        {
                            Deliver(pSubscriber, variable.LocalName, variable.GetAttribute("val"));
                        }
                    }
                }
            });
        }

        public void Unadvise(int InstanceID, IEventSink2 pSubscriber)
        {
            this.Unsubscribe(Tuple.Create(InstanceID, pSubscriber));
        }

        /// <summary>
        /// Every evented variable of the service goes to the sink as it is sent.
        /// </summary>
        public void Advise(IUPnPEventSink pesSubscriber)
        {
            this.Subscribe(pesSubscriber, property => Deliver(pesSubscriber, property.LocalName, property.InnerText));
        }

        public void Unadvise(IUPnPEventSink pesSubscriber)
        {
            this.Unsubscribe(pesSubscriber);
        }

        private static void Deliver(IUPnPEventSink sink, string name, string value)
        {
            int number;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                sink.OnStateChangedLong(name, number);
            else
                sink.OnStateChangedString(name, value);
        }

        private void Subscribe(object key, Action<XmlElement> onProperty)
        {
            Uri eventUrl = SoapService.Required(this.Service).EventUrl;
            string path = "/event/" + Interlocked.Increment(ref lastCallback);
            int port = StartListener();
            IPAddress local;
            using (Socket probe = new Socket(eventUrl.HostNameType == UriHostNameType.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a datagram socket sends nothing; it picks the local address that
                // reaches the device.
                probe.Connect(eventUrl.DnsSafeHost, eventUrl.Port);
                local = ((IPEndPoint)probe.LocalEndPoint).Address;
            }
            lock (Callbacks)
            {
                // Registered before subscribing: the device sends its initial event at once.
                Callbacks[path] = onProperty;
            }
            try
            {
                HttpWebRequest request = NewRequest(eventUrl, "SUBSCRIBE");
                request.Headers["CALLBACK"] = string.Format("<http://{0}:{1}{2}>", local.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + local + "]" : local.ToString(), port, path);
                request.Headers["NT"] = "upnp:event";
                request.Headers["TIMEOUT"] = "Second-1800";
                string sid;
                using (WebResponse response = request.GetResponse())
                {
                    sid = response.Headers["SID"];
                }
                if (string.IsNullOrEmpty(sid))
                {
                    throw new COMException("The device accepted the subscription without a SID.", unchecked((int)0x80004005));
                }
                lock (this.subscriptions)
                {
                    this.subscriptions[key] = new[] { path, sid };
                }
            }
            catch (WebException e)
            {
                lock (Callbacks)
                {
                    Callbacks.Remove(path);
                }
                throw new COMException("Subscribing to " + eventUrl + " failed: " + e.Message, unchecked((int)0x80004005));
            }
        }

        private void Unsubscribe(object key)
        {
            string[] subscription;
            lock (this.subscriptions)
            {
                if (!this.subscriptions.TryGetValue(key, out subscription))
                {
                    return;
                }
                this.subscriptions.Remove(key);
            }
            lock (Callbacks)
            {
                Callbacks.Remove(subscription[0]);
            }
            try
            {
                HttpWebRequest request = NewRequest(this.Service.EventUrl, "UNSUBSCRIBE");
                request.Headers["SID"] = subscription[1];
                request.GetResponse().Close();
            }
            catch (WebException e)
            {
                throw new COMException("Unsubscribing from " + this.Service.EventUrl + " failed: " + e.Message, unchecked((int)0x80004005));
            }
        }

        private static HttpWebRequest NewRequest(Uri url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            request.Method = method;
            request.Timeout = 10000;
            return request;
        }

        private static int StartListener()
        {
            lock (Callbacks)
            {
                if (listener == null)
                {
                    listener = new TcpListener(IPAddress.IPv6Any, 0);
                    listener.Server.DualMode = true;
                    listener.Start();
                    Thread thread = new Thread(Listen);
                    thread.IsBackground = true;
                    thread.Start();
                }
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }

        private static void Listen()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Notify(client));
            }
        }

        /// <summary>
        /// Reads one NOTIFY request, answers it and hands each property of its property set to the
        /// subscription its path names.
        /// </summary>
        private static void Notify(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = head[0].Split(' ');
                    int length = 0;
                    foreach (string header in head)
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            length = int.Parse(header.Substring(15).Trim(), CultureInfo.InvariantCulture);
                        }
                    }
                    byte[] body = new byte[length];
                    for (int read = 0; read < length;)
                    {
                        int n = stream.Read(body, read, length - read);
                        if (n == 0)
                            break;
                        read += n;
                    }

                    Action<XmlElement> onProperty;
                    lock (Callbacks)
                    {
                        Callbacks.TryGetValue(requestLine.Length > 1 ? requestLine[1] : string.Empty, out onProperty);
                    }
                    byte[] answer = Encoding.ASCII.GetBytes(onProperty == null
                        ? "HTTP/1.1 412 Precondition Failed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                    if (onProperty == null)
                    {
                        return;
                    }

                    XmlDocument propertySet = new XmlDocument();
                    propertySet.XmlResolver = null;
                    propertySet.LoadXml(Encoding.UTF8.GetString(body));
                    foreach (XmlElement property in propertySet.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        foreach (XmlElement variable in property.ChildNodes.OfType<XmlElement>())
                        {
                            onProperty(variable);
                        }
                    }
                }
                catch (Exception)
                {
                    // A malformed notification is dropped; the subscription stays.
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The connection closed inside the request head.");
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }
    }
}
