/*
 * Represents one discovered media renderer: device properties, plus playback, volume and mute
 * operations forwarded to its RendererControl. Most operations throw MemberAccessException when
 * Control is unset, then check IsValid, which asks the renderer manager whether this UDN is still
 * present. An absent renderer yields false, -1.0 or a MinValue position instead of a call. The
 * wrapped COM device is released on dispose.
 */
namespace DMCStack.MediaRenderer
{
    using DMCStack.Common;
    using DMCStack.Formats;
    using DMCStack.Utils;
    using System;
    using System.Net;
    using System.Runtime.InteropServices;
    using UPNPAVTOOLKITlib;

    public class Renderer : IDisposable
    {
        private IRendererManager rendererManager;
        /// <summary>
        /// A per-renderer override. When it is null, the getter falls back to the manager's
        /// selector.
        /// </summary>
        internal IResolutionSelector resolutionSelector;

        private bool disposed;

        public string UniqueDeviceName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public IPAddress NetworkInterfaceAddress { get; set; }
        public IPAddress IPAddress { get; set; }
        public string Manufacturer { get; set; }

        internal RendererControl Control { get; set; }
        internal IUPnPDevice InternalDevice { get; set; }

        public event StateChangedDelegate StateChanged;

        private ILog logger = FileLogger.Instance;

        public IRendererManager RendererManager
        {
            get { return rendererManager; }
            set { rendererManager = value; }
        }

        /// <summary>
        /// Raises StateChanged with a message and a value. With no subscribers nothing happens.
        /// </summary>
        internal void Update(string message, string value)
        {
            if (StateChanged != null)
            {
                StateChanged(message, value);
            }
        }

        /// <summary>
        /// Always throws, so the Control calls after each guard are never reached with a null
        /// Control.
        /// </summary>
        private void CreateControlError()
        {
            throw new System.MemberAccessException("Create Renderer control object");
        }

        internal IResolutionSelector ResolutionSelector
        {
            get
            {
                if (resolutionSelector != null)
                {
                    return resolutionSelector;
                }
                return rendererManager.ResolutionSelector;
            }
            set
            {
                resolutionSelector = value;
            }
        }

        public bool Play(PlayListItem item)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            // Short-circuits: Control.Play runs only when both the renderer and the item's server
            // are present.
            return (IsValid() && item.LibraryContainer.Server.IsValid() && Control.Play(item));
        }

        public bool Pause(PlayListItem item)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            if (IsValid() && item.LibraryContainer.Server.IsValid())
            {
                // The position is read before pausing. Its result is discarded here.
                Control.GetCurrentTrackPosition(item);
                return Control.Pause(item);
            }
            return false;
        }

        public bool Stop(PlayListItem item)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            return (IsValid() && Control.Stop(item));
        }

        public bool SetVolume(double volume)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            try
            {
                // Mute is cleared before the volume is set. If GetMute returns null, .Value
                // throws, and the empty catch lets the volume still be set.
                if (GetMute().Value)
                {
                    SetMute(false);
                }
            }
            catch (Exception)
            {
            }
            if (!IsValid())
            {
                return false;
            }
            return Control.SetVolume(volume);
        }

        public double GetVolume()
        {
            if (!IsValid())
            {
                // -1.0 marks an absent renderer, since a real volume is not expected to be
                // negative.
                return -1.0;
            }
            return Control.GetVolume();
        }

        public bool SetMute(bool fMute)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            if (!IsValid())
            {
                return false;
            }
            return Control.SetMute(fMute);
        }

        public bool? GetMute()
        {
            if (Control == null)
            {
                CreateControlError();
            }
            if (!IsValid())
            {
                // An absent renderer reports false, the same as unmuted, not null.
                return false;
            }
            return Control.GetMute();
        }

        public bool Seek(PlayListItem item, TimeSpan position)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            if (!IsValid())
            {
                return false;
            }
            return Control.Seek(item, position);
        }

        public PlayListItem CurrentItem
        {
            get
            {
                return Control.CurrentItem;
            }
            set
            {
                Control.CurrentItem = value;
            }
        }

        public PlayState GetCurrentState()
        {
            if (Control == null)
            {
                CreateControlError();
            }
            // No IsValid check here, so the state is requested even from an absent renderer.
            return Control.GetCurrentState();
        }

        public PlayListItemPosition GetCurrentTrackPosition(PlayListItem item)
        {
            if (Control == null)
            {
                CreateControlError();
            }
            if (IsValid())
            {
                return Control.GetCurrentTrackPosition(item);
            }
            // MinValue in both fields marks an unknown position.
            return new PlayListItemPosition(TimeSpan.MinValue, TimeSpan.MinValue);
        }

        internal bool IsValid()
        {
            // Presence is looked up by UDN. rendererManager must be set first, or this throws
            // NullReferenceException.
            return rendererManager.Present(UniqueDeviceName);
        }

        [Obsolete("No more in use.")]
        internal bool Validate()
        {
            // Present and accessible gives true. Present but inaccessible reports the removal to
            // the manager and gives false.
            if (RendererManager.Present(UniqueDeviceName))
            {
                if (RendererManager.CheckAccess(UniqueDeviceName))
                {
                    return true;
                }
                this.ReportRemoval();
                return false;
            }
            return false;
        }

        public void ReportRemoval()
        {
            RendererManager.ReportRemoval(this);
        }

        public string ProtocolSinkInfo
        {
            get
            {
                // Read from the control on every access, not cached.
                return Control.GetProtocolSinkInfo();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            // Only a real COM object is released, on both the Dispose and the finalizer path.
            if (InternalDevice != null && Marshal.IsComObject(InternalDevice))
            {
                Marshal.ReleaseComObject(InternalDevice);
            }
            InternalDevice = null;
            disposed = true;
        }

        ~Renderer()
        {
            Dispose(false);
        }
    }
}
