// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): the AVTransport:1 proxy. Actions call the
// renderer's service over SOAP; properties read the state variable from the renderer.
namespace UPNPAVTOOLKITlib
{
    using System.Collections.Generic;

    public interface IUPnPService_AVTransport1
    {
        string AVTransportURI { get; }
        string AVTransportURIMetaData { get; }
        uint A_ARG_TYPE_InstanceID { get; }
        string A_ARG_TYPE_SeekMode { get; }
        string A_ARG_TYPE_SeekTarget { get; }
        int AbsoluteCounterPosition { get; }
        string AbsoluteTimePosition { get; }
        string CurrentMediaDuration { get; }
        string CurrentPlayMode { get; }
        string CurrentRecordQualityMode { get; }
        uint CurrentTrack { get; }
        string CurrentTrackDuration { get; }
        string CurrentTrackMetaData { get; }
        string CurrentTrackURI { get; }
        string CurrentTransportActions { get; }
        string LastChange { get; }
        string NextAVTransportURI { get; }
        string NextAVTransportURIMetaData { get; }
        uint NumberOfTracks { get; }
        string PlaybackStorageMedium { get; }
        string PossiblePlaybackStorageMedia { get; }
        string PossibleRecordQualityModes { get; }
        string PossibleRecordStorageMedia { get; }
        string RecordMediumWriteStatus { get; }
        string RecordStorageMedium { get; }
        int RelativeCounterPosition { get; }
        string RelativeTimePosition { get; }
        string TransportPlaySpeed { get; }
        string TransportState { get; }
        string TransportStatus { get; }

        void GetCurrentTransportActions(uint InstanceID, ref string pActions);
        void GetDeviceCapabilities(uint InstanceID, ref string pPlayMedia, ref string pRecMedia, ref string pRecQualityModes);
        void GetMediaInfo(uint InstanceID, ref uint pNrTracks, ref string pMediaDuration, ref string pCurrentURI, ref string pCurrentURIMetaData, ref string pNextURI, ref string pNextURIMetaData, ref string pPlayMedium, ref string pRecordMedium, ref string pWriteStatus);
        void GetPositionInfo(uint InstanceID, ref uint pTrack, ref string pTrackDuration, ref string pTrackMetaData, ref string pTrackURI, ref string pRelTime, ref string pAbsTime, ref int pRelCount, ref int pAbsCount);
        void GetTransportInfo(uint InstanceID, ref string pCurrentTransportState, ref string pCurrentTransportStatus, ref string pCurrentSpeed);
        void GetTransportSettings(uint InstanceID, ref string pPlayMode, ref string pRecQualityMode);
        void Next(uint InstanceID);
        void Pause(uint InstanceID);
        void Play(uint InstanceID, string Speed);
        void Previous(uint InstanceID);
        void Record(uint InstanceID);
        void Seek(uint InstanceID, string Unit, string Target);
        void SetAVTransportURI(uint InstanceID, string CurrentURI, string CurrentURIMetaData);
        void SetNextAVTransportURI(uint InstanceID, string NextURI, string NextURIMetaData);
        void SetPlayMode(uint InstanceID, string NewPlayMode);
        void SetRecordQualityMode(uint InstanceID, string NewRecordQualityMode);
        void Stop(uint InstanceID);
    }

    public interface AVTransport : IUPnPService_AVTransport1
    {
        void Advise(int InstanceID, IEventSink2 pSubscriber);
        void Unadvise(int InstanceID, IEventSink2 pSubscriber);
        void Advise(IUPnPEventSink pesSubscriber);
        void Unadvise(IUPnPEventSink pesSubscriber);
    }

    public class AVTransportClass : EventedService, AVTransport
    {
        internal override string ServiceType
        {
            get { return "urn:schemas-upnp-org:service:AVTransport:1"; }
        }

        public string AVTransportURI
        {
            get { return this.Query("AVTransportURI"); }
        }

        public string AVTransportURIMetaData
        {
            get { return this.Query("AVTransportURIMetaData"); }
        }

        public uint A_ARG_TYPE_InstanceID
        {
            get { return SoapService.ToUInt(this.Query("A_ARG_TYPE_InstanceID")); }
        }

        public string A_ARG_TYPE_SeekMode
        {
            get { return this.Query("A_ARG_TYPE_SeekMode"); }
        }

        public string A_ARG_TYPE_SeekTarget
        {
            get { return this.Query("A_ARG_TYPE_SeekTarget"); }
        }

        public int AbsoluteCounterPosition
        {
            get { return SoapService.ToInt(this.Query("AbsoluteCounterPosition")); }
        }

        public string AbsoluteTimePosition
        {
            get { return this.Query("AbsoluteTimePosition"); }
        }

        public string CurrentMediaDuration
        {
            get { return this.Query("CurrentMediaDuration"); }
        }

        public string CurrentPlayMode
        {
            get { return this.Query("CurrentPlayMode"); }
        }

        public string CurrentRecordQualityMode
        {
            get { return this.Query("CurrentRecordQualityMode"); }
        }

        public uint CurrentTrack
        {
            get { return SoapService.ToUInt(this.Query("CurrentTrack")); }
        }

        public string CurrentTrackDuration
        {
            get { return this.Query("CurrentTrackDuration"); }
        }

        public string CurrentTrackMetaData
        {
            get { return this.Query("CurrentTrackMetaData"); }
        }

        public string CurrentTrackURI
        {
            get { return this.Query("CurrentTrackURI"); }
        }

        public string CurrentTransportActions
        {
            get { return this.Query("CurrentTransportActions"); }
        }

        public string LastChange
        {
            get { return this.Query("LastChange"); }
        }

        public string NextAVTransportURI
        {
            get { return this.Query("NextAVTransportURI"); }
        }

        public string NextAVTransportURIMetaData
        {
            get { return this.Query("NextAVTransportURIMetaData"); }
        }

        public uint NumberOfTracks
        {
            get { return SoapService.ToUInt(this.Query("NumberOfTracks")); }
        }

        public string PlaybackStorageMedium
        {
            get { return this.Query("PlaybackStorageMedium"); }
        }

        public string PossiblePlaybackStorageMedia
        {
            get { return this.Query("PossiblePlaybackStorageMedia"); }
        }

        public string PossibleRecordQualityModes
        {
            get { return this.Query("PossibleRecordQualityModes"); }
        }

        public string PossibleRecordStorageMedia
        {
            get { return this.Query("PossibleRecordStorageMedia"); }
        }

        public string RecordMediumWriteStatus
        {
            get { return this.Query("RecordMediumWriteStatus"); }
        }

        public string RecordStorageMedium
        {
            get { return this.Query("RecordStorageMedium"); }
        }

        public int RelativeCounterPosition
        {
            get { return SoapService.ToInt(this.Query("RelativeCounterPosition")); }
        }

        public string RelativeTimePosition
        {
            get { return this.Query("RelativeTimePosition"); }
        }

        public string TransportPlaySpeed
        {
            get { return this.Query("TransportPlaySpeed"); }
        }

        public string TransportState
        {
            get { return this.Query("TransportState"); }
        }

        public string TransportStatus
        {
            get { return this.Query("TransportStatus"); }
        }

        public void GetCurrentTransportActions(uint InstanceID, ref string pActions)
        {
            var outArgs = this.Invoke("GetCurrentTransportActions", "InstanceID", InstanceID);
            pActions = SoapService.Out(outArgs, "Actions");
        }

        public void GetDeviceCapabilities(uint InstanceID, ref string pPlayMedia, ref string pRecMedia, ref string pRecQualityModes)
        {
            var outArgs = this.Invoke("GetDeviceCapabilities", "InstanceID", InstanceID);
            pPlayMedia = SoapService.Out(outArgs, "PlayMedia");
            pRecMedia = SoapService.Out(outArgs, "RecMedia");
            pRecQualityModes = SoapService.Out(outArgs, "RecQualityModes");
        }

        public void GetMediaInfo(uint InstanceID, ref uint pNrTracks, ref string pMediaDuration, ref string pCurrentURI, ref string pCurrentURIMetaData, ref string pNextURI, ref string pNextURIMetaData, ref string pPlayMedium, ref string pRecordMedium, ref string pWriteStatus)
        {
            var outArgs = this.Invoke("GetMediaInfo", "InstanceID", InstanceID);
            pNrTracks = SoapService.ToUInt(SoapService.Out(outArgs, "NrTracks"));
            pMediaDuration = SoapService.Out(outArgs, "MediaDuration");
            pCurrentURI = SoapService.Out(outArgs, "CurrentURI");
            pCurrentURIMetaData = SoapService.Out(outArgs, "CurrentURIMetaData");
            pNextURI = SoapService.Out(outArgs, "NextURI");
            pNextURIMetaData = SoapService.Out(outArgs, "NextURIMetaData");
            pPlayMedium = SoapService.Out(outArgs, "PlayMedium");
            pRecordMedium = SoapService.Out(outArgs, "RecordMedium");
            pWriteStatus = SoapService.Out(outArgs, "WriteStatus");
        }

        public void GetPositionInfo(uint InstanceID, ref uint pTrack, ref string pTrackDuration, ref string pTrackMetaData, ref string pTrackURI, ref string pRelTime, ref string pAbsTime, ref int pRelCount, ref int pAbsCount)
        {
            var outArgs = this.Invoke("GetPositionInfo", "InstanceID", InstanceID);
            pTrack = SoapService.ToUInt(SoapService.Out(outArgs, "Track"));
            pTrackDuration = SoapService.Out(outArgs, "TrackDuration");
            pTrackMetaData = SoapService.Out(outArgs, "TrackMetaData");
            pTrackURI = SoapService.Out(outArgs, "TrackURI");
            pRelTime = SoapService.Out(outArgs, "RelTime");
            pAbsTime = SoapService.Out(outArgs, "AbsTime");
            pRelCount = SoapService.ToInt(SoapService.Out(outArgs, "RelCount"));
            pAbsCount = SoapService.ToInt(SoapService.Out(outArgs, "AbsCount"));
        }

        public void GetTransportInfo(uint InstanceID, ref string pCurrentTransportState, ref string pCurrentTransportStatus, ref string pCurrentSpeed)
        {
            var outArgs = this.Invoke("GetTransportInfo", "InstanceID", InstanceID);
            pCurrentTransportState = SoapService.Out(outArgs, "CurrentTransportState");
            pCurrentTransportStatus = SoapService.Out(outArgs, "CurrentTransportStatus");
            pCurrentSpeed = SoapService.Out(outArgs, "CurrentSpeed");
        }

        public void GetTransportSettings(uint InstanceID, ref string pPlayMode, ref string pRecQualityMode)
        {
            var outArgs = this.Invoke("GetTransportSettings", "InstanceID", InstanceID);
            pPlayMode = SoapService.Out(outArgs, "PlayMode");
            pRecQualityMode = SoapService.Out(outArgs, "RecQualityMode");
        }

        public void Next(uint InstanceID)
        {
            this.Invoke("Next", "InstanceID", InstanceID);
        }

        public void Pause(uint InstanceID)
        {
            this.Invoke("Pause", "InstanceID", InstanceID);
        }

        public void Play(uint InstanceID, string Speed)
        {
            this.Invoke("Play", "InstanceID", InstanceID, "Speed", Speed);
        }

        public void Previous(uint InstanceID)
        {
            this.Invoke("Previous", "InstanceID", InstanceID);
        }

        public void Record(uint InstanceID)
        {
            this.Invoke("Record", "InstanceID", InstanceID);
        }

        public void Seek(uint InstanceID, string Unit, string Target)
        {
            this.Invoke("Seek", "InstanceID", InstanceID, "Unit", Unit, "Target", Target);
        }

        public void SetAVTransportURI(uint InstanceID, string CurrentURI, string CurrentURIMetaData)
        {
            this.Invoke("SetAVTransportURI", "InstanceID", InstanceID, "CurrentURI", CurrentURI, "CurrentURIMetaData", CurrentURIMetaData);
        }

        public void SetNextAVTransportURI(uint InstanceID, string NextURI, string NextURIMetaData)
        {
            this.Invoke("SetNextAVTransportURI", "InstanceID", InstanceID, "NextURI", NextURI, "NextURIMetaData", NextURIMetaData);
        }

        public void SetPlayMode(uint InstanceID, string NewPlayMode)
        {
            this.Invoke("SetPlayMode", "InstanceID", InstanceID, "NewPlayMode", NewPlayMode);
        }

        public void SetRecordQualityMode(uint InstanceID, string NewRecordQualityMode)
        {
            this.Invoke("SetRecordQualityMode", "InstanceID", InstanceID, "NewRecordQualityMode", NewRecordQualityMode);
        }

        public void Stop(uint InstanceID)
        {
            this.Invoke("Stop", "InstanceID", InstanceID);
        }

        private string Query(string variable)
        {
            return SoapService.Required(this.Service).QueryStateVariable(variable);
        }

        private Dictionary<string, string> Invoke(string action, params object[] inArgs)
        {
            return SoapService.Required(this.Service).Invoke(action, inArgs);
        }
    }
}
