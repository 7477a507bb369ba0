/*
 * Controls media library sharing through an interop assembly loaded by name in the constructor.
 * Each operation looks up the type WMLSS.WindowsMediaLibrarySharingServicesClass by reflection,
 * creates a new instance of it, and reads, sets or invokes one member by name, so no COM object
 * outlives a call. Most failures are logged at CRITICAL and rethrown as ApplicationException.
 * SetSharing, SharingToDevice and GetSharing log and go on instead. SetSharing reads the state
 * back through GetSharing and opens the sharing control panel when the value did not take.
 */
namespace DMCStack.Common
{
    using DMCStack.Utils;
    using System;
    using System.Reflection;

    public class SharingService
    {
        /// <summary>
        /// Set only in the constructor. Every method skips its work when this is null, and
        /// GetLibraryName then returns "Unknown".
        /// </summary>
        private Assembly assembly;
        private ILog logger = FileLogger.Instance;

        public SharingService()
        {
            try
            {
                // A missing file lands in the first catch and any other load failure in the
                // second. Both are rethrown, so no instance exists without the assembly.
                this.assembly = Assembly.Load("Interop.WMLSS");
            }
            catch (System.IO.FileNotFoundException exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to find Interop.WMLSS.dll.", exception);
                throw new ApplicationException("Failed to find Interop.WMLSS.dll.", exception);
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to get current media sharing state.", exception);
                throw new ApplicationException("Failed to get current media sharing state.", exception);
            }
        }

        public void ShowMediaControlPanel()
        {
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    // new object[1] passes a single null argument to showShareMediaCPL.
                    type.InvokeMember("showShareMediaCPL", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, new object[1]);
                }
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to show media control panel.", exception);
                throw new ApplicationException("Failed to show media control panel.", exception);
            }
        }

        public void SetSharing(bool value)
        {
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    // Both properties receive the same value, so turning sharing on also allows
                    // sharing to all devices.
                    type.InvokeMember("userHomeMediaSharingState", BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, new object[] { value });
                    type.InvokeMember("allowSharingToAllDevices", BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, new object[] { value });
                }
            }
            catch (Exception exception)
            {
                // Logged but not rethrown, so the readback below still runs after a failed set.
                this.logger.Log(LogLevel.CRITICAL, "Failed to set media sharing.", exception);
            }
            // GetSharing reports false off a private network or on any error. A request to enable
            // sharing there always opens the control panel, and an ApplicationException from
            // ShowMediaControlPanel leaves this method.
            if (this.GetSharing() != value)
            {
                this.ShowMediaControlPanel();
            }
        }

        public void SharingToDevice(string MacAddress, bool flag)
        {
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    // The arguments go in the order MAC address, then flag. Failures are only
                    // logged, so callers get no sign that authorization was not changed.
                    type.InvokeMember("setAuthorizationState", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, target, new object[] { MacAddress, flag });
                }
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "SharingToDevice failed.", exception);
            }
        }

        public bool GetSharing()
        {
            // When the network is not private, sharing counts as off without asking the COM
            // object.
            if (!NetworkTypeHelper.IsNetworkPrivate())
            {
                return false;
            }
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    // The unboxing cast throws InvalidCastException if the property is not a bool.
                    // That is caught below and the method returns false.
                    return (bool) type.InvokeMember("userHomeMediaSharingState", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, null);
                }
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to get current media sharing state.", exception);
            }
            return false;
        }

        public string GetLibraryName()
        {
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    return (string) type.InvokeMember("userHomeMediaSharingLibraryName", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, null);
                }
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to get current media library name.", exception);
                throw new ApplicationException("Failed to get current media library name.", exception);
            }
            // Reached only when no assembly is loaded.
            return "Unknown";
        }

        public void SetLibraryName(string name)
        {
            try
            {
                if (this.assembly != null)
                {
                    Type type = this.assembly.GetType("WMLSS.WindowsMediaLibrarySharingServicesClass");
                    object target = this.assembly.CreateInstance(type.FullName);
                    type.InvokeMember("userHomeMediaSharingLibraryName", BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance, null, target, new object[] { name });
                }
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to set current media library name.", exception);
                throw new ApplicationException("Failed to set current media library name.", exception);
            }
        }
    }
}
