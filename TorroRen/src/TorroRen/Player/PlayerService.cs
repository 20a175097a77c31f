/*
 * Exposes the player's identity to the rest of the client and takes part in the check-in exchange.
 * Initialise loads an IPlayerManager extension and initialises it; the properties and
 * request/response methods depend on that having run. GetRequest builds a PlayerRequest from the
 * validated hardware key, the API version and the MAC address. OnResponse warns on clock skew,
 * replaces player variables unless told to skip, and saves the player record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Agatha.Common;

namespace TorroRen.Player
{
    public class PlayerService : IRequiredService, IInitialiseService, IRequestResponseService, IDisposable
    {
		private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private IPlayerManager _playerManager = null;
		private bool _disposed = false;

		/// <summary>
		/// Identifies this service as an event-log source; registered in the constructor and used
		/// for the clock-skew warning.
		/// </summary>
		internal readonly static Guid EventSourceID = new Guid("47d71992-eca7-4562-b584-03a77d8ed6c1");

		#region IService Implementation

		string IService.ServiceName
        {
            get { return "TorroRen.Player.PlayerService"; }
        }

		#endregion IService Implementation

		public Guid PlayerID
		{
			get { return _playerManager.PlayerID; }
		}

		public string HardwareKey
		{
			get 
			{
				string hardwareKey = _playerManager.HardwareKey;

				// Null, empty or non-MD5 keys raise SecurityException, so GetRequest fails rather
				// than sending a bad key.
				if(String.IsNullOrEmpty(hardwareKey) || !Hyena.CryptoUtil.IsMd5Encoded(hardwareKey))
				{
					throw new SecurityException("Hardware key must be a valid MD5 hash");
				}
				
				return hardwareKey;
			}
		}

		public string PrimaryMACAddress
		{
			get { return _playerManager.PrimaryMACAddress; }
		}

        public PlayerService()
        {
			ServiceManager.EventLogService.RegisterSource(PlayerService.EventSourceID, ((IService)this).ServiceName);
        }

        #region IInitialiseService Implementation

        void IInitialiseService.Initialise()
        {
            // PlayerManager is passed as the type for this extension path; its Initialise loads or
            // creates the identity.
            _playerManager = ExtensionLoader.LoadExtension<IPlayerManager>("/TorroRen/Player/PlayerManager", typeof(PlayerManager));
			_playerManager.Initialise();
        }

        #endregion IInitialiseService Implementation

        #region IRequestResponseService Implementation

        Request IRequestResponseService.GetRequest()
        {
			DateTime? lastCheckInUtc = ServiceManager.NetworkService.LastCheckInUtcTime;

			return new PlayerRequest
			{
				HardwareKey = this.HardwareKey,
				APIVersion = Application.APIVersion.ToString(),
				MACAddress = _playerManager.PrimaryMACAddress,
				MustCreateConfigurationTasks = !lastCheckInUtc.HasValue,
			};
		}

		void IRequestResponseService.OnResponse(Response response)
		{
			PlayerResponse r = response as PlayerResponse;
			if (r == null)
			{
				return;
			}

			// Player and Server Date handling

			DateTime localUtcTime = DateTime.UtcNow;
			// The server time is rebuilt with UTC kind so the subtraction compares like with like.
			DateTime serverUtcTime = new DateTime(r.ServerUtc.ToDateTime().Ticks, DateTimeKind.Utc);
			TimeSpan threshold = new TimeSpan(0, 5, 0);

			TimeSpan offset = localUtcTime.Subtract(serverUtcTime);
			// Duration makes the test symmetric: local 12:07 against server 12:00 gives 7 minutes,
			// above 5, and logs "~[7] minute(s)"; a 4-minute gap passes silently, and no clock is
			// changed.
			if (offset.Duration() > threshold.Duration())
			{
				string warning = string.Format("Time difference of ~[{0}] minute(s) detected (Local Time UTC [{1}] | Server Time UTC [{2}])", Math.Round(offset.Duration().TotalMinutes, 0), localUtcTime, serverUtcTime);

				Logger.WarnFormat(warning);

				ServiceManager.EventLogService.WriteEntry(PlayerService.EventSourceID,
					LogType.System,
					Level.Warning,
					warning);
			}
			
			// When skipping, stored variables stay as they were, but the save below still runs.
			if (!r.SkipProcessingOfCheckIn)
			{
				// Player Variables
				List<IPlayerVariable> playerVariables = new List<IPlayerVariable>(r.PlayerVariables.Select(x => (IPlayerVariable)new PlayerVariable
				{
					PlayerVariableID = x.PlayerVariableID,
					Name = x.Name,
					Value = x.Value,
				}));
				_playerManager.RefreshPlayerVariables(playerVariables);
			}
			
			// Save player state
			_playerManager.Save();
		}

        #endregion IRequestResponseService Implementation

		public string GetPlayerVariableValue(string name)
		{
			return _playerManager.GetPlayerVariableValue(name);
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				// The null check covers disposal before Initialise has created the manager.
				_playerManager?.Dispose();
			}

			_disposed = true;
		}
	}
}
