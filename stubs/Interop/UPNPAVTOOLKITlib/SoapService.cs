// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): the SOAP control client its service proxies
// share. Device, transport, SOAP and parse errors surface as COMException, as from the COM toolkit.
namespace UPNPAVTOOLKITlib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// The device answered an action with a UPnP error. HResult is 0x80040000 plus the UPnP error
    /// code, so 401 (invalid action) is 0x80040191.
    /// </summary>
    internal class UPnPActionException : COMException
    {
        internal UPnPActionException(int upnpError, string description)
            : base(string.Format("UPnP error {0}: {1}", upnpError, description), unchecked((int)0x80040000) | upnpError)
        {
            this.UPnPError = upnpError;
        }

        public int UPnPError { get; private set; }
    }

    internal class SoapService
    {
        private const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ControlNamespace = "urn:schemas-upnp-org:control-1-0";
        private const int E_FAIL = unchecked((int)0x80004005);

        private SoapService(UPNPLib.UPnPService service)
        {
            this.ServiceType = service.ServiceTypeIdentifier;
            this.ControlUrl = service.ControlUrl;
            this.EventUrl = service.EventUrl;
        }

        public string ServiceType { get; private set; }

        public Uri ControlUrl { get; private set; }

        public Uri EventUrl { get; private set; }

        /// <summary>
        /// Binds to the service of the given type on a device from the UPNPLib finder.
        /// </summary>
        public static SoapService Bind(IUPnPDevice device, string serviceType)
        {
            UPNPLib.UPnPDevice upnpDevice = device as UPNPLib.UPnPDevice;
            if (upnpDevice == null)
            {
                throw new COMException("The device was not found by the UPnP device finder.", E_FAIL);
            }
            UPNPLib.UPnPService service = upnpDevice.FindService(serviceType);
            if (service == null)
            {
                throw new COMException(string.Format("The device {0} has no {1} service.", upnpDevice.UniqueDeviceName, serviceType), E_FAIL);
            }
            return new SoapService(service);
        }

        public static SoapService Required(SoapService service)
        {
            if (service == null)
            {
                throw new COMException("The service proxy has not been initialized.", E_FAIL);
            }
            return service;
        }

        /// <summary>
        /// Calls an action with its in arguments given as name, value pairs and returns its out
        /// arguments by name.
        /// </summary>
        public Dictionary<string, string> Invoke(string action, params object[] inArgs)
        {
            StringBuilder body = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("s", "Envelope", EnvelopeNamespace);
                writer.WriteAttributeString("s", "encodingStyle", EnvelopeNamespace, "http://schemas.xmlsoap.org/soap/encoding/");
                writer.WriteStartElement("s", "Body", EnvelopeNamespace);
                writer.WriteStartElement("u", action, this.ServiceType);
                for (int i = 0; i < inArgs.Length; i += 2)
                {
                    writer.WriteElementString((string)inArgs[i], string.Empty, Format(inArgs[i + 1]));
                }
                writer.WriteEndDocument();
            }
            XmlElement response = this.Post(this.ServiceType + "#" + action, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + body);

            var outArgs = new Dictionary<string, string>();
            foreach (XmlNode node in response.ChildNodes)
            {
                if (node is XmlElement)
                {
                    outArgs[node.LocalName] = node.InnerText;
                }
            }
            return outArgs;
        }

        /// <summary>
        /// Reads a state variable's current value from the device.
        /// </summary>
        public string QueryStateVariable(string name)
        {
            string body = string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"{0}\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:QueryStateVariable xmlns:u=\"{1}\"><u:varName>{2}</u:varName></u:QueryStateVariable></s:Body></s:Envelope>",
                EnvelopeNamespace, ControlNamespace, System.Security.SecurityElement.Escape(name));
            XmlElement response = this.Post(ControlNamespace + "#QueryStateVariable", body);
            foreach (XmlNode node in response.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == "return")
                {
                    return node.InnerText;
                }
            }
            throw new COMException("QueryStateVariable answered without a return value.", E_FAIL);
        }

        public static string Out(Dictionary<string, string> outArgs, string name)
        {
            string value;
            if (!outArgs.TryGetValue(name, out value))
            {
                throw new COMException("The device did not return " + name + ".", E_FAIL);
            }
            return value;
        }

        public static uint ToUInt(string value)
        {
            return (uint)ToNumber(value);
        }

        public static int ToInt(string value)
        {
            return (int)ToNumber(value);
        }

        private static long ToNumber(string value)
        {
            long number;
            if (!long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                throw new COMException("The device returned a non-numeric value: " + value, E_FAIL);
            }
            return number;
        }

        private static string Format(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Posts a SOAP request and returns the first element of the response body.
        /// </summary>
        private XmlElement Post(string soapAction, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.ControlUrl);
            request.Proxy = null;
            request.Method = "POST";
            request.Timeout = 10000;
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers["SOAPACTION"] = "\"" + soapAction + "\"";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                {
                    return BodyElement(response);
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    XmlElement fault = null;
                    try
                    {
                        fault = BodyElement(e.Response);
                    }
                    catch (COMException)
                    {
                    }
                    XmlElement error = fault == null ? null : FindElement(fault, "UPnPError");
                    if (error != null)
                    {
                        XmlElement code = FindElement(error, "errorCode");
                        XmlElement description = FindElement(error, "errorDescription");
                        throw new UPnPActionException(ToInt(code == null ? string.Empty : code.InnerText), description == null ? string.Empty : description.InnerText);
                    }
                }
                throw new COMException(soapAction + " failed: " + e.Message, E_FAIL);
            }
            catch (IOException e)
            {
                throw new COMException(soapAction + " failed: " + e.Message, E_FAIL);
            }
        }

        private static XmlElement BodyElement(WebResponse response)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    doc.Load(stream);
                }
            }
            catch (XmlException e)
            {
                throw new COMException("The device sent a response that is not XML: " + e.Message, E_FAIL);
            }
            foreach (XmlNode envelopeChild in doc.DocumentElement.ChildNodes)
            {
                if (envelopeChild is XmlElement && envelopeChild.LocalName == "Body")
                {
                    foreach (XmlNode bodyChild in envelopeChild.ChildNodes)
                    {
                        if (bodyChild is XmlElement)
                        {
                            return (XmlElement)bodyChild;
                        }
                    }
                }
            }
            throw new COMException("The device sent a response without a SOAP body.", E_FAIL);
        }

        private static XmlElement FindElement(XmlElement parent, string localName)
        {
            foreach (XmlElement element in parent.GetElementsByTagName("*"))
            {
                if (element.LocalName == localName)
                {
                    return element;
                }
            }
            return null;
        }
    }
}
