/*
 * Starts and drives an external mplayer process that draws video into a given window handle,
 * taking slave-mode commands over its standard input. Init builds the command line from
 * configuration, the frame size and an optional UDP frame-sync role, then starts the process and
 * begins async reads that are re-raised as the two events. Play, Seek, Pause, Step, SetVolume,
 * Stop and Quit all send their text through SendCommand, which drops the command when no live
 * process exists. Init must come first, and Stop or Dispose end the process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.ServiceStack;

namespace TorroRen.GUI.Controls
{
	/// <summary>
	/// Mplayer process controller and interface
	/// </summary>
	/// <remarks>Not thread safe</remarks>
	class MPlayer : IDisposable
	{
		/// <summary>
		/// Running only when a process object exists, has a handle and has not exited; an
		/// InvalidOperationException from reading Handle or HasExited is taken to mean no running
		/// instance.
		/// </summary>
		public bool HasMPlayerInstance
		{
			get
			{
				if (_mplayer == null)
				{
					return false;
				}

				bool hasMPlayerExited;

				try
				{
					hasMPlayerExited = _mplayer.Handle == IntPtr.Zero || _mplayer.HasExited;
				}
				catch (InvalidOperationException)
				{
					hasMPlayerExited = true;
				}

				return !hasMPlayerExited;
			}
		}

		private Process _mplayer;
		/// <summary>
		/// Window handle given to mplayer through -wid, so video is drawn inside that window.
		/// </summary>
		private readonly IntPtr _hwd;
		private string _broadcastAddress;
		private static int DefaultOSDLevel
		{
			get
			{
				return (int)OSDLevel.SubtitlesOnly;
			}
		}
		/// <summary>
		/// Computed lazily and cached, but an empty result is not cached, so each access after a
		/// failed lookup runs the lookup again.
		/// </summary>
		private string BroadcastAddress
		{
			get
			{
				if (string.IsNullOrEmpty(_broadcastAddress))
				{
					_broadcastAddress = GetBroadcastAddress();
				}

				return _broadcastAddress;
			}
		}

		private StreamWriter _stdIn;

		private enum OSDLevel
		{
			SubtitlesOnly = 0,
			VolumeSeek = 1,
			VolumeSeekTimerPercentage = 2,
			VolumeSeekTimerPercentageTotalTime = 3
		}

		internal event OnMPlayerDataReceivedHandler OnMPlayerDataReceived;
		internal event OnMPlayerErrorReceivedHandler OnMPlayerErrorReceived;

		protected static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private bool _disposed;

		public MPlayer(IntPtr handle)
		{
			_hwd = handle;

			// required for standalone view
			_broadcastAddress = GetBroadcastAddress();
		}

		public void Init(Size sz, bool runInSync, int mplayerUdpSyncPort)
		{
			try
			{
				// Ends the old process and releases its writer before building a new one; Quit
				// comes first so the old process still gets the quit command on a live stdin.
				if (HasMPlayerInstance)
				{
					Quit();
				}
				if (_stdIn != null)
				{
					_stdIn.Dispose();
					_stdIn = null;
				}
				if (_mplayer != null)
				{
					_mplayer.Dispose();
					_mplayer = null;
				}

				_mplayer = new Process();
				_mplayer.StartInfo.CreateNoWindow = true;
				_mplayer.StartInfo.UseShellExecute = false;
				_mplayer.StartInfo.RedirectStandardError = true;
				_mplayer.StartInfo.RedirectStandardInput = true;
				_mplayer.StartInfo.RedirectStandardOutput = true;
				_mplayer.StartInfo.FileName = MpVideoMediaElement.MPlayerPath;
				_mplayer.OutputDataReceived += mplayer_OutputDataReceived;
				_mplayer.ErrorDataReceived += mplayer_ErrorDataReceived;

				_mplayer.StartInfo.Arguments = ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "MpVideoMediaElement.MPlayerDefaultArgs", "-slave -idle");

				// Setup frame-syncing (if enabled) - must only  pass this to the command if it is enabled in config.
				bool isSyncEnabled;
				// An unparseable config value turns sync on, while a missing value falls back to
				// "false".
				if (!bool.TryParse(ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.EnableMediaSync", "false"), out isSyncEnabled))
				{
					isSyncEnabled = true;
				}
				// A zero port skips sync entirely. A slave with port 5000 gets " -udp-slave
				// -udp-port 5000 ", while the master needs a broadcast address and gets no sync
				// arguments without one.
				if (isSyncEnabled && mplayerUdpSyncPort != 0)
				{
					if (runInSync)
					{
						_mplayer.StartInfo.Arguments += " -udp-slave ";
						_mplayer.StartInfo.Arguments += string.Format(" -udp-port {0} ", mplayerUdpSyncPort);
						Logger.DebugFormat("\n\nStarting mplayer with frame sync on port {0}\n\n", mplayerUdpSyncPort);
					}
					else if (!string.IsNullOrEmpty(BroadcastAddress))
					{
						// Only one MPlayer instance needs to be master - this is currently Frame 0
						string ip = BroadcastAddress;
						_mplayer.StartInfo.Arguments += " -udp-master -udp-ip " + ip + " ";
						_mplayer.StartInfo.Arguments += string.Format(" -udp-port {0} ", mplayerUdpSyncPort);
					}
				}

				string customVfArgs = ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.CustomMPlayerVfArgs", "");

				_mplayer.StartInfo.Arguments += string.Format(" -wid {0} -volume 0 -osdlevel {1} ", _hwd, DefaultOSDLevel);

				// Custom filter arguments replace the scale filter completely, so the frame size
				// is used only when no custom value is set.
				if (string.IsNullOrEmpty(customVfArgs))
				{
					_mplayer.StartInfo.Arguments += string.Format("-vf scale={0}:{1} ", sz.Width, sz.Height);
				}
				else
				{
					_mplayer.StartInfo.Arguments += customVfArgs;
				}

				if (!_mplayer.Start())
				{
					throw new MPlayerException("Failed to start mplayer.");
				}

				// AutoFlush makes each WriteLine reach mplayer at once, and the Begin calls start
				// the async reads that feed the two data handlers.
				_stdIn = _mplayer.StandardInput;
				_stdIn.AutoFlush = true;
				_mplayer.BeginOutputReadLine();
				_mplayer.BeginErrorReadLine();
			}
			catch (Exception e)
			{
				Logger.Error("Error initialising mplayer", e);
				throw;
			}
		}

		public void Play(string path, bool pausing)
		{
			// Backslashes are doubled inside the quoted path, so C:\a becomes C:\\a. The optional
			// pause goes on a second line as a separate command.
			string cmdStr = "loadfile \"" + path.Replace(@"\", @"\\") + "\" 1 ";
			if (pausing)
			{
				cmdStr += System.Environment.NewLine + "pause ";
			}
			SendCommand(cmdStr);
		}

		public void Seek(int pos)
		{
			// The trailing 2 selects mplayer's absolute seek type, so pos is a position, not an
			// offset.
			string cmdStr = "seek " + pos.ToString() + " 2";
			SendCommand(cmdStr);
		}

		public void Pause()
		{
			SendCommand("pause ");
		}

		public void Step()
		{
			// pt_step without a flag, steps based on the context the player think fits
			SendCommand("pt_step 1 ");
		}

		public void Stop()
		{
			// MPLAYER BUG: build 1.0rc3-pegasos - for some reason when the application is ended, memory access violation occurs from the mplayer.exe
			//              if mplayer is not stopped correctly first. Any state change to stop the playback is failing (done via 'Stop' command
			//              and the 'Esc' key) which corrupts data (presumably from Shell32.dll) causing the memory access violation. However if
			//              'quit' command is issued first, even if the playback is then stopped correctly with the 'stop' command the app seems 
			//              to terminate cleanly. MPlayer's internal docs however seem to suggest the 'stop' command will issue a 'quit' command,
			//              but it doesn't appear to be happening.

			SendCommand("stop ");

			// Quit is issued even after stop, as the note above explains. The process is then
			// disposed and nulled, so later commands are logged and dropped until Init runs again.
			if (HasMPlayerInstance)
			{
				Quit();
				_mplayer.Dispose();
				_mplayer = null;
			}

		}

		public void Quit()
		{
			SendCommand("quit ");

			if (_mplayer != null)
			{
				// Gives mplayer up to two seconds to exit by itself before it is killed. Any
				// failure from Kill is ignored, and the process object is not disposed here.
				bool hasExited = _mplayer.WaitForExit(2000);

				if (!hasExited && HasMPlayerInstance)
				{
					try
					{
						Logger.DebugFormat("MPlayer failed to quit after 2 seconds. Killing it...");
						_mplayer.Kill();
					}
					catch
					{
						
					}
				}
			}
		}

		public void SetVolume(int volPercent, bool pausing)
		{
			// The "pausing " prefix keeps a paused player paused while the volume changes, and the
			// trailing 1 makes the value absolute, not relative.
			SendCommand(string.Format("{0}volume {1} 1", pausing ? "pausing " : string.Empty, volPercent));
		}

		private void SendCommand(string command)
		{
			// Commands sent with no live process are only logged, so callers get no error.
			if (HasMPlayerInstance)
			{
				Logger.DebugFormat("Sending '{0}' command to mplayer process id {1}", command, _mplayer.Id);
				_stdIn.WriteLine(command);
			}
			else
			{
				Logger.DebugFormat("NO MPLAYER INSTANCE");
			}
		}

		/// <summary>
		/// Runs on the Process async-read threads and forwards each output line with this object as
		/// sender, so subscribers are also called off the UI thread.
		/// </summary>
		void mplayer_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (OnMPlayerDataReceived != null)
			{
				OnMPlayerDataReceived(this,e);
			}
		}

		void mplayer_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (OnMPlayerErrorReceived != null)
			{
				OnMPlayerErrorReceived(this, e);
			}
		}

		private static string GetBroadcastAddress()
		{
			if (PlatformDetection.IsWindows)
			{
				// Takes the last IPv4 address of the host's DNS entry, then scans every adapter
				// for a unicast entry with that same address to read its mask.
				IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
				
				IPAddress ipaddress = null;
				IPAddress subnetMask = null;
				foreach (IPAddress ip4 in IPHost.AddressList)
				{
					if (ip4.AddressFamily == AddressFamily.InterNetwork)
					{
						ipaddress = ip4;
					}
				}

				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					foreach (UnicastIPAddressInformation addrInfo in adapter.GetIPProperties().UnicastAddresses)
					{
						if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							if (ipaddress != null && ipaddress.Equals(addrInfo.Address))
							{
								subnetMask = addrInfo.IPv4Mask;
							}
						}
					}
				}

				// Returns an empty string when either value is missing, which callers treat as
				// having no broadcast address.
				if (ipaddress == null || subnetMask == null)
				{
					Logger.InfoFormat("Unable to get the Broadcast address.");
					return "";
				}

				byte[] ipAdressBytes = ipaddress.GetAddressBytes();
				byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

				byte[] broadcastAddress = new byte[ipAdressBytes.Length];

				// Sets every host bit: a mask byte of 255 leaves the address byte as it is, while
				// a mask byte of 0 gives 0^255=255, so an address byte of 20 becomes 255.
				for (int i = 0; i < broadcastAddress.Length; i++)
				{
					broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
				}

				return new IPAddress(broadcastAddress).ToString();
			}

			else if (PlatformDetection.IsLinux)
			{
				Logger.Debug("Linux - Getting Broadcast IP address from ifconfig...");
				var p = new Process {
					StartInfo = {
						FileName = "ifconfig",
						UseShellExecute = false,
						RedirectStandardOutput = true
					}
				};
				
				p.Start();
				// Reads all output before WaitForExit, so the child cannot block on a full output
				// pipe.
				var readLine = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				p.Dispose();

				// net-tools prints "inet 10.0.0.5  netmask 255.255.255.0  broadcast 10.0.0.255" (the flags line has BROADCAST)
				var bcastIndex = readLine.IndexOf("broadcast ", StringComparison.Ordinal);
				if (bcastIndex != -1)
				{
					var broadcastAddr = readLine.Substring(bcastIndex + "broadcast ".Length);

					// The address ends at the first space or newline after the broadcast keyword.
					// Text with no terminator afterwards fails this step.
					int spaceAfterIp = broadcastAddr.IndexOfAny(new[] { ' ', '\n' });
					if (spaceAfterIp != -1)
					{
						var ip = broadcastAddr.Substring(0, spaceAfterIp).Trim();
						Logger.Debug("Linux - Broadcast address is " + ip);
						return ip;
					}
					else
					{
						Logger.Debug("Linux - failed to get Broadcast address at step 2.");
					}

				}
				else
				{
					Logger.Debug("Linux - failed to get Broadcast address at step 1.");
				}

				return "";
			}
			else
			{
				return "";
			}
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing, and the fields are cleared on both
			// paths.
			if (!_disposed)
			{
				if (disposing)
				{
					// Cleanup managed objects by calling their Dispose()
					// methods.
					if (HasMPlayerInstance)
					{
						Quit();
					}

					if (_stdIn != null)
					{
						_stdIn.Dispose();
					}

					if (_mplayer != null)
					{
						_mplayer.Dispose();
					}
				}

				_mplayer = null;
				_stdIn = null;

				_disposed = true;
			}
		}
	}
}
