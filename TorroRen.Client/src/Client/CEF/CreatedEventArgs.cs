/*
 * Carries one native handle as event data; it is set once at construction and cannot be changed
 * afterwards.
 */
using System;

namespace TorroRen.Client.CEF
{
    public class CreatedEventArgs : EventArgs
    {
        public IntPtr Handle { get; }

        public CreatedEventArgs(IntPtr handle)
        {
            Handle = handle;
        }
    }
}
