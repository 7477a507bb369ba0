/*
 * Shim found by DeviceShim through its attribute; it claims a renderer whose model name contains
 * the checked text and whose model number is exactly "1.0".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DMCStack.Common;
using DMCStack.MediaRenderer;

namespace DMCStack.Formats.DeviceSpecific
{
    [DeviceShimAttribute]
    class SamsungTvDmr : DeviceShim
    {
        /// <summary>
        /// Makes three full passes over the list, one per profile in priority order, so a later
        /// entry with the first profile beats an earlier one with the second. Returns null when
        /// nothing matches, and DeviceShim passes that on unchanged.
        /// </summary>
        protected override Resolution GetPreferredResolution(List<Resolution> selected)
        {
            foreach (Resolution r in selected)
            {
                if (r.Protocol.Contains("DLNA.ORG_PN=MPEG_PS_NTSC"))
                {
                    return r;
                }
            }
            foreach (Resolution r in selected)
            {
                if (r.Protocol.Contains("DLNA.ORG_PN=LPCM"))
                {
                    return r;
                }
            }
            foreach (Resolution r in selected)
            {
                if (r.Protocol.Contains("DLNA.ORG_PN=MP3"))
                {
                    return r;
                }
            }
            return null;
        }

        protected override bool VerifyDevice(Renderer renderer)
        {
            return renderer.ModelName.Contains("Samsung DTV DMR") && renderer.ModelNumber == "1.0";
        }
    }
}
