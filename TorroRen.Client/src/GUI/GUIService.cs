using TorroRen.GUI.SimpleWinForms;
using TorroRen.GUI.Views;
using TorroRen.ServiceStack;

namespace TorroRen.GUI
{
    /// <summary>
    /// Holds the player's window, so that other parts (the management commands) reach its faces
    /// and zones. Created on the UI thread.
    /// </summary>
    public class GUIService : IService
    {
        public GUIService()
        {
            Shell = new Shell();
        }

        public string ServiceName => "TorroRen.GUI.GUIService";

        public IShell Shell { get; }
    }
}
