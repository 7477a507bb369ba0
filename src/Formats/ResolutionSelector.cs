using DMCStack.Common;
using System.Collections.Generic;
using System;
using DMCStack.MediaRenderer;
using DMCStack.Formats.DeviceSpecific;
using DMCStack.Utils;
namespace DMCStack.Formats
{
    /// <summary>
    /// Chooses which of an item's resources to stream by matching them against a renderer's
    /// protocol sink info.
    /// </summary>
    public class ResolutionSelector : IResolutionSelector
    {
        private ILog logger = FileLogger.Instance;

        /// <summary>
        /// Probes a given PlayListItem to extract its native/source resolution
        /// </summary>
        /// <param name="item">A given PlayListItem from where Native Resolution is to be extracted</param>
        /// <returns>A Resolution object for the given item</returns>
        public Resolution GetNativeResolution(PlayListItem item)
        {
            Resolution nativeResolution = null;

            List<Resolution> resolutions = item.AllSupportedResolutions();
            foreach (Resolution res in resolutions)
            {
                // Resources marked CI=1 are converted, so the first one without the mark is taken
                // as native. Returns null if every resource is converted or none exist.
                if (!res.Protocol.Contains("CI=1")) // CI = 1 is converted. There should be only ONE with CI = 0!
                {
                    nativeResolution = res;
                    break;
                }
            }

            return nativeResolution;
        }

        /// <summary>
        /// Selects a Resolution for a given item, based on a given renderer
        /// </summary>
        /// <param name="renderer">Device playing the item (indirect)</param>
        /// <param name="item">An item to obtain Resolution for</param>
        /// <returns>The preferred Resolution for the given item, working with a given renderer</returns>
        public Resolution GetBestResolution(Renderer renderer, PlayListItem item)
        {
            List<Resolution> resolutions = item.AllSupportedResolutions();

            logger.Log(LogLevel.DEBUG, "ProtoSinkInfo {0}", renderer.ProtocolSinkInfo);
            for (int i = 0; i < resolutions.Count; i++)
                logger.Log(LogLevel.DEBUG, "AvailableResolutions {0},{1} \n", i, resolutions[i]);

            ProtocolHelper protoHelper = new ProtocolHelper(renderer.ProtocolSinkInfo, item);
            List<Resolution> matches = protoHelper.GetPossibleMatches(resolutions);
            // With no protocol match, a renderer whose description mentions Windows Media Player
            // is still offered every resource and the item is flagged "[ ! ]". Any other renderer
            // gets FormatNotSupported.
            if (matches.Count == 0)
            {

                if (renderer.Description.Contains("Windows Media Player"))
                {
                    if (resolutions.Count != 0)
                    {
                        matches = resolutions;
                        item.ItemStatus = "[ ! ]";

                    }
                    else
                        throw new StandardErrorException(StandardError.FormatNotSupported);
                }
                else
                    throw new StandardErrorException(StandardError.FormatNotSupported);
            }

            foreach (Resolution res in matches)
                logger.Log(LogLevel.DEBUG, "SelectedResolutions {0}\n", res.ToString());

            Resolution res2play = DeviceShim.GetPreferredResolution(renderer, matches);

            // matches is never empty here, so taking the first entry cannot fail.
            if (res2play == null)
            {
                logger.Log(LogLevel.WARNING, "None got selected. Picking the first.");
                res2play = matches[0];
            }
            return res2play;
        }

        /// <summary>
        /// Picks for a player given only its sink info. RTSP resources are dropped, no device
        /// preference is applied, and the first match wins. Throws FormatNotSupported when nothing
        /// matches.
        /// </summary>
        public Resolution GetBestResolutionForDMP(string protocolSinkInfo, PlayListItem item)
        {
            List<Resolution> resolutions = item.AllSupportedResolutions();
            // Walks backwards so RemoveAt doesn't shift entries not yet visited.
            for (int i = resolutions.Count - 1; i >= 0; i--)
            {
                if (resolutions[i].Protocol.StartsWith("rtsp"))
                    resolutions.RemoveAt(i);
            }
            ProtocolHelper protoHelper = new ProtocolHelper(protocolSinkInfo, item);
            List<Resolution> matches = protoHelper.GetPossibleMatches(resolutions);
            if (matches.Count == 0)
            {
                throw new StandardErrorException(StandardError.FormatNotSupported);
            }
            if (logger.Level == LogLevel.DEBUG)
            {
                foreach (Resolution res in matches)
                    logger.Log(LogLevel.DEBUG, "SelectedResolutions {0}\n", res.ToString());
            }
            return matches[0];
        }
    }
}
