using Mono.Addins;
using Elnero.Playback.Client.Shared.IO;
using TorroRen.Display;
using TorroRen.GUI.Controls;
using TorroRen.Layout;
using TorroRen.Library;
using TorroRen.Management;
using TorroRen.NetworkInfo;
using TorroRen.Player;
using TorroRen.ServiceStack;
using Elnero.Playback.Client.Shared.Download.Interfaces;

// The player is the add-in root "TorroRen": the extension points below are the paths the player loads
// extensions from. TorroRen.Client.addin.xml (embedded) registers the player's own extensions, among them
// types of the imported assemblies.
[assembly: AddinRoot("TorroRen", "1.0")]
[assembly: ImportAddinAssembly("TorroRen.dll")]
[assembly: ImportAddinAssembly("Elnero.Playback.Client.Shared.dll")]

[assembly: ExtensionPoint("/TorroRen/ServiceManager/Service", ObjectType = typeof(IExtensionService))]
[assembly: ExtensionPoint("/TorroRen/Download/RateLimiters", ObjectType = typeof(IRateLimiter))]
[assembly: ExtensionPoint("/TorroRen/Management/CommandHandlers", ObjectType = typeof(IManagementCommandHandler))]
[assembly: ExtensionPoint("/TorroRen/Platform/IOProvider", ObjectType = typeof(IProvider))]
[assembly: ExtensionPoint("/TorroRen/Display/DisplayManager", ObjectType = typeof(IDisplayManager))]
[assembly: ExtensionPoint("/TorroRen/NetworkInfo/NetworkInfoManager", ObjectType = typeof(INetworkInfoManager))]
[assembly: ExtensionPoint("/TorroRen/Player/PlayerManager", ObjectType = typeof(IPlayerManager))]
[assembly: ExtensionPoint("/TorroRen/EventLog/EventLogManager")]
[assembly: ExtensionPoint("/TorroRen/Library/LibraryManager", ObjectType = typeof(ILibaryManager))]
[assembly: ExtensionPoint("/TorroRen/Layout/LayoutManager", ObjectType = typeof(ILayoutManager))]
[assembly: ExtensionPoint("/TorroRen/Client/Controls/MediaElements", ObjectType = typeof(IMediaElement))]
