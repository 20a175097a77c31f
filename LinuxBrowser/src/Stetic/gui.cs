/*
 * Minimal support classes for the generated window code: a one-time initialization flag and an
 * action-group lookup.
 */
using System;

namespace Stetic
{
    internal class Gui
    {
        private static bool initialized;
        public Gui()
        {
        }
        /// <summary>
        /// Sets the flag on the first call; later calls do nothing.
        /// </summary>
        internal static void Initialize(Gtk.Widget iconRenderer)
        {
            if (!(Gui.initialized))
            {
                Gui.initialized = true;
            }
        }
    }
    internal class ActionGroups
    {
        public ActionGroups()
        {
        }
        public static Gtk.ActionGroup GetActionGroup(System.Type type)
        {
            return ActionGroups.GetActionGroup(type.FullName);
        }
        /// <summary>
        /// Returns null for every name, and the Type overload forwards to it.
        /// </summary>
        public static Gtk.ActionGroup GetActionGroup(string name)
        {
            return (Gtk.ActionGroup)(null);
        }
    }
}
