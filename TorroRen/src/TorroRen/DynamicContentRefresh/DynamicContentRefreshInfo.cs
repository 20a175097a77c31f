using System;

namespace TorroRen.DynamicContentRefresh
{
    /// <summary>
    /// One dynamic content item or design condition of a design, with its fetched value and, for
    /// dynamic content, where and how it is drawn.
    /// </summary>
    public class DynamicContentRefreshInfo
    {
        public Guid PrimaryKeyID { get; set; }
        public Guid DesignID { get; set; }
        public Guid DynamicContentTypeID { get; set; }
        public string Properties { get; set; }
        public string Link { get; set; }
        public byte[] Value { get; set; }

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
    }
}
