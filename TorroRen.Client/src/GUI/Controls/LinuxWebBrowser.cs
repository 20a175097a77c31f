/*
 * Drives a separate browser process, `mono` running `LinuxBrowser.exe --slave`, by writing
 * one-line text commands to its standard input and reading its replies from standard output.
 * `Initialise` starts the process and waits up to 2 s for a "started in slave mode" line. The
 * `Exited` handler restarts it with the stored geometry unless `Dispose` has set `_disposing`.
 * `GetReadyState` is a request/reply pair: it resets a signal and sends `isReady`, then the output
 * handler stores the reply and sets the signal. A "Native stacktrace:" line on standard error arms
 * a one-shot timer that kills the process and stray `LinuxBrowser.exe` processes found through
 * `ps`.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Bootstrapper;

namespace TorroRen.GUI.Controls
{
	public class LinuxWebBrowser : IDisposable
	{
		protected readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Replaced with a new `Process` on every restart, so handlers must read the field rather
		/// than keep a reference.
		/// </summary>
		private Process _process;
		private StreamWriter _stdIn;
		/// <summary>
		/// Geometry kept only so `linuxBrowser_Exited` can pass it back to `Initialise` on restart.
		/// </summary>
		private int _initialX;
		private int _initialY;
		private int _initialWidth;
		private int _initialHeight;
		/// <summary>
		/// Set first in `Dispose` so a kill during disposal does not trigger the restart path.
		/// </summary>
		private bool _disposing;

		private readonly ManualResetEvent _isReadySignal = new ManualResetEvent(false);
		private readonly ManualResetEvent _isStartedSignal = new ManualResetEvent(false);
		private readonly System.Timers.Timer _processErrorTimer;
		/// <summary>
		/// `"none"` is the value left when no reply arrives; it falls to the default case and reads
		/// as `Ready`.
		/// </summary>
		private string _isReadyValue = "none";
		/// <summary>
		/// Static, so every instance shares one lock around checking and starting its own error
		/// timer.
		/// </summary>
		private static readonly Object Mutex = new Object();

		public LinuxWebBrowser()
		{
			_processErrorTimer = new System.Timers.Timer();
			_processErrorTimer.Elapsed += _processErrorTimer_Elapsed;
			_processErrorTimer.Interval = 500;
			// One-shot 500 ms timer: any further stacktrace lines arriving while it runs are
			// ignored, giving one restart per burst.
			_processErrorTimer.AutoReset = false;
		}

		public bool HasBrowserInstance
		{
			get
			{
				if (_process == null || _process.Handle == IntPtr.Zero)
					return false;

				bool hasExited;
				try
				{
					// Reading `HasExited` throws `InvalidOperationException` when no process is
					// associated, which is treated as exited.
					hasExited = _process.HasExited;
				}
				catch (InvalidOperationException)
				{
					hasExited = true;
				}
				return !hasExited;
			}
		}

		public void Initialise(int x, int y, int width, int height)
		{
			_initialX = x;
			_initialY = y;
			_initialWidth = width;
			_initialHeight = height;

			var pathToEXE = Paths.AssemblyDirectory + "/LinuxBrowser.exe";
			_process = new Process();
			//default will be to create a window, hide it for now
			_process.StartInfo.CreateNoWindow = true;
			_process.StartInfo.FileName = "mono";
			// Running through `mono` with `--slave`; the child is expected to print "started in
			// slave mode" once it accepts commands.
			_process.StartInfo.Arguments = (pathToEXE + " --slave");
			_process.StartInfo.RedirectStandardInput = true;
			_process.StartInfo.RedirectStandardOutput = true;
			_process.StartInfo.RedirectStandardError = true;
			// `UseShellExecute` must be false for the three stream redirections above to work.
			_process.StartInfo.UseShellExecute = false;
			// Without this the `Exited` event never fires and the automatic restart would not
			// happen.
			_process.EnableRaisingEvents = true;
			_process.Exited += linuxBrowser_Exited;

			_process.OutputDataReceived += linuxBrowser_OutputDataReceived;
			_process.ErrorDataReceived += linuxBrowser_ErrorDataReceived;

			if (_process.Start())
			{
				// Reset before reading starts, so the start announcement can only be handled after
				// the reset.
				_isStartedSignal.Reset();
				_stdIn = _process.StandardInput;
				// `AutoFlush` sends each command line to the child at once instead of leaving it
				// in the writer buffer.
				_stdIn.AutoFlush = true;
				_process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
				
				// On a 2 s timeout the process is killed, which raises `Exited` and loops back
				// into `Initialise` for another attempt.
				if (!_isStartedSignal.WaitOne(2000))
				{
					Logger.DebugFormat("Didn't received the starting signal from the linux browser. Killing the process.");
					try
					{
						_process.Kill();
					}
					catch (InvalidOperationException)
					{
						// It has exited meanwhile; linuxBrowser_Exited starts another.
					}
				}
				else
				{
					Logger.DebugFormat("On Linux, LinuxBrowser.exe process started with process id ");
				}
			}
			else
			{
				Logger.DebugFormat("[{0}] Process not started ????");
			}
		}

		/// <summary>
		/// Raised on a thread-pool thread; it unhooks and disposes the dead process, then starts a
		/// new one, so failed starts repeat until one succeeds or `Dispose` runs.
		/// </summary>
		private void linuxBrowser_Exited(object sender, EventArgs e)
		{
			if (_disposing)
				return;
			Logger.DebugFormat("Linux browser has exited, restarting...");
			_stdIn?.Close();
			_process.Exited -= linuxBrowser_Exited;
			_process.Dispose();
			Initialise(_initialX, _initialY, _initialWidth, _initialHeight);
		}

		private void SendCommand(string command)
		{
			// Commands are silently dropped while no live process exists.
			if (HasBrowserInstance)
				_stdIn.WriteLine(command);
		}

		public void LoadUrl(string url, int x, int y, int width, int height)
		{
			try
			{
				Logger.DebugFormat("Enqueuing an HTML element on Linux: {0}", url);

				SendCommand("loadurl " + url);
				Reposition(x, y, width, height);
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing LoadUrl command to process", ex);
			}
		}

		public void Reposition(int x, int y, int width, int height)
		{
			// For example, `Reposition(10, 20, 800, 600)` sends "reposition 10 20 800 600".
			SendCommand("reposition " + x + " " + y + " " + width + " " + height);
		}

		public void LoadEmptyUrl()
		{
			try
			{
				Logger.DebugFormat("Visiting about:blank");

				SendCommand("loadurl about:blank");
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing LoadEmptyUrl command to process", ex);
			}
		}

		public void Play()
		{
			try
			{
				Logger.DebugFormat("Playing an HTML element on Linux");

				SendCommand("play");
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing Play command to process", ex);
			}
		}

		public void Stop()
		{
			try
			{
				Logger.DebugFormat("[Stopping an HTML element on Linux");

				SendCommand("stop");
				// Besides stopping, also removes stray `LinuxBrowser.exe` processes found by `ps`.
				KillChildBrowsers();
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing Stop command to process", ex);
			}
		}

		public void Pause()
		{
			try
			{
				Logger.DebugFormat("Pausing an HTML element on Linux");

				SendCommand("pause");
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing Pause command to process", ex);
			}
		}

		public MediaElementReadyState GetReadyState()
		{
			MediaElementReadyState returnValue = new MediaElementReadyState();
			try
			{
				Logger.DebugFormat("Asking a LinuxWebBrowser for the Ready state of the page");
				// Clearing the value and signal first keeps a reply to an earlier request from
				// being taken as this one.
				_isReadyValue = "none";
				_isReadySignal.Reset();
				SendCommand("isReady");
				// After a 1 s timeout the method carries on with whatever value is stored,
				// normally `"none"`.
				if (!_isReadySignal.WaitOne(1000))
				{
					Logger.DebugFormat("Haven't received the Ready state in time.");
				}

				Logger.DebugFormat("Received the Ready state. It is " + _isReadyValue);

				// Example: "skip:video missing" gives `State` `Skip` and `Reason` "video missing";
				// "wait:a:b" gives `Reason` "a:b", since the reason starts after the first colon.
				var receivedValues = _isReadyValue.Split(':');
				switch (receivedValues[0].ToLower().Trim())
				{
					case "ready":
						returnValue.State = ReadyState.Ready;
						break;
					case "skip":
						returnValue.State = ReadyState.Skip;
						break;
					case "wait":
						returnValue.State = ReadyState.Wait;
						break;
					default:
						// Unknown tokens, including `"none"` after a timeout, count as `Ready`.
						returnValue.State = ReadyState.Ready;
						break;
				}

				if (receivedValues.Length > 1)
				{
					var indexOfComma = _isReadyValue.IndexOf(':');
					returnValue.Reason = (_isReadyValue.Substring(indexOfComma + 1));
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error getting ready state", ex);
			}
			return returnValue;
		}

		public void Show(int transitionDurationMs)
		{
			try
			{
				SendCommand("fadein " + transitionDurationMs);
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing Show command to process", ex);
			}
		}

		public void Hide(int transitionDurationMs)
		{
			try
			{
				// Any positive duration sends a 2000 ms fade; zero or negative sends an immediate
				// fade.
				if (transitionDurationMs > 0)
				{
					SendCommand("fadeout 2000");
				}
				else
				{
					SendCommand("fadeout 0");
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error passing Hide command to process", ex);
			}
		}

		//for Linux
		/// <summary>
		/// Logs output from the LinuxBrowser process. Specific lines of output are parsed to calculate the ready state of the LinuxBrowser element.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void linuxBrowser_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data == null) return;
			Logger.DebugFormat("{0}", e.Data);

			// Parse the output for the isReady command "isReady_ReturnValueSkip"
			if (e.Data.Contains("IsReady_ReturnValue"))
			{
				// Example: "IsReady_ReturnValueSkip" splits into "" and "Skip". A line containing
				// the marker twice gives three parts and is ignored, and the marker match is
				// case-sensitive.
				string[] splits = e.Data.Split(new string[]{ "IsReady_ReturnValue" }, StringSplitOptions.None);
				if (splits.Length == 2)
				{
					_isReadyValue = splits[1];
					_isReadySignal.Set();
				}
			}
			else if (e.Data.ToLower().Contains("started in slave mode"))
			{
				_isStartedSignal.Set();
			}
		}

		private void linuxBrowser_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data == null) return;

			Logger.ErrorFormat("{0}", e.Data);

			if (e.Data.Contains("Native stacktrace:"))
			{
				lock (Mutex)
				{
					// The check and the start happen under the lock, so concurrent error lines
					// start the timer only once.
					if (_processErrorTimer.Enabled == false)
					{
						_processErrorTimer.Start();
					}
				}
			}
		}

		private void _processErrorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Logger.DebugFormat("Native stacktrace found, restarting the LinuxBrowser.exe process");
			// Kills by process id through the `kill` command; the resulting exit then runs the
			// restart handler.
			KillProcess(_process.Id.ToString());
			KillChildBrowsers();
		}

		public void Dispose()
		{
			_disposing = true;

			try
			{
				_stdIn?.Close();

				if (_process != null)
				{
					Logger.DebugFormat("Killing the linux web browser process.");

					// Events are disabled and the handler detached before killing, so disposal
					// does not start a new process.
					_process.EnableRaisingEvents = false;
					_process.Exited -= linuxBrowser_Exited;
					_process.CancelOutputRead();
					_process.CancelErrorRead();

					if (HasBrowserInstance)
						_process.Kill();
					_process.Dispose();
					_process = null;
				}

				_processErrorTimer.Dispose();
				_isReadySignal.Dispose();
				_isStartedSignal.Dispose();
			}
			catch (Exception ex)
			{
				Logger.Error("Error disposing linux web browser", ex);
			}
		}

		
		/// <summary>
		/// Parses `ps -ef`, whose second and third columns are PID and parent PID. A
		/// `LinuxBrowser.exe` process is killed if it was reparented to PID 1, if its parent is
		/// also a `LinuxBrowser.exe` process, or if it is the parent of one. A lone process with a
		/// non-matching parent and no such children is left alone.
		/// </summary>
		private void KillChildBrowsers()
		{
			//look for any LinuxBrowser leftover from a previous run
			Logger.InfoFormat("Cleaning up leftovers LinuxBrowser.exe from a previous run.");
			//use a system call to get all the processes
			var infoProcess = new Process
			{
				StartInfo =
				{
					FileName = "ps",
					Arguments = "-ef",
					UseShellExecute = false,
					RedirectStandardOutput = true
				}
			};

			infoProcess.Start();
			var output = infoProcess.StandardOutput.ReadToEnd();
			// Output is read to the end before waiting, so a full pipe cannot block `ps` from
			// exiting.
			infoProcess.WaitForExit();
			infoProcess.Dispose();
			var killedProcesses = 0;
			var processParentList = new System.Collections.Generic.Dictionary<string, string>();
			var lines = output.Split(new[] {System.Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
			foreach (var line in lines)
			{
				if (line.Contains("LinuxBrowser.exe"))
				{
					//the PS command shows the processID of parent and childs, check the PID & the parent PID and register in a dictionary.
					var lineStrings = line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
					if (lineStrings.Length >= 3)
					{
						var currentFileID = lineStrings[1];
						var parentFileID = lineStrings[2];
						processParentList.Add(currentFileID, parentFileID);
					}
				}
			}
			try
			{
				foreach (var keyProcess in processParentList.Keys)
				{
					// Example: entries 200→1, 300→250 and 400→300 give kills of 200 (orphan), 400
					// (child of 300) and 300 (parent of 400).
					var parentOfProcess = processParentList[keyProcess];
					if (String.Compare(parentOfProcess, "1", StringComparison.Ordinal) == 0)
					{
						//process is an orphan
						killedProcesses++;
						KillProcess(keyProcess);
					}
					else
					{
						if (processParentList.ContainsKey(parentOfProcess))
						{
							//process is a kid
							killedProcesses++;
							KillProcess(keyProcess);
						}
						else
						{
							if (processParentList.ContainsValue(keyProcess))
							{
								//process is a parent
								killedProcesses++;
								KillProcess(keyProcess);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Info("Failed to kill process: " + ex.Message);
			}
			Logger.InfoFormat("Killed " + killedProcesses + " ghost LinuxBrowser processes.");
		}

		/// <summary>
		/// Runs `kill &lt;pid&gt;` with its default signal. A non-numeric id is logged and skipped,
		/// and any start or read failure is logged rather than thrown.
		/// </summary>
		public void KillProcess(string processID)
		{
			try
			{
				int pid;
				if (!int.TryParse(processID, out pid))
				{
					Logger.InfoFormat("Failed to kill process [{1}]: {0}", "invalid process id", processID);
					return;
				}

				//use a system call to get all the processes
				var infoProcess = new Process
				{
					StartInfo =
					{
						FileName = "kill",
						Arguments = pid.ToString(),
						UseShellExecute = false,
						RedirectStandardOutput = true
					}
				};

				infoProcess.Start();
				var output = infoProcess.StandardOutput.ReadToEnd();
				infoProcess.WaitForExit();
				infoProcess.Dispose();
				Logger.InfoFormat("Successfully killed Process [{1}]. Output of kill: {0}", output, processID);
			}
			catch (Exception ex)
			{
				Logger.InfoFormat("Failed to kill process [{1}]: {0}", ex.Message, processID);
			}
		}
	}
}
