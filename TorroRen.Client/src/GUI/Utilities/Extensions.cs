/*
 * Run a delegate on a control's UI thread, calling Invoke only from other threads and calling
 * directly otherwise.
 */
using System;
using System.Windows.Forms;

namespace TorroRen.GUI.Utilities
{
    public static class Extensions
    {
        public static T InvokeSync<T>(this Control ctrl, Func<T> func)
        {
            // Invoke blocks until func returns and yields object, cast back to T.
            return ctrl.InvokeRequired ? (T)ctrl.Invoke(func) : func();
        }

        public static void InvokeSync(this Control ctrl, Action func)
        {
            if (ctrl.InvokeRequired)
                ctrl.Invoke(func);
            else
                func();
        }
    }
}
