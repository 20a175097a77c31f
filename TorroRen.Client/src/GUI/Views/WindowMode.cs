namespace TorroRen.GUI.Views
{
    public enum WindowMode
    {
        /// <summary>
        /// Not set yet: the shell has not been started.
        /// </summary>
        None,

        /// <summary>
        /// Borderless, covering the layout's screen area, without a mouse pointer.
        /// </summary>
        Kiosk,

        /// <summary>
        /// A normal sizable window.
        /// </summary>
        Windowed
    }
}
