using System;

namespace TorroRen.Playlist.Interfaces
{
	public interface ILoopIteration
	{
		int LoopLengthSeconds { get; }

		DateTime StartTime { get; }

		/// <summary>
		///  Number of seconds since the first item started playing
		/// </summary>
		int SecondsSinceStart { get; }

		/// <summary>
		///  Loops since the first iteration
		/// </summary>
		int LoopsSinceStart { get; }

		/// <summary>
		///  How far into this loop iteration are we?
		/// </summary>
		int SecondsIntoCurrentLoop { get; }
	}
}
