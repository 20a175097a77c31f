/*
 * Exposes one lazily created, process-wide display manager that loads an ordered extension
 * implementing the same interface and forwards each display call to it.
 */
using System;
using System.Collections.Generic;
using TorroRen.Display;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.Display
{
	public sealed class DisplayManager : IDisplayManager
	{
		private IDisplayManager displayManager;
		static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		static DisplayManager instance;
		static readonly object instanceMutex = new object();
		public static IDisplayManager Instance 
		{
			get 
			{
				// The lock keeps concurrent first accesses from building two instances.
				lock (instanceMutex)
				{
					if (instance == null)
						instance = new DisplayManager();
					return instance;
				}
			}
		}
		
		DisplayManager()
		{
			displayManager = ExtensionLoader.LoadOrderedExtension<IDisplayManager>
				("/TorroRen/Display/DisplayManager", "TorroRen.Display.WinForms.DisplayManager");

			// If nothing loads, this exception propagates out of the first Instance access, and
			// instance stays null, so a later access tries loading again.
			if (displayManager == null)
				throw new Exception("No DisplayManager extension could be loaded");
		}

		IEnumerable<IDisplay> IDisplayManager.GetAllDisplays()
		{
			return displayManager.GetAllDisplays();
		}

		void IDisplayManager.TurnOffAllDisplays()
		{
			displayManager.TurnOffAllDisplays();
		}

		void IDisplayManager.TurnOnAllDisplays()
		{
			displayManager.TurnOnAllDisplays();
		}

	}
}
