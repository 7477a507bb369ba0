/*
 * Wraps the UPNPLib device finder for three kinds of lookup: an asynchronous search by device type
 * with callbacks, a blocking search by type, and a lookup by UDN. All three share one finder. It
 * is created on first use with a DLNA User-Agent request header and address family 1. On a
 * SystemException it is released and nulled, so the next call builds a new one. The finder reports
 * results through the callback interfaces this class implements, and each handler moves the call
 * onto the WPF dispatcher thread before invoking the caller's delegate. The constructor installs
 * no-op delegates, and Dispose cancels the search and releases the COM object.
 */
namespace DMCStack.Common
{
    using DMCStack.Utils;
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Threading;
    using UPNPLib;

    internal class UPnPFinder : IDisposable, IUPnPDeviceFinderCallback, IUPnPDeviceFinderAddCallbackWithInterface
    {
        /// <summary>
        /// Null before first use, after a failed call and after disposal.
        /// </summary>
        private IUPnPDeviceFinder deviceFinder;
        private bool disposed;
        private UPnPDeviceAdded deviceAddedCallback;
        private UPnPDeviceRemoved deviceRemovedCallback;
        /// <summary>
        /// Id of the current asynchronous search. It stays 0 until the first CreateAsyncFind, and a
        /// nonzero id is cancelled before a new search starts.
        /// </summary>
        private int finderID;
        private ILog logger;
        private UPnPSearchComplete searchCompleteCallback;

        public void Find(string type, UPnPDeviceAdded deviceAdded, UPnPDeviceRemoved deviceRemoved, UPnPSearchComplete searchComplete)
        {
            // Stored before delegating, so it applies to this search. The three-argument overload
            // keeps whatever completion callback was set before.
            this.searchCompleteCallback = searchComplete;
            this.Find(type, deviceAdded, deviceRemoved);
        }

        public void Find(string type, UPnPDeviceAdded deviceAdded, UPnPDeviceRemoved deviceRemoved)
        {
            this.deviceAddedCallback = deviceAdded;
            this.deviceRemovedCallback = deviceRemoved;
            try
            {
                if (this.deviceFinder == null)
                {
                    // The header and address family are applied once, here, before any search uses
                    // the finder.
                    this.deviceFinder = new UPnPDeviceFinderClass();
                    ((IUPnPHttpHeaderControl)this.deviceFinder).AddRequestHeaders("User-Agent: DLNADOC/1.50\r\n");
                    ((IUPnPAddressFamilyControl)this.deviceFinder).SetAddressFamily(1);
                }
                else if (this.finderID != 0)
                {
                    // A new search replaces the earlier one on the same finder.
                    this.deviceFinder.CancelAsyncFind(this.finderID);
                }
                // Passing this as the callback object routes results to DeviceAddedWithInterface,
                // DeviceRemoved and SearchComplete. The search must be created before it is
                // started.
                this.finderID = this.deviceFinder.CreateAsyncFind(type, 0, this);
                this.deviceFinder.StartAsyncFind(this.finderID);
            }
            catch (SystemException exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Discovery failed to start.", exception);
                // The error is logged and not rethrown, so the caller gets no signal. The next
                // call recreates the finder.
                if (this.deviceFinder != null)
                {
                    Marshal.ReleaseComObject(this.deviceFinder);
                    this.deviceFinder = null;
                }
            }
        }

        public UPnPDevices FindSync(string type)
        {
            try
            {
                if (this.deviceFinder == null)
                {
                    this.deviceFinder = new UPnPDeviceFinderClass();
                    ((IUPnPHttpHeaderControl)this.deviceFinder).AddRequestHeaders("User-Agent: DLNADOC/1.50\r\n");
                    ((IUPnPAddressFamilyControl)this.deviceFinder).SetAddressFamily(1);
                }
                // Blocks until the search ends.
                return this.deviceFinder.FindByType(type, 0);
            }
            catch (SystemException)
            {
                if (this.deviceFinder != null)
                {
                    Marshal.ReleaseComObject(this.deviceFinder);
                    this.deviceFinder = null;
                }
            }
            // Reached only after a SystemException, once the finder has been released.
            return null;
        }

        public UPnPDevice FindByUDN(string udn)
        {
            try
            {
                if (this.deviceFinder == null)
                {
                    this.deviceFinder = new UPnPDeviceFinderClass();
                    ((IUPnPHttpHeaderControl)this.deviceFinder).AddRequestHeaders("User-Agent: DLNADOC/1.50\r\n");
                    ((IUPnPAddressFamilyControl)this.deviceFinder).SetAddressFamily(1);
                }
                return this.deviceFinder.FindByUDN(udn);
            }
            catch (SystemException)
            {
                if (this.deviceFinder != null)
                {
                    Marshal.ReleaseComObject(this.deviceFinder);
                    this.deviceFinder = null;
                }
            }
            // Null means the finder failed. A UDN that matches no device gives whatever FindByUDN
            // returns.
            return null;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose does nothing.
            if (!this.disposed)
            {
                // The search is cancelled and delegates are cleared only on an explicit Dispose.
                // The finalizer path still releases the COM object.
                if (disposing)
                {
                    if (this.deviceFinder != null)
                    {
                        this.deviceFinder.CancelAsyncFind(this.finderID);
                    }
                    this.deviceAddedCallback = null;
                    this.deviceRemovedCallback = null;
                }
                try
                {
                    // Release errors are swallowed so the object is always marked disposed.
                    if (this.deviceFinder != null)
                    {
                        Marshal.ReleaseComObject(this.deviceFinder);
                    }
                }
                catch
                {
                }
                this.deviceFinder = null;
                this.disposed = true;
            }
        }

        ~UPnPFinder()
        {
            this.Dispose(false);
        }

        public void DeviceAdded(int lFindData, UPnPDevice pDevice)
        {
        }

        private void ProcessDeviceAdded(int lFindData, UPnPDevice pDevice, Guid pguidInterface)
        {
            if (Application.Current != null)
            {
                // On the UI thread the delegate runs directly. Otherwise BeginInvoke queues
                // DeviceAddedWithInterface with the same arguments, which re-enters here on the
                // dispatcher thread, where CheckAccess is true.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    this.deviceAddedCallback(lFindData, pDevice, ref pguidInterface);
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new UPnPDeviceAdded(this.DeviceAddedWithInterface), DispatcherPriority.Normal, new object[] { lFindData, pDevice, pguidInterface });
                }
            }
            else
            {
                this.logger.Log(LogLevel.CRITICAL, "Not a Wpf application ?. Discovery failed.");
            }
        }

        public void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface)
        {
            // A throwing handler or bad device data is logged here and does not propagate back
            // into the COM finder.
            try
            {
                this.ProcessDeviceAdded(lFindData, pDevice, pguidInterface);
            }
            catch (Exception exception)
            {
                this.logger.Log(LogLevel.CRITICAL, "Failed to process discovered device. Rougue device?", exception);
            }
        }

        private void ProcessDeviceRemoved(int lFindData, string bstrUDN)
        {
            if (Application.Current != null)
            {
                try
                {
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        // Checked because Dispose sets this delegate to null.
                        if (this.deviceRemovedCallback != null)
                        {
                            this.deviceRemovedCallback(lFindData, bstrUDN);
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(new UPnPDeviceRemoved(this.DeviceRemoved), DispatcherPriority.Normal, new object[] { lFindData, bstrUDN });
                    }
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the check or the handler leads to queuing
                    // the call on the dispatcher anyway.
                    Application.Current.Dispatcher.BeginInvoke(new UPnPDeviceRemoved(this.DeviceRemoved), DispatcherPriority.Normal, new object[] { lFindData, bstrUDN });
                }
            }
            else
            {
                this.logger.Log(LogLevel.CRITICAL, "Not a Wpf application ?. Discover failed.");
            }
        }

        public void DeviceRemoved(int lFindData, string bstrUDN)
        {
            this.ProcessDeviceRemoved(lFindData, bstrUDN);
        }

        /// <summary>
        /// Serves both as the finder's callback and as the target re-queued onto the dispatcher, so
        /// the DEBUG line can be logged twice for one completion.
        /// </summary>
        public void SearchComplete(int lFindData)
        {
            this.logger.Log(LogLevel.DEBUG, "UPnP Search complete", new object[] { lFindData });
            if (Application.Current != null)
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    // Not null-checked. Dispose never clears this delegate, and the constructor
                    // gives it a default.
                    this.searchCompleteCallback(lFindData);
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new UPnPSearchComplete(this.SearchComplete), DispatcherPriority.Normal, new object[] { lFindData });
                }
            }
            else
            {
                this.logger.Log(LogLevel.CRITICAL, "Not a Wpf application ?. Callback failed.");
            }
        }

        public UPnPFinder()
        {
            // No-op defaults let callbacks fire safely before Find supplies real handlers.
            this.deviceRemovedCallback = delegate (int lf, string udn) { };
            this.deviceAddedCallback = delegate (int lf, UPnPDevice pd, ref Guid gi) { };
            this.searchCompleteCallback = delegate (int lf) { };
            this.logger = FileLogger.Instance;
        }

        /// <summary>
        /// The ref Guid signature matches DeviceAddedWithInterface so that method can be queued
        /// through BeginInvoke.
        /// </summary>
        public delegate void UPnPDeviceAdded(int lFindData, UPNPLib.UPnPDevice pDevice, ref Guid guidInterface);

        public delegate void UPnPDeviceRemoved(int lFindData, string bstrUDN);

        public delegate void UPnPSearchComplete(int lFindData);
    }
}
