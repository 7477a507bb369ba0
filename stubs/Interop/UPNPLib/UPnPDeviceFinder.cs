// Stand-in for Windows' UPnP device finder (UPNPLib.UPnPDeviceFinder). It sends no SSDP multicast:
// it finds devices only at the description URLs listed in the environment variable
// UPNP_DEVICE_LOCATIONS (';'-separated), read each time a find starts.
namespace UPNPLib
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public interface IUPnPDeviceFinder
    {
        int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback);
        void StartAsyncFind(int lFindData);
        void CancelAsyncFind(int lFindData);
        UPnPDevices FindByType(string bstrTypeURI, int dwFlags);
        UPnPDevice FindByUDN(string bstrUDN);
    }

    public interface IUPnPHttpHeaderControl
    {
        void AddRequestHeaders(string bstrHttpHeaders);
    }

    public interface IUPnPAddressFamilyControl
    {
        void SetAddressFamily(int dwFlags);
    }

    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, UPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPDeviceFinderAddCallbackWithInterface
    {
        void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface);
    }

    public class UPnPDeviceFinderClass : IUPnPDeviceFinder, IUPnPHttpHeaderControl, IUPnPAddressFamilyControl
    {
        private const string LocationsVariable = "UPNP_DEVICE_LOCATIONS";

        private const int IPv4 = 1;
        private const int IPv6 = 2;

        private readonly Dictionary<int, AsyncFind> finds = new Dictionary<int, AsyncFind>();
        private string requestHeaders = string.Empty;
        private int addressFamily = IPv4 | IPv6;
        private int lastFindId;

        public void AddRequestHeaders(string bstrHttpHeaders)
        {
            this.requestHeaders += bstrHttpHeaders;
        }

        public void SetAddressFamily(int dwFlags)
        {
            this.addressFamily = dwFlags;
        }

        public UPnPDevice FindByUDN(string bstrUDN)
        {
            foreach (UPnPDevice device in this.Discover())
            {
                if (device.UniqueDeviceName == bstrUDN)
                {
                    return device;
                }
            }
            return null;
        }

        public UPnPDevices FindByType(string bstrTypeURI, int dwFlags)
        {
            return new UPnPDevices(this.Discover().FindAll(d => Matches(d, bstrTypeURI)));
        }

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            if (!(punkDeviceFinderCallback is IUPnPDeviceFinderCallback))
            {
                throw new ArgumentException("The callback must implement IUPnPDeviceFinderCallback.", "punkDeviceFinderCallback");
            }
            lock (this.finds)
            {
                int id = ++this.lastFindId;
                this.finds[id] = new AsyncFind { Target = bstrTypeURI, Callback = (IUPnPDeviceFinderCallback)punkDeviceFinderCallback };
                return id;
            }
        }

        public void StartAsyncFind(int lFindData)
        {
            AsyncFind find;
            lock (this.finds)
            {
                if (!this.finds.TryGetValue(lFindData, out find))
                {
                    throw new ArgumentException("No such find.", "lFindData");
                }
            }
            Thread thread = new Thread(() => this.RunFind(lFindData, find));
            thread.IsBackground = true;
            thread.Start();
        }

        public void CancelAsyncFind(int lFindData)
        {
            lock (this.finds)
            {
                AsyncFind find;
                if (this.finds.TryGetValue(lFindData, out find))
                {
                    find.Cancelled = true;
                    this.finds.Remove(lFindData);
                }
            }
        }

        /// <summary>
        /// This makes one pass over the locations and ends with SearchComplete, and it never calls
        /// DeviceRemoved. The real finder keeps the search running after SearchComplete, reporting
        /// later arrivals with DeviceAdded and departures with DeviceRemoved until CancelAsyncFind.
        /// </summary>
        private void RunFind(int id, AsyncFind find)
        {
            foreach (UPnPDevice device in this.Discover())
            {
                if (find.Cancelled)
                {
                    return;
                }
                if (!Matches(device, find.Target))
                {
                    continue;
                }
                var withInterface = find.Callback as IUPnPDeviceFinderAddCallbackWithInterface;
                if (withInterface != null)
                {
                    // The interface a device was seen on is not known here.
                    Guid intf = Guid.Empty;
                    withInterface.DeviceAddedWithInterface(id, device, ref intf);
                }
                else
                {
                    find.Callback.DeviceAdded(id, device);
                }
            }
            if (!find.Cancelled)
            {
                find.Callback.SearchComplete(id);
            }
        }

        private static bool Matches(UPnPDevice device, string target)
        {
            return device.Type == target || device.UniqueDeviceName == target;
        }

        /// <summary>
        /// Every device at the configured locations; a location that can't be read or parsed, or
        /// whose host is of an address family not asked for, is skipped.
        /// </summary>
        private List<UPnPDevice> Discover()
        {
            var devices = new List<UPnPDevice>();
            string locations = Environment.GetEnvironmentVariable(LocationsVariable) ?? string.Empty;
            foreach (string entry in locations.Split(';'))
            {
                string location = entry.Trim();
                if (location.Length == 0)
                {
                    continue;
                }
                try
                {
                    Uri uri = new Uri(location);
                    int family = uri.HostNameType == UriHostNameType.IPv6 ? IPv6 : IPv4;
                    if ((this.addressFamily & family) != 0)
                    {
                        devices.AddRange(UPnPDevice.Load(location, this.requestHeaders));
                    }
                }
                catch (Exception)
                {
                }
            }
            return devices;
        }

        private class AsyncFind
        {
            public string Target;
            public IUPnPDeviceFinderCallback Callback;
            public volatile bool Cancelled;
        }
    }
}
