/*
 * Builds and maintains an aggregated library of media items from UPnP content directory servers,
 * one worker thread per server. StartAggregation runs a worker at once, or queues it behind the
 * running one in single-thread mode. Each worker (ThreadProc) first expires old cache files for
 * its server and then loads the newest surviving cache file. If no cache file is found, it walks
 * the server's containers recursively with paged Browse2 calls and saves the result as a new cache
 * file. When a worker finishes, its completion handler reports the server, drops the worker and
 * starts the next valid queued server. The item and clear events are passed straight through to
 * one shared LibraryCollection, which every worker fills.
 */
namespace DMCStack.MediaServerAggregation
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;
    using DMCStack.Utils;
    using DMCStack.Common;
    using DMCStack.MediaServer;
    using System.Xml;
    using UPNPAVTOOLKITlib;


    public class LibraryAggregation
    {
        private const string browseChildren = "BrowseDirectChildren";
        private ILog logger = FileLogger.Instance;
        private IServerManager tempManager = new ServerManager();

        /// <summary>
        /// Property list sent as the Browse2 filter on every child browse, so servers return only
        /// these DIDL-Lite fields; a field missing here is not available when LibraryContainer is
        /// built from the item.
        /// </summary>
        private const string filter = "@id,@ParentID,@refID,dc:title,upnp:album,upnp:artist,upnp:genre,dc:date,upnp:class,res@duration,res@size,upnp:albumArtURI,res@colorDepth,res@bitrate,upnp:author,dc:publisher,dc:description,res@resolution,dc:contributor,upnp:director,upnp:producer,upnp:region,upnp:rating,upnp:originalTrackNumber";

        /// <summary>
        /// Shared result collection for all servers. Cached collections are merged into it, fresh
        /// collections get it as Parent, and the public item and clear events subscribe directly to
        /// its events.
        /// </summary>
        private LibraryCollection totalCollection;

        /// <summary>
        /// Set to true in the constructor. While a worker is in threadList, later StartAggregation
        /// calls go to threadQueue instead of starting a second thread.
        /// </summary>
        private bool singleThreadMode;

        /// <summary>
        /// Workers that have been started and not yet completed or stopped; guarded by locking the
        /// list itself.
        /// </summary>
        private List<ThreadInfo> threadList;

        /// <summary>
        /// Servers waiting for the running worker to finish; it is created only when
        /// singleThreadMode is true, and every member that locks it depends on that.
        /// </summary>
        private Queue<ThreadInfo> threadQueue;

        private string excludingClassString;
        /// <summary>
        /// Starts empty so nothing is excluded until ExcludeClassString is set; the setter fills it
        /// and the browse loops read it.
        /// </summary>
        private string[] excludingClasses = new string[0];

        /// <summary>
        /// Chooses the ".dat" extension and the List&lt;LibraryContainer&gt; root over ".xml" with
        /// a LibraryCollection root; both the file name helpers and the load/save methods read it,
        /// so a cache is found only by the format that wrote it.
        /// </summary>
        private bool binaryCacheFormat;


        /// <summary>
        /// Reads the cache expiry and the exclusion list from UserSettings. Because
        /// ExcludeClassString splits its value, a null setting throws here.
        /// </summary>
        public LibraryAggregation()
        {
            this.totalCollection = new LibraryCollection();

            this.ExpirationDays = UserSettings.Instance.ExpirationDaysOfCache;
            this.ExcludeClassString = UserSettings.Instance.ExcludingClassesFromAggregation;

            this.singleThreadMode = true;
            this.threadList = new List<ThreadInfo>();
            if (this.singleThreadMode)
            {
                this.threadQueue = new Queue<ThreadInfo>();
            }

            this.binaryCacheFormat = false;

            // Makes sure the cache folder exists before any worker lists, reads or writes files in
            // it.
            if (!Directory.Exists(CacheFolder))
            {
                Directory.CreateDirectory(CacheFolder);
            }
        }


        /// <summary>
        /// Recomputed on each access from the user application directory, so a changed setting
        /// moves where later caches are looked up.
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                return Path.Combine(UserSettings.Instance.UserApplicationDirectory, "Cache");
            }
        }


        /// <summary>
        /// Write-only: the raw string is kept and the split array is what the browse loops match
        /// against. For example, "a;b;" gives the two entries "a" and "b".
        /// </summary>
        public string ExcludeClassString
        {
            set
            {
                this.excludingClassString = value;
                // Null is not accepted, because Split runs directly on the value. Empty entries,
                // as from a trailing ';', are dropped, since every class contains "".
                this.excludingClasses = this.excludingClassString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }


        /// <summary>
        /// Days a cache file may age, measured from its last write time, before DeleteExpiredCache
        /// removes it; zero or less disables expiry.
        /// </summary>
        public int ExpirationDays { get; set; }


        /// <summary>
        /// True only while a started worker for this server (compared with Server.Equals) has a
        /// live thread; queued servers are not counted here.
        /// </summary>
        public bool IsThreadAlive(Server server)
        {
            lock (this.threadList)
            {
                var foundThread = this.threadList.FirstOrDefault(ts => ts.MyServer.Equals(server));
                if (foundThread != null && foundThread.MyThread.IsAlive)
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Matches with reference equality (==), unlike the UniqueDeviceName comparison used by
        /// StartAggregation, so only the same Server instance that was queued is found.
        /// </summary>
        public bool IsWaitingUpdate(Server server)
        {
            lock (this.threadQueue)
            {
                if (this.threadQueue.FirstOrDefault(q => q.MyServer == server) != null)
                {
                    // IF you are still on a wait queue.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only running workers through IsThreadAlive; a queued server reports false here
        /// and needs IsWaitingUpdate.
        /// </summary>
        public bool IsProcessing(Server server)
        {
            // Is it processing now?
            if(this.IsThreadAlive(server) == true)
            {
                // True means this thread is already working ..
                return true;
            }
            
            // False means no matched queue in processing path
            return false;
        }

        /// <summary>
        /// Checks only the first tracked worker, then whether anything is waiting in the queue.
        /// </summary>
        public bool IsProcessing()
        {
            lock (this.threadList)
            {
                var foundThread = this.threadList.FirstOrDefault();
                if (foundThread != null && foundThread.MyThread.IsAlive)
                {
                    // True means this thread is already working ..
                    return true;
                }
            }

            lock (this.threadQueue)
            {
                if (this.threadQueue.Count > 0)
                {
                    return true;
                }
            }

            // False means no matched queue in processing path
            return false;
        }

        /// <summary>
        /// Passed through to totalCollection, so handlers are attached to the shared collection
        /// itself and fire for items from any server.
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemAdded
        {
            add
            {
                this.totalCollection.ItemAdded+= value;
            }
            remove
            {
                this.totalCollection.ItemAdded -= value;
            }

        }

        public event EventHandler<LibraryAggregationEventArgs> ItemRemoved
        {
            add
            {
                this.totalCollection.ItemRemoved += value;
            }
            remove
            {
                this.totalCollection.ItemRemoved -= value;
            }

        }

        /// <summary>
        /// Raised from the completion handler on the worker's thread after the finished worker
        /// leaves threadList.
        /// </summary>
        public event EventHandler OneAggregationUpdated;

        /// <summary>
        /// Raised with the finished server before its worker is removed from threadList, while that
        /// list is still locked.
        /// </summary>
        public event AggregationCompleted AggregationCompleted;

        public event EventHandler ServerItemCleared
        {
            add
            {
                this.totalCollection.ServerItemCleared += value;
            }
            remove
            {
                this.totalCollection.ServerItemCleared -= value;
            }

        }

        public event EventHandler AllItemCleared
        {
            add
            {
                this.totalCollection.AllItemCleared += value;
            }
            remove
            {
                this.totalCollection.AllItemCleared -= value;
            }

        }


        /// <summary>
        /// Skips a server already running or queued, comparing UniqueDeviceName, so repeated calls
        /// for one device queue at most one entry.
        /// </summary>
        public void StartAggregation(Server server)
        {
            lock (this.threadList)
            {
                if (this.threadList.FirstOrDefault(ts => ts.MyServer.UniqueDeviceName.Equals(server.UniqueDeviceName)) != null)
                {
                    //already exist
                    return;
                }
            }

            if (this.singleThreadMode)
            {
                lock (this.threadQueue)
                {
                    if (this.threadQueue.FirstOrDefault(ts => ts.MyServer.UniqueDeviceName.Equals(server.UniqueDeviceName)) != null)
                    {
                        //already exist
                        return;
                    }
                }
            }
            
            // The ThreadInfo and its thread are created outside the locks; the thread is started
            // only on the branch that adds it to threadList.
            ThreadInfo newThread = this.CreateThreadInfo(server);

            lock (this.threadList)
            {
                // In single-thread mode, any tracked worker makes the new one wait in the queue;
                // ThreadProc_ThreadCompleted starts it later.
                if (this.singleThreadMode && this.threadList.Count > 0)
                {
                        lock (this.threadQueue)
                        {
                            this.threadQueue.Enqueue(newThread);
                        }
                }
                else
                {
                    this.threadList.Add(newThread);
                    this.StartThread(newThread);
                }
            }
        }

        /// <summary>
        /// Finds the worker with Server.Equals and removes it before stopping it, so when the
        /// worker completes, its handler finds no entry for it and raises no AggregationCompleted.
        /// A queued entry for the server is left in threadQueue.
        /// </summary>
        public void StopAggregation(Server server, bool bDeleteCache)
        {
            lock (this.threadList)
            {
                var myThreadInfo = this.threadList.FirstOrDefault(t => t.MyServer.Equals(server));
               if (myThreadInfo != null)
               {
                   this.threadList.Remove(myThreadInfo);
                   this.StopThread(myThreadInfo);
                   myThreadInfo.MyThread = null;
                   myThreadInfo = null;
               }
            }
        }


        /// <summary>
        /// Removes the server's items from the shared collection under its lock; worker threads
        /// that may be running are not stopped here.
        /// </summary>
        public void ClearServer(Server server, bool bDeleteCache)
        {
            lock (this.totalCollection)
            {
                this.totalCollection.ClearServerItems(server.UniqueDeviceName);
            }

            if (bDeleteCache)
            {
                // The search pattern matches every timestamped cache file of this server, and the
                // empty exception name matches no file, so all of them are deleted.
                this.DeleteCacheFiles(this.GenerateCacheFileNameForSearch(server), string.Empty);
            }
        }

        /// <summary>
        /// The queue is emptied first, so stopping the running workers cannot pull a queued server
        /// into threadList.
        /// </summary>
        public void ClearAll(bool bFileDelete)
        {
            lock (this.threadQueue)
            {
                this.threadQueue.Clear();
            }

            lock (this.threadList)
            {
                foreach (var t in this.threadList)
                {
                    this.StopThread(t);
                }
                this.threadList.Clear();
            }

            lock (this.totalCollection)
            {
                this.totalCollection.ClearAllItems();
            }

            if (bFileDelete)
            {
                // "*" matches every file in the cache folder, not only cache files for known
                // servers.
                this.DeleteCacheFiles("*", string.Empty);
            }
        }

        /// <summary>
        /// Walks one container's children page by page and recurses into subcontainers, adding or
        /// updating items in collection. Items carry the server, while browsing goes through
        /// serverForBrowse. The return value is overwritten by each container child: true when the
        /// child is excluded, otherwise the nested call's result. Item children leave it unchanged.
        /// </summary>
        private bool UpdateCollectionItems(LibraryCollection collection, Server server, Server serverForBrowse, string targetID, string path, bool inStorageFolder, bool isCacheExists, ManualResetEvent cancelEvent)
        {
            bool bFound = false;
            string bstrResult = string.Empty;
            uint startingIndex = 0;
            // Page size of each Browse2 request; the loop below keeps asking until startingIndex
            // reaches totalMatches.
            uint requestedCount = 50;
            uint numberReturned = 0;
            uint totalMatches = 0;
            uint updateID = 0;
            ContentDirectoryClass serviceCD = null;
            try
            {
                serviceCD = serverForBrowse.GetContentDirectory();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                this.logger.Log(LogLevel.CRITICAL, e);
                return bFound;
            }

            do
            {
                // Cancel is polled without waiting once per page, so a stop takes effect at the
                // next page or the next recursion level, not in the middle of a page.
                if (cancelEvent.WaitOne(0))
                {
                    break;
                }

                try
                {
                    // Any COM failure ends this container's loop with the items gathered so far;
                    // the parent level continues with its remaining children.
                    serviceCD.Browse2(targetID, browseChildren, filter, startingIndex, requestedCount, string.Empty, ref bstrResult, ref numberReturned, ref totalMatches, ref updateID);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    this.logger.Log(LogLevel.CRITICAL, "Browse failed: " + e);
                    break;
                }

                UPnPObjectCollectionClass itemColl = null;
                try
                {
                    itemColl = new UPnPObjectCollectionClass();
                    // Browse for container.folder sometimes includes trash XML chars
                    // such as 0x1 0x15 0xB, which cause an INVALID_XML_CHARACTER exception when itemColl init.
                    itemColl.Init(Helper.SanitizeDIDLLiteString(bstrResult));
                    // Releases the page's DIDL-Lite text once it has been parsed, before the next
                    // page is fetched.
                    bstrResult = null;
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    this.logger.Log(LogLevel.CRITICAL, e);
                    break;
                }

                foreach (IUPnPObject item in itemColl)
                {
                    // Anything whose class contains "object.item" is a media item; every other
                    // class is treated as a container and browsed into.
                    if (item.Class.Contains("object.item"))
                    {
                        // Items with a refID are reference items
                        var refID = item.GetPropertyString("@refID", 0);
                        if (string.IsNullOrEmpty(refID))
                        {
                            // Without a cache, UpdateItem is not called and every item is added.
                            // With a cache, a new entry is added only when UpdateItem reports no
                            // existing match.
                            if (isCacheExists == false
                                || collection.UpdateItem(item, path, inStorageFolder) == false)
                            {
                                LibraryContainer lc = new LibraryContainer(server, item);
                                if (inStorageFolder)
                                {
                                    lc.StoragePath = path;
                                }
                                else
                                {
                                    lc.LibraryPath = path;
                                }
                                collection.AddItem(lc);
                            }
                        }
                        else
                        {
                            // Reference items are collected only inside storage folders and are
                            // skipped everywhere else.
                            if (inStorageFolder)
                            {
                                string userRate = string.Empty;

                                try
                                {
                                    string bstrResult2 = string.Empty;
                                    uint startingIndex2 = 0;
                                    uint requestedCount2 = 1;
                                    uint numberReturned2 = 0;
                                    uint totalMatches2 = 0;
                                    uint updateID2 = 0;

                                    // A one-object metadata browse of the referenced object,
                                    // asking only for its star rating; the result goes through
                                    // SanitizeDIDLLiteString_2.
                                    serviceCD.Browse2(refID, "BrowseMetadata", "microsoft:userRatingInStars",
                                        startingIndex2, requestedCount2, string.Empty, ref bstrResult2,
                                        ref numberReturned2, ref totalMatches2, ref updateID2);

                                    userRate = Helper.SanitizeDIDLLiteString_2(bstrResult2);
                                }
                                catch { }

                                // An exception in the rating fetch is swallowed, leaving userRate
                                // empty, which becomes a rating of "0" below.
                                if (isCacheExists == false
                                    || collection.UpdateItem(refID, path, inStorageFolder) == false)
                                {
                                    LibraryContainer lc = new LibraryContainer(server, item);
                                    // The entry takes the referenced object's ID, so a reference
                                    // and its target share one Id in the collection.
                                    lc.Id = refID;
                                    lc.StoragePath = path;
                                    if (string.IsNullOrEmpty(userRate) == true)
                                    {
                                        lc.Rating = "0";
                                    }
                                    else
                                    {
                                        lc.Rating = userRate;
                                    }
                                    collection.AddItem(lc);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An entry excludes any class that contains it, so "object.container"
                        // would exclude every container.
                        var isExcluded = false;
                        // Exclusion is a substring match against each entry of the
                        // semicolon-separated setting.
                        foreach (var c in this.excludingClasses)
                        {
                            if (item.Class.Contains(c))
                            {
                                isExcluded = true;
                            }
                        }

                        if (isExcluded == false)
                        {
                            // The child path appends "\" and the title, so the root "0" with path
                            // "" gives "\Music" and then "\Music\Albums". inStorageFolder is
                            // recomputed for each child from its own class, not inherited.
                            bFound = this.UpdateCollectionItems(collection, server, serverForBrowse, item.Id, path + "\\" + item.Title, item.Class.Contains("container.storageFolder"), isCacheExists, cancelEvent);
                        }
                        else
                        {
                            // An excluded container is not browsed but still counts as found.
                            bFound = true;
                        } 
                    }
                }

                // Fully releases the COM collection for each page, so objects do not build up over
                // a large tree.
                if (Marshal.IsComObject(itemColl))
                    Marshal.FinalReleaseComObject(itemColl);
                itemColl = null;

                // With totalMatches 120, pages start at 0, 50 and 100; after the third page
                // startingIndex is 150 and the loop ends.
                startingIndex += numberReturned;

            } while (startingIndex < totalMatches);

            return bFound;
        }


        /// <summary>
        /// Runs synchronously on the caller's thread, browsing the item's server into a throwaway
        /// collection until an entry with the item's Id is added. It returns true only on that
        /// match; any exception returns false. The shared collection and cache files are not
        /// touched.
        /// </summary>
        public bool ThreadProc2(PlayListItem item)
        {
            try
            {
                // Browsing uses the Server instance that the server manager holds for this UDN,
                // while entries keep the playlist item's own Server.
                var curServer = this.tempManager.FindByUDN(item.LibraryContainer.Server.UniqueDeviceName);

                bool cacheExist = false;


                LibraryCollection totalCollection = new LibraryCollection();

                bool foundResult = false;
                if (!cacheExist)
                {
                    // Matching the first model string browses only one of the three fixed
                    // containers, chosen by the item's media type; an item of none of those types
                    // gives false. Other models browse from root "0".
                    string modelName = item.LibraryContainer.Server.InternalDevice.ModelName.ToLower();

                    if (modelName.Contains("windows media player"))
                    {
                        if (item.LibraryContainer.IsMusicItem)
                        {
                            foundResult = this.UpdateCollectionItemsUntilFound(totalCollection, item.LibraryContainer.Server, curServer, "14", string.Empty, false, cacheExist, item);
                        }
                        else if (item.LibraryContainer.IsVideoItem)
                        {
                            foundResult = this.UpdateCollectionItemsUntilFound(totalCollection, item.LibraryContainer.Server, curServer, "15", string.Empty, false, cacheExist, item);
                        }
                        else if (item.LibraryContainer.IsPhotoItem)
                        {
                            foundResult = this.UpdateCollectionItemsUntilFound(totalCollection, item.LibraryContainer.Server, curServer, "16", string.Empty, false, cacheExist, item);
                        }
                    }
                    else
                    {
                        foundResult = this.UpdateCollectionItemsUntilFound(totalCollection, item.LibraryContainer.Server, curServer, "0", string.Empty, false, cacheExist, item);
                    }
                }

                return foundResult;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Browses like UpdateCollectionItems but stops as soon as an added entry's Id equals
        /// pItem's container Id, breaking out of the child loop, the page loop and each recursion
        /// level. It has no cancel event, and a failed Browse2 or Init is logged without leaving
        /// the loop.
        /// </summary>
        private bool UpdateCollectionItemsUntilFound(LibraryCollection collection, Server server, Server serverForBrowse, string targetID, string path, bool inStorageFolder, bool isCacheExists, PlayListItem pItem)
        {
            bool outFound = false;

            string bstrResult = string.Empty;
            uint startingIndex = 0;
            uint requestedCount = 50;
            uint numberReturned = 0;
            uint totalMatches = 0;
            uint updateID = 0;
            try
            {
                ContentDirectoryClass serviceCD = null;
                try
                {
                    serviceCD = serverForBrowse.GetContentDirectory();
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    this.logger.Log(LogLevel.CRITICAL, e);
                    return outFound;
                }

                if (serviceCD == null)
                {
                    return outFound;
                }

                do
                {
                    try
                    {
                        serviceCD.Browse2(targetID, browseChildren, filter, startingIndex, requestedCount, string.Empty, ref bstrResult, ref numberReturned, ref totalMatches, ref updateID);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        this.logger.Log(LogLevel.CRITICAL, "Browse failed: " + e);
                    }

                    UPnPObjectCollectionClass itemColl = null;
                    try
                    {
                        itemColl = new UPnPObjectCollectionClass();

                        // Browse for container.folder sometimes includes trash XML chars
                        // such as 0x1 0x15 0xB, which cause an INVALID_XML_CHARACTER exception when itemColl init.
                        itemColl.Init(Helper.SanitizeDIDLLiteString(bstrResult));
                        bstrResult = null;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        this.logger.Log(LogLevel.CRITICAL, e);
                    }

                    foreach (IUPnPObject item in itemColl)
                    {
                        // Pumps the calling thread's message queue for every child and after every
                        // page, so a long search does not freeze that thread's UI.
                        System.Windows.Forms.Application.DoEvents();
                        if (item.Class.Contains("object.item"))
                        {
                            // Items with a refID are reference items
                            var refID = item.GetPropertyString("@refID", 0);
                            if (string.IsNullOrEmpty(refID) == true)
                            {
                                // Items already in the cache are updated and skipped, so only
                                // newly added entries can match the target.
                                if (isCacheExists == true
                                    && collection.UpdateItem(item, path, inStorageFolder) == true)
                                {
                                    continue;
                                }
                                LibraryContainer lc = new LibraryContainer(server, item);
                                if (inStorageFolder)
                                {
                                    lc.StoragePath = path;
                                }
                                else
                                {
                                    lc.LibraryPath = path;
                                }
                                collection.AddItem(lc);

                                // The match is tested only on entries just added.
                                if (lc.Id == pItem.LibraryContainer.Id)
                                {
                                    outFound = true;
                                    break;
                                }
                            }
                            else
                            {
                                // Reference items outside storage folders are skipped, and so are
                                // cached ones that update in place; no rating lookup is made here.
                                if (inStorageFolder == false
                                    || (isCacheExists == true
                                    && collection.UpdateItem(refID, path, inStorageFolder) == true))
                                {
                                    continue;
                                }
                                LibraryContainer lc = new LibraryContainer(server, item);
                                lc.Id = refID;
                                lc.StoragePath = path;
                                collection.AddItem(lc);

                                if (lc.Id == pItem.LibraryContainer.Id)
                                {
                                    outFound = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Same substring exclusion as in UpdateCollectionItems, but an
                            // excluded container counts as not found here.
                            var isExcluded = false;
                            foreach (var c in this.excludingClasses)
                            {
                                if (item.Class.Contains(c))
                                {
                                    isExcluded = true;
                                }
                            }

                            if (isExcluded == false)
                            {
                                outFound = this.UpdateCollectionItemsUntilFound(collection, server, serverForBrowse, item.Id, path + "\\" + item.Title, item.Class.Contains("container.storageFolder"), isCacheExists, pItem);
                                if (outFound)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // Resetting to false lets the search continue with the remaining
                                // children.
                                outFound = false;
                            }
                        }
                        
                    }

                    if (Marshal.IsComObject(itemColl))
                        Marshal.FinalReleaseComObject(itemColl);
                    itemColl = null;

                    startingIndex += numberReturned;
                    // The page index is advanced before this check, but the loop is left without
                    // fetching more pages.
                    if (outFound)
                    {
                        break;
                    }
                                        
                    System.Windows.Forms.Application.DoEvents();

                } while (startingIndex < totalMatches);

                return outFound;
            }
            catch
            {
                // Any exception ends the search with whatever result was reached.
                return outFound;
            }
        }


        /// <summary>
        /// Builds a "/"-separated title path by browsing the object's metadata, then recursing on
        /// its ParentID up to the object whose ParentID is "-1". Only the first object returned is
        /// used.
        /// </summary>
        private string GenerateFolderTreeName(Server server, string targetID)
        {
            string parentString = string.Empty;
            string lowerLevelString = string.Empty;
            string bstrResult = string.Empty;
            uint startingIndex = 0;
            uint requestedCount = 1;
            uint numberReturned = 0;
            uint totalMatches = 0;
            uint updateID = 0;

            // The content directory is fetched outside the try, so a COM failure here reaches the
            // caller.
            ContentDirectoryClass serviceCD = server.GetContentDirectory();

            try
            {
                serviceCD.Browse(targetID, "BrowseMetadata", "*", startingIndex, requestedCount, string.Empty, out bstrResult, out numberReturned, out totalMatches, out updateID);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                this.logger.Log(LogLevel.CRITICAL, "Browse failed: " + e);
                return string.Empty;
            }
            UPnPObjectCollectionClass itemColl = new UPnPObjectCollectionClass();

            // Strip trash XML chars such as 0x1 0x15 0xB before init.
            itemColl.Init(Helper.SanitizeDIDLLiteString(bstrResult));

            foreach (IUPnPObject item in itemColl)
            {
                // For a non-root object, a non-empty parent path is joined with '/'. If the parent
                // gives "", for example because its browse failed, the title is used alone.
                if (item.ParentID != "-1")
                {
                    parentString = this.GenerateFolderTreeName(server, item.ParentID);
                    if (parentString.Length > 0)
                    {
                        // With root served as "Srv", a child "Music" gives "Srv/Music", and its
                        // child "Rock" gives "Srv/Music/Rock".
                        lowerLevelString = parentString + '/' + item.Title;

                        break;
                    }

                    lowerLevelString = item.Title;
                 
                    break;

                }

                // Reached only for the root object, where lowerLevelString is still empty, so the
                // root resolves to the server's name.
                lowerLevelString = server.Name + lowerLevelString;

                break;
            }

            return lowerLevelString;
        }

        /// <summary>
        /// Yields "&lt;UDN with invalid characters replaced by '-'&gt;_&lt;yyyyMMddHHmmss local
        /// time&gt;.xml", or ".dat" in binary mode; the timestamp keeps successive caches of one
        /// server from colliding.
        /// </summary>
        private string GenerateCacheFileName(Server server)
        {
            return string.Format("{0}_{1:yyyyMMddHHmmss}.{2}", Helper.ReplaceInvalidFileNameChars(server.UniqueDeviceName, "-"), DateTime.Now, this.binaryCacheFormat ? "dat" : "xml");
        }

        /// <summary>
        /// Wildcard form of the cache name that matches every timestamped cache file of the server
        /// in the current format.
        /// </summary>
        private string GenerateCacheFileNameForSearch(Server server)
        {
            return string.Format("{0}_*.{1}", Helper.ReplaceInvalidFileNameChars(server.UniqueDeviceName, "-"), this.binaryCacheFormat ? "dat" : "xml");
        }

        /// <summary>
        /// Takes whichever match GetFiles lists first. ThreadProc deletes the other matches after
        /// each save, so usually only one is left.
        /// </summary>
        private string FindFirstCacheFile(Server server)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fi = dirInfo.GetFiles(this.GenerateCacheFileNameForSearch(server));
            if (fi.Length > 0)
            {
                return fi[0].Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null when no cache file is found or deserialization throws; the exception is
        /// logged.
        /// </summary>
        private LibraryCollection LoadCacheFromFile(Server server)
        {
            LibraryCollection cachedColl = null;

            string fileName = this.FindFirstCacheFile(server);

            // The binary branch reads a List<LibraryContainer> root into a new collection, and the
            // XML branch reads a LibraryCollection root; each must match what SaveToCacheFile
            // wrote in the same mode.
            if (fileName != string.Empty)
            {
                if (this.binaryCacheFormat)
                {
                    this.logger.Log(LogLevel.DEBUG, "{0}:LoadCache:Binary:{1} ... started", Environment.TickCount, server.Name);                    

                    FileStream fs = new FileStream(Path.Combine(CacheFolder, fileName), FileMode.Open);
                    XmlSerializer formatter = new XmlSerializer(typeof(List<LibraryContainer>));

                    try
                    {
                        cachedColl = new LibraryCollection();
                        using (XmlReader reader = XmlReader.Create(fs, CreateSafeReaderSettings()))
                        {
                            cachedColl.Items = (List<LibraryContainer>)formatter.Deserialize(reader);
                        }
                    }
                    catch (Exception e)
                    {
                        cachedColl = null;
                        this.logger.Log(LogLevel.CRITICAL, e);
                    }
                    fs.Close();
                }
                else
                {
                    this.logger.Log(LogLevel.DEBUG, "{0}:LoadCache:Xml:{1} ... started", Environment.TickCount, server.Name);

                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(LibraryCollection));
                    FileStream fs = new FileStream(Path.Combine(CacheFolder, fileName), FileMode.Open, FileAccess.Read);

                    try
                    {
                        using (XmlReader reader = XmlReader.Create(fs, CreateSafeReaderSettings()))
                        {
                            cachedColl = (LibraryCollection)xmlSerializer.Deserialize(reader);
                        }
                    }
                    catch (Exception e)
                    {
                        cachedColl = null;
                        this.logger.Log(LogLevel.CRITICAL, e);
                    }

                    fs.Close();
                }
            }


            //Recalc server object manualy ..
            if (cachedColl != null && cachedColl.Items != null)
            {
                // Each deserialized item is pointed at the live Server passed in, so cached
                // entries refer to the same object as freshly browsed ones.
                cachedColl.Items.ForEach(lc => lc.Server = server);
            }

            this.logger.Log(LogLevel.DEBUG, "{0}:LoadCache ... completed", Environment.TickCount);

            return cachedColl;
        }

        /// <summary>
        /// DTD processing is prohibited and no resolver is set, so reading a cache file fails on a
        /// DTD and does not fetch external resources.
        /// </summary>
        private static XmlReaderSettings CreateSafeReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }


        /// <summary>
        /// Overwrites or creates the named file in CacheFolder; every exception is logged and
        /// swallowed, so a failed save leaves the caller unaware.
        /// </summary>
        private void SaveToCacheFile(string fileName, LibraryCollection lc)
        {
            if (this.binaryCacheFormat)
            {
                try
                {
                    this.logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile:Binary:{1} ... started", Environment.TickCount, fileName);                    
                    XmlSerializer formatter = new XmlSerializer(typeof(List<LibraryContainer>));
                    FileStream fs = new FileStream(Path.Combine(CacheFolder, fileName), FileMode.Create);

                    try
                    {
                        // Serialization from DLNA library object
                        lock (formatter)
                        {
                            formatter.Serialize(fs, lc.Items);
                        }
                    }
                    finally
                    {
                        fs.Close();
                    }
                }
                catch (Exception e)
                {
                    this.logger.Log(LogLevel.CRITICAL, e);
                }
            }
            else
            {
                try
                {
                    this.logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile:Xml:{1} ... started", Environment.TickCount, fileName);                    

                    XmlSerializer serializer = new XmlSerializer(typeof(LibraryCollection));
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.Encoding = new UTF8Encoding();
                    // The indented UTF-8 writer creates the file directly from the combined path;
                    // it is closed in the finally block even when serialization throws.
                    XmlWriter writer = XmlWriter.Create(Path.Combine(CacheFolder, fileName), settings);
                    try
                    {
                        // The collection is the document's root, as LoadCacheFromFile reads it.
                        lock (writer)
                        {
                            serializer.Serialize(writer, lc);
                        }
                    }
                    finally
                    {
                        writer.Close();
                    }
                }
                catch (Exception e)
                {
                    this.logger.Log(LogLevel.CRITICAL, e);
                }
            }

            this.logger.Log(LogLevel.DEBUG, "{0}:SaveToCacheFile ... completed", Environment.TickCount);
        }

        /// <summary>
        /// targetFiles is a GetFiles search pattern in CacheFolder; exceptionfile is compared by
        /// exact name so a just-written file can survive. Delete failures are logged, and the
        /// remaining files are still tried.
        /// </summary>
        private void DeleteCacheFiles(string targetFiles, string exceptionfile)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fileList = dirInfo.GetFiles(targetFiles);
            foreach (FileInfo file in fileList)
            {
                if (file.Name != exceptionfile)
                {
                    try
                    {
                        this.logger.Log(LogLevel.OFF, "LA- [Delete Cache Files]->" + file.Name);
                        File.Delete(Path.Combine(CacheFolder, file.Name));
                    }
                    catch (Exception e)
                    {
                        this.logger.Log(LogLevel.OFF, "LA- [Delete Cache Files Exception]->" + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Removes only this server's cache files, and only when expiry is enabled; failed deletes
        /// are ignored.
        /// </summary>
        private void DeleteExpiredCache(Server server)
        {
            // Delete Files

            DirectoryInfo dirInfo = new DirectoryInfo(CacheFolder);
            FileInfo[] fileList = dirInfo.GetFiles(this.GenerateCacheFileNameForSearch(server));
            foreach (FileInfo file in fileList)
            {
                if (this.ExpirationDays > 0)
                {
                    DateTime dt = file.LastWriteTime;
                    // With ExpirationDays 7, a file last written 8 days ago is older than now
                    // minus 7 days and is deleted; one written 6 days ago is kept.
                    if (dt.CompareTo(DateTime.Now.Subtract(TimeSpan.FromDays(this.ExpirationDays))) < 0)
                    {
                        try
                        {
                            File.Delete(Path.Combine(CacheFolder, file.Name));
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packages the server, an unstarted thread, unsignaled cancel and exit events, and the
        /// completion handler that drives the queue.
        /// </summary>
        private ThreadInfo CreateThreadInfo(Server server)
        {
            ThreadInfo newSet = new ThreadInfo();
            newSet.MyServer = server;
            // The lambda ignores the thread argument and passes the captured ThreadInfo, so Start
            // needs no parameter.
            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(param => this.ThreadProc(newSet));
            newSet.MyThread = new Thread(threadStart);
            newSet.CancelEvent = new ManualResetEvent(false);
            newSet.ExitEvent = new AutoResetEvent(false);
            newSet.ThreadCompleted += new EventHandler(this.ThreadProc_ThreadCompleted);

            return newSet;
        }

        /// <summary>
        /// A ThreadInfo whose thread was cleared by StopThread throws ArgumentNullException here,
        /// so stopped entries cannot be restarted; a live thread is left alone.
        /// </summary>
        private void StartThread(ThreadInfo set)
        {
            if (set.MyThread == null)
            {
                throw new ArgumentNullException();
            }

            if (set.MyThread.IsAlive)
            {
                return;
            }

            // A background thread does not keep the process alive, and the lowest priority keeps
            // long browses behind the rest of the program.
            set.MyThread.IsBackground = true;
            set.MyThread.Priority = ThreadPriority.Lowest;
            set.CancelEvent.Reset();
            set.ExitEvent.Reset();
            set.MyThread.Start();
        }

        /// <summary>
        /// The worker body. If the server manager has no server for this UDN, it completes at once.
        /// Otherwise it uses a loaded cache as is, or browses the server and saves the result. It
        /// always ends with RaiseCompletedEvent, which starts the next queued server.
        /// </summary>
        private void ThreadProc(object param)
        {
            ThreadInfo set = (ThreadInfo)param;
            // This lookup must succeed before any cache work; its result is used only as the
            // browse target.
            Server newServer = tempManager.FindByUDN(set.MyServer.UniqueDeviceName);

            if (newServer == null)
            {
                set.RaiseCompletedEvent();
                return;
            }

            bool cacheExist = false;

            this.logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... started [{0}]", set.MyServer.InternalDevice.FriendlyName);

            // Remove outdated cache files.
                this.DeleteExpiredCache(set.MyServer);

            // Expired files are deleted first, so an out-of-date cache is not loaded and the
            // server is browsed again.
            LibraryCollection cachedColl = this.LoadCacheFromFile(set.MyServer);


            if (cachedColl != null)
            {
                cacheExist = true;
                // Cached items go straight into the shared collection; with a cache present, the
                // server is not browsed at all.
                this.totalCollection.AddCollection(cachedColl);
                this.logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... Cache exist [{0} Items:{1}]", set.MyServer.InternalDevice.FriendlyName, cachedColl.Items.Count);
            }
            else
            {
                cachedColl = new LibraryCollection();
                this.logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... No cache exist [{0} Items:{1}]", set.MyServer.InternalDevice.FriendlyName, cachedColl.Items.Count);
            }

            // Parent links the per-server collection to the shared one before browsing fills it.
            cachedColl.Parent = this.totalCollection;

            if (cacheExist == false)
            {
                string modelName = set.MyServer.InternalDevice.ModelName.ToLower();

                // Matching the first model string browses three fixed containers, matching the
                // second model string skips browsing, and any other model browses from root "0".
                if (modelName.Contains("windows media player"))
                {
                    //music
                    this.UpdateCollectionItems(cachedColl, set.MyServer, newServer, "14", string.Empty, false, cacheExist, set.CancelEvent);
                    //video
                    this.UpdateCollectionItems(cachedColl, set.MyServer, newServer, "15", string.Empty, false, cacheExist, set.CancelEvent);
                    //photo
                    this.UpdateCollectionItems(cachedColl, set.MyServer, newServer, "16", string.Empty, false, cacheExist, set.CancelEvent);
                }
                else if (!modelName.Contains("sonos zoneplayer zp120"))
                {
                    this.UpdateCollectionItems(cachedColl, set.MyServer, newServer, "0", string.Empty, false, cacheExist, set.CancelEvent);
                }
            }

            // A canceled run saves nothing, so a partial browse never becomes a cache file.
            if (set.CancelEvent.WaitOne(0) == false)
            {
                if (cacheExist == false)
                {
                    try
                    {
                        string result = this.GenerateCacheFileName(set.MyServer);
                        this.SaveToCacheFile(result, cachedColl);
                        // After the new file is written, every older cache file of this server is
                        // deleted, keeping the one just saved.
                        this.DeleteCacheFiles(this.GenerateCacheFileNameForSearch(set.MyServer), result);
                    }
                    catch
                    {
                    }
                }
                this.logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... completed [{0} Items:{1}]", set.MyServer.InternalDevice.FriendlyName, cachedColl.Items.Count);
            }
            else
            {
                this.logger.Log(LogLevel.DEBUG, "LibraryAggregation.ThreadProc ... canceled/error finished [{0}]", set.MyServer.InternalDevice.FriendlyName);
            }

            // Reached on every path after the server lookup, cancel included, so the queue keeps
            // moving.
            set.RaiseCompletedEvent();
        }

        /// <summary>
        /// Runs on the finishing worker's thread. It reports and drops that worker if it is still
        /// tracked, then dequeues the next server, skipping entries whose server is null or not
        /// valid, and starts it.
        /// </summary>
        private void ThreadProc_ThreadCompleted(object sender, EventArgs e)
        {
            ThreadInfo foundThreadInfo;
            lock (this.threadList)
            {
                // The sender is the ThreadInfo that raised the event; if StopAggregation or
                // ClearAll already removed it, nothing is reported.
                foundThreadInfo = this.threadList.FirstOrDefault(ts => ts.Equals(sender));
                if (foundThreadInfo != null)
                {
                    if (this.AggregationCompleted != null)
                    {
                        this.AggregationCompleted(foundThreadInfo.MyServer);
                    }

                    this.threadList.Remove(foundThreadInfo);
                    if (this.OneAggregationUpdated != null)
                    {
                        this.OneAggregationUpdated(this, new EventArgs());
                    }
                    // The finishing thread is the one being stopped. ThreadInfo set ExitEvent before
                    // raising ThreadCompleted, so StopThread returns at once without Abort.
                    this.StopThread(foundThreadInfo);
                    foundThreadInfo.MyThread = null;
                    foundThreadInfo = null; 
                }
            }

            if (this.singleThreadMode)
            {
                lock (this.threadQueue)
                {
                    ThreadInfo newThread;
                    do
                    {
                        newThread = null;
                        if (this.threadQueue.Count <= 0)
                        {
                            break;
                        }

                        // Skipped entries are dropped from the queue, not put back.
                        newThread = this.threadQueue.Dequeue();
                    } while (newThread.MyServer == null || newThread.MyServer.IsValid() == false);

                    // Null here means the queue held no valid server, so no worker is started.
                    if (newThread != null)
                    {
                        this.threadList.Add(newThread);
                        this.StartThread(newThread);
                    }
                }
            }
        }

        /// <summary>
        /// Signals cancel, waits for the worker to finish and then leaves the ThreadInfo
        /// unstartable. A ThreadInfo whose thread is already null is left untouched.
        /// </summary>
        private void StopThread(ThreadInfo set)
        {
            if (set.MyThread != null)
            {
                set.CancelEvent.Set();
                // Gives the worker up to 5000 ms to exit after cancel, then aborts it. The worker
                // sets ExitEvent through ThreadInfo.RaiseCompletedEvent when it finishes.
                if (set.ExitEvent.WaitOne(5000) == false)
                {
                    set.MyThread.Abort();
                }

                // After the wait, both events are reset to unsignaled and the thread reference is
                // cleared.
                Thread.Sleep(100);
                set.CancelEvent.Reset();
                set.ExitEvent.Reset();
                set.MyThread = null;
            }
        }

       }
}    
