/*
 * Wraps one UPnP media server device and lists its containers through a ContentDirectory proxy
 * that is created on first use and then cached. Each listing method asks the directory for
 * results, in pages or as a single request, fixes and sanitizes the returned DIDL-Lite, and parses
 * it into a UPnPObjectCollectionClass. It keeps only the objects whose ids ContainerValidator
 * accepts for this device. All directory calls share the one proxy and are serialized by locking
 * the Server instance. Presence and access checks go to the ServerManager by UniqueDeviceName, and
 * Dispose releases the COM device.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DMCStack.Utils;
using DMCStack.Common;
using System.Runtime.InteropServices;
using UPNPAVTOOLKITlib;

namespace DMCStack.MediaServer
{
    public class Server : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Backing field for ServerManager; IsValid, Validate and ReportRemoval dereference it, so
        /// it must be set before they are called.
        /// </summary>
        private IServerManager _serverManager;
        private ILog Logger = FileLogger.Instance;

        /// <summary>
        /// Holds the proxy once GetContentDirectory has built it; stays null until then.
        /// </summary>
        private ContentDirectoryClass ContentDirectory { get; set; }

        public IServerManager ServerManager { get { return _serverManager; } set { _serverManager = value; } }
        /// <summary>
        /// Used both to initialise the content directory and as the key for ContainerValidator
        /// lookups; Dispose releases it and sets it to null.
        /// </summary>
        public IUPnPDevice InternalDevice { get; set; }
        /// <summary>
        /// Key passed to the ServerManager for the presence and access checks.
        /// </summary>
        public string UniqueDeviceName { get; set; }
        public string Name { get; set; }
        public string ModelName { get; set; }
        public string Description { get; set; }
        public IPAddress NetworkInterfaceAddress { get; set; }
        public IPAddress IPAddress { get; set; }



        public Server()
        {
        }

        public Server(IUPnPDevice device)
            : this()
        {
            this.InternalDevice = device;
        }
        /// <summary>
        /// Builds the proxy only on the first call, initialising it from InternalDevice, and
        /// returns the cached instance on every later call, so InternalDevice must be set before
        /// the first listing call.
        /// </summary>
        internal ContentDirectoryClass GetContentDirectory()
        {
            if (this.ContentDirectory != null)
                return this.ContentDirectory;

            ContentDirectoryClass directory = new ContentDirectoryClass();

            directory.Init(this.InternalDevice);

            return this.ContentDirectory = directory;
        }

        /// <summary>
        /// Lists the root's direct child containers, where "0" is the root object id. It requests
        /// 10 at a time, for example 25 children come back as 10, 10 and 5, and then an empty page
        /// at index 25 ends the loop. A COMException stops paging and keeps what was gathered so
        /// far.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers()
        {
            var containers = new List<LibraryContainer>();

            ContentDirectoryClass directory = null;


            try
            {
                directory = GetContentDirectory();

                // Variables for the returned values
                String result = String.Empty;
                uint numberReturned;
                uint totalMatches;
                uint updateID;

                // Start index of the next page; advanced by the count each page actually returned.
                uint BrowseIndex = 0;
                while (true)
                {
                    try
                    {
                        String filterStr = "upnp:class EQU \"object.container\"";

                        // Locking the Server keeps Browse and Search calls from several threads
                        // from overlapping on the shared proxy.
                        lock(this)
                            directory.Browse("0", "BrowseDirectChildren", filterStr, BrowseIndex, 10, String.Empty, out result, out numberReturned, out totalMatches, out updateID);
                    }
                    catch (COMException e)
                    {
                        Logger.Log(LogLevel.CRITICAL, "GetContainers", e);
                        break;
                    }

                    // An empty page is the only normal exit from the loop.
                    if (numberReturned == 0)
                        break;
                    else
                        BrowseIndex = BrowseIndex + numberReturned;

                    // Use the UPnPObjectCollection object to parse returned metadata like any other
                    UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();

                    // Some results use the dlna prefix without declaring it; the declaration is
                    // added right after the upnp one, which only works when that declaration
                    // appears in exactly this form.
                    if (result.Contains("dlna:dlnaManaged") && !result.Contains("xmlns:dlna="))
                        result = result.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"", "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");
                    objects.Init(Helper.SanitizeDIDLLiteString(result));

                    // Looping here
                    foreach (IUPnPObject pObject in objects)
                    {
                            // Objects the validator rejects are dropped from the list.
                            if (ContainerValidator.FromServer(this.InternalDevice).IsValid(pObject.Id))
                                containers.Add(new LibraryContainer(this, pObject));
                    }

                    // Releases each page's COM collection as soon as it has been read, rather than
                    // leaving it until garbage collection.
                    if (Marshal.IsComObject(objects))
                        Marshal.ReleaseComObject(objects);
                }
                // Orders the list by Title using string.CompareTo.
                containers.Sort(SortContainerByName);
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.CRITICAL, "GetContainers", e);
            }

            return containers;
        }

        /// <summary>
        /// Lists the direct children of lc, 200 per page. A container with IsContainer false yields
        /// an empty list without any request, and a COM failure is logged at INFO level and ends
        /// paging.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers(LibraryContainer lc)
        {
            var containers = new List<LibraryContainer>();

            //make sure we don't try to get containers under media objects!
            if (!lc.IsContainer)
                return containers;

            int totalCharRead = 0;

            ContentDirectoryClass directory = null;
            try
            {
                directory = GetContentDirectory();
                // Variables for the returned values
                String result = String.Empty;
                uint numberReturned;
                uint totalMatches;
                uint updateID;
                uint BrowseIndex = 0;
                while (true)
                {
                    try
                    {
                        // For Browse, this string names the properties to return rather than a
                        // match condition.
                        String filterStr = "@id,@ParentID,@refID,dc:title,upnp:album,upnp:artist,upnp:genre,upnp:class,res@duration,res@size,upnp:albumArtURI";

                        lock(this)
                            directory.Browse(lc.Id, "BrowseDirectChildren", filterStr, BrowseIndex, 200, String.Empty, out result, out numberReturned, out totalMatches, out updateID);
                    }
                    catch (COMException e)
                    {
                        Logger.Log(LogLevel.INFO, "GetContainers", e);
                        break;
                    }

                    if (numberReturned == 0)
                        break;
                    else
                        BrowseIndex = BrowseIndex + numberReturned;

                    totalCharRead += result.Length;

                    // Use the UPnPObjectCollection object to parse returned metadata like any other
                    UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();
                    if (result.Contains("dlna:dlnaManaged") && !result.Contains("xmlns:dlna="))
                        result = result.Replace("xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"", "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-upnp-org:metadata-1-5/dlna/\"");

                    objects.Init(Helper.SanitizeDIDLLiteString(result));

                    // Looping here
                    foreach (IUPnPObject pObject in objects)
                    {

                        ContainerInfo info = ContainerValidator.FromServer(this.InternalDevice).GetContainer(pObject.Id);

                        if (ContainerValidator.FromServer(this.InternalDevice).IsValid(pObject.Id))
                            containers.Add(new LibraryContainer(this, pObject));


                    }

                    if (Marshal.IsComObject(objects))
                        Marshal.ReleaseComObject(objects);
                }
                containers.Sort(SortContainerByName);
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.CRITICAL, "GetContainers", e);
            }
            return containers;
        }

        /// <summary>
        /// Asks for only the child at index 0 of lc and returns it if the validator accepts it,
        /// otherwise null. If Browse throws, the failure is logged and result is still the empty
        /// string when it is parsed; any SystemException that follows also ends in null.
        /// </summary>
        [STAThread]
        internal LibraryContainer GetContainerFirstItem(LibraryContainer lc)
        {
            if (lc.IsContainer)
            {
                ContentDirectoryClass directory = null;

                try
                {
                    directory = GetContentDirectory();

                    // Variables for the returned values
                    String result = String.Empty;
                    uint numberReturned;
                    uint totalMatches;
                    uint updateID;



                    try
                    {
                        String filterStr = "@id,@ParentID,@refID,dc:title,upnp:album,upnp:artist,upnp:genre,upnp:class,res@duration,res@size,upnp:albumArtURI";

                        lock(this)
                            directory.Browse(lc.Id, "BrowseDirectChildren", filterStr, 0, 1, String.Empty, out result, out numberReturned, out totalMatches, out updateID);
                    }
                    catch (COMException e)
                    {
                        Logger.Log(LogLevel.CRITICAL, "GetContainerFirstItem", e);
                    }




                    // Use the UPnPObjectCollection object to parse returned metadata like any other
                    UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();
                    objects.Init(Helper.SanitizeDIDLLiteString(result));

                    // Looping here
                    foreach (IUPnPObject pObject in objects)
                    {
                        if (ContainerValidator.FromServer(this.InternalDevice).IsValid(pObject.Id))
                            return new LibraryContainer(this, pObject);
                    }
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "GetContainerFirstItem", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Comparison used by the sorts above; compares by Title only.
        /// </summary>
        private int SortContainerByName(LibraryContainer a, LibraryContainer b)
        {
            return a.Title.CompareTo(b.Title);
        }

        /// <summary>
        /// Doubles backslashes first and then escapes quotes, so the backslashes added for quotes
        /// are not doubled again; for example a"b\ becomes a\"b\\. Null is returned unchanged.
        /// </summary>
        private static string EscapeSearchText(string text)
        {
            return text == null ? text : text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Searches beneath lc for objects matching searchText and returns the accepted ones sorted
        /// by title, 200 per page. A non-container lc yields an empty list.
        /// </summary>
        [STAThread]
        public List<LibraryContainer> GetContainers(LibraryContainer lc, string searchText)
        {
            var containers = new List<LibraryContainer>();

            if (!lc.IsContainer)
                return containers;

            ContentDirectoryClass directory = null;
            try
            {
                directory = GetContentDirectory();

                // Variables for the returned values
                String result = String.Empty;

                // Conscruct the search string and run it:
                string escapedText = EscapeSearchText(searchText);

                // Default criterion, for example searchText Love gives dc:title contains "Love".
                String filterStr = String.Format("dc:title contains \"{0}\"", escapedText);

                ContainerInfo containerInfo = ContainerValidator.FromServer(this.InternalDevice).GetContainer(lc.Id);

                // The container's SearchKey switches the match to the album or artist field; any
                // other key keeps the title match.
                switch (containerInfo.SearchKey)
                {
                    case "Album":
                        filterStr = String.Format("upnp:album contains \"{0}\"", escapedText);
                        break;
                    case "Artist":
                        filterStr = String.Format("upnp:artist contains \"{0}\"", escapedText);
                        break;
                    default:
                        break;
                }

                uint numberReturned = 0;
                uint totalMatches = 0;
                uint updateID = 0;
                uint BrowseIndex = 0;
                while (true)
                {
                    // totalMatches is 0 until the first reply, so the first request always runs.
                    // With 450 matches, pages of 200, 200 and 50 bring BrowseIndex to 450 and the
                    // loop stops without an extra request.
                    if (totalMatches != 0 && BrowseIndex >= totalMatches)
                    {
                        break;
                    }

                    try
                    {
                        lock(this)
                            directory.Search(lc == null ? "0" : lc.Id, filterStr, "*", BrowseIndex, 200, String.Empty, out result, out numberReturned, out totalMatches, out updateID);
                    }
                    catch (COMException e)
                    {
                        Logger.Log(LogLevel.CRITICAL, "GetContainers", e);
                        break;
                    }

                    // Also ends the loop when a server reports no total, since the check above
                    // never fires then.
                    if (numberReturned == 0)
                        break;
                    else
                        BrowseIndex = BrowseIndex + numberReturned;

                    // Use the UPnPObjectCollection object to parse returned metadata like any other
                    UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();
                    objects.Init(Helper.SanitizeDIDLLiteString(result));

                    // Looping here
                    foreach (IUPnPObject pObject in objects)
                    {
                        if (ContainerValidator.FromServer(this.InternalDevice).IsValid(pObject.Id))
                            containers.Add(new LibraryContainer(this, pObject));
                    }

                    if (Marshal.IsComObject(objects))
                        Marshal.ReleaseComObject(objects);
                }

                containers.Sort(SortContainerByName);
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.CRITICAL, "GetContainers", e);
            }

            return containers;
        }

        /// <summary>
        /// True only when the manager reports the device both present and accessible; it has no
        /// side effects.
        /// </summary>
        public bool IsValid()
        {
            return ServerManager.Present(UniqueDeviceName) && ServerManager.CheckAccess(UniqueDeviceName);
        }

        /// <summary>
        /// Like IsValid, but a device that is present yet fails the access check is also reported
        /// as removed. A device that is not present just returns false.
        /// </summary>
        public bool Validate()
        {
            if (ServerManager.Present(UniqueDeviceName))
            {
                if (ServerManager.CheckAccess(UniqueDeviceName))
                    return true;

                ReportRemoval();
                return false;
            }
            return false;
        }
        /// <summary>
        /// Hands this server to the manager's removal handling.
        /// </summary>
        public void ReportRemoval()
        {
            ServerManager.ReportRemoval(this);
        }

        /// <summary>
        /// Suppressing finalization means the finalizer will not run Dispose a second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the COM device at most once, because the disposed flag turns later calls into
        /// no-ops. The disposing argument is not consulted, so the finalizer path does the same
        /// work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (this.InternalDevice != null && Marshal.IsComObject(this.InternalDevice))
                    Marshal.ReleaseComObject(this.InternalDevice);

                this.InternalDevice = null;

                disposed = true;
            }
        }

        /// <summary>
        /// Runs the release if Dispose was never called explicitly.
        /// </summary>
        ~Server()
        {
            Dispose(false);
        }
    }
}
