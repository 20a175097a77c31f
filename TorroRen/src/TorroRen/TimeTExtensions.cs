using System;

namespace TorroRen
{
	public static class TimeTExtensions
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// The UTC time of a time_t (seconds since 1970-01-01 UTC).
		/// </summary>
		public static DateTime ToDateTime(this long timeT)
		{
			return UnixEpoch.AddSeconds(timeT);
		}
	}
}
