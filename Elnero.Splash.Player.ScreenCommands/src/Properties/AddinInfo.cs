using Mono.Addins;

// An add-in of the player's add-in root "TorroRen" (declared in TorroRen.Client.exe); ScreenCommandsService
// extends /TorroRen/ServiceManager/Service.
[assembly: Addin("Elnero.Splash.Player.ScreenCommands", "1.0")]
[assembly: AddinDependency("TorroRen", "1.0")]
