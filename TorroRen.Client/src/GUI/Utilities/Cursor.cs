/*
 * Loads a blank cursor once from an embedded resource and exposes it through a static property.
 */
using System.IO;
using System.Windows.Forms;
using TorroRen.Client.Properties;

namespace TorroRen.GUI.Utilities
{
    static class Cursor
    {
        static System.Windows.Forms.Cursor blankCursor;

        internal static System.Windows.Forms.Cursor BlankCursor
        {
            get { return blankCursor; }
        }

        /// <summary>
        /// Runs on first access; the stream is disposed once the Cursor constructor has read the
        /// bytes.
        /// </summary>
        static Cursor()
        {
            using (var ms = new MemoryStream(Resource.EmptyCursor))
            {
                blankCursor = new System.Windows.Forms.Cursor(ms);
            }
        }
    }
}
