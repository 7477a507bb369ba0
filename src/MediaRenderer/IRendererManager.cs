/*
 * Declares the contract for a renderer manager. It exposes a list of observers that are told
 * through IRendererManagerCallback when renderers are added or removed and when a search ends, and
 * a resolution selector. It also offers lookups, presence checks and access checks for renderers
 * by UDN.
 */
using System.Collections.Generic;
using DMCStack.Formats;

namespace DMCStack.MediaRenderer
{
    public interface IRendererManager
    {
        /// <summary>
        /// A list of observers that are being notified 
        /// </summary>
        List<IRendererManagerCallback> Observers
        {
            get;
        }

        IResolutionSelector ResolutionSelector
        {
            get;
    	}
        void FindRenderers();
        Renderer FindByUDN(string udn);
        bool Present(string udn);
        Renderer GetActiveByUDN(string udn);
        bool CheckAccess(string udn);
        void ReportRemoval(Renderer renderer);
        List<Renderer> GetRenderers();
     }

    public interface IRendererManagerCallback
    {
        void RendererAdded(Renderer renderer);
        void RendererRemoved(Renderer renderer);
        void RendererSearchComplete();
    }
}
