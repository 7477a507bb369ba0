using System.Collections.Generic;
using DMCStack.Common;
using DMCStack.MediaRenderer;



//Sonos ZonePlayer is a complete hifi system, just like UPnP AV Music Renderers which supports asynchronous play.
//Just using two resources, one is lpcm, and the second is mp3
namespace DMCStack.Formats.DeviceSpecific
{
    [DeviceShimAttribute]
    class SonosZonePlayer : DeviceShim
    {
        /// <summary>
        /// LPCM wins over MP3 wherever each sits in the list. Returns null when neither profile
        /// appears in any protocol string.
        /// </summary>
        protected override Resolution GetPreferredResolution(List<Resolution> selected)
        {
            foreach (var resolution in selected)
            {
                if (resolution.Protocol.Contains("DLNA.ORG_PN=LPCM"))
                {
                    return resolution;
                }
            }

            foreach (var resolution in selected)
            {
                if (resolution.Protocol.Contains("DLNA.ORG_PN=MP3"))
                {
                    return resolution;
                }
            }

            return null;
        }

        protected override bool VerifyDevice(Renderer renderer)
        {
            // This is a case-sensitive substring match on the model name.
            return (renderer.ModelName.Contains("Sonos ZonePlayer"));
        }
    }
}
