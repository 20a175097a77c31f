/*
 * Keeps one pre-built media element for each MediaType value, so callers can take one without
 * waiting for it to be constructed. The constructor fills the store. Each take hands out the
 * stored element and puts a freshly built one in its place. A lock guards the store, but
 * construction happens outside it.
 */
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Library;
using System.Collections.Generic;

namespace TorroRen.GUI.Controls
{
    public class InitializedMediaElementBank : IInitializedMediaElementBank
    {
        private IMediaElementContainable _mediaElementContainer;
        private IZone _zone;
        private int _transitionDurationMs;
        /// <summary>
        /// Keys are fixed at construction, one per MediaType value. Later calls only replace the
        /// values.
        /// </summary>
        private Dictionary<MediaType, IMediaElement> _initializedMediaElementStore = new Dictionary<MediaType, IMediaElement>();
        /// <summary>
        /// Held only for the swap or the initial fill, never while a replacement is being built on
        /// the zone's control.
        /// </summary>
        private object _mediaElementStoreLock = new object();

        public InitializedMediaElementBank(IMediaElementContainable mediaElementContainer, IZone zone, int transitionDurationMs = 0)
        {
            _zone = zone;
            _mediaElementContainer = mediaElementContainer;
            _transitionDurationMs = transitionDurationMs;

            InitializeInitialMediaElementStore();
        }

        public IMediaElement GetInitializedMediaElementByType(MediaType type)
        {
            IMediaElement returnMe;
            IMediaElement replacement = null;

            // The replacement is built through the zone control's InvokeSync before the lock is
            // taken. A slow construction therefore never blocks other callers swapping a different
            // type.
            _zone.Control.InvokeSync(() => replacement = InitializeMediaElement(type));

            lock (_mediaElementStoreLock)
            {
                // The element handed out is always the one built earlier, by the constructor or by
                // the previous take. A MediaType value outside the enum's defined values is not a
                // key and throws KeyNotFoundException.
                returnMe = _initializedMediaElementStore[type];
                _initializedMediaElementStore[type] = replacement;
            }
            return returnMe;
        }

        private void InitializeInitialMediaElementStore()
        {
            lock (_mediaElementStoreLock)
            {
                // Add throws ArgumentException if two enum names share one value, because
                // GetValues would yield that value twice.
                foreach (MediaType type in System.Enum.GetValues(typeof(MediaType)))
                {
                    _initializedMediaElementStore.Add(type, InitializeMediaElement(type));
                }
            }
        }

        /// <summary>
        /// Virtual, so subclasses can change how elements are built. The size is read from the zone
        /// at the moment of each call, not at construction.
        /// </summary>
        public virtual IMediaElement InitializeMediaElement(MediaType type)
        {
            return MediaElementFactory.GetInitializedMediaElement(new MediaElementFactory.MediaElementInitializationInfo
                            {
                                MediaType = type,
                                Zone = _zone,
                                MediaElementContainer = _mediaElementContainer,
                                MediaElementSize = new System.Drawing.Size(_zone.Width, _zone.Height),
                                TransitionDurationMs = _transitionDurationMs
                            });
        }
    }
}
