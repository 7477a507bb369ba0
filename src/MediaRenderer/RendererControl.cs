/*
 * Drives one UPnP AV media renderer through the UPNPAVTOOLKITlib COM wrappers: the connection
 * manager, rendering control for mute and volume, and AV transport for play, pause, stop, seek and
 * state. Play, Pause, Stop and Resume first probe the device with a short TCP connect and
 * re-subscribe to events. They then initialise lazily and issue the transport call, reporting
 * failure as false. Connection state lives in connID, transportInstanceId, rendererInstanceId and
 * eventsAttached. A failed probe while subscribed, or a Stop, clears part of it, so a later action
 * prepares a new connection with the last used protocol. Evented changes arrive through the
 * IEventSink2 callbacks and are forwarded to the Renderer through Update.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;

using System.Xml.Linq;

using DMCStack.Common;
using DMCStack.Formats.DeviceSpecific;
using DMCStack.MediaServer;
using DMCStack.Utils;

using UPNPLib;

#endregion

namespace DMCStack.MediaRenderer
{
    /// <summary>
    /// The purpose of the rendererControl class is to handle all generic functionality that DMR devices might have in common 
    /// (which works for the DMR devices we had access to)	
    /// Client implementations may choose to subclass this & override methods which are specific to their renderers
    /// Use the renderer's ResolutionSelector property of type IResolutionSelector to control the resolution
    /// </summary>
    internal class RendererControl : IDisposable, UPNPAVTOOLKITlib.IEventSink2
    {
        #region Private Field Members

        private ILog Logger;
        /// <summary>
        /// Set by Dispose. Init does nothing once it is true, and GetStateFromRenderer then skips
        /// the device query.
        /// </summary>
        private bool disposed;
        private Renderer renderer;
        /// <summary>
        /// True only after connectionManager.Init succeeded, and cleared by Dispose. Most actions
        /// call Init when it is false and give up if it stays false.
        /// </summary>
        private bool isInit;
        /// <summary>
        /// Compared by reference in Play to decide between resuming and restarting.
        /// </summary>
        private PlayListItem currentItem;
        /// <summary>
        /// Upper-cased transport state from the last GetTransportInfo, or "STOPPED" when the read
        /// failed or no transport instance exists. It is null until the first read.
        /// </summary>
        private string currentState;
        /// <summary>
        /// Last CurrentTransportActions string read directly from the device; callers test it with
        /// Contains.
        /// </summary>
        private string currentActions;
        /// <summary>
        /// Duration of the resolution chosen in Play. It stands in when the device reports a zero
        /// track duration.
        /// </summary>
        private TimeSpan currentTrackDuration;
        /// <summary>
        /// -1 means no connection has been prepared. PrepareForConnection fills all three ids
        /// through ref, and they are cast to uint for the transport and rendering calls.
        /// </summary>
        private int transportInstanceId = -1;
        private int rendererInstanceId = -1;
        private int connID = -1;
        private UPNPAVTOOLKITlib.AVConnectionManagerClass connectionManager = new UPNPAVTOOLKITlib.AVConnectionManagerClass();
        private UPNPAVTOOLKITlib.RenderingControlClass rendererClass = new UPNPAVTOOLKITlib.RenderingControlClass();
        /// <summary>
        /// True while this object is subscribed through Advise on both rendering control and
        /// transport. It keeps Advise and Unadvise from being repeated.
        /// </summary>
        private bool eventsAttached;
        /// <summary>
        /// Protocol of the resolution last chosen by Play; it is null before the first Play. Pause,
        /// Stop and ReattachEvents reuse it when a connection must be prepared again.
        /// </summary>
        private string lastProtocol;
        /// <summary>
        /// Wrapper around the AV transport COM object. Init and ReattachEvents replace it, and
        /// Dispose and a failed probe while subscribed set it to null.
        /// </summary>
        private TransportHelper transport;
        
        /// <summary>
        /// Evented TransportState and CurrentTransportActions values go through these sinks, whose
        /// PropertyChanged handlers forward them to the renderer. Other evented variables go
        /// straight to Update.
        /// </summary>
        private ModeratedPropertySink<string> transportActions = new ModeratedPropertySink<string>(1000);
        private ModeratedPropertySink<string> transportState = new ModeratedPropertySink<string>(1000);
        /// <summary>
        /// Set true by GetStateFromRenderer before each probe and false by any failed probe. It is
        /// read only in the no-connection branch of GetStateFromRenderer.
        /// </summary>
        private bool _verifyDeviceAccessibleNetwork;
        /// <summary>
        /// Raised only around the GetCurrentState call in GetCurrentTrackPosition, so only failed
        /// state reads made there count toward reporting removal.
        /// </summary>
        private bool _bnetworkErr;
        /// <summary>
        /// Count of consecutive qualifying state reads made without a connection. It starts at 1
        /// and returns to 1 on any read with a prepared transport.
        /// </summary>
        private int _networkErr = 1;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the control for the given renderer
        /// </summary>
        /// <param name="renderer"></param>
        public RendererControl(Renderer renderer)
        {
            this.Logger = FileLogger.Instance;
            
            this.renderer = renderer;
            transport = new TransportHelper(new UPNPAVTOOLKITlib.AVTransportClass());        
           
            // The sinks are seeded before the handlers are attached, so these empty initial values
            // are not forwarded to the renderer.
            transportActions.SetValue(string.Empty);
            transportState.SetValue(string.Empty);
            this.transportActions.PropertyChanged += new PropertyChangedEventHandler(this.transportActions_PropertyChanged);
            this.transportState.PropertyChanged += new PropertyChangedEventHandler(this.transportState_PropertyChanged);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Refreshes currentState from the device and accepts only states in which nothing is
        /// playing or paused; an empty state also counts as playable.
        /// </summary>
        private bool CanPlay
        {
            get
            {
                if (!this.isInit)
                    return false;
                if (null == this.currentItem)
                    return false;
                GetStateFromRenderer();
                if (string.IsNullOrEmpty(this.currentState))
                    return true;
                else if (this.currentState.Equals("IDLE"))
                    return true;
                else if (this.currentState.Equals("NO_MEDIA_PRESENT"))
                    return true;
                else if (this.currentState.Equals("STOPPED"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// True for any refreshed state other than IDLE and STOPPED, including PAUSED_PLAYBACK and
        /// TRANSITIONING. Play uses it to stop the current media before setting a new URI.
        /// </summary>
        private bool CanStop
        {
            get
            {
                if (!this.isInit)
                    return false;
                if (null == this.currentItem)
                    return false;
                GetStateFromRenderer();
                if (this.currentState.Equals("IDLE"))
                    return false;
                else if (this.currentState.Equals("STOPPED"))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Refreshes currentState but does not inspect it, so any initialised control with an item
        /// reports true.
        /// </summary>
        private bool CanPause
        {
            get
            {
                if (!this.isInit)
                    return false;
                if (null == this.currentItem)
                    return false;
                GetStateFromRenderer();
                return true;
            }
        }

        /// <summary>
        /// Requires a paused transport and a Play entry in the device's current actions. Without a
        /// prepared transport instance it is false.
        /// </summary>
        private bool CanResume
        {
            get
            {
                if (!this.isInit)
                    return false;
                if (null == this.currentItem)
                    return false;
                GetStateFromRenderer();
                if (this.transportInstanceId != -1)
                {
                    // The actions are read live rather than taken from the evented value, so the
                    // check reflects the device at this moment.
                    transport.GetCurrentTransportActions((uint)this.transportInstanceId, ref this.currentActions);
                    if (currentState.Equals("PAUSED_PLAYBACK") && currentActions.Contains("Play"))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Setting this directly bypasses Play, so a following Play with the same object may resume
        /// instead of restarting.
        /// </summary>
        public PlayListItem CurrentItem
        {
            get { return this.currentItem; }
            set { this.currentItem = value; }
        }

        #endregion
         
        #region Public Methods
        
        internal PlayState GetCurrentState()
        {
            try
            {
                // The probe runs first so that a dead connection tears down the subscription
                // before the state is read; anything it throws is ignored.
                VerifyDeviceAccessible();
            }
            catch
            {
            }

            GetStateFromRenderer();
            // Without a prepared transport, GetStateFromRenderer yields STOPPED, so a lost
            // connection reads as Stopped. IDLE, an empty string and any other state map to
            // UnKnown.
            switch (this.currentState)
            {
                case "PLAYING":
                    return PlayState.Play;
                case "PAUSED_PLAYBACK":
                    return PlayState.Pause;
                case "STOPPED":
                    return PlayState.Stopped;
                case "TRANSITIONING":
                    return PlayState.Transitioning;
                case "NO_MEDIA_PRESENT":
                    return PlayState.NoMediaPresent;
                default:               
                    break;
            }
            return PlayState.UnKnown;
        }

        public PlayListItemPosition GetCurrentTrackPosition(PlayListItem item)
        {
            /* 
             * Note that a DMR may not return track duration or media duration if it has not yet received 
             * the information. DMC should take care in this situation 
             * (e.g. not allow the user to navigate until the track duration is known).
             */
            uint track = 0;
            int relCount = 0;
            int absCount = 0;
            string metadata = String.Empty;
            string trackDuration = String.Empty;
            string relTime = String.Empty;
            string absTime = String.Empty;
            string trackUri = String.Empty;

            // Initialises lazily against the item's server, and a failed Init gives a zero
            // position.
            if (!this.isInit)
                Init(this.renderer, item.LibraryContainer.Server);
            if (!this.isInit)
                return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
            try
            {
                VerifyDeviceAccessible();
                this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
                // The flag lets repeated failed state reads during position polling lead to the
                // renderer being reported as removed.
                _bnetworkErr = true;
                PlayState state = this.GetCurrentState();
                _bnetworkErr = false;
                // Position is queried only while playing or paused; every other state falls
                // through to a zero position.
                if (state == PlayState.Play || state == PlayState.Pause)
                {
                    transport.GetPositionInfo((uint)this.transportInstanceId, ref track, ref trackDuration, ref metadata,
                                              ref trackUri, ref relTime, ref absTime, ref relCount, ref absCount);
                    // "00:03:25" parses to 205 s. If the device reports zero, the duration chosen
                    // at Play time is used instead.
                    TimeSpan duration = TimeSpan.Parse(trackDuration);
                    if (duration.TotalSeconds == 0)
                        duration = currentTrackDuration;
                    // relTime is parsed the same way. A malformed time string throws
                    // FormatException, a SystemException, which is logged and gives a zero
                    // position.
                    return new PlayListItemPosition(duration, TimeSpan.Parse(relTime));
                }
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.OFF, e);
            }
            return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
        }

        /// <summary>
        /// Checks reachability by opening a TCP connection to the host and port of the device
        /// description URL, waiting up to one second. A timeout or any other exception lands in the
        /// catch, which does not rethrow.
        /// </summary>
        private void VerifyDeviceAccessible()
        {
            System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient();

            try
            {
                IUPnPDeviceDocumentAccess idda = (UPNPLib.IUPnPDeviceDocumentAccess)this.renderer.InternalDevice;

                Uri devAccessURL = new Uri(idda.GetDocumentURL());

                IAsyncResult ar = tc.BeginConnect(devAccessURL.Host, devAccessURL.Port, null, null);

                 // The exception thrown here is caught just below, so its only effect is to send a
                 // timeout into the teardown path.
                 if ((ar.AsyncWaitHandle.WaitOne(1000) == false) || (ar.IsCompleted == false))
                {
                    this.VerifyDeviceAccessibleNetwork = false;
                     Logger.Log(LogLevel.OFF, "VerifyDeviceAccessible error StandardError.Network");
                    throw new StandardErrorException(StandardError.Play);
                }
                // A refused connection completes at once; EndConnect throws for it.
                tc.EndConnect(ar);

            }
            catch (Exception)
            {
                // Teardown runs only while subscribed; with events detached, the ids and wrappers
                // stay as they are.
                if (eventsAttached == true)
                {
                    rendererClass.Unadvise(this.rendererInstanceId, this);
                    transport.Unadvise(this.transportInstanceId, this);
                    eventsAttached = false;
                    // Nulling the wrappers and resetting connID makes ReattachEvents rebuild them
                    // and prepare a new connection on the next action.
                    transport = null;
                    connectionManager = null;
                    connID = -1;
                    transportInstanceId = -1;                    
                }
                this.VerifyDeviceAccessibleNetwork = false;
                Logger.Log(LogLevel.OFF, "VerifyDeviceAccessible error StandardError.Network");
            }
            finally
            {
                tc.Close();
            }
        }

        private bool VerifyDeviceAccessibleNetwork
        {
            get { return _verifyDeviceAccessibleNetwork; }
            set { _verifyDeviceAccessibleNetwork = value; }
        }

        /// <summary>
        /// With a prepared transport, it probes and reads the transport state, and any failure
        /// leaves STOPPED. Without one, it sets STOPPED and, during position polling, counts failed
        /// probes toward reporting removal.
        /// </summary>
        private void GetStateFromRenderer()
        {
            if (this.isInit && this.transportInstanceId != -1)
            {
                if (!this.disposed)
                {
                    string state = string.Empty, status = string.Empty, speed = string.Empty;
                    try
                    {
                        // Reset before the probe so that only a failure in this probe marks the
                        // network as down.
                        VerifyDeviceAccessibleNetwork = true;
                        VerifyDeviceAccessible();
                        // The upper-casing below lets CanPlay, CanStop, CanResume and
                        // GetCurrentState compare against upper-case names whatever case the
                        // device uses.
                        transport.GetTransportInfo((uint)this.transportInstanceId, ref state, ref status, ref speed);

                        // fix case
                        this.currentState = state.ToUpperInvariant();
                    }
                    catch (StandardErrorException e)
                    {
                        Logger.Log(LogLevel.OFF, "GetStateFromRenderer error", e);
                        this.currentState = "STOPPED";
                    }
                    catch (SystemException e)
                    {
                        // Also reached when the probe above dropped the transport, because the
                        // call then hits a null reference. The state still becomes STOPPED.
                        VerifyDeviceAccessible();
                        Logger.Log(LogLevel.OFF, "GetStateFromRenderer error2", e);
                        this.currentState = "STOPPED";
                    }
                }
                // Any read with a prepared transport resets the count, so only consecutive
                // no-connection reads reach removal.
                _networkErr = 1;
            }
            else
             {
                                Logger.Log(LogLevel.OFF, "GetStateFromRenderer STOPPED");
                this.currentState = "STOPPED";
                // Starting from 1, the first two qualifying reads raise the count to 2 and then 3.
                // The third sees 3 > 2, reports removal, and resets both the count and the flag.
                if (_bnetworkErr && !VerifyDeviceAccessibleNetwork)
                {
                    if (_networkErr > 2)
                    {
                            Logger.Log(LogLevel.OFF, "GetStateFromRenderer - ReportRemoval : " + this.renderer.Name);
                            _networkErr = 1;
                            _bnetworkErr = false;
                            this.renderer.ReportRemoval();
                    }
                    else
                        _networkErr++;
                }
            }
        }

        /// <summary>
        /// Returns true only if the call on the Master channel did not throw. A failed call and an
        /// uninitialised control both give false.
        /// </summary>
        public bool SetMute(bool fMute)
        {
            if (this.isInit)
            {
                try
                {
                    this.rendererClass.SetMute((uint)this.rendererInstanceId, "Master", fMute);
                    return true;
                }
                catch
                {
                }
            }
            else
                return false;
            return false;
        }

        /// <summary>
        /// Declared bool?, but every path returns a value: false stands for unmuted, a failed call
        /// and missing Init alike.
        /// </summary>
        public bool? GetMute()
        {
            if (this.isInit)
            {
                try
                {
                    bool fMute = false;
                    this.rendererClass.GetMute((uint)this.rendererInstanceId, "Master", ref fMute);
                    return fMute;
                }
                catch
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// The cast truncates, so 42.9 is sent as 42.
        /// </summary>
        public bool SetVolume(double volume)
        {
            if (this.isInit)
            {
                try
                {
                    ushort val = 0;
                    this.rendererClass.SetVolume((uint)this.rendererInstanceId, "Master", (ushort)volume);
                    this.rendererClass.GetVolume((uint)this.rendererInstanceId, "Master", ref val);
                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "SetVolume error ", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Master volume as read, or -1 when uninitialised or the call failed, so
        /// failure is distinguishable from zero volume.
        /// </summary>
        public double GetVolume()
        {
            if (this.isInit)
            {
                try
                {
                    ushort val = 0;
                    this.rendererClass.GetVolume((uint)this.rendererInstanceId, "Master", ref val);
                    return val;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.CRITICAL, "GetVolume error.", e); 
                }
            }
            return -1d;
        }

        /// <summary>
        /// Returns only the sink half of the connection manager's protocol info, the formats the
        /// renderer can receive. Exceptions are not caught here.
        /// </summary>
        internal string GetProtocolSinkInfo()
        {
            string sourceInfo = string.Empty;
            string sinkInfo = string.Empty;
            this.connectionManager.GetProtocolInfo(ref sourceInfo, ref sinkInfo);
            return sinkInfo;
        }

        /// <summary>
        /// Probes and re-subscribes, then initialises lazily. It resumes the same paused item, or
        /// else chooses a resolution, prepares a connection if none exists, and subscribes. It then
        /// stops current media, sets the URI with metadata browsed from the server, and plays.
        /// </summary>
        public bool Play(PlayListItem item)
        {
            try
            {
                VerifyDeviceAccessible();
                this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }
            if (!this.isInit)
                Init(this.renderer, item.LibraryContainer.Server);
            if (!this.isInit)
                return false;
            try
            {
                // Only the very same item object resumes from pause; any other item restarts
                // playback.
                if (this.CanResume && item == this.currentItem)
                {
                    return this.Resume(item);
                }
                // The item becomes current before playback succeeds, so a later failure still
                // leaves it as currentItem.
                this.currentItem = item;
                Resolution best = this.renderer.ResolutionSelector.GetBestResolution(this.renderer, item);
                try
                {
                    // The protocol is saved first so that Pause, Stop and ReattachEvents can
                    // prepare a connection with it later. A null resolution throws here and ends
                    // as a failed Play.
                    this.lastProtocol = best.Protocol;
                    // An existing connection is reused. A new one is prepared only after Stop or a
                    // failed probe reset connID, and it fills all three ids.
                    if (this.connID < 0)
                    {
                        this.connectionManager.PrepareForConnection(best.Protocol, string.Empty, 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                    }
                    if (!this.eventsAttached)
                    {
                        this.rendererClass.Advise(this.rendererInstanceId, this);
                        transport.Advise(this.transportInstanceId, this);
                        this.eventsAttached = true;
                    }
                    try
                    {
                        // Current media is stopped before the new URI is set; a failing Stop is
                        // only logged and Play carries on.
                        if (this.CanStop)
                        {
                            transport.Stop((uint)this.transportInstanceId);
                        }
                    }
                    catch (SystemException exc)
                    {
                        Logger.Log(LogLevel.OFF, "Play error", exc);
                    }

                    string Result = string.Empty;
                    UPNPAVTOOLKITlib.ContentDirectoryClass contentDirectory = new UPNPAVTOOLKITlib.ContentDirectoryClass();
                    contentDirectory.Init(item.LibraryContainer.Server.InternalDevice);
                    Result = item.LibraryContainer.Metadata;
                    uint numberReturned = 0;
                    uint totalMatches = 0;
                    uint updateId = 0;
                    try
                    {
                        // BrowseMetadata on the container id with start 0 and count 1 fetches its
                        // description. Any failure leaves the metadata empty.
                        contentDirectory.Browse(item.LibraryContainer.Id, "BrowseMetadata", "*", 0, 1, string.Empty, out Result, out numberReturned, out totalMatches, out updateId);
                    }
                    catch
                    {
                        Result = string.Empty;
                    }

                    try { 
                    // Loopback references in the metadata are rewritten to the renderer's
                    // interface address so the device can reach the server. If this call throws,
                    // it is retried once with empty metadata, and a second failure goes to the
                    // outer catch.
                    transport.SetAVTransportURI(
                        (uint) this.transportInstanceId,
                        Helper.UrlCleanup(best.Url).ToString(),
                        Result.Replace("//127.0.0.1" , "//" + this.renderer.NetworkInterfaceAddress.ToString()));
                    }
                    catch
                    {
                        Logger.Log(LogLevel.OFF, "SetAVTransportURI {0}", Helper.UrlCleanup(best.Url));
                        transport.SetAVTransportURI(
                        (uint)this.transportInstanceId,
                        Helper.UrlCleanup(best.Url).ToString(),
                        string.Empty);
                   }
                   
                    this.currentTrackDuration = best.Duration;
                    // Speed "1" is normal playback. True means the request did not throw, not that
                    // the device is actually playing.
                    transport.Play((uint)this.transportInstanceId, "1");
                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.OFF, "Play error", e);
                }
            }
            catch (SystemException)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Pauses whatever is on the transport; the item only drives probing, re-subscription and
        /// Init. If no transport instance exists, a connection is prepared with lastProtocol first.
        /// </summary>
        public bool Pause(PlayListItem item)
        {
            try
            {
                VerifyDeviceAccessible();
                this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }
            if (!this.isInit)
                Init(this.renderer, item.LibraryContainer.Server);
            if (!this.isInit)
                return false;
            if (this.CanPause)
            {
                try
                {
                    if (transportInstanceId == -1) connectionManager.PrepareForConnection(lastProtocol, string.Empty, 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                    transport.Pause((uint)this.transportInstanceId);
                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.OFF, "Pause error", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the transport and then, if subscribed, unsubscribes and resets connID. The next
        /// Play therefore prepares a fresh connection, and the next probe-driven reattach
        /// subscribes again.
        /// </summary>
        public bool Stop(PlayListItem item)
        {
            try
            {
                VerifyDeviceAccessible();
                this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }
            if (!this.isInit)
                Init(this.renderer, item.LibraryContainer.Server);
            if (!this.isInit)
                return false;

            try
            {
                if (transportInstanceId == -1) connectionManager.PrepareForConnection(lastProtocol, string.Empty, 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                transport.Stop((uint)this.transportInstanceId);
                if (this.eventsAttached == true)
                {

                    // transportInstanceId is left as is, so calls made before the next Play still
                    // address the old instance.
                    this.connID = -1;
                    this.rendererClass.Unadvise(this.rendererInstanceId, this);
                    transport.Unadvise(this.transportInstanceId, this);
                    this.eventsAttached = false;
                }

                return true;
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.OFF, "Stop", e);
            }
            return false;     
        }

        /// <summary>
        /// Unlike Play, Init runs before the probe here. Playback continues with speed 1 only when
        /// CanResume holds.
        /// </summary>
        public bool Resume(PlayListItem item)
        {
            if (!this.isInit)
                Init(this.renderer, item.LibraryContainer.Server);
            if (!this.isInit)
                return false;
            try
            {
                VerifyDeviceAccessible();
                this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
            }
            catch
            {
                return false;
            }
            if (this.CanResume)
            {
                try
                {
                    // Called for its probe, re-subscription and state refresh before Play is sent.
                    GetCurrentTrackPosition(item);
                    transport.Play((uint)this.transportInstanceId, "1");
                    return true;
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.OFF, "Resume error", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Seeks only when initialised, when the media reports a non-zero duration, while playing,
        /// when the device lists Seek, and when the target is before the track duration. The target
        /// goes as REL_TIME hh:mm:ss, so 1 min 5.7 s becomes "00:01:05".
        /// </summary>
        public bool Seek(PlayListItem item, TimeSpan position)
        {
            if (this.isInit)
            {
                try
                {
                    VerifyDeviceAccessible();
                    this.ReattachEvents(this.renderer, item.LibraryContainer.Server);
                }
                catch
                {
                    return false;
                }
                try
                {
                    uint nrTracks = 0;
                    string mediaDuration, currentURI, currentURIMetaData, nextURI, nextURIMetaData, playMedium, recordMedium, writeStatus;

                    mediaDuration = currentURI = currentURIMetaData = nextURI = nextURIMetaData = playMedium = recordMedium = writeStatus = string.Empty;

                    transport.GetMediaInfo((uint)this.transportInstanceId, ref nrTracks, ref mediaDuration, ref currentURI, ref currentURIMetaData, ref nextURI,
                                            ref nextURIMetaData, ref playMedium, ref recordMedium, ref writeStatus);

                    // A zero media duration blocks seeking. An unparsable duration throws and is
                    // logged as a seek error.
                    if (TimeSpan.Parse(mediaDuration).TotalSeconds == 0)
                        return false;

                    PlayState state = this.GetCurrentState();

                    if (state == PlayState.Play)
                    {
                        string transQueue = string.Empty;
                        int z = 1; // avoid device errors - just force 1 access,...  to lessen ammount of errors
                        // With z starting at 1 the body runs once, so the 500 ms sleep happens
                        // only when Seek is missing, and the actions are rechecked below without a
                        // new read.
                        while (z-- > 0)
                        {
                            transport.GetCurrentTransportActions((uint)this.transportInstanceId, ref transQueue);
                            if (transQueue.Contains("Seek") )
                                break;
                            System.Threading.Thread.Sleep(500);
                        }
                        if (transQueue.Contains("Seek"))
                        {
                            PlayListItemPosition curPosition = GetCurrentTrackPosition(item);
                            // This duration comes from the position query, which falls back to the
                            // Play-time duration when the device reports zero.
                            if (position < curPosition.Duration)
                            {
                                transport.Seek((uint)this.transportInstanceId, "REL_TIME", String.Format("{0:D2}:{1:D2}:{2:D2}", position.Hours, position.Minutes, position.Seconds));
                                return true;
                            }
                        }
                    }
                }
                catch (SystemException e)
                {
                    Logger.Log(LogLevel.OFF, "Seek error", e);
                }
            }
            return false;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Builds fresh COM wrappers and binds the connection manager to the renderer and server
        /// devices together with the transport and rendering control. isInit is set only if that
        /// binding succeeds.
        /// </summary>
        private void Init(Renderer renderer, Server server)
        {
            try
            {
                if (!this.disposed)
                {
                    this.connectionManager = new UPNPAVTOOLKITlib.AVConnectionManagerClass();
                    this.rendererClass = new UPNPAVTOOLKITlib.RenderingControlClass();
                    UPNPAVTOOLKITlib.AVTransportClass transport = new UPNPAVTOOLKITlib.AVTransportClass();
                    this.transport = new TransportHelper(transport);

                    this.connectionManager.Init(renderer.InternalDevice,
                                                server.InternalDevice,
                                                transport,
                                                this.rendererClass);

                    this.isInit = true;
                }
            }
            catch (SystemException e)
            {
                Logger.Log(LogLevel.OFF, "Init error: ", e);
                // On failure all three objects are released and nulled, and isInit stays false, so
                // the calling action reports failure.
                if (this.transport != null && Marshal.IsComObject(this.transport.Transport))
                    Marshal.ReleaseComObject(this.transport.Transport);
                if (this.rendererClass != null && Marshal.IsComObject(this.rendererClass))
                    Marshal.ReleaseComObject(this.rendererClass);
                if (this.connectionManager != null && Marshal.IsComObject(this.connectionManager))
                    Marshal.ReleaseComObject(this.connectionManager);
                this.transport = null;
                this.rendererClass = null;
                this.connectionManager = null;
                return;
            }
        }

        /// <summary>
        /// Re-subscribes when initialised but not subscribed. With no connection, it first rebuilds
        /// the wrappers if a probe dropped them and prepares a connection with lastProtocol. It
        /// then advises both services and pushes the current state and actions to the renderer.
        /// </summary>
        private void ReattachEvents(Renderer renderer, Server server)
        {
            Logger.Log(LogLevel.DEBUG, "ReattachEvents");
            if (false == this.eventsAttached && this.isInit)
            {
                if (this.connID < 0)
                {
                    if (this.connectionManager == null)
                    {
                        this.connectionManager = new UPNPAVTOOLKITlib.AVConnectionManagerClass();
                        this.rendererClass = new UPNPAVTOOLKITlib.RenderingControlClass();
                        UPNPAVTOOLKITlib.AVTransportClass transport = new UPNPAVTOOLKITlib.AVTransportClass();
                        this.transport = new TransportHelper(transport);
                        try
                        {
                            this.connectionManager.Init(renderer.InternalDevice,
                                                        server.InternalDevice,
                                                        transport,
                                                        this.rendererClass);
                        }
                        catch
                        {
                            // connectionManager is nulled again and eventsAttached stays false, so
                            // the next call retries the rebuild.
                            this.connectionManager = null;
                            return;
                        }
                    }

                    // Exceptions from here on reach the caller, which treats them as a failed
                    // action.
                    this.connectionManager.PrepareForConnection(lastProtocol, string.Empty, 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                }
                this.rendererClass.Advise(this.rendererInstanceId, this);
                transport.Advise(this.transportInstanceId, this);
                //if have old state for renderer - update				
                GetStateFromRenderer();
                this.renderer.Update("TransportState", currentState);
                transport.GetCurrentTransportActions((uint)this.transportInstanceId, ref this.currentActions);
                this.renderer.Update("CurrentTransportActions", this.currentActions);
                // Set last, so a failure in any step above leaves it false and the whole
                // reattachment is tried again next time.
                this.eventsAttached = true;
            }
        }

        /// <summary>
        /// Removes metadata for resolutions that the renderer doesn't explicitly declare support for
        /// </summary>
        private static void SanitizeMetadata(ref string Result, IList<Resolution> allowedResolutions)
        {
            try
            {
                // Drops the item's refID attribute and removes each res element whose protocolInfo
                // does not exactly equal an allowed Protocol. Any parse error, missing item or res
                // without protocolInfo ends in the empty catch.
                XDocument doc = XDocument.Parse(Result);

                XmlNamespaceManager namespaceMan = new XmlNamespaceManager(new NameTable());
                namespaceMan.AddNamespace("def", @"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");

                XNamespace ns = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";

                XElement item = doc.Root.Element(ns + "item");

                if (item.Attribute("refID") != null)
                {
                    item.Attribute("refID").Remove();
                }

                // Matches are copied to a list first, because removing elements while the XPath
                // query is being enumerated would disturb the enumeration.
                List<XElement> resList = new List<XElement>();

                foreach (XElement res in doc.XPathSelectElements("/def:DIDL-Lite/def:item/def:res", namespaceMan))
                {
                    resList.Add(res);
                }

                foreach (XElement res in resList)
                {
                    bool allow = false;
                    foreach (Resolution reso in allowedResolutions)
                    {
                        if (reso.Protocol == res.Attribute("protocolInfo").Value)
                        {
                            allow = true;
                            break;
                        }
                    }
                    if (!allow) res.Remove();
                }

                // Result is written only after all removals, so a failure part way through leaves
                // the caller's string as it was.
                Result = doc.ToString(SaveOptions.None);
            }
            catch { }
        }

        #endregion

        #region Cleanup
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the three COM objects once and marks the control disposed. Afterwards isInit is
        /// false and Init refuses to run, so Play, Pause, Stop, Resume and Seek report failure.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if(this.transport != null && Marshal.IsComObject(this.transport.Transport)) Marshal.ReleaseComObject(this.transport.Transport);
                if(this.rendererClass != null && Marshal.IsComObject(this.rendererClass)) Marshal.ReleaseComObject(this.rendererClass);
                if(this.connectionManager != null && Marshal.IsComObject(this.connectionManager)) Marshal.ReleaseComObject(this.connectionManager);
                this.transport = null;
                this.rendererClass = null;
                this.connectionManager = null;
                this.disposed = true;
                this.isInit = false;
            }
        }
        #endregion

        #region DestructorSection

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~RendererControl()
        {
            Dispose(false);
        }

        #endregion

        #region UPNP Event Handler
        /// <summary>
        /// The three IEventSink2 callbacks reduce every event to a name and value string pair for
        /// StateChanged.
        /// </summary>
        public void OnStateChangedLong(string pszStateVariableName, int nValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0} - {1}", pszStateVariableName, nValue));
            this.StateChanged(pszStateVariableName, nValue.ToString());
        }

        /// <summary>
        /// The channel is logged but otherwise ignored, so per-channel values of one variable look
        /// alike to StateChanged.
        /// </summary>
        public void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0}({1}) - {2}", pszStateVariableName, pszChannel, nValue));
            this.StateChanged(pszStateVariableName, nValue.ToString());
        }

        public void OnStateChangedString(string pszStateVariableName, string pszValue)
        {
            Logger.Log(LogLevel.DEBUG, String.Format("OnStateChanged {0} - {1}", pszStateVariableName, pszValue));
            this.StateChanged(pszStateVariableName, pszValue);
        }

        /// <summary>
        /// Forwards the sink's current value rather than anything taken from the event arguments.
        /// </summary>
        private void transportState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.renderer.Update("TransportState", this.transportState.Value);
        }

        private void transportActions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.renderer.Update("CurrentTransportActions", this.transportActions.Value);
        }

        /// <summary>
        /// Routes evented variables by case-insensitive name. TransportState and
        /// CurrentTransportActions go through the sinks, while TransportStatus, Mute and Volume go
        /// straight to the renderer. Any other name is dropped, as is everything once the renderer
        /// is null.
        /// </summary>
        private void StateChanged(string message, string value)
        {
            if (null != this.renderer)
            {
                if (message.Equals("TransportState", StringComparison.OrdinalIgnoreCase))
                {
                    this.transportState.SetValue(value);
                    return;
                }
                else if (message.Equals("TransportStatus", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log(LogLevel.DEBUG, String.Format("StateChanged", this.transportState.Value));
                    this.renderer.Update("TransportStatus", value);
                }
                else if (message.Equals("CurrentTransportActions", StringComparison.OrdinalIgnoreCase))
                {
                    this.transportActions.SetValue(value);
                    return;
                }
                else if (message.Equals("Mute", StringComparison.OrdinalIgnoreCase))
                    this.renderer.Update("Mute", value);
                else if (message.Equals("Volume", StringComparison.OrdinalIgnoreCase))
                    this.renderer.Update("Volume", value);
            }
        }
        #endregion
    }
}
