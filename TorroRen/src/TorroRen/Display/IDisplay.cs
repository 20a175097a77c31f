/*
 * Describes one display: whether it is primary, its size, origin and device name.
 */
namespace TorroRen.Display {
	public interface IDisplay {
		bool Primary { get; }
		int Height { get; }
		int Width { get; }
		int OriginX { get; }
		int OriginY { get; }
    string DeviceName { get; }
  }
}
