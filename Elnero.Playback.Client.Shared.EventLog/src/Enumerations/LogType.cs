namespace Elnero.Playback.Client.Shared.EventLog.Enumerations
{
    public enum LogType
    {
        /// <summary>
        /// Event logs application-specific information. Contains errors, warnings, and informational events.
        /// </summary>
        Application, 
        /// <summary>
        /// Event logs Windows NT/2000/XP system component information. Contains driver failures and support warnings.
        /// </summary>
        System, 
        /// <summary>
        /// Event Logs include audit data, and can be viewed only by users with sufficient permission.
        /// </summary>
        Security,
        Information,
        Windows,
        SPLASH_OPERATIONAL,
        Error,
        FileLog,
        FullTrace,
        Lifecycle,
        Playback,
        PlayerInformation,
        Software,
        SplashPlayer
    }
}
