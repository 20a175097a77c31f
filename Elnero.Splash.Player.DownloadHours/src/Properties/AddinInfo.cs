using Mono.Addins;

// An add-in of the player's add-in root "TorroRen" (declared in TorroRen.Client.exe); DownloadHoursService
// extends /TorroRen/ServiceManager/Service and DownloadHoursRateLimiter /TorroRen/Download/RateLimiters.
[assembly: Addin("Elnero.Splash.Player.DownloadHours", "1.0")]
[assembly: AddinDependency("TorroRen", "1.0")]
