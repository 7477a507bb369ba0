/*
 * Wraps an AVTransportClass and exposes the UPnP AVTransport service members by forwarding each
 * call and property read to it, writing many of them to the file logger at DEBUG level. Action
 * methods with ref parameters call the wrapped transport first and log afterwards, so the log
 * shows the values the device filled in, while Advise and Unadvise log before forwarding. Property
 * getters either log their name and then read, or read silently. Every log line goes through
 * LogAction, which stamps the local time and concatenates the arguments.
 */
namespace DMCStack.MediaRenderer
{
    using System;
    using System.Text;
    using System.Xml.Schema;
    using UPNPAVTOOLKITlib;
    using DMCStack.Utils;

    /// <summary>
    /// One set of members serves callers through either implemented interface, and all of them
    /// reach the same wrapped transport.
    /// </summary>
    internal class TransportHelper : AVTransport, IUPnPService_AVTransport1
    {
        /// <summary>
        /// Set only by the constructor, and every member dereferences it, so a null transport fails
        /// with a NullReferenceException on first use rather than at construction.
        /// </summary>
        private AVTransportClass _transport;
        /// <summary>
        /// Taken from FileLogger.Instance at construction and used only by LogAction.
        /// </summary>
        private ILog logger;


        /// <summary>
        /// Hands out the wrapped object itself, so calls made through it bypass the logging in this
        /// class.
        /// </summary>
        public AVTransportClass Transport
        {
            get
            {
                return _transport;
            }
        }


        /// <summary>
        /// Static auto-property, so a single value is shared by all instances.
        /// </summary>
        public static bool LoggingOn
        {
            set;
            get;
        }


        public TransportHelper(AVTransportClass transport)
        {
            _transport = transport;
            logger = FileLogger.Instance;
        }

        /// <summary>
        /// Logs the instance id and subscriber before forwarding, so the entry is written even if
        /// the wrapped Advise then throws.
        /// </summary>
        public void Advise(int InstanceID, IEventSink2 pSubscriber)
        {
            LogAction("Advise", InstanceID, pSubscriber);
            _transport.Advise(InstanceID, pSubscriber);
        }

        public void Unadvise(int InstanceID, IEventSink2 pSubscriber)
        {
            LogAction("Unadvise", InstanceID, pSubscriber);
            _transport.Unadvise(InstanceID, pSubscriber);

        }

        /// <summary>
        /// This overload without an instance id logs only the action name, not the subscriber.
        /// </summary>
        public void Advise(IUPnPEventSink pesSubscriber)
        {
            LogAction("Advise");
            _transport.Advise(pesSubscriber);
        }

        public void Unadvise(IUPnPEventSink pesSubscriber)
        {
            LogAction("Unadvise");
            _transport.Unadvise(pesSubscriber);
        }

        #region Properties
        
        /// <summary>
        /// This getter and the other logging getters write an entry on every read, so a caller
        /// polling them produces one DEBUG line per read.
        /// </summary>
        public string AVTransportURI
        {
            get
            {
                LogAction("AVTransportURI");
                return _transport.AVTransportURI;
            }
        }

        public string AVTransportURIMetaData
        {
            get
            {
                LogAction("AVTransportURIMetaData");
                return _transport.AVTransportURIMetaData;
            }
        }

        public uint A_ARG_TYPE_InstanceID
        {
            get
            {
                LogAction("A_ARG_TYPE_InstanceID");
                return _transport.A_ARG_TYPE_InstanceID;
            }
        }

        public string A_ARG_TYPE_SeekMode
        {
            get
            {
                LogAction("A_ARG_TYPE_SeekMode");
                return _transport.A_ARG_TYPE_SeekMode;
            }
        }

        public string A_ARG_TYPE_SeekTarget
        {
            get
            {
                LogAction("A_ARG_TYPE_SeekTarget");
                return _transport.A_ARG_TYPE_SeekTarget;
            }
        }

        /// <summary>
        /// Read without logging, like the other position, media, play-mode and storage getters that
        /// have no LogAction call.
        /// </summary>
        public int AbsoluteCounterPosition
        {
            get
            {
                return _transport.AbsoluteCounterPosition;
            }
        }

        public string AbsoluteTimePosition
        {
            get
            {
                return _transport.AbsoluteTimePosition;
            }
        }

        public string CurrentMediaDuration
        {
            get
            {
                return _transport.CurrentMediaDuration;
            }
        }

        public string CurrentPlayMode
        {
            get
            {
                return _transport.CurrentPlayMode;
            }
        }

        public string CurrentRecordQualityMode
        {
            get
            {
                return _transport.CurrentRecordQualityMode;
            }
        }

        public uint CurrentTrack
        {
            get
            {
                return _transport.CurrentTrack;
            }
        }

        public string CurrentTrackDuration
        {
            get
            {
                return _transport.CurrentTrackDuration;
            }
        }

        public string CurrentTrackMetaData
        {
            get
            {
                return _transport.CurrentTrackMetaData;
            }
        }

        public string CurrentTrackURI
        {
            get
            {
                return _transport.CurrentTrackURI;
            }
        }

        public string CurrentTransportActions
        {
            get
            {
                return _transport.CurrentTransportActions;
            }
        }

        /// <summary>
        /// Calls first and logs afterwards, so the logged pActions is the value returned by the
        /// device; if the call throws, nothing is logged.
        /// </summary>
        public void GetCurrentTransportActions(uint InstanceID, ref string pActions)
        {
            _transport.GetCurrentTransportActions(InstanceID, ref pActions);
            LogAction("GetCurrentTransportActions", InstanceID, pActions);
        }

        /// <summary>
        /// The log entry lists the three returned capability strings without the InstanceID.
        /// </summary>
        public void GetDeviceCapabilities(uint InstanceID, ref string pPlayMedia, ref string pRecMedia, ref string pRecQualityModes)
        {
            _transport.GetDeviceCapabilities(InstanceID, ref pPlayMedia, ref pRecMedia, ref pRecQualityModes);
            LogAction("GetDeviceCapabilities", pPlayMedia, pRecMedia, pRecQualityModes);
        }

        /// <summary>
        /// All nine ref values come back from the wrapped call and are logged after it, in
        /// parameter order.
        /// </summary>
        public void GetMediaInfo(uint InstanceID, ref uint pNrTracks, ref string pMediaDuration, ref string pCurrentURI, ref string pCurrentURIMetaData, ref string pNextURI, ref string pNextURIMetaData, ref string pPlayMedium, ref string pRecordMedium, ref string pWriteStatus)
        {
            _transport.GetMediaInfo(InstanceID, ref pNrTracks, ref pMediaDuration, ref pCurrentURI, ref pCurrentURIMetaData, ref pNextURI, ref pNextURIMetaData, ref pPlayMedium, ref pRecordMedium, ref pWriteStatus);
            LogAction("GetMediaInfo", InstanceID, pNrTracks, pMediaDuration, pCurrentURI, pCurrentURIMetaData, pNextURI, pNextURIMetaData, pPlayMedium, pRecordMedium, pWriteStatus);
        }

        public void GetPositionInfo(uint InstanceID, ref uint pTrack, ref string pTrackDuration, ref string pTrackMetaData, ref string pTrackURI, ref string pRelTime, ref string pAbsTime, ref int pRelCount, ref int pAbsCount)
        {
            _transport.GetPositionInfo(InstanceID, ref pTrack, ref pTrackDuration, ref pTrackMetaData, ref pTrackURI, ref pRelTime, ref pAbsTime, ref pRelCount, ref pAbsCount);
            LogAction("GetPositionInfo", InstanceID, pTrack, pTrackDuration, pTrackMetaData, pTrackURI, pRelTime, pAbsTime, pRelCount, pAbsCount);
        }

        public void GetTransportInfo(uint InstanceID, ref string pCurrentTransportState, ref string pCurrentTransportStatus, ref string pCurrentSpeed)
        {
            _transport.GetTransportInfo(InstanceID, ref pCurrentTransportState, ref pCurrentTransportStatus, ref pCurrentSpeed);
            LogAction("GetTransportInfo", InstanceID, pCurrentTransportState, pCurrentTransportStatus, pCurrentSpeed);
        }

        public void GetTransportSettings(uint InstanceID, ref string pPlayMode, ref string pRecQualityMode)
        {
            _transport.GetTransportSettings(InstanceID, ref pPlayMode, ref pRecQualityMode);
            LogAction("GetTransportSettings", InstanceID, pPlayMode, pRecQualityMode);
        }

        public string LastChange
        {
            get
            {
                LogAction("LastChange");
                return _transport.LastChange;
            }
        }

        public void Next(uint InstanceID)
        {
            _transport.Next(InstanceID);
            LogAction("Next", InstanceID);
        }

        public string NextAVTransportURI
        {
            get
            {
                LogAction("NextAVTransportURI");
                return _transport.NextAVTransportURI;
            }
        }

        public string NextAVTransportURIMetaData
        {
            get
            {
                LogAction("NextAVTransportURIMetaData");
                return _transport.NextAVTransportURIMetaData;
            }
        }

        public uint NumberOfTracks
        {
            get
            {
                LogAction("NumberOfTracks");
                return _transport.NumberOfTracks;
            }
        }

        public void Pause(uint InstanceID)
        {
            _transport.Pause(InstanceID);
            LogAction("Pause", InstanceID);
        }

        /// <summary>
        /// Speed is passed through unchanged; no parsing or range check happens here.
        /// </summary>
        public void Play(uint InstanceID, string Speed)
        {
            _transport.Play(InstanceID, Speed);
            LogAction("Play", InstanceID, Speed);
        }

        public string PlaybackStorageMedium
        {
            get
            {
                return _transport.PlaybackStorageMedium;
            }
        }

        public string PossiblePlaybackStorageMedia
        {
            get
            {
                return _transport.PossiblePlaybackStorageMedia;
            }
        }

        public string PossibleRecordQualityModes
        {
            get
            {
                return _transport.PossibleRecordQualityModes;
            }
        }

        public string PossibleRecordStorageMedia
        {
            get
            {
                return _transport.PossibleRecordStorageMedia;
            }
        }

        public void Previous(uint InstanceID)
        {
            _transport.Previous(InstanceID);
            LogAction("Previous", InstanceID);
        }

        /// <summary>
        /// Forwards without writing a log entry; SetNextAVTransportURI and SetRecordQualityMode
        /// below do the same.
        /// </summary>
        public void Record(uint InstanceID)
        {
            _transport.Record(InstanceID);
        }

        public string RecordMediumWriteStatus
        {
            get
            {
                return _transport.RecordMediumWriteStatus;
            }
        }

        public string RecordStorageMedium
        {
            get
            {
                return _transport.RecordStorageMedium;
            }
        }

        public int RelativeCounterPosition
        {
            get
            {
                return _transport.RelativeCounterPosition;
            }
        }

        public string RelativeTimePosition
        {
            get
            {
                return _transport.RelativeTimePosition;
            }
        }

        /// <summary>
        /// Unit and Target reach the device exactly as given, with no parsing or validation in this
        /// class.
        /// </summary>
        public void Seek(uint InstanceID, string Unit, string Target)
        {
            _transport.Seek(InstanceID, Unit, Target);
            LogAction("Seek", InstanceID, Unit, Target);
        }

        /// <summary>
        /// Both the URI and its metadata string are logged in full after the call succeeds, so
        /// large metadata produces long log lines.
        /// </summary>
        public void SetAVTransportURI(uint InstanceID, string CurrentURI, string CurrentURIMetaData)
        {
            _transport.SetAVTransportURI(InstanceID, CurrentURI, CurrentURIMetaData);
            LogAction("SetAVTransportURI", InstanceID, CurrentURI, CurrentURIMetaData);
        }

        public void SetNextAVTransportURI(uint InstanceID, string NextURI, string NextURIMetaData)
        {
            _transport.SetNextAVTransportURI(InstanceID, NextURI, NextURIMetaData);
        }

        public void SetPlayMode(uint InstanceID, string NewPlayMode)
        {
            _transport.SetPlayMode(InstanceID, NewPlayMode);
            LogAction("SetPlayMode", InstanceID, NewPlayMode);
        }

        public void SetRecordQualityMode(uint InstanceID, string NewRecordQualityMode)
        {
            _transport.SetRecordQualityMode(InstanceID, NewRecordQualityMode);
        }

        public void Stop(uint InstanceID)
        {
            _transport.Stop(InstanceID);
            LogAction("Stop", InstanceID);
        }

        public string TransportPlaySpeed
        {
            get
            {
                return _transport.TransportPlaySpeed;
            }
        }

        /// <summary>
        /// TransportState and TransportStatus log their names on each read, unlike
        /// TransportPlaySpeed above.
        /// </summary>
        public string TransportState
        {
            get
            {
                LogAction("TransportState");
                return _transport.TransportState;
            }
        }

        public string TransportStatus
        {
            get
            {
                LogAction("TransportStatus");
                return _transport.TransportStatus;
            }
        }
        #endregion

        /// <summary>
        /// Builds "(time,actionargs)": DateTime.Now formatted by the current culture, a comma, the
        /// action name, then each argument's string form appended with no separator. For example
        /// LogAction("Play", 0u, "1") yields "(&lt;time&gt;,Play01)", and GetMediaInfo with
        /// InstanceID 0, one track and duration "0:03:00" starts "...,GetMediaInfo010:03:00". The
        /// finished text is passed as the {0} value of "Action: {0}".
        /// </summary>
        private void LogAction(string action, params object[] args)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("(");
            // A call with no extra arguments gets an empty params array, so only the time and name
            // are written.
            builder.Append(DateTime.Now + "," + action);
            // A null argument, such as a null out-value, is logged as empty text.
            foreach (Object arg in args)
            {
                builder.Append(arg);
            }
            builder.Append(")");
            logger.Log(LogLevel.DEBUG, "Action: {0}", builder.ToString());
        }
    }
}
