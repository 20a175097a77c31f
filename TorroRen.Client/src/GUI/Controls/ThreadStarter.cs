using System;
using System.Threading;
using Elnero.Playback.Client.Shared;

namespace TorroRen.GUI.Controls
{
    public interface IThreadStarter
    {
        void StartThread(Action<object> action);
    }

    /// <summary>
    /// Runs the action on a new background thread; an exception in it is logged rather than ending
    /// the process.
    /// </summary>
    public class ThreadStarter : IThreadStarter
    {
        public void StartThread(Action<object> action)
        {
            new Thread(state => Threading.ThreadStart(action, state)) { IsBackground = true }.Start();
        }
    }
}
