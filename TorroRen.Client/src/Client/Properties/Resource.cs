using System.IO;

namespace TorroRen.Client.Properties
{
    /// <summary>
    /// Files embedded in the player program (TorroRen.Client/Resources).
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// A 32x32 cursor whose pixels are all transparent, shown in kiosk mode.
        /// </summary>
        internal static byte[] EmptyCursor
        {
            get { return Read("EmptyCursor.cur"); }
        }

        private static byte[] Read(string name)
        {
            using (var stream = typeof(Resource).Assembly.GetManifestResourceStream(typeof(Resource).Namespace + "." + name))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
