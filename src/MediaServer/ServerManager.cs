using System;
using System.Collections.Generic;
using DMCStack.Common;
using UPNPLib;
using DMCStack.Utils;
using System.Threading;

namespace DMCStack.MediaServer
{

    /// <summary>
    /// Thread-safe implementation of IServerManager 
    /// </summary>
    public class ServerManager : IServerManager
    {
        FileLogger Logger = FileLogger.Instance;

        /// <summary>
        /// Keyed by UniqueDeviceName. FindByUDN, Present, GetActiveByUDN, CheckAccess and the UPnP
        /// callbacks lock on this dictionary itself.
        /// </summary>
        Dictionary<string, Server> ServerMap = new Dictionary<string, Server>();
        
        UPnPFinder serverFinder = new UPnPFinder();

        private List<IServerManagerCallback> _CallbackObservers = new List<IServerManagerCallback>();
        public List<IServerManagerCallback> Observers
        {
            get { return _CallbackObservers; }
        }

        #region IServerManager impl
        /// <summary>
        /// Searches for UPnP MediaServer:1 devices. Results arrive through ServerAdded,
        /// ServerRemoved and ServerSearchComplete.
        /// </summary>
        public void FindServers()
        {
            Logger.Log(LogLevel.DEBUG, "DataProvider.GetServers");
            string deviceType = "urn:schemas-upnp-org:device:MediaServer:1";
            this.serverFinder.Find(deviceType, ServerAdded, ServerRemoved, ServerSearchComplete);
        }

        /// <summary>
        /// Looks up one device with its own finder and returns null if it is not found. Otherwise
        /// it replaces any map entry for that UDN with a server bound to this manager and notifies
        /// no observers.
        /// </summary>
        public Server FindByUDN(string udn)
        {
            var finder = new UPnPFinder();
            var device = finder.FindByUDN(udn);
            if (device != null)
            {
                var server = new Server();
                server.ServerManager = this;
                server.InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)device;
                server.UniqueDeviceName = device.UniqueDeviceName;
                server.Name = Helper.FormatFriendlyName(device.FriendlyName);
                server.ModelName = device.ModelName;
                server.Description = device.Description;
                server.IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)device);

                lock (ServerMap)
                {
                    ServerMap[device.UniqueDeviceName] = server;
                }

                return server;
            }            

            return null;
        }

        public bool Present(string uniquename)
        {
            bool exists = false;
            lock (ServerMap)
            {
                exists = ServerMap.ContainsKey(uniquename);
            }

            return exists;
        }

        /// <summary>
        /// Finds the active server.
        /// </summary>
        /// <param name="udn">The UDN.</param>
        /// <returns></returns>
        public Server GetActiveByUDN(string udn)
        {
            Server createdServer;
            lock (ServerMap)
            {
                // Throws KeyNotFoundException when the UDN is absent, so call Present first if it
                // may be missing.
                createdServer = ServerMap[udn];
            }

            return createdServer;
        }

        /// <summary>
        /// Checks if server is accessible for local item
        /// </summary>
        /// <param name="uniquename">The uniquename.</param>
        /// <returns></returns>
        public bool CheckAccess(string uniquename)
        {
            lock (ServerMap)
            {
                // Monitor locks are re-entrant, so calling Present while holding the map lock does
                // not deadlock. An unknown name gives false.
                if (this.Present(uniquename))
                {
                    return Helper.IsDeviceAccessible(this.ServerMap[uniquename].InternalDevice);
                }
            }

            return false;
        }

        /// <summary>
        /// Goes through the same path as a UPnP removal with 0 as find data, so observers see an
        /// ordinary removal.
        /// </summary>
        public void ReportRemoval(Server server)
        {            
            //if we can't access a server, use this method to report it has been removed
            this.ServerRemoved(0,server.UniqueDeviceName); 
        }
        #endregion

        #region UPnP Callbacks
        //pIntf:  The network interface on which the device was found
        private void ServerAdded(int lFindData, UPnPDevice pDevice, ref Guid pIntf)
        {
            if (pDevice != null)
            {
                Server theServer = null;
                lock (ServerMap)
                {
                    if (!this.ServerMap.ContainsKey(pDevice.UniqueDeviceName))
                    {
                        //create
                        theServer = new Server
                        {
                            ServerManager = this,
                            InternalDevice = (UPNPAVTOOLKITlib.IUPnPDevice)pDevice,
                            UniqueDeviceName = pDevice.UniqueDeviceName,
                            Name = Helper.FormatFriendlyName(pDevice.FriendlyName),
                            ModelName = pDevice.ModelName,
                            Description = pDevice.Description,
                            NetworkInterfaceAddress = Helper.GetIPAddressForInterface(pIntf),
                            IPAddress = Helper.GetDeviceIPAddress((UPNPAVTOOLKITlib.IUPnPDevice)pDevice)
                        };

                        this.ServerMap.Add(pDevice.UniqueDeviceName, theServer);
                    }
                    else
                    {
                        // Repeat announcements of a known UDN return here, before logging and
                        // before any observer call.
                        return; // Dupe server, ignore
                    }
                }

                // Observers are called after the lock is released, so their callbacks never run
                // while the map is locked.
                if (theServer != null)
                {
                    Observers.ForEach(o => o.ServerAdded(theServer));
                }

                Logger.Log(LogLevel.INFO, "ServerAdded {0}, {1}", pDevice.UniqueDeviceName, pDevice.FriendlyName);
            }
        }

        private void ServerRemoved(int lFindData, string bstrUDN)
        {
            Logger.Log(LogLevel.INFO, "ServerRemoved {0}", bstrUDN);

            lock(ServerMap)
            {
                this.ServerMap.Remove(bstrUDN);
            }

            // Observers get a new Server carrying only the UDN and this manager, not the instance
            // from the map, so they must match by UniqueDeviceName. They are notified even when
            // the UDN was not in the map.
            Server theServer = new Server();
            theServer.ServerManager = this;
            theServer.UniqueDeviceName = bstrUDN;

            if (theServer != null)
            {
                Observers.ForEach(o => o.ServerRemoved(theServer));
            }
        }

        /// <summary>
        /// Function signifying the discovery device has completed a search.
        /// </summary>
        /// <param name="lFindData">A value passed back to the application that was provided 
        /// in the original call to the Find method.</param>
        private void ServerSearchComplete(int lFindData)
        {
            Logger.Log(LogLevel.DEBUG, "Server SearchComplete {0}", lFindData);
            Observers.ForEach(o => o.ServerSearchComplete());
        }
        #endregion
    }
}
