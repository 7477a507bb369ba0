using DMCStack.Common;
using DMCStack.MediaRenderer;

namespace DMCStack.Formats
{
    /// <summary>
    /// Selects a preferred/best Resolution from a given PlayListItem
    /// </summary>
    public interface IResolutionSelector
    {
        /// <summary>
        /// Probes a given PlayListItem to extract its native/source resolution
        /// </summary>
        /// <param name="item">A given PlayListItem from where Native Resolution is to be extracted</param>
        /// <returns>A Resolution object for the given item</returns>
        Resolution GetNativeResolution(PlayListItem item);

        /// <summary>
        /// Selects a Resolution for a given item, based on a given renderer
        /// </summary>
        /// <param name="renderer">Device playing the item (indirect)</param>
        /// <param name="item">An item to obtain Resolution for</param>
        /// <returns>The preferred Resolution for the given item, working with a given renderer</returns>
        Resolution GetBestResolution(Renderer renderer, PlayListItem item);
        /// <summary>
        /// Selects a resource for a player known only by its protocol sink info string, with no
        /// Renderer object. ResolutionSelector drops RTSP resources first and returns the first
        /// match.
        /// </summary>
        Resolution GetBestResolutionForDMP(string protocolSinkInfo, PlayListItem item);
    }
}
