/*
 * Records when the last successful network check-in happened and reads it back. The constructor
 * subscribes to the network service's check-in event and writes the current UTC time into the
 * CoreMetadata table under a fixed property name, and GetLastCheckInUtcTime queries that same
 * property. Both sides take the same lock, so a read does not run while a write is in progress.
 */
using System;
using TorroRen.ServiceStack;
using TorroRen.Network.Interfaces;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.DataAccess;
using System.Data;
using Elnero.Playback.Client.Shared.Communication;
using System.Collections.Generic;
using Hyena;

namespace TorroRen.Network
{
	public class NetworkManager : INetworkManager
	{
		private readonly object _lastCheckInMutex = new object();

		public NetworkManager()
		{
			ServiceManager.NetworkService.OnCheckedIn += (s, e) =>
					{
						// Failed check-ins leave the stored time as it was.
						if (e.HasError) return;

						lock (_lastCheckInMutex)
						{
							using (var dalc = ServiceManager.DatabaseService.CreateDalc())
							{
								dalc.Execute(
									"insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )",
									new List<IDbDataParameter>
										{
											dalc.CreateInParameter("@Property", DbType.String, "NetworkManager.LastCheckinUtcTime"),
											dalc.CreateInParameter("@Value", DbType.String, DateTimeUtil.ToTimeT(DateTime.UtcNow))
										});
							}
						}
					};
		}

		public DateTime? GetLastCheckInUtcTime()
		{
			lock (_lastCheckInMutex)
			{
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					var lastCheckInTime =
						dalc.Query<DateTime>(
							"select value from CoreMetadata where Property = @Property",
							dalc.CreateInParameter("@Property", DbType.String, "NetworkManager.LastCheckinUtcTime").AsEnumerable());

					// When the query yields default(DateTime), the caller gets null.
					return lastCheckInTime == default(DateTime) ? (DateTime?)null : lastCheckInTime;
				}
			}
		}
	}
}
