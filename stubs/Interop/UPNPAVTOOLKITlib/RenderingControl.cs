// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): the renderer's ConnectionManager:1 and
// RenderingControl:1 proxies, which call the renderer's actions over SOAP.
namespace UPNPAVTOOLKITlib
{
    public class AVConnectionManagerClass
    {
        private const string ServiceType = "urn:schemas-upnp-org:service:ConnectionManager:1";

        private SoapService service;

        /// <summary>
        /// Binds this proxy, the transport and the rendering control to the renderer's services.
        /// The server needs no connection of its own for an HTTP stream, so nothing is bound to it.
        /// </summary>
        public void Init(IUPnPDevice pRenderer, IUPnPDevice pServer, AVTransportClass pTransport, RenderingControlClass pRenderingControl)
        {
            this.service = SoapService.Bind(pRenderer, ServiceType);
            pTransport.Bind(pRenderer);
            pRenderingControl.Bind(pRenderer);
        }

        /// <summary>
        /// A renderer without this optional action gets the default connection 0 with instances 0.
        /// </summary>
        public void PrepareForConnection(string RemoteProtocolInfo, string PeerConnectionManager, int PeerConnectionID, string Direction, ref int ConnectionID, ref int AVTransportID, ref int RcsID)
        {
            try
            {
                var outArgs = SoapService.Required(this.service).Invoke(
                    "PrepareForConnection", "RemoteProtocolInfo", RemoteProtocolInfo, "PeerConnectionManager", PeerConnectionManager,
                    "PeerConnectionID", PeerConnectionID, "Direction", Direction);
                ConnectionID = SoapService.ToInt(SoapService.Out(outArgs, "ConnectionID"));
                AVTransportID = SoapService.ToInt(SoapService.Out(outArgs, "AVTransportID"));
                RcsID = SoapService.ToInt(SoapService.Out(outArgs, "RcsID"));
            }
            catch (UPnPActionException e)
            {
                if (e.UPnPError != 401)
                {
                    throw;
                }
                ConnectionID = 0;
                AVTransportID = 0;
                RcsID = 0;
            }
        }

        public void GetProtocolInfo(ref string pSource, ref string pSink)
        {
            var outArgs = SoapService.Required(this.service).Invoke("GetProtocolInfo");
            pSource = SoapService.Out(outArgs, "Source");
            pSink = SoapService.Out(outArgs, "Sink");
        }
    }

    public class RenderingControlClass : EventedService
    {
        internal override string ServiceType
        {
            get { return "urn:schemas-upnp-org:service:RenderingControl:1"; }
        }

        public void SetMute(uint InstanceID, string Channel, bool DesiredMute)
        {
            SoapService.Required(this.Service).Invoke("SetMute", "InstanceID", InstanceID, "Channel", Channel, "DesiredMute", DesiredMute);
        }

        public void GetMute(uint InstanceID, string Channel, ref bool pCurrentMute)
        {
            string mute = SoapService.Out(SoapService.Required(this.Service).Invoke("GetMute", "InstanceID", InstanceID, "Channel", Channel), "CurrentMute").Trim();
            pCurrentMute = mute == "1" || mute.Equals("true", System.StringComparison.OrdinalIgnoreCase) || mute.Equals("yes", System.StringComparison.OrdinalIgnoreCase);
        }

        public void SetVolume(uint InstanceID, string Channel, ushort DesiredVolume)
        {
            SoapService.Required(this.Service).Invoke("SetVolume", "InstanceID", InstanceID, "Channel", Channel, "DesiredVolume", DesiredVolume);
        }

        public void GetVolume(uint InstanceID, string Channel, ref ushort pCurrentVolume)
        {
            pCurrentVolume = (ushort)SoapService.ToUInt(SoapService.Out(SoapService.Required(this.Service).Invoke("GetVolume", "InstanceID", InstanceID, "Channel", Channel), "CurrentVolume"));
        }
    }
}
