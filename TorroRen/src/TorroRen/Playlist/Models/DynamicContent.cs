/*
 * Describes one dynamic content region drawn on a design: where its data comes from (Link and
 * Properties), its rectangle, colours, font and alignment, and the content itself.
 */
using System;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class DynamicContent : IDynamicContent
    {
        #region Properties
        public Guid DynamicContentID { get; set; }
        public Guid DesignID { get; set; }
        public Guid DynamicContentTypeID { get; set; }
        public string Link { get; set; }
        public string Properties { get; set; }
        /// <summary>
        /// Position and size are plain integers with no range or bounds check here.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string BgColor { get; set; }
        public string FgColor { get; set; }
        public bool BgFilled { get; set; }
        public bool IsDynamicallyResized { get; set; }
        public string FontFamily { get; set; }
        public int FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string HztlAlign { get; set; }
        public string VertAlign { get; set; }
        /// <summary>
        /// Holds the content as raw bytes; this class does not interpret them.
        /// </summary>
        public byte[] Value { get; set; }
        #endregion Properties
    }
}
