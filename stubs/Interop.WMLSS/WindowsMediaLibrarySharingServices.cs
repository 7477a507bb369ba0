// Stand-in for Windows' media library sharing service, reached through the interop assembly
// Interop.WMLSS. Its state belongs to the service, so it lasts across instances in this process;
// showing the sharing control panel writes one line on standard output.
namespace WMLSS
{
    using System;
    using System.Collections.Generic;

    public class WindowsMediaLibrarySharingServicesClass
    {
        private static readonly object ServiceLock = new object();
        private static readonly Dictionary<string, bool> Authorizations = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static bool sharingState;
        private static bool sharingToAllDevices;
        private static string libraryName = Environment.UserName;

        public bool userHomeMediaSharingState
        {
            get { lock (ServiceLock) return sharingState; }
            set { lock (ServiceLock) sharingState = value; }
        }

        public bool allowSharingToAllDevices
        {
            set { lock (ServiceLock) sharingToAllDevices = value; }
        }

        public string userHomeMediaSharingLibraryName
        {
            get { lock (ServiceLock) return libraryName; }
            set { lock (ServiceLock) libraryName = value; }
        }

        public void showShareMediaCPL(string device)
        {
            Console.WriteLine("Media sharing control panel opened{0}.", device == null ? string.Empty : " for " + device);
        }

        public void setAuthorizationState(string MacAddress, bool authorizationState)
        {
            lock (ServiceLock)
            {
                Authorizations[MacAddress] = authorizationState;
            }
        }
    }
}
