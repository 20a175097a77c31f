using System;
using System.IO;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;

namespace TorroRen.Database
{
	/// <summary>
	/// Owns the local SQLite database: brings its schema up to date before the other services start
	/// and hands out a new data access object on each CreateDalc.
	/// </summary>
	public class DatabaseService : IInitialiseService, IRequiredService, IDisposable
	{
		private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Path of the SQLite file, cache.db in the cache directory.
		/// </summary>
		public static string DatabaseFile
		{
			get { return Path.Combine(Environment.Paths.CacheDirectory, "cache.db"); }
		}

		string IService.ServiceName
		{
			get { return "TorroRen.Database.DatabaseService"; }
		}

		void IInitialiseService.Initialise()
		{
			Logger.InfoFormat("Using database [{0}]", DatabaseFile);

			using (var dalc = (BaseDalc)CreateDalc())
			{
				new DatabaseMigrator(dalc).Migrate();
			}
		}

		/// <summary>
		/// Each call opens its own connection, which the caller disposes.
		/// </summary>
		public IDalc CreateDalc()
		{
			return new SqliteDalc(DatabaseFile);
		}

		public void Dispose()
		{
			// Every dalc is disposed by its caller, so no connection is left to close here.
		}
	}
}
