using System;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Environment;

namespace TorroRen.ServiceStack
{
	/// <summary>
	/// Represents an instance of all loaded components.
	/// This can be Elnero.Playback or any Receiver. This is used by the Service Manager to determine who to fire
	/// events at
	/// </summary>
	public abstract class Client : IDisposable
	{
		/// <summary>
		/// Shared by every subclass and named after Client, not after the subclass.
		/// </summary>
		protected static readonly ILogger logger;

    	/// <summary>
    	/// ApplicationContext reads this once, when it is first used, so it must be set before
    	/// then.
    	/// </summary>
    	protected static string[] args;
		
		static Client()
		{
		    // Must run before GetLogger, so the logger writes to this directory.
		    LogManager.LogFileDirectory = Paths.LogDirectory;
		    logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		}

	    public virtual void Dispose()
	    {

	    }
		
        #region Events
		
        internal static string[] Args { get { return args; } }
		
		/// <summary>
		/// Occurs when the client is started
		/// </summary>
		public event Action<Client> Started;
		
    	bool isStarted;
    	public bool IsStarted { get { return isStarted; } }
    	
		protected void OnStarted()
		{
    		// Set before Started is raised, so handlers already see IsStarted as true.
    		isStarted = true;
			logger.InfoFormat("[{0}] client started", ClientID);

			if (Started != null)
			{
				Started(this);
			}
		}
		
		#endregion

    	/// <summary>
    	/// Returns a unique ID for this client.
    	/// </summary>
        public abstract string ClientID { get; }
    }
}
