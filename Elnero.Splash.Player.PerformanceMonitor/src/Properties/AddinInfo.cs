using Mono.Addins;

// An add-in of the player's add-in root "TorroRen" (declared in TorroRen.Client.exe); PerformanceService
// extends /TorroRen/ServiceManager/Service.
[assembly: Addin("Elnero.Splash.Player.PerformanceMonitor", "1.0")]
[assembly: AddinDependency("TorroRen", "1.0")]
