using System.Windows.Forms;

namespace TorroRen.GUI.Commands
{
    /// <summary>
    /// Keyboard commands of the player window. Key presses reach it from the shell and from the
    /// media elements of forms that take the focus away from it.
    /// </summary>
    public static class CommandDispatcher
    {
        /// <summary>
        /// No key has a command of its own, so every key press answers false: not handled.
        /// </summary>
        public static bool DispatchCommand(Keys keyCode, Keys modifiers)
        {
            return false;
        }
    }
}
