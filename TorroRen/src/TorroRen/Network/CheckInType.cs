/*
 * Three check-in levels with explicit values zero through two.
 */
namespace TorroRen.Network {
	public enum CheckInType {
		Minimal = 0,
		Core = 1,
		Full = 2,
	}
}
