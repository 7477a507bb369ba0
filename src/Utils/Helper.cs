/*
 * Static helpers for choosing local IPv4 addresses and matching network interfaces, probing and
 * resolving UPnP devices, walking WPF element trees, normalizing DIDL-Lite metadata, and
 * formatting names, sizes and MAC addresses. The methods are independent of one another except
 * that PublicAddress caches its first result in a static field, which UrlCleanup reuses.
 * RendererIconMapping loads a table from model to icon once, from an application resource, and
 * picks an icon by wildcard-matching a renderer's model name and number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using UPNPLib;
using DMCStack.Formats;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows.Media.Imaging;

namespace DMCStack.Utils
{
    public class Helper
    {
        /// <summary>
        /// Set by PublicAddress on its first call and never refreshed, so later address changes are
        /// not seen.
        /// </summary>
        static IPAddress _publicAddress;

        public static IPAddress PublicAddress()
        {
            if (_publicAddress == null)
            {
                foreach (IPAddress addr in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    // Skips loopback addresses, IPv6 addresses and the single fixed address
                    // compared here; the first remaining host address, in the order DNS returns
                    // them, is kept.
                    if (!IPAddress.IsLoopback(addr) && addr.AddressFamily != AddressFamily.InterNetworkV6 && !addr.Equals(IPAddress.Parse("169.254.2.2")))
                    {
                        _publicAddress = addr;
                        break;
                    }
                }

                // With no qualifying address, loopback is cached instead, so callers always get a
                // non-null value.
                if (_publicAddress == null)
                    _publicAddress = IPAddress.Loopback;
            }
            return _publicAddress;
        }

        public static Uri UrlCleanup(Uri uri)
        {
            Uri result = uri;
            Regex ipv4 = new Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
            Regex ipv6 = new Regex(@"^([0-9a-fA-F]{4}|0)(\:([0-9a-fA-F]{4}|0)){7}$");
            // Only a host written as a literal address is checked. The IPv4 pattern is unanchored,
            // so a dotted quad anywhere in the host matches, while the IPv6 pattern needs eight
            // groups, each of four hex digits or a single 0.
            bool isNumeric = ipv4.IsMatch(uri.DnsSafeHost) || ipv6.IsMatch(uri.DnsSafeHost);

            if (isNumeric && IPAddress.IsLoopback(Dns.GetHostAddresses(result.DnsSafeHost)[0]))
            {
                result = new UriBuilder(uri) { Host = PublicAddress().ToString() }.Uri;
            }
            return result;
        }

        public static string FormatFriendlyName(string name)
        {
            // For "Media: Living Room:" the result is "Living Room (media)". Text after the second
            // colon is dropped, and a name that does not match comes back unchanged.
            Regex reg = new Regex(@"(.+): (.+):", RegexOptions.Singleline);
            Match match = reg.Match(name);
            if (match.Success)
            {
                return string.Format(@"{0} ({1})", match.Result("$2"), match.Result("$1").ToLowerInvariant());
            }
            return name;
        }

        /// <summary>
        /// True when the element or any ancestor has exactly one of the given types; the types are
        /// tried in order, each with a full walk up the tree.
        /// </summary>
        public static bool VerifyParent(FrameworkElement element, Type[] types)
        {
            foreach (var type in types)
            {
                bool b = VerifyParent(element, type);
                if (b) return b;
            }
            return false;
        }

        public static bool VerifyParent(FrameworkElement element, Type type)
        {
            // Compares exact types, so derived types do not match; the walk follows
            // FrameworkElement.Parent, the logical tree, casting each parent to FrameworkElement.
            if (element.GetType() != type)
            {
                if (element.Parent != null)
                {
                    return VerifyParent((FrameworkElement)element.Parent, type);
                }
            }
            else return true;

            return false;
        }

        /// <summary>
        /// Returns the nearest ancestor of the first type in the array that has any match, not the
        /// nearest ancestor matching any of the types.
        /// </summary>
        public static FrameworkElement FindParent(FrameworkElement element, Type[] types)
        {
            foreach (var type in types)
            {
                FrameworkElement obj = FindParent(element, type);
                if (obj != null) return obj;
            }
            return null;
        }

        public static FrameworkElement FindParent(FrameworkElement element, Type type)
        {
            // The walk starts with the element itself and returns null once it passes the top
            // without a match.
            var fel = element;
            do
            {
                if (fel.GetType() == type) break;
                fel = (FrameworkElement)fel.Parent;

            }
            while (fel != null);
            return fel;
        }

        /// <summary>
        /// Depth-first search of the visual tree: each child and then its descendants are searched
        /// before the next sibling, and the first exact-type match in that order is returned.
        /// </summary>
        public static DependencyObject FindChild(DependencyObject element, Type type)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);

                if (child.GetType() == type)
                    return child;
                if (VisualTreeHelper.GetChildrenCount(child) > 0)
                {
                    DependencyObject found = FindChild(child, type);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        public static IPAddress GetIPAddressForInterface(Guid gIntf)
        {
            foreach (NetworkInterface IF in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The interface Id is parsed as a GUID and compared with the one UPnP discovery
                // reports; the first IPv4 unicast address on it is returned, or IPAddress.None.
                if (new Guid(IF.Id) == gIntf)
                {
                    foreach (IPAddressInformation ip in IF.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return ip.Address;
                        }
                    }
                }
            }
            return IPAddress.None;
        }

        public static IPAddress FindBestInterface(IPAddress target)
        {
            foreach (NetworkInterface IF in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation uni in IF.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Both sides use the same byte conversion, so host byte order does not
                        // affect the masked comparison.
                        uint ipAddress = BitConverter.ToUInt32(uni.Address.GetAddressBytes(), 0);
                        uint ipTarget = BitConverter.ToUInt32(target.GetAddressBytes(), 0);
                        uint ipMask = BitConverter.ToUInt32(uni.IPv4Mask.GetAddressBytes(), 0);

                        if ((ipAddress & ipMask) == (ipTarget & ipMask))
                        {
                            return uni.Address;
                        }
                    }
                }
            }
            return IPAddress.None;
        }

        public static void DisplayHelpFile()
        {
            try
            {
                // Builds a path such as Help\en-US\MediaControllerHelp.htm from the current UI
                // culture, next to the executing assembly, and opens it through the shell.
                string helpFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), string.Format(@"Help\{0}\MediaControllerHelp.htm", CultureInfo.CurrentUICulture.Name));
                Process.Start(new ProcessStartInfo(helpFile) { UseShellExecute = true });
            }
            catch (System.IO.FileNotFoundException)
            {
               // shunt
            }
            catch (Win32Exception)
            {
                // shunt
            }
        }

        /// <summary>
        /// Reachability probe that opens a TCP connection to the host and port of the device
        /// description URL and waits at most 1000 ms; any failure, a timeout included, yields
        /// false.
        /// </summary>
        public static bool IsDeviceAccessible(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            TcpClient client = new TcpClient();
            try
            {
                IUPnPDeviceDocumentAccess dda = (IUPnPDeviceDocumentAccess)device;
                Uri dictUrl = new Uri(dda.GetDocumentURL());

                IAsyncResult result = client.BeginConnect(dictUrl.Host, dictUrl.Port, null, null);
                bool isSuccess = result.AsyncWaitHandle.WaitOne(1000);

                if (!isSuccess || !result.IsCompleted)
                {
                    // A timeout is turned into an exception so that it reaches the same catch as
                    // other failures.
                    throw new DMCStack.MediaRenderer.StandardErrorException(DMCStack.MediaRenderer.StandardError.Generic);
                }
                // A refused connection completes at once; EndConnect throws for it.
                client.EndConnect(result);
                return isSuccess;                
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The client is closed on every path, success included.
                client.Close();
            }
        }

        /// <summary>
        /// Empty DIDL-Lite root declaring the dc, default DIDL-Lite and upnp namespaces; both
        /// sanitizers copy parsed content into it.
        /// </summary>
        static string xmlClean = "<DIDL-Lite xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"></DIDL-Lite>";

        public static string SanitizeDIDLLiteString(string xml)
        {
            // Some servers emit dlna:dlnaManaged without declaring the dlna prefix, which would
            // not parse; the declaration is added beside the upnp one, as Server's browse does.
            if (xml.Contains("dlna:dlnaManaged") && !xml.Contains("xmlns:dlna="))
                xml = xml.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"", "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
            XmlDocument xmlData = new XmlDocument();
            // With XmlResolver set to null, no external DTDs or entities are fetched while
            // parsing.
            xmlData.XmlResolver = null;
            xmlData.LoadXml(xml);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlClean);
            // Only the inner XML of the input root is kept, so attributes and namespace
            // declarations on the input root give way to those of the clean root; malformed input
            // throws from LoadXml.
            doc.DocumentElement.InnerXml = xmlData.DocumentElement.InnerXml;
            return doc.OuterXml;
        }

        public static string SanitizeDIDLLiteString_2(string xml)
        {
            // The result is only the star rating: the text of a microsoft:userRatingInStars
            // element that is the first child of a desc element directly under the first item, or
            // an empty string when there is none or when parsing throws.
            var xmlRating = string.Empty;

            XmlDocument xmlData = new XmlDocument();
            xmlData.XmlResolver = null;
            try
            {
                xmlData.LoadXml(xml);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlClean);
                doc.DocumentElement.InnerXml = xmlData.DocumentElement.InnerXml;

                XmlNode node = doc.DocumentElement;
                if (node.HasChildNodes)
                {
                    // use the innerXml to find elements in the correct order for .Net to find them
                    if (node.FirstChild.Name.Equals("item"))
                    {
                        XmlNodeList nl = node.FirstChild.ChildNodes;
                        foreach (XmlNode n in nl)
                        {
                            // When several desc elements match, the last one wins; a desc without
                            // children throws, and the catch then returns whatever rating was
                            // found before it.
                            if (n.Name.Equals("desc") && n.FirstChild.Name.Equals("microsoft:userRatingInStars"))
                            {
                                xmlRating = n.FirstChild.InnerText;
                            }
                        }
                    }
                }
            }
            catch { }
            return xmlRating;
        }

        // Replace invalid filename chars for Windows
        public static string ReplaceInvalidFileNameChars(string fileName, string replace)
        {
            // Every character that Windows rejects in file names is replaced; for example "a:b"
            // with "_" gives "a_b", and an empty replacement removes the characters.
            char[] invalidKey = Path.GetInvalidFileNameChars();
            foreach (char invalid in invalidKey)
            {
                fileName = fileName.Replace(invalid.ToString(), replace);
            }
            return fileName;
        }

        public static TimeSpan GetTimeSpan(string timespan)
        {
            var result = TimeSpan.Zero;
            // On failure TryParse sets result to TimeSpan.Zero, so unparsable text gives zero;
            // "00:01:30" gives 90 seconds.
            TimeSpan.TryParse(timespan, out result);
            return result;
        }

        public static string GetFileSizeString(double byteCount)
        {
            // Uses binary units with at most two decimals: 1536 bytes gives "1.5 KB", any size
            // above 0 and below 1024 shows "1 KB", and zero or a negative size stays "0 KB".
            string size = "0 KB";
            if (byteCount >= 1073741824.0)
                size = String.Format("{0:##.##}", byteCount / 1073741824.0) + " GB";
            else if (byteCount >= 1048576.0)
                size = String.Format("{0:##.##}", byteCount / 1048576.0) + " MB";
            else if (byteCount >= 1024.0)
                size = String.Format("{0:##.##}", byteCount / 1024.0) + " KB";
            else if (byteCount > 0 && byteCount < 1024.0)
                size = "1 KB"; // Round up to 1K for display

            return size;
        }

        public static IPAddress GetDeviceIPAddress(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            try
            {
                IUPnPDeviceDocumentAccess dda = (IUPnPDeviceDocumentAccess)device;
                Uri dictUrl = new Uri(dda.GetDocumentURL());
                // Returns the first address that the description URL's host resolves to; any
                // failure, including a host that resolves to nothing, gives null.
                IPAddress[] addr = Dns.GetHostAddresses(dictUrl.Host);
                foreach (var ip in addr)
                    System.Diagnostics.Debug.WriteLine(ip);
                return addr[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string ExtractPathBranch(string path, int layer)
        {
            string part = string.Empty;
            var arr = path.Split(new[] { '\\', '/' });
            // Joins the last layer segments with no separator, last segment first; "a/b/c" with
            // layer 2 gives "cb", and a layer of 0 or less gives an empty string.
            for (int i = arr.Length - 1, d = 0; 0 <= i; i--, d++)
            {
                if (d >= layer) break;
                part += arr[i];
            }
            return part;
        }

        // Returns mac address from ip if available, null otherwise
        public static string GetMacAddress(string ipaddress)
        {
            byte[] macAddr = new byte[6];
            uint macAddrLen = (uint)macAddr.Length;
            IPAddress addr = IPAddress.Parse(ipaddress);
            byte[] data = addr.GetAddressBytes();
            // The four address bytes are read as one Int32, so the address must be IPv4; a nonzero
            // result from SendARP gives null.
            if (NativeMethods.SendARP(BitConverter.ToInt32(data, 0), 0, macAddr, ref macAddrLen) != 0)
            {
                return null;
            }
            // The output is six hex pairs joined by hyphens, for example 00-1A-2B-3C-4D-5E.
            StringBuilder sb = new StringBuilder(macAddr.Length);
            for (int i = 0; i < macAddr.Length; i++)
            {
                if (i != 0)
                    sb.Append("-");
                sb.Append(macAddr[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Icon table shared by the whole process, filled once by the static constructor on first use
    /// of the class.
    /// </summary>
    public class RendererIconMapping
    {
        private static BitmapImage defaultImage;
        static List<RendererIcon> Mappings = new List<RendererIcon>();

        static RendererIconMapping()
        {
            LoadSettings();
        }

        private static void LoadSettings()
        {
            XmlReader reader = null;
            // The built-in icon is set before parsing, so it stays the default if the resource is
            // missing or unreadable; a Renderers element's defaultIcon replaces it.
            defaultImage = new BitmapImage(new Uri("pack://application:,,,/Resources/TV_Icon.png"));
            try
            {
                System.Windows.Resources.StreamResourceInfo sri = Application.GetResourceStream(new Uri(@"pack://application:,,,/Resources/RendererIconMapping.xml"));                
                reader = new XmlTextReader(sri.Stream);
                while (reader.Read())  
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "Renderers":
                                defaultImage = new BitmapImage(new Uri(reader.GetAttribute("defaultIcon")));
                                break;
                            case "Renderer":
                                // One entry for each Renderer element, in document order, which is
                                // also the order in which GetImage tries them.
                                Mappings.Add(new RendererIcon
                                {
                                    ModelName = reader.GetAttribute("modelName"),
                                    ModelNumber = reader.GetAttribute("modelNumber"),
                                    Icon = reader.GetAttribute("icon")
                                });
                                break;
                        }
                    }
                }
            }
            catch (Exception e) { FileLogger.Instance.Log(LogLevel.DEBUG, e); }
            finally { if (reader != null) reader.Close(); }

        }

        public static BitmapImage GetImage(string modelName, string modelNumber)
        {
            // The first entry whose model name pattern and then model number pattern both match
            // wins; otherwise the default icon is returned. A new BitmapImage is built on each
            // call for a mapped icon.
            foreach (var mappedRenderer in Mappings.FindAll(rm => MatchString(modelName, rm.ModelName)))
            {
                if (MatchString(modelNumber, mappedRenderer.ModelNumber))
                    return new BitmapImage(new Uri(mappedRenderer.Icon));
            }
            return defaultImage;
        }

        static bool MatchString(string s, string pattern)
        {
            // Turns a wildcard pattern into a regex: backslashes are escaped first so that later
            // escapes are not doubled, then parentheses; * becomes any run and ? any single
            // character, while other regex characters such as . keep their meaning.
            pattern = pattern.Replace(@"\", @"\\");
            pattern = pattern.Replace(@"(", @"\(");
            pattern = pattern.Replace(@")", @"\)");
            pattern = pattern.Replace(@"*", @".*");
            pattern = pattern.Replace(@"?", @".");
            // The match is unanchored and ignores case, so "LX*" also matches "Model lx-100".
            return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase);
        }
    }
}
