using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorroRen.GUI.Commands
{
    /// <summary>
    /// Keyboard commands of the player window. Key presses reach it from the shell and from the
    /// media elements of forms that take the focus away from it.
    /// </summary>
    public static class CommandDispatcher
    {
        private static readonly Dictionary<Keys, Action> Commands = new Dictionary<Keys, Action>();

        public static void RegisterCommand(Keys keys, Action command)
        {
            lock (Commands)
            {
                Commands[keys] = command;
            }
        }

        /// <summary>
        /// Runs the command registered for the key with these modifiers; false when there is none.
        /// </summary>
        public static bool DispatchCommand(Keys keyCode, Keys modifiers)
        {
            Action command;
            lock (Commands)
            {
                if (!Commands.TryGetValue(keyCode | modifiers, out command))
                {
                    return false;
                }
            }

            command();
            return true;
        }
    }
}
