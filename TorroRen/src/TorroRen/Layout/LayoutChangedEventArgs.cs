/*
 * Event payload handing subscribers the layout given to its constructor, stored unchanged.
 */
using System;

namespace TorroRen.Layout
{

    public class LayoutChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Public setter lets any handler replace the layout after construction.
        /// </summary>
        public ILayout Layout { get; set; }

        public LayoutChangedEventArgs(ILayout layout)
        {
            Layout = layout;
        }
    }

}
