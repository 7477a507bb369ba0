/*
 * Wraps a LibraryContainer as a bindable playlist entry, raising PropertyChanged for display
 * values such as list index, colors, font weight, status and timer text so a bound UI can refresh.
 * Validity and the timer or duration text are read from the container on each access.
 * AllSupportedResolutions first calls FinishLoad on the container, then reads resource entries by
 * rising index from the container's InternalObject until one cannot be built. CurrentPosition,
 * ServerAvailable and ItemErrorType are stored without raising PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System;
using DMCStack.Utils;


namespace DMCStack.Common
{
    public class PlayListItem : INotifyPropertyChanged
    {
        public enum ErrorType 
        {
            None,
            ServerNotFound,
            FormatNotSupported
        }
        
        public bool ServerAvailable{get; set;}
        /// <summary>
        /// Read from the container on every access, not cached.
        /// </summary>
        public bool IsValid
        {
            get { return libraryContainer.IsValid; }
        }

        private LibraryContainer libraryContainer;
        public LibraryContainer LibraryContainer
        {
            get
            {
                return libraryContainer;
            }
        }

        private int _listIndex;
        public int ListIndex
        {
            get { return _listIndex; }
            set { _listIndex = value; OnPropertyChanged("ListIndex"); }
        }

        /// <summary>
        /// Both constructor arguments start at TimeSpan.MinValue until a position is assigned.
        /// </summary>
        PlayListItemPosition currentPosition = new PlayListItemPosition(TimeSpan.MinValue, TimeSpan.MinValue);

        public PlayListItemPosition CurrentPosition
        {
            get { return currentPosition; }
            set { currentPosition = value; }
        }

        Color _errorFileColor = (Color)ColorConverter.ConvertFromString("#FF042271");
        public Color ErrorFileColor
        {
            get { return _errorFileColor; }
            set
            {
                _errorFileColor = value;
                OnPropertyChanged("ErrorFileColor");
            }
        }

        Color _mouseOverColor = Colors.White;
        public Color MouseOverColor
        {
            get { return _mouseOverColor; }
            set
            {
                _mouseOverColor = value;
                OnPropertyChanged("MouseOverColor");
            }
        }

        FontWeight _playItemFontWeight = FontWeights.Normal;
        public FontWeight PlayItemFontWeight
        {

            get { return _playItemFontWeight; }
            set
            {
                _playItemFontWeight = value;
                OnPropertyChanged("PlayItemFontWeight");
            }
        }

        string _itemStatus = string.Empty;
        public string ItemStatus
        {
            get { return _itemStatus; }
            set
            {
                _itemStatus = value;
                OnPropertyChanged("ItemStatus");
            }
        }


        /// <summary>
        /// Set once per instance from the slide-show timeout setting, so later changes to that
        /// setting do not reach existing items. A timeout of 5 seconds formats as "0:00:05.000".
        /// </summary>
        string _playPhoToTimer = TimeSpan.FromSeconds(UserSettings.Instance.SlideShowTimeout).ToString(@"h\:mm\:ss\.fff");

        public string PlayPhoToTimer
        {
            // Photo items show the stored slide-show text; every other item shows the container's
            // Duration, so the setter changes what only photos display, though it always raises
            // the notification.
            get
            {
                if (this.LibraryContainer.IsPhotoItem)
                {
                    return _playPhoToTimer;
                }
                else
                {
                    return libraryContainer.Duration;
                }
            }
            set
            {
                _playPhoToTimer = value;
                OnPropertyChanged("PlayPhoToTimer");
            }
        }

        ErrorType _errorType = ErrorType.None;
        public ErrorType ItemErrorType
        {
            get { return _errorType; }
            // Raises no change notification, unlike most other setters here.
            set
            {
                _errorType = value;
            }
        }

        public PlayListItem(LibraryContainer libraryContainer, int listIndex)
        {
            this.libraryContainer = libraryContainer;
            // Goes through the property, so PropertyChanged fires, but no handler can be attached
            // yet during construction.
            ListIndex = listIndex;
        }

        void FinishLoad()
        {
            // Guarded so a null container is skipped here.
            if (libraryContainer != null)
                libraryContainer.FinishLoad();
        }

        /// <summary>
        /// Resources are read for index 0, 1, 2 and so on; the first index that yields null ends
        /// the loop. If entries 0 and 1 build but 2 has an empty url, two resolutions are returned,
        /// and any entries after 2 are never read. If index 0 fails the list is empty.
        /// </summary>
        public List<Resolution> AllSupportedResolutions()
        {
            FinishLoad();

            List<Resolution> resolutions = new List<Resolution>();

            int index = 0;
            while (true)
            {
                var res = this.CreateResolution(index);

                if (res == null) break;

                resolutions.Add(res);

                ++index;
            }

            return resolutions;
        }

        /// <summary>
        /// Returns null when the url is empty, is not an absolute URI that Uri accepts, when a
        /// two-part size is not numeric, or when any property read throws.
        /// </summary>
        private Resolution CreateResolution(int index)
        {
            try
            {
                string protocol = libraryContainer.InternalObject.GetPropertyString("res@protocolInfo", index);
                string url = libraryContainer.InternalObject.GetPropertyString("res", index);
                Resolution res = new Resolution();
                try
                {
                    if (String.IsNullOrEmpty(url))
                    {
                        return null;
                    }

                    res.Url = new Uri(url);
                }
                catch { return null; }

                string size = libraryContainer.InternalObject.GetPropertyString("res@resolution", index);
                // "1920x1080" gives Size 1920 by 1080; "1920" or an empty value leaves Size unset;
                // "axb" makes the whole resolution null.
                if (!string.IsNullOrEmpty(size))
                {
                    var sizex = size.Split('x');
                    if (sizex.Length == 2)
                    {
                        try
                        {
                            res.Size = new System.Drawing.Size(int.Parse(sizex[0]), int.Parse(sizex[1]));
                        }
                        catch { return null; }
                    }
                }
                res.Protocol = protocol;
                res.Duration = libraryContainer.InternalObject.GetPropertyTimeSpan("res@duration", index);
                res.Bitrate = libraryContainer.InternalObject.GetPropertyLong("res@bitrate", index);

                return res;
            }
            catch { return null; }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call if the last handler unsubscribes on another thread.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
