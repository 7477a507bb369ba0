/*
 * Tracks UPnP media renderers found on the network, keyed by unique device name, and tells
 * registered observers when one appears, disappears or a search ends. FindRenderers starts a
 * search whose add, remove and complete callbacks update the shared map. A device counts as a
 * renderer only if it offers the AVTransport, RenderingControl and ConnectionManager services.
 * Every read or write of the map locks on the map itself, and observers are notified after that
 * lock is released. FindByUDN stores a single looked-up device without a RendererControl, while
 * discovery builds one for each new renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DMCStack.Formats;
using DMCStack.Common;
using UPNPLib;
using DMCStack.Utils;
namespace DMCStack.MediaRenderer
{
    public class RendererManager : IRendererManager
    {
        private ILog Logger { get; set; }

        /// <summary>
        /// Renderers keyed by unique device name; the dictionary is also the lock object for every
        /// access to it, the discovery callbacks included.
        /// </summary>
        private Dictionary<string, Renderer> RendererMap = new Dictionary<string, Renderer>();


        /// <summary>
        /// Finder used by FindRenderers; FindByUDN creates a separate finder for its lookup.
        /// </summary>
        private UPnPFinder rendererFinder = new UPnPFinder();
        private IResolutionSelector resSelector;

        /// <summary>
        /// Observers are called in list order for each add, remove and search-complete event; the
        /// list itself is not guarded by the map lock.
        /// </summary>
        private List<IRendererManagerCallback> _CallbackObservers = new List<IRendererManagerCallback>();
        public List<IRendererManagerCallback> Observers
        {
            get { return _CallbackObservers; }
        }

        public IResolutionSelector ResolutionSelector
        {
            get { return resSelector; }
        }

        public RendererManager()
        {
            // The logger is the shared FileLogger instance, while each manager gets its own
            // ResolutionSelector.
            Logger = FileLogger.Instance;
            resSelector = new ResolutionSelector();
        }

        public void FindRenderers()
        {
            // UPnP device type for MediaRenderer version 1; devices of other types are not
            // reported by this search.
            string searchTarget = "urn:schemas-upnp-org:device:MediaRenderer:1";
            // RendererAdded runs for each device found and RendererRemoved for each one that
            // leaves; RendererSearchComplete runs when the search ends.
            rendererFinder.Find(searchTarget, RendererAdded, RendererRemoved, RendererSearchComplete);
        }

        public Renderer FindByUDN(string udn)
        {
            // This is a one-off lookup. A renderer already in the map, as discovery made it with
            // its control, is kept and returned; no observers are notified.
            UPnPFinder finder = new UPnPFinder();
            var device = finder.FindByUDN(udn);

            if (device != null)
            {
                // The name goes through FormatFriendlyName here, unlike in discovery, which keeps
                // the raw friendly name; manufacturer, model and interface address stay unset.
                Renderer rend = new Renderer
                {
                    RendererManager = this,
                    InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)device,
                    UniqueDeviceName = device.UniqueDeviceName,
                    Name = Helper.FormatFriendlyName(device.FriendlyName),
                    Description = device.Description,
                    IPAddress =  Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)device)
                };
                // Once this entry is stored, a later discovery callback for the same device finds
                // the key and returns, so this renderer never gets a RendererControl or an
                // observer notification.
                lock (RendererMap)
                {
                    Renderer stored;
                    if (RendererMap.TryGetValue(device.UniqueDeviceName, out stored))
                        return stored;
                    RendererMap[device.UniqueDeviceName] = rend;
                }
                return rend;
            }
            // When the lookup finds no device, the map is left unchanged.
            return null;
        }

        public bool Present(string uniquename)
        {
            bool result = false;
            lock (RendererMap)
            {
                result = RendererMap.ContainsKey(uniquename);
            }
            return result;
        }

        public Renderer GetActiveByUDN(string udn)
        {
            Renderer rend = null;
            lock (RendererMap)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown udn, so call
                // Present first when the renderer may be gone.
                rend = RendererMap[udn];
            }
            return rend;
        }

        public bool CheckAccess(string uniquename)
        {
            lock (RendererMap)
            {
                // Present takes the same lock again; Monitor locks are reentrant on one thread, so
                // this does not deadlock, and the entry cannot vanish between the check and the
                // lookup.
                if (Present(uniquename))
                {
                    // The map lock stays held during the connection probe, which waits up to one
                    // second.
                    return Helper.IsDeviceAccessible(RendererMap[uniquename].InternalDevice);
                }
            }
            return false;
        }

        public void ReportRemoval(Renderer renderer)
        {
            // Reuses the discovery removal path with a zero find handle, so the entry is dropped
            // and observers are told, just as when the device leaves the network.
            RendererRemoved(0, renderer.UniqueDeviceName);
        }

        public List<Renderer> GetRenderers()
        {
            // The snapshot is taken under the lock that the discovery callbacks take.
            lock (RendererMap)
            {
                return RendererMap.Values.ToList();
            }
        }

        void RendererAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            // A failed cast gives null and the device is ignored; so is a device with an empty
            // model name.
            IUPnPDevice device = pDevice as IUPnPDevice;

            try
            {
                if (device == null || device.ModelName.Equals(""))
                    return;
                bool render = false;
                if (device.Services.Count > 0)
                {

                    // Each flag is set when a service with that exact type identifier, version 1,
                    // is listed.
                    bool AVTransport = false, RenderingControl = false, ConnectionManager = false;

                    try
                    {
                        foreach (IUPnPService service in device.Services)
                        {
                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:AVTransport:1"))
                                AVTransport = true;

                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:RenderingControl:1"))
                                RenderingControl = true;

                            if (service.ServiceTypeIdentifier.Equals("urn:schemas-upnp-org:service:ConnectionManager:1"))
                                ConnectionManager = true;
                        }
                    }
                    catch { }

                    // All three services must be present; a device lacking any one of them is not
                    // treated as a renderer.
                    render = (AVTransport && RenderingControl && ConnectionManager);
                }
                if (render)
                {
                    Renderer rend = null;
                    lock (RendererMap)
                    {
                        // A device that is already known is not rebuilt, logged or reported again.
                        if (!RendererMap.ContainsKey(device.UniqueDeviceName))
                        {
                            rend = new Renderer
                            {
                                RendererManager = this,
                                InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)pDevice,
                                UniqueDeviceName = device.UniqueDeviceName,
                                Name = device.FriendlyName,
                                Description = device.ModelName,
                                Manufacturer = device.ManufacturerName,
                                ModelName = device.ModelName,
                                ModelNumber = device.ModelNumber,
                                NetworkInterfaceAddress = Helper.GetIPAddressForInterface(pIntf),
                                IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)pDevice)
                            };
                            // The control is built after the renderer object so that it can be
                            // given the renderer itself.
                            rend.Control = new RendererControl(rend);
                            RendererMap.Add(device.UniqueDeviceName, rend);
                        }
                        else return;
                    }
                    // Observers run after the lock is released, and by then the renderer is
                    // already in the map.
                    if (rend != null)
                    {
                        // report this change to observers
                        Observers.ForEach(o => { o.RendererAdded(rend); });
                    }
                    Logger.Log(LogLevel.INFO, "RendererAdded {0}, {1}", device.UniqueDeviceName, device.FriendlyName);
                }
            }
            catch (SystemException e)
            {
                // Only SystemException and its subclasses are caught and logged; other exceptions
                // leave the callback.
                Logger.Log(LogLevel.CRITICAL, e);
            }
        }

        void RendererRemoved(int lFindData, string bstrUDN)
        {
            Logger.Log(LogLevel.INFO, "RendererRemoved {0}", bstrUDN);

            lock (RendererMap)
            {
                // Removing an unknown name leaves the map unchanged, but observers are still told.
                RendererMap.Remove(bstrUDN);
            }

            // Observers receive a new Renderer carrying only the unique device name, not the
            // stored instance, so they must match on that name.
            Renderer theRenderer = new Renderer() { UniqueDeviceName = bstrUDN };
            // report this change to observers
            Observers.ForEach(o => { o.RendererRemoved(theRenderer); });
        }

        void RendererSearchComplete(int lFindData)
        {
            // lFindData is the search handle, and ReportRemoval passes zero for it.
            Logger.Log(LogLevel.DEBUG, "Renderer SearchComplete {0}", lFindData);
            Observers.ForEach(o => { o.RendererSearchComplete(); });
        }
    }
}
