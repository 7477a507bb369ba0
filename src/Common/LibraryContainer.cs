/*
 * Wraps one UPnP media server entry, a container or an item, as a bindable object that can also be
 * written with binary or XML serialization. Its metadata comes from an attached IUPnPObject.
 * Assigning InternalObject copies that object's properties into fields and sets Type flag bits
 * from its UPnP class. Most string getters fetch a value from the object again when their field is
 * null. An entry restored from storage holds only copied values and a device name: Server finds
 * the device again, FinishLoad browses the server for the entry's own record and attaches a fresh
 * object, and Children asks the server for child entries.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using DMCStack.MediaServer;
using UPNPAVTOOLKITlib;

namespace DMCStack.Common
{
    /// <summary>
    /// Implements ISerializable, so binary serialization goes through GetObjectData and the
    /// protected constructor with short keys rather than field by field; XmlSerializer instead uses
    /// the public read/write properties.
    /// </summary>
    [Serializable]
    public class LibraryContainer : ISerializable, IDisposable
    {

        /// <summary>
        /// Changed only through Interlocked calls, in the constructor and in the finalizer.
        /// </summary>
        [XmlIgnore]
        private static int numItems;

        /// <summary>
        /// Set by Dispose(bool) so the COM object is released at most once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Cached server, filled by the Server setter, lazily by the Server getter, or by
        /// FinishLoad. It is not serialized; UniqueDeviceName is what survives storage.
        /// </summary>
        private Server server;
        /// <summary>
        /// Live COM object from the server's content directory. It is null for restored entries
        /// until FinishLoad attaches one, and again after Dispose.
        /// </summary>
        private IUPnPObject internalObject;

        /// <summary>
        /// The lazy getters act only on null, so fields that start as string.Empty are not fetched
        /// from the object until null has been assigned to them.
        /// </summary>
        private string title = string.Empty;
        private string refid;
        private string parentid;
        private string trackNumber;
        /// <summary>
        /// Numeric copy of Size, kept in step only by the Size setter.
        /// </summary>
        private long lsize;
        private string album = string.Empty;

        private string artUri;
        private string artist = string.Empty;
        /// <summary>
        /// Set once FinishLoad has browsed and parsed without an exception; a failure leaves it
        /// false so the next call retries.
        /// </summary>
        private bool loaded;
        private string genre = string.Empty;
        private string bitRate;
        private string duration = string.Empty;
        private string colorDepth;
        private string size = string.Empty;
        private string author;
        private string publisher;
        private string description;
        private string contributor;
        private string director;
        private string producer;
        private string region;
        private string date = string.Empty;
        private string resolution = string.Empty;
        private string rating = string.Empty;
        /// <summary>
        /// Needed by the Server getter and FinishLoad to find a server by UniqueDeviceName; only
        /// the manager constructors set it.
        /// </summary>
        private IServerManager manager;
        /// <summary>
        /// Null until Children is first read, and again after Refresh.
        /// </summary>
        private ObservableCollection<LibraryContainer> children;
        /// <summary>
        /// Backing field of Valid; nothing else in this class sets or reads it, and it is
        /// independent of IsValid.
        /// </summary>
        private bool valid;

        public LibraryContainer()
        {
            // Every constructor chains here, the deserialization constructor too, so restored
            // entries are counted. Entries are made and finalized on different threads.
            Interlocked.Increment(ref LibraryContainer.numItems);
        }

        public LibraryContainer(IServerManager manager)
            : this()
        {
            this.manager = manager;
        }

        public LibraryContainer(IServerManager manager, string title)
            : this(manager)
        {
            Title = title;
        }

        /// <summary>
        /// server must not be null, because both the chained call and the Server setter dereference
        /// it. Server is set first so UniqueDeviceName is recorded, then the object's metadata is
        /// copied.
        /// </summary>
        public LibraryContainer(Server server, IUPnPObject obj)
            : this(server.ServerManager)
        {
            Server = server;
            InternalObject = obj;
        }

        ~LibraryContainer()
        {
            // When the entry was never disposed, this still releases the COM object through the
            // shared path.
            Dispose(false);
            // Dispose calls GC.SuppressFinalize, so this decrement runs only for entries that are
            // finalized without having been disposed.
            Interlocked.Decrement(ref LibraryContainer.numItems);
        }

        /// <summary>
        /// Key for finding the server again through the manager; the Server setter copies it from
        /// the server.
        /// </summary>
        [XmlElement]
        public string UniqueDeviceName { get; set; }


        /// <summary>
        /// Object id on the server; FinishLoad browses by it.
        /// </summary>
        [XmlElement]
        public string Id { get; set; }


        /// <summary>
        /// Because it is internal, XmlSerializer skips this property despite the attribute, while
        /// binary serialization stores it under key c.
        /// </summary>
        [XmlElement]
        internal string refID
        {
            get
            {
                // The lazy fetch runs only while the field is null and an object is attached. If
                // the call returns null the field stays null, so the next read asks again.
                if (refid == null && InternalObject != null)
                {
                    refid = InternalObject.GetPropertyString("@refID", 0);
                }
                return refid;
            }
            set { refid = value; }
        }


        [XmlElement]
        public string ParentID
        {
            get
            {
                if (parentid == null && InternalObject != null)
                {
                    parentid = InternalObject.GetPropertyString("@parentID", 0);
                }
                return parentid;
            }
            set { parentid = value; }
        }


        [XmlElement]
        public string Title
        {
            get
            {
                // title starts as an empty string, so this fetch happens only after null has been
                // assigned to Title.
                if (title == null && InternalObject != null)
                {
                    title = InternalObject.GetPropertyString("dc:title", 0);
                }
                return title;
            }
            set { title = value; }
        }


        [XmlElement]
        public string Album
        {
            get
            {
                if (album == null && InternalObject != null)
                {
                    album = InternalObject.GetPropertyString("upnp:album", 0);
                }
                return album;
            }
            set { album = value; }
        }


        [XmlElement]
        public string Artist
        {
            get
            {
                if (artist == null && InternalObject != null)
                {
                    artist = InternalObject.GetPropertyString("upnp:artist", 0);
                }
                return artist;
            }
            set { artist = value; }
        }


        [XmlElement]
        public string Genre
        {
            get
            {
                if (genre == null && InternalObject != null)
                {
                    genre = InternalObject.GetPropertyString("upnp:genre", 0);
                }
                return genre;
            }
            set { genre = value; }
        }

        [XmlElement]
        public string TrackNumber
        {
            get
            {
                if (trackNumber == null && InternalObject != null)
                {
                    trackNumber = InternalObject.GetPropertyString("upnp:originalTrackNumber", 0);
                }
                return trackNumber;
            }
            set { trackNumber = value; }
        }

        [XmlElement]
        public string Duration
        {
            get
            {
                if (duration == null && InternalObject != null)
                {
                    duration = InternalObject.GetPropertyString("duration", 0);
                }
                return duration;
            }
            set { duration = value; }
        }

        [XmlElement]
        public string Size
        {
            get
            {
                if (size == null && InternalObject != null)
                {
                    // This path writes the field directly, so a lazily fetched size does not
                    // update Lsize.
                    size = InternalObject.GetPropertyString("size", 0);
                }
                return size;
            }
            set
            {
                size = value;
                // Int64.Parse throws on non-numeric or out-of-range text, and the exception leaves
                // this setter. That includes assignments made by the InternalObject setter and by
                // the deserialization constructor. Example: "4096" gives Lsize 4096, while null or
                // "" gives 0.
                if (size != null && !"".Equals(size))
                    lsize = Int64.Parse(size);
                else
                    lsize = 0;
            }
        }

        /// <summary>
        /// Read-only, so XmlSerializer skips it; it is rebuilt whenever Size is assigned during
        /// deserialization.
        /// </summary>
        public long Lsize
        {
            get { return lsize; }
        }
        [XmlElement]
        public string Date
        {
            get
            {
                if (date == null && InternalObject != null)
                {
                    date = InternalObject.GetPropertyString("dc:date", 0);
                }
                return date;
            }
            set { date = value; }
        }


        /// <summary>
        /// Bit flags. Each Is... property below reads or toggles one bit, and this is the only form
        /// of them that is serialized.
        /// </summary>
        [XmlElement]
        public LibraryObjectType Type { get; set; }


        [XmlElement]
        public string LibraryPath { get; set; }


        [XmlElement]
        public string StoragePath { get; set; }


        [XmlElement]
        public string ArtUri
        {
            get
            {
                // When empty, this borrows the art of the entry that Server.GetContainerFirstItem
                // returns for this one. That entry's own getter may in turn query the server or
                // supply a placeholder.
                if (string.IsNullOrEmpty(artUri))
                    if (Server != null)
                    {
                        LibraryContainer one = Server.GetContainerFirstItem(this);
                        if (one != null)
                            artUri = one.ArtUri;
                    }

                // Otherwise a placeholder image is chosen by type, testing video before photo
                // before music, and cached in the field, so later reads don't ask the server
                // again. An entry with none of these flags keeps an empty or null value and asks
                // the server on every read.
                if (string.IsNullOrEmpty(artUri))
                {
                    if (IsVideoItem)
                    {
                        artUri = "/Funtasia;component/Images/movie_Images/movie_blankImg.png";
                    }
                    else if (IsPhotoItem)
                    {
                        artUri = "/Funtasia;component/Images/photo_Images/blank_133x94.png";
                    }
                    else if (IsMusicItem)
                    {
                        artUri = "/Funtasia;component/Images/music_Images/blank_123x123.png";
                    }
                }

                return artUri;
            }
            set { artUri = value; }
        }

        /// <summary>
        /// Raw Browse reply kept by FinishLoad; it is excluded from both XML and binary
        /// serialization.
        /// </summary>
        [XmlIgnore]
        public string Metadata { get; set; }


        [XmlElement]
        public string UniqueTag { get; set; }


        [XmlElement]
        public string SortTag { get; set; }
        [XmlElement]
        public string BitRate
        {
            get
            {
                if (bitRate == null && InternalObject != null)
                {
                    bitRate = InternalObject.GetPropertyString("bitrate", 0);
                }
                return bitRate;
            }
            set { bitRate = value; }
        }

        [XmlElement]
        public string ColorDepth
        {
            get
            {
                if (colorDepth == null && InternalObject != null)
                {
                    colorDepth = InternalObject.GetPropertyString("colorDepth", 0);
                }
                return colorDepth;
            }
            set { colorDepth = value; }
        }
        [XmlElement]
        public string Author
        {
            get
            {
                if (author == null && InternalObject != null)
                {
                    author = InternalObject.GetPropertyString("upnp:author", 0);
                }
                return author;
            }
            set { author = value; }
        }
        [XmlElement]
        public string Publisher
        {
            get
            {
                if (publisher == null && InternalObject != null)
                {
                    publisher = InternalObject.GetPropertyString("dc:publisher", 0);
                }
                return publisher;
            }
            set { publisher = value; }
        }
        [XmlElement]
        public string Description
        {
            get
            {
                if (description == null && InternalObject != null)
                {
                    description = InternalObject.GetPropertyString("dc:description", 0);
                }
                return description;
            }
            set { description = value; }
        }

        [XmlElement]
        public string Resolution
        {
            get
            {
                if (resolution == null && InternalObject != null)
                {
                    resolution = InternalObject.GetPropertyString("res@resolution", 0);
                }
                return resolution;
            }
            set { resolution = value; }
        }
        [XmlElement]
        public string Contributor
        {
            get
            {
                if (contributor == null && InternalObject != null)
                {
                    contributor = InternalObject.GetPropertyString("dc:contributor", 0);
                }
                return contributor;
            }
            set { contributor = value; }
        }
        [XmlElement]
        public string Director
        {
            get
            {
                if (director == null && InternalObject != null)
                {
                    director = InternalObject.GetPropertyString("upnp:director", 0);
                }
                return director;
            }
            set { director = value; }
        }
        [XmlElement]
        public string Producer
        {
            get
            {
                if (producer == null && InternalObject != null)
                {
                    producer = InternalObject.GetPropertyString("upnp:producer", 0);
                }
                return producer;
            }
            set { producer = value; }
        }
        [XmlElement]
        public string Region
        {
            get
            {
                if (region == null && InternalObject != null)
                {
                    region = InternalObject.GetPropertyString("upnp:region", 0);
                }
                return region;
            }
            set { region = value; }
        }
        [XmlElement]
        public string Rating
        {
            get
            {
                // Unlike the other getters, this never calls the object. An empty or null rating
                // becomes "0" once an object is attached and is returned unchanged otherwise.
                // Example: a restored entry with rating "" and no object returns "".
                if (rating == null || rating.Equals(string.Empty))
                {
                    if (InternalObject != null)
                    {
                        rating = "0";
                    }
                }
                return rating;
            }
            set { rating = value; }
        }


        /// <summary>
        /// Not serialized; only the values copied from it below survive storage.
        /// </summary>
        [XmlIgnore]
        public IUPnPObject InternalObject
        {
            get { return internalObject; }
            set
            {
                // Assigning null only clears the reference, and the fields copied from an earlier
                // object keep their values.
                internalObject = value;
                if (internalObject != null)
                {
                    // Each assignment goes through a property setter, so Size is parsed here and
                    // may throw. Each flag setter changes only its own bit of Type, leaving other
                    // bits, such as PlaylistItem, as they were.
                    Id = internalObject.Id;
                    refID = internalObject.GetPropertyString("@refID", 0);
                    ParentID = internalObject.ParentID;
                    Title = internalObject.Title;
                    Album = internalObject.GetPropertyString("upnp:album", 0);
                    Artist = internalObject.GetPropertyString("upnp:artist", 0);
                    Genre = internalObject.GetPropertyString("upnp:genre", 0);
                    TrackNumber = internalObject.GetPropertyString("upnp:originalTrackNumber", 0);
                    Duration = internalObject.GetPropertyString("res@duration", 0);
                    Date = internalObject.GetPropertyString("dc:date", 0);
                    Size = internalObject.GetPropertyString("res@size", 0);
                    // In UPnP ContentDirectory the root object's parent id is -1.
                    IsTopLevel = internalObject.ParentID == "-1";
                    IsContainer = internalObject.Container;
                    // Container classes must match exactly, while item classes match by substring,
                    // so a subclass such as object.item.audioItem.musicTrack still sets the audio
                    // flag.
                    IsMusicAlbum = internalObject.Class.Equals("object.container.album.musicAlbum");
                    IsPhotoAlbum = internalObject.Class.Equals("object.container.album.photoAlbum");
                    IsFolder = internalObject.Class.Equals("object.container.storageFolder");
                    IsMusicItem = internalObject.Class.Contains("object.item.audioItem");
                    IsVideoItem = internalObject.Class.Contains("object.item.videoItem");
                    IsPhotoItem = internalObject.Class.Contains("object.item.imageItem");
                    // Stored through the plain setter; when this is empty, the ArtUri getter later
                    // falls back to the flags set above.
                    ArtUri = internalObject.GetPropertyString("upnp:albumArtURI", 0);
                    BitRate = internalObject.GetPropertyString("res@bitrate", 0);
                    ColorDepth = internalObject.GetPropertyString("res@colorDepth", 0);
                    Author = internalObject.GetPropertyString("upnp:author", 0);
                    Publisher = internalObject.GetPropertyString("dc:publisher", 0);
                    Description = internalObject.GetPropertyString("dc:description", 0);
                    Resolution = internalObject.GetPropertyString("res@resolution", 0);
                    Contributor = internalObject.GetPropertyString("dc:contributor", 0);
                    Director = internalObject.GetPropertyString("upnp:director", 0);
                    Producer = internalObject.GetPropertyString("upnp:producer", 0);
                    Region = internalObject.GetPropertyString("upnp:region", 0);
                    // Stored as given; the "0" default is applied only when the rating is read.
                    Rating = internalObject.GetPropertyString("upnp:rating", 0);
                }
            }
        }


        [XmlIgnore]
        public Server Server
        {
            get
            {
                // Resolves the server lazily from the saved device name, for entries restored from
                // storage. A device the manager doesn't know leaves it null.
                if (server == null && manager != null && manager.Present(UniqueDeviceName))
                {
                    server = manager.GetActiveByUDN(UniqueDeviceName);
                }
                return server;
            }
            set
            {
                // Records the device name so the server can be found again after the entry is
                // restored.
                this.server = value;
                UniqueDeviceName = this.server.UniqueDeviceName;
            }
        }

        /// <summary>
        /// These flag properties are XmlIgnore because the same information is serialized through
        /// Type.
        /// </summary>
        [XmlIgnore]
        public bool IsTopLevel
        {
            get
            {
                return (Type & LibraryObjectType.RootContainer) != 0;
            }
            set
            {
                // true ORs the bit in and false masks it out; no other bit is touched.
                if (value)
                    Type |= LibraryObjectType.RootContainer;
                else
                    Type &= ~LibraryObjectType.RootContainer;
            }
        }


        [XmlIgnore]
        public bool IsContainer
        {
            get
            {
                return (Type & LibraryObjectType.Container) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.Container;
                else
                    Type &= ~LibraryObjectType.Container;
            }
        }


        [XmlIgnore]
        public bool IsMusicAlbum
        {
            get
            {
                return (Type & LibraryObjectType.MusicAlbumContainer) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.MusicAlbumContainer;
                else
                    Type &= ~LibraryObjectType.MusicAlbumContainer;
            }
        }


        [XmlIgnore]
        public bool IsPhotoAlbum
        {
            get
            {
                return (Type & LibraryObjectType.PhotoAlbumContainer) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.PhotoAlbumContainer;
                else
                    Type &= ~LibraryObjectType.PhotoAlbumContainer;
            }
        }


        [XmlIgnore]
        public bool IsFolder
        {
            get
            {
                return (Type & LibraryObjectType.FolderContainer) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.FolderContainer;
                else
                    Type &= ~LibraryObjectType.FolderContainer;
            }
        }


        [XmlIgnore]
        public bool IsMusicItem
        {
            get
            {
                return (Type & LibraryObjectType.AudioItem) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.AudioItem;
                else
                    Type &= ~LibraryObjectType.AudioItem;
            }
        }


        [XmlIgnore]
        public bool IsVideoItem
        {
            get
            {
                return (Type & LibraryObjectType.VideoItem) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.VideoItem;
                else
                    Type &= ~LibraryObjectType.VideoItem;
            }
        }


        [XmlIgnore]
        public bool IsPhotoItem
        {
            get
            {
                return (Type & LibraryObjectType.ImageItem) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.ImageItem;
                else
                    Type &= ~LibraryObjectType.ImageItem;
            }
        }


        /// <summary>
        /// Nothing in this class sets this flag, unlike the others, which the InternalObject setter
        /// derives from the UPnP class.
        /// </summary>
        [XmlIgnore]
        public bool IsMusicPlayList
        {
            get
            {
                return (Type & LibraryObjectType.PlaylistItem) != 0;
            }
            set
            {
                if (value)
                    Type |= LibraryObjectType.PlaylistItem;
                else
                    Type &= ~LibraryObjectType.PlaylistItem;
            }
        }

        /// <summary>
        /// Reads the width from a resolution such as 1920x1080. The first x is at index 4, so the
        /// text before it, 1920, is parsed. Any parse failure, such as an x at the very start,
        /// yields 0.
        /// </summary>
        public int FrameSize
        {
            get
            {
                if (Resolution == null)
                    return 0;

                if (Resolution.Length > 0 && Resolution.Contains("x"))
                {
                    try
                    {
                        Match result = Regex.Match(Resolution, "x");
                        if (result.Success)
                        {
                            // Uses the field after the Resolution getter has run, so a lazily
                            // fetched value is already stored in it.
                            return int.Parse(resolution.Substring(0, result.Index));
                        }
                    }
                    catch
                    {

                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Reads the part after the first x. For 1920x1080 the index is 4, so Substring(5, 9 - 1 -
        /// 4) gives 1080. A trailing x leaves an empty string, which fails to parse and yields 0.
        /// </summary>
        public int FrameSize2
        {
            get
            {
                if (Resolution == null)
                    return 0;

                if (Resolution.Length > 0 && Resolution.Contains("x"))
                {
                    try
                    {
                        Match result = Regex.Match(Resolution, "x");
                        if (result.Success)
                        {
                            return int.Parse(resolution.Substring(result.Index + 1, Resolution.Length - 1 - result.Index));
                        }
                    }
                    catch
                    {

                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Track number for sorting; null, or text that int.Parse rejects such as 3/12, gives 0.
        /// </summary>
        public int SortTrackNumber
        {
            get
            {
                try
                {
                    if (TrackNumber == null)
                        return 0;
                    return int.Parse(TrackNumber);
                }
                catch
                {

                }
                return 0;
            }
        }
        /// <summary>
        /// True only when a server can be found, which may run the lazy lookup in Server, and an
        /// object is attached. A restored entry is false until FinishLoad succeeds.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (Server == null || InternalObject == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool Valid
        {
            get { return valid; }
            set { valid = value; }
        }

        /// <summary>
        /// Loads once on first read and caches the result; Refresh drops the cache so the next read
        /// asks the server again.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<LibraryContainer> Children
        {
            get
            {
                if (children == null)
                {
                    children = LoadChildren();
                }

                return children;
            }
        }


        /// <summary>
        /// Fills a restored entry with its metadata from the server. It returns at once when
        /// already loaded or when no server can be found, so it can be called repeatedly, and it
        /// swallows every failure.
        /// </summary>
        internal void FinishLoad()
        {
            if (loaded)
            {
                return;
            }
            // FindByUDN is used here, while the Server getter uses GetActiveByUDN. The field is set
            // directly, since the setter can't take the null of a device that isn't found.
            if (Server == null && manager != null)
            {
                server = manager.FindByUDN(UniqueDeviceName);
            }
            if (Server == null)
            {
                return;
            }

            ContentDirectoryClass cds = null;
            try
            {
                cds = GetContentDirectory(Server.InternalDevice);
                string result = string.Empty;
                uint numberReturned = 0u;
                uint totalMatches = 0u;
                uint updateId = 0u;
                try
                {
                    // Locks on the Server object, so this Browse never runs at the same time as
                    // any other code that locks on that server.
                    lock (Server)
                    {
                        // BrowseMetadata with filter * and a requested count of 1 asks for this
                        // entry's own full DIDL record, not its children.
                        cds.Browse(Id, "BrowseMetadata", "*", 0u, 1u, string.Empty, out result, out numberReturned, out totalMatches, out updateId);
                    }
                }
                catch (COMException)
                {
                    // A failed Browse leaves the result empty, so Init below throws and the entry
                    // is not marked loaded.
                }
                UPnPObjectCollectionClass objects = new UPnPObjectCollectionClass();
                // Stored before parsing, so Metadata holds the raw reply even when Init then
                // fails.
                Metadata = result;
                objects.Init(result);
                // Only the first parsed object is used. Attaching it runs the InternalObject
                // setter, which overwrites the copied fields with fresh values. If the reply
                // parses but holds no object, the entry is still marked loaded without one.
                foreach (IUPnPObject obj in objects)
                {
                    InternalObject = obj;
                    break;
                }
                // Reached only when nothing above threw, including a Size parse error raised from
                // the InternalObject setter. Otherwise the exception is dropped and a later call
                // tries again.
                loaded = true;
            }
            catch
            {
            }
            finally
            {
                // Released on every path, including failures.
                if (cds != null && Marshal.IsComObject(cds))
                    Marshal.ReleaseComObject(cds);
            }
        }

        /// <summary>
        /// Clears the old collection first, so views bound to it see it empty, then drops it so
        /// Children reloads on the next read.
        /// </summary>
        public void Refresh()
        {
            if (children != null)
                children.Clear();
            children = null;
        }

        private ObservableCollection<LibraryContainer> LoadChildren()
        {
            ObservableCollection<LibraryContainer> retVal = new ObservableCollection<LibraryContainer>();
            // Throws NullReferenceException when no server is resolved; every entry the server
            // returns is added to the new collection.
            Server.GetContainers(this).ForEach(delegate(LibraryContainer c)
            {
                retVal.Add(c);
            });
            return retVal;
        }

        /// <summary>
        /// Binds a new content directory client to the given device. One is created for each
        /// FinishLoad call, which releases it.
        /// </summary>
        private ContentDirectoryClass GetContentDirectory(IUPnPDevice device)
        {
            ContentDirectoryClass retVal = new ContentDirectoryClass();
            retVal.Init(device);
            return retVal;
        }

        /// <summary>
        /// Only the default constructor runs first, so manager, server and the COM object stay
        /// null. Values go through the property setters, so Size is parsed again and Lsize is
        /// restored; a non-numeric size makes deserialization throw. The keys must match those
        /// written by GetObjectData.
        /// </summary>
        protected LibraryContainer(SerializationInfo info, StreamingContext context)
            : this()
        {
            UniqueDeviceName = info.GetString("a");
            Id = info.GetString("b");
            refID = info.GetString("c");
            ParentID = info.GetString("d");
            Title = info.GetString("e");
            Album = info.GetString("f");
            Artist = info.GetString("g");
            Genre = info.GetString("h");
            Duration = info.GetString("i");
            Size = info.GetString("j");
            Date = info.GetString("k");
            // Type was written as a UInt32 and is cast back to the enum.
            Type = (LibraryObjectType)info.GetUInt32("l");
            LibraryPath = info.GetString("m");
            StoragePath = info.GetString("n");
            ArtUri = info.GetString("o");
            UniqueTag = info.GetString("p");
            SortTag = info.GetString("q");
            BitRate = info.GetString("r");
            ColorDepth = info.GetString("s");
            Author = info.GetString("t");
            Publisher = info.GetString("u");
            Description = info.GetString("v");
            Resolution = info.GetString("w");
            Contributor = info.GetString("x");
            Director = info.GetString("y");
            Producer = info.GetString("z");
            Region = info.GetString("0");
            Rating = info.GetString("1");
        }

        /// <summary>
        /// Values are read through the getters, so writing an entry can fill lazy fields: ArtUri
        /// may ask the server for a child's art or cache a placeholder, and Rating may become "0".
        /// Callers need the serialization formatter permission.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("a", UniqueDeviceName);
            info.AddValue("b", Id);
            info.AddValue("c", refID);
            info.AddValue("d", ParentID);
            info.AddValue("e", Title);
            info.AddValue("f", Album);
            info.AddValue("g", Artist);
            info.AddValue("h", Genre);
            info.AddValue("i", Duration);
            info.AddValue("j", Size);
            info.AddValue("k", Date);
            info.AddValue("l", Convert.ToUInt32(Type));
            info.AddValue("m", LibraryPath);
            info.AddValue("n", StoragePath);
            info.AddValue("o", ArtUri);
            info.AddValue("p", UniqueTag);
            info.AddValue("q", SortTag);
            info.AddValue("r", BitRate);
            info.AddValue("s", ColorDepth);
            info.AddValue("t", Author);
            info.AddValue("u", Publisher);
            info.AddValue("v", Description);
            info.AddValue("w", Resolution);
            info.AddValue("x", Contributor);
            info.AddValue("y", Director);
            info.AddValue("z", Producer);
            info.AddValue("0", Region);
            info.AddValue("1", Rating);
        }

        public void Dispose()
        {
            // Finalization is then suppressed, so the finalizer won't repeat the release.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so both paths release the COM object; once disposed
        /// is set, later calls do nothing.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (InternalObject != null && Marshal.IsComObject(InternalObject))
                    Marshal.ReleaseComObject(InternalObject);
                // Goes through the setter, which only stores null, so the copied metadata stays
                // readable after disposal.
                InternalObject = null;
                disposed = true;
            }
        }
    }
}
