/*
 * Describes one dynamic content element on a design. It holds its type and link, placement and
 * size, colours and fill, and its font and alignment settings, plus a byte array Value.
 */
using System;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDynamicContent
	{
		Guid DynamicContentID { get; set; }
		Guid DesignID { get; set; }
		Guid DynamicContentTypeID { get; set; }
		string Link { get; set; }
		string Properties { get; set; }
		int X { get; set; }
		int Y { get; set; }
		int Width { get; set; }
		int Height { get; set; }
		string BgColor { get; set; }
		string FgColor { get; set; }
		bool BgFilled { get; set; }
		bool IsDynamicallyResized { get; set; }
		string FontFamily { get; set; }
		int FontSize { get; set; }
		bool Bold { get; set; }
		bool Italic { get; set; }
		string HztlAlign { get; set; }
		string VertAlign { get; set; }
		byte[] Value { get; set; }
	}
}
