/*
 * Discovers media element implementations through Mono.Addins and creates instances of them by
 * media type. The static constructor creates each registered extension once as a probe. If the
 * probe reports itself supported, its concrete type and registration order are recorded under its
 * media type, and the probe is then disposed. Later requests pick the lowest-ordered type for a
 * media type and create a fresh instance with Activator, falling back to a NullMediaElement when
 * nothing is registered. One path returns an element ready for the preview window (sized, added to
 * a container and initialised); the other leaves initialisation to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Mono.Addins;

using Elnero.Playback.Client.Shared.Logging;

using TorroRen.GUI.Commands;
using TorroRen.GUI.SimpleWinForms;
using TorroRen.GUI.Views;
using TorroRen.Library;

namespace TorroRen.GUI.Controls
{
        internal static class MediaElementFactory
        {
                private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                /// <summary>
                /// Maps each media type to the concrete element types that handle it, each paired
                /// with its SourceRegistrationOrder. It is filled once in the static constructor
                /// and only read afterwards.
                /// </summary>
                private static readonly Dictionary<MediaType, Dictionary<Type, int>> Types;

                static MediaElementFactory()
                {
                        Types = new Dictionary<MediaType, Dictionary<Type, int>>();

                        foreach (TypeExtensionNode extNode in AddinManager.GetExtensionNodes("/TorroRen/Client/Controls/MediaElements"))
                        {
                                IMediaElement element = null;
                                try
                                {
                                        // The probe instance only answers Supported, SourceType,
                                        // Name and SourceRegistrationOrder; it is never handed
                                        // out.
                                        element = (IMediaElement)extNode.CreateInstance(typeof(IMediaElement));

                                        if (!element.Supported)
                                        {
                                                // We don't support this type on this platform, so we won't flag it for loading
                                                Logger.DebugFormat("[{0}] not supported. Type will not be available.", element.Name);
                                        }
                                        else
                                        {
                                                if (Types.ContainsKey(element.SourceType))
                                                {
                                                        // Registering the same concrete type twice under one
                                                        // media type makes Add throw; the catch below logs
                                                        // it and the first entry stays.
                                                        Types[element.SourceType].Add(element.GetType(), element.SourceRegistrationOrder);
                                                }
                                                else
                                                {
                                                        Dictionary<Type, int> types = new Dictionary<Type, int>();
                                                        types.Add(element.GetType(), element.SourceRegistrationOrder);

                                                        Types.Add(element.SourceType, types);
                                                }
                                        }

                                        // The probe is disposed whether or not it was supported,
                                        // provided no exception was thrown first.
                                        var disposableElement = element as IDisposable;
                                        if (disposableElement != null)
                                        {
                                                disposableElement.Dispose();
                                        }
                                }
                                catch (Exception ex)
                                {
                                        // If construction itself failed there is no element to
                                        // name, so the extension path is logged instead.
                                        string path = element == null ? extNode.Path : element.Name;
                                        Logger.Warn("Failed to create an instance of [" + path + "]. Type will not be available.", ex);
                                }
                        }
                }

                // For Zone display
                internal static IMediaElement GetMediaElement(MediaType mediaType, IZone zone)
                {
                        Type type = GetMediaElementType(mediaType);
                        if (type != null)
                        {
                                // Each call creates a new instance rather than reusing the
                                // registration probe. Initialise is not called here.
                                IMediaElement element = (IMediaElement)Activator.CreateInstance(type);
                                element.Visible = true;
                                element.Zone = zone;

                                return element;
                        }

                        // Media types with no supported element still get an element, so callers
                        // never receive null.
                        NullMediaElement nullMediaElement = new NullMediaElement(mediaType);
                        nullMediaElement.Zone = zone;

                        return nullMediaElement;
                }

                public struct MediaElementInitializationInfo
                {
                        public MediaType MediaType;
                        public IZone Zone;
                        
                        /// <summary>
                        /// Receives the created control through its ControlGroup before Initialise
                        /// runs.
                        /// </summary>
                        public IMediaElementContainable MediaElementContainer;
                        public Size MediaElementSize;
                        public int TransitionDurationMs;
                }

                // For preview window purposes
                internal static IMediaElement GetInitializedMediaElement(MediaElementInitializationInfo initInfo)
                {
                        Type type = GetMediaElementType(initInfo.MediaType);
                        if (type != null)
                        {
                                IMediaElement element = (IMediaElement)Activator.CreateInstance(type);
                                element.Visible = true;
                                element.Zone = initInfo.Zone;

                                Control control = element as Control;
                                if (control != null)
                                {
                                        control.Size = initInfo.MediaElementSize;
                                        // The control is added to the container before Initialise
                                        // is called, and BaseMediaElementControl.Initialise reads
                                        // Parent.Size.
                                        initInfo.MediaElementContainer.ControlGroup.Add(control);

                                        // Only zones with transitions get their key presses
                                        // forwarded to the command dispatcher.
                                        if (initInfo.Zone is ZoneWithTransitions)
                                        {
                                                AddKeyboardRedirect(control);
                                        }
                                }

                                element.Initialise();
                                element.TransitionDurationMs = initInfo.TransitionDurationMs;

                                return element;
                        }

                        NullMediaElement nullMediaElement = new NullMediaElement(initInfo.MediaType);
                        nullMediaElement.Zone = initInfo.Zone;

                        return nullMediaElement;
                }

                private static void AddKeyboardRedirect(Control ctrl)
                {
                        ctrl.KeyDown += (sender, e) =>
                                                {
                                                        CommandDispatcher.DispatchCommand(e.KeyCode, e.Modifiers);
                                                        // Marking the key handled stops the control from
                                                        // processing it further after dispatch.
                                                        e.Handled = true;
                                                };
                }

                internal static IEnumerable<KeyValuePair<MediaType, Type>> EnumerateMediaElementTypes()
                {
                        // Yields one pair per MediaType value lazily, so each debug line is
                        // written only as the caller enumerates.
                        foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
                        {
                                Type type = GetMediaElementType(mediaType) ?? typeof(NullMediaElement);
                                Logger.DebugFormat("Using type [{0}] for media [{1}]", type.FullName, mediaType.ToString());

                                yield return new KeyValuePair<MediaType, Type>(mediaType, type);
                        }
                }

                private static Type GetMediaElementType(MediaType mediaType)
                {
                        if (!Types.ContainsKey(mediaType))
                        {
                                // There's no media element that supports this MediaType;
                                return null;
                        }
                        // The lowest SourceRegistrationOrder wins; for example, orders {A: 2, B:
                        // 0} pick B. With the base default, every entry has order 0.
                        return Types[mediaType].OrderBy(x => x.Value).First().Key;
                }
        }
}
