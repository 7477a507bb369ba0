using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DMCStack.Common;
using UPNPAVTOOLKITlib;
using DMCStack.Utils;

namespace DMCStack.MediaServerAggregation
{
    /// <summary>
    /// A flat item list that can forward adds and removes up a Parent chain. lastFindItemIndex is a
    /// cursor shared by lookup and insertion and stays between -1 and Items.Count - 1.
    /// </summary>
    public class LibraryCollection
    {
        ILog logger = FileLogger.Instance;

        int lastFindItemIndex;

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryCollection"/> class.
        /// </summary>
        public LibraryCollection()
        {
            // Starting at -1 makes the first lookup begin at index 0 and the first add insert at
            // 0.
            lastFindItemIndex = -1;
            Parent = null;
            CheckUniqueItem = false;
            Items = new List<LibraryContainer>();
        }

        /// <summary>
        /// Occurs when [item added].
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemAdded;

        /// <summary>
        /// Occurs when [item removed].
        /// </summary>
        public event EventHandler<LibraryAggregationEventArgs> ItemRemoved;
        
        /// <summary>
        /// Occurs when [server item cleared].
        /// </summary>
        public event EventHandler ServerItemCleared;

        /// <summary>
        /// Occurs when [all item cleared].
        /// </summary>
        public event EventHandler AllItemCleared;

        /// <summary>
        /// Gets or sets the parent library.
        /// Any item contained in this library will be added to its parent library
        /// </summary>
        /// <value>The parent.</value>
        [XmlIgnore]
        public LibraryCollection Parent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [check unique item].
        /// </summary>
        /// <value><c>true</c> if [check unique item]; otherwise, <c>false</c>.</value>
        [XmlIgnore]
        public bool CheckUniqueItem { get; set; }

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        [XmlElement]
        public List<LibraryContainer> Items { get; set; }

        /// <summary>
        /// Adds the item.
        /// </summary>
        /// <param name="lc">The lc.</param>
        public void AddItem(LibraryContainer lc)
        {
            // With CheckUniqueItem set, an item whose UniqueTag is already present is dropped
            // here.
            if (!CheckUniqueItem)
            {
                //Add Item To Local Library
                AddItemToLibrary(lc);
            }
            else
            {
                AddUniqueItem(lc);
                //Add Item To Local Library Unique Items
            }

            // The parent is called even when this level dropped a duplicate. Each ancestor applies
            // its own CheckUniqueItem.
            if (Parent != null)
            {                
                // Update parent library
                Parent.AddItem(lc);
            }
        }

        /// <summary>
        /// Removes the item.
        /// </summary>
        /// <param name="lc">The lc.</param>
        public void RemoveItem(LibraryContainer lc)
        {            
            //Remove Item From Local Library
            RemoveItemFromLibrary(lc);

            // ItemRemoved fires, and the parent is asked to remove the item, even when the item
            // was not in this list.
            if (Parent != null)
            {
                // Update parent library
                Parent.RemoveItem(lc);
            }
        }

        /// <summary>
        /// Gets the music item.
        /// </summary>
        /// <returns></returns>
        public List<LibraryContainer> GetMusicItem()
        {
            return Items.Where(lc => lc.IsMusicItem).ToList();
        }

        /// <summary>
        /// Gets the video item.
        /// </summary>
        /// <returns></returns>
        public List<LibraryContainer> GetVideoItem()
        {

            return Items.Where(lc => lc.IsVideoItem).ToList();
        }

        /// <summary>
        /// Gets the photo item.
        /// </summary>
        /// <returns></returns>
        public List<LibraryContainer> GetPhotoItem()
        {
            return Items.Where(lc => lc.IsPhotoItem).ToList();
        }

        /// <summary>
        /// Adds the collection.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public void AddCollection(LibraryCollection collection)
        {
            // Each item is added on its own and raises ItemAdded. The parent receives the whole
            // source collection, not just what was kept here.
            logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Enter", Environment.TickCount);
            if (CheckUniqueItem)
            {
                //Add Item To Local Library Unique Items
                foreach (var item in collection.Items)
                {
                    AddUniqueItem(item);
                }

                logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Added unique item", Environment.TickCount);
            }
            else
            {
                //Add Item To Local Library
                foreach (var item in collection.Items)
                {
                    AddItemToLibrary(item);
                }
                logger.Log(LogLevel.DEBUG, "{0}:LibraryCollection.AddCollection - Added new item", Environment.TickCount);
            }

            if (Parent != null)
            {
                // Update parent library
                Parent.AddCollection(collection);
            }
        }

        /// <summary>
        /// Updates the item if found.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public bool UpdateItem(IUPnPObject obj)
        {
            lock (Items)
            {
                // Swaps the wrapped object of the item with the same Id. No event is raised.
                var item = FindItem(obj.Id);
                if (item != null)
                {
                    item.InternalObject = obj;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Updates the item if found with path.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="path">The path.</param>
        /// <param name="inStorageFolder">if set to <c>true</c> [in storage folder].</param>
        /// <returns></returns>
        public bool UpdateItem(IUPnPObject obj, string path, bool inStorageFolder)
        {
            lock (Items)
            {
                var item = FindItem(obj.Id);
                if (item != null)
                {
                    item.InternalObject = obj;
                    // Only the chosen path is set; the other one is left unchanged.
                    if (inStorageFolder)
                    {
                        item.StoragePath = path;
                    }
                    else
                    {
                        item.LibraryPath = path;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Updates the item if found with path.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="path">The path.</param>
        /// <param name="inStorageFolder">if set to <c>true</c> [in storage folder].</param>
        /// <returns></returns>
        public bool UpdateItem(string id, string path, bool inStorageFolder)
        {
            lock (Items)
            {
                var item = FindItem(id);
                if (item != null)
                {
                    if (inStorageFolder)
                    {
                        item.StoragePath = path;
                    }
                    else
                    {
                        item.LibraryPath = path;
                    }

                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Finds the item.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public LibraryContainer FindItem(string id)
        {
            // Takes no lock itself. The UpdateItem overloads call it under lock(Items).
            if (Items.Count == 0)
                return null;

            // The search starts just after the last hit and wraps, visiting each item once. With 4
            // items and the cursor at 2, it checks 3, 0, 1, 2. Lookups made in list order hit on
            // the first comparison.
            int currentFindItemIndex = lastFindItemIndex + 1;
            if (Items.Count - 1 < currentFindItemIndex)
                currentFindItemIndex = 0;

            int stopIndex = currentFindItemIndex;
            do
            {
                if (Items[currentFindItemIndex].Id.Equals(id))
                {
                    lastFindItemIndex = currentFindItemIndex;
                    return Items[currentFindItemIndex];
                }

                ++currentFindItemIndex;
                if (Items.Count - 1 < currentFindItemIndex)
                    currentFindItemIndex = 0;
            } while (currentFindItemIndex != stopIndex);

            return null;
        }

        /// <summary>
        /// Uniques the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool UniqueItem(LibraryContainer item)
        {
            // Returns true when no item shares the UniqueTag. It is a linear scan under the lock
            // that inserts and removes take.
            lock (Items)
            {
                if (Items.FirstOrDefault(lc => lc.UniqueTag.Equals(item.UniqueTag)) != null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the server items.
        /// </summary>
        /// <param name="udn">The udn.</param>
        public void ClearServerItems(string udn)
        {
            // Items with no Server are kept. ServerItemCleared fires once, and no ItemRemoved is
            // raised per item.
            ClearServerItemsFromLibrary(udn, false);
        }

        /// <summary>
        /// Silents the clear server items.
        /// </summary>
        /// <param name="udn">The udn.</param>
        public void SilentClearServerItems(string udn)
        {
            // Does the same removal without raising ServerItemCleared.
            ClearServerItemsFromLibrary(udn, true);
        }

        /// <summary>
        /// Clears all items.
        /// </summary>
        public void ClearAllItems()
        {
            ClearAllItemsFromLibrary(false);
        }

        /// <summary>
        /// Silents the clear all items.
        /// </summary>
        public void SilentClearAllItems()
        {
            ClearAllItemsFromLibrary(true);
        }

        /// <summary>
        /// Adds to the item.
        /// </summary>
        /// <param name="item">The item.</param>
        private bool AddUniqueItem(LibraryContainer item)
        {
            if (UniqueItem(item))
            {
                AddItemToLibrary(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds to the item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void AddItemToLibrary(LibraryContainer item)
        {
            lock (Items)
            {
                // Inserts just after the cursor rather than at the end, then moves the cursor onto
                // the new item. If FindItem hit index 0 in 3 items, the next add goes to index 1.
                // With no lookups in between, adds append.
                Items.Insert(++lastFindItemIndex, item);
            }

            // Events are raised outside the lock so handlers never run while Items is locked.
            if (ItemAdded != null)
            {
                ItemAdded(this, new LibraryAggregationEventArgs(item, null));
            }
        }

        /// <summary>
        /// Removes the item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void RemoveItemFromLibrary(LibraryContainer item)
        {
            lock (Items)
            {
                if (Items.Remove(item))
                {
                    // Any successful removal steps the cursor back one, clamped at -1, so it stays
                    // within the shorter list.
                    --lastFindItemIndex;

                    if (lastFindItemIndex < -1)
                        lastFindItemIndex = -1;
                }
            }

            if (ItemRemoved != null)
            {
                ItemRemoved(this, new LibraryAggregationEventArgs(null, item));
            }
        }

        /// <summary>
        /// Clears the server items.
        /// </summary>
        /// <param name="udn">The udn.</param>
        /// <param name="silent">if set to <c>true</c> [silent].</param>
        private void ClearServerItemsFromLibrary(string udn, bool silent)
        {

            lock (Items)
            {

                // Walks backward so RemoveAt does not shift items not yet visited. The cursor
                // moves back only when the removed index is at or before it.
                for (int i = Items.Count - 1; 0 <= i; --i)
                {
                    if (Items[i].Server != null && Items[i].Server.UniqueDeviceName.Equals(udn))
                    {
                        Items.RemoveAt(i);

                        if (i <= lastFindItemIndex)
                        {
                            --lastFindItemIndex;

                            if (lastFindItemIndex < -1)
                                lastFindItemIndex = -1;
                        }
                    }
                }
            }

            if (ServerItemCleared != null && !silent)
            {
                ServerItemCleared(this, new EventArgs());
            }
        }

        /// <summary>
        /// Clears all items.
        /// </summary>
        /// <param name="silent">if set to <c>true</c> [silent].</param>
        private void ClearAllItemsFromLibrary(bool silent)
        {
            lock (Items)
            {
                Items.Clear();
                // Reset so the next add inserts at index 0.
                lastFindItemIndex = -1;
            }

            if (AllItemCleared != null && !silent)
            {
                AllItemCleared(this, new EventArgs());
            }
        }
    }
}
