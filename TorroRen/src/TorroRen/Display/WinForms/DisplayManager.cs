/*
 * Reports each screen Windows Forms knows as a display and switches all displays off or on
 * together through xset DPMS. Switching works only on Linux; on other platforms the request is
 * logged and ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.Display.WinForms
{
	/// <summary>
	/// The default display manager: one display per System.Windows.Forms.Screen. Displays are
	/// turned off and on through DPMS (xset) on Linux.
	/// </summary>
	public sealed class DisplayManager : IDisplayManager
	{
		static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public IEnumerable<IDisplay> GetAllDisplays()
		{
			// ToList takes a snapshot of the screens present at this call, and each wrapper reads
			// its bounds from the Screen it captured.
			return Screen.AllScreens.Select(s => (IDisplay)new ScreenDisplay(s)).ToList();
		}

		public void TurnOffAllDisplays()
		{
			SetDpms("off");
		}

		public void TurnOnAllDisplays()
		{
			SetDpms("on");
		}

		private static void SetDpms(string state)
		{
			// On other platforms nothing runs and the caller gets no error, only a warning in the
			// log.
			if (!Hyena.PlatformDetection.IsLinux)
			{
				logger.WarnFormat("Turning displays [{0}] is supported on Linux only", state);
				return;
			}

			// A failure to run xset, such as a missing binary, is logged as a warning rather than
			// thrown, so callers of TurnOn/TurnOffAllDisplays get no exception from it.
			try
			{
				Environment.Shell.RunShellCommand("xset", "dpms force " + state);
			}
			catch (Exception ex)
			{
				logger.Warn("Could not turn the displays " + state, ex);
			}
		}

		private sealed class ScreenDisplay : IDisplay
		{
			private readonly Screen screen;

			public ScreenDisplay(Screen screen)
			{
				this.screen = screen;
			}

			public bool Primary { get { return screen.Primary; } }
			public int Height { get { return screen.Bounds.Height; } }
			public int Width { get { return screen.Bounds.Width; } }
			public int OriginX { get { return screen.Bounds.X; } }
			public int OriginY { get { return screen.Bounds.Y; } }
			public string DeviceName { get { return screen.DeviceName; } }
		}
	}
}
