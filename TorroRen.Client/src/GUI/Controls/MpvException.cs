/*
 * Exception whose message is a line of mpv error output.
 */
using System;

namespace TorroRen.GUI.Controls
{
    internal class MpvException : Exception
    {
        public MpvException(string message)
            : base(message)
        {
        }
    }
}
