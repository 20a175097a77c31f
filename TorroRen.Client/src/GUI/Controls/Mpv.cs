/*
 * Runs an external mpv process that draws into a given window handle, and drives it with text
 * commands. Init builds and starts the process, paused, with the requested size, volume and media
 * path. The first line of `mpv --version` decides how commands are delivered: through the
 * process's standard input for versions below 0.32, otherwise through a Unix socket named after
 * the element instance number. Play, Seek, Pause and the other command methods all go through
 * SendCommand, which does nothing while no live process exists. Output and error lines from mpv
 * are passed on to subscribers through two events. Init must run before any command, because the
 * version probe reads the file name from the process object that Init creates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.Environment;
using TorroRen.Player;
using TorroRen.ServiceStack;

namespace TorroRen.GUI.Controls
{
    internal class Mpv : IDisposable
    {
        private Process _mpv;
        private readonly IntPtr _hwd;
        private StreamWriter _stdIn;
        /// <summary>
        /// SendCommand compares against this exact value to pick the standard input path.
        /// </summary>
        private const string InputFile = "--input-file=/dev/stdin";
        /// <summary>
        /// GetMpvVersionInfoAndInputOption appends the instance number to this, so SendCommand
        /// matches it by prefix. For instance 3 the option is --input-ipc-server=/tmp/mpvsocket3,
        /// the same path that Init deletes and SendCommandToMpvSocket connects to.
        /// </summary>
        private const string InputIpcServer = "--input-ipc-server=/tmp/mpvsocket";
        private bool _disposed;
        /// <summary>
        /// Lazily filled caches, always set together by whichever of VersionInfo or InputOption
        /// runs first.
        /// </summary>
        private string _versionInfo;
        private string _inputOption;
        private readonly int _elementInstanceNumber;
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal event OnMpvDataReceivedHandler OnMpvDataReceived;
        internal event OnMpvErrorReceivedHandler OnMpvErrorReceived;

        /// <summary>
        /// True only when a process object exists, its handle reads as nonzero and it has not
        /// exited. An exception while reading the handle, or an InvalidOperationException from
        /// HasExited, counts as no instance.
        /// </summary>
        public bool HasMpvInstance
        {
            get
            {
                if (_mpv == null)
                {
                    return false;
                }

                try
                {
                    //  Ensure that the handle is not zero
                    if (_mpv.Handle == IntPtr.Zero)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                bool val;
                try
                {
                    //  Check whether the process has exited
                    val = _mpv.HasExited;
                }
                catch (InvalidOperationException)
                {
                    val = true;
                }

                return !val;
            }
        }

        public string VersionInfo
        {
            get
            {
                if (_versionInfo != null)
                {
                    return _versionInfo;
                }

                // Starts mpv a second time just to read its version text. _mpv must already be
                // set, which Init ensures before reading this property.
                var output = TorroRen.Environment.Shell.RunShellCommand(_mpv.StartInfo.FileName, "--version");

                Tuple<string, string> info = GetMpvVersionInfoAndInputOption(output);
                _versionInfo = info.Item1;
                _inputOption = info.Item2;

                return _versionInfo;
            }
        }

        public string InputOption
        {
            get
            {
                if (_inputOption != null)
                {
                    return _inputOption;
                }

                // Same probe as VersionInfo. Because both caches are filled together, whichever
                // property runs second returns its cached value without starting mpv again.
                var output = TorroRen.Environment.Shell.RunShellCommand(_mpv.StartInfo.FileName, "--version");

                Tuple<string, string> info = GetMpvVersionInfoAndInputOption(output);
                _versionInfo = info.Item1;
                _inputOption = info.Item2;

                return _inputOption;
            }
        }

        /// <summary>
        /// Only stores the window handle and instance number. No process exists until Init.
        /// </summary>
        public Mpv(IntPtr handle, int elementInstanceNumber)
        {
            _hwd = handle;
            _elementInstanceNumber = elementInstanceNumber;
        }

        public void Init(Size sz, string mediaFilePath, int volume)
        {
            try
            {
                // A still-running earlier process is killed before being replaced. When the
                // earlier process has already exited, it is instead released by the null-safe
                // disposals below.
                if (HasMpvInstance)
                {
                    _mpv.Kill();
                    _mpv.Dispose();
                    _mpv = null;
                }

                _stdIn?.Dispose();
                _mpv?.Dispose();

                _mpv = new Process
                {
                    StartInfo =
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        FileName = MpvVideoMediaElement.MpvPath
                    }
                };

                _mpv.OutputDataReceived += mpv_OutputDataReceived;
                _mpv.ErrorDataReceived += mpv_ErrorDataReceived;

                // Base arguments come from configuration, with a Direct3D video output as the
                // fallback. The per-session options are appended after them.
                _mpv.StartInfo.Arguments = ServiceStack.ServiceManager.ConfigurationService.GetValue(
                    MethodBase.GetCurrentMethod().ReflectedType.Namespace,
                    "MpvVideoMediaElement.MPVDefaultArgs",
                    "--vo=direct3d ");

                // Removes a leftover socket file for this instance so the new mpv can create its
                // own at that path.
                if (PlatformDetection.IsLinux && Elnero.Playback.Client.Shared.IO.File.Exists(new Uri($"/tmp/mpvsocket{_elementInstanceNumber}")))
                {
                    Elnero.Playback.Client.Shared.IO.File.Delete(new Uri($"/tmp/mpvsocket{_elementInstanceNumber}"));
                    Logger.Debug($"Deleted /tmp/mpvsocket{_elementInstanceNumber}");
                }

                // Reading InputOption here triggers the version probe before the process starts.
                // --wid embeds mpv in the host window, and --idle with --keep-open keeps the
                // process alive after playback ends.
                _mpv.StartInfo.Arguments += $" {InputOption} --idle=yes --keep-open=always --geometry={sz.Width}x{sz.Height} --force-window=immediate --wid={_hwd} --volume={volume} \"{mediaFilePath}\" --term-status-msg=\"\" --pause";
                // We should start mpv out paused, and have it only play once we are ready
                // --term-status-msg=\"\" disables the default mpv console status message which can cause problems when file names include variables such as ${playlist-pos}

                Logger.Info(VersionInfo + $"; input option: {InputOption}.");

                if (!_mpv.Start())
                {
                    throw new MpvException("Failed to start mpv.");
                }

                // AutoFlush makes each WriteLine in SendCommand reach mpv at once instead of
                // sitting in the buffer.
                _stdIn = _mpv.StandardInput;
                _stdIn.AutoFlush = true;

                // Asynchronous reading may only begin after Start. Each line then arrives through
                // the two handlers, which re-raise it as this class's events.
                _mpv.BeginOutputReadLine();
                _mpv.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown, so callers still see the original exception.
                Logger.Error("Error initialising mpv", ex);
                throw;
            }
        }

        public void Play()
        {
            //When no media file is specified, the file loaded in mpv will just be played.
            Play("");
        }

        public void Play(string mediaFilePath)
        {
            // An empty or null path sends no file and only toggles pause.
            if (string.IsNullOrEmpty(mediaFilePath))
            {
                // If the process is paused, it will unpause it. If it's playing, it will pause it.
                SendCommand("cycle pause down");
                return;
            }

            // Backslashes are escaped before quotes so that the backslashes added for quotes are
            // not doubled. For example, a\"b" becomes "a\\\"b\"". "append" adds the file to the
            // playlist instead of replacing the current one.
            SendCommand("loadfile \"" + mediaFilePath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" append");
        }

        public void Seek(int pos)
        {
            SendCommand("seek " + pos);
        }

        public void Pause()
        {
            SendCommand("set pause yes");
        }

        public void Step()
        {
            SendCommand("playlist-next force");
        }

        public void Stop()
        {
            SendCommand("stop");
        }
        public void Quit()
        {
            SendCommand("quit");
        }

        /// <summary>
        /// Silently ignored without a live process. With the IPC option, commands are sent only on
        /// Linux. Windows merely logs a warning and the command is lost, and any other platform
        /// does nothing.
        /// </summary>
        private void SendCommand(string command)
        {
            if (!HasMpvInstance)
            {
                return;
            }

            if (InputOption == InputFile)
            {
                _stdIn.WriteLine(command);
            }
            else if (InputOption.StartsWith(InputIpcServer))
            {
                if (PlatformDetection.IsLinux)
                {
                    SendCommandToMpvSocket(command);
                }
                else if (PlatformDetection.IsWindows)
                {
                    Logger.Warn("Please use mpv 0.32 or below. Higher versions are not supported on Windows yet.");
                }
            }
        }

        private void mpv_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnMpvDataReceived?.Invoke(this, e);
        }

        private void mpv_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnMpvErrorReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Picks the input option from the first line of the version output. With "mpv 0.29.1",
        /// index 4 gives major 0 and indices 6–7 give minor 29, which is below 32, so standard
        /// input is used. With "mpv 0.35.0" the socket option is used.
        /// </summary>
        public Tuple<string, string> GetMpvVersionInfoAndInputOption(string mpvVersionOutput)
        {
            string inputOption = InputIpcServer + _elementInstanceNumber;

            if(String.IsNullOrEmpty(mpvVersionOutput))
            {
                // Without any version text, the socket option is chosen.
                return new Tuple<string, string>("Mpv version: unknown", inputOption);
            }

            // Only the first line is kept, split on the platform's own newline sequence.
            int newLinePos = mpvVersionOutput.IndexOf(System.Environment.NewLine, StringComparison.Ordinal);
            string versionInfo = newLinePos == -1 ? mpvVersionOutput : mpvVersionOutput.Remove(newLinePos);
            versionInfo = versionInfo.Trim();

            // Assumes the version starts right after the four characters "mpv ". A non-digit there
            // fails the parse.
            var filteredBitIsAvailable = int.TryParse(versionInfo.Substring(4, 1), out int mpvMajorVersion);
            int mpvMinorVersion = 0;

            // Parsing the minor version that follows the dot in mpv's version info
            if(mpvMajorVersion == 0)
            {
                filteredBitIsAvailable &= int.TryParse(versionInfo.Substring(6, 2), out mpvMinorVersion);
            }

            // A failed parse, a major version of 1 or above, or a minor version of 32 or above all
            // select the socket option.
            string inputOptionToUse = !filteredBitIsAvailable || mpvMajorVersion > 0    // Handling mpv major version 1 and above
                || mpvMinorVersion >= 32 ? inputOption : InputFile;    

            return new Tuple<string, string>(versionInfo, inputOptionToUse);
        }

        /// <summary>
        /// Opens a new connection for every command and makes up to 10 attempts 50 ms apart, at
        /// most about half a second of sleeping. It then sends the command as one UTF-8 line and
        /// closes the socket. Failures are only logged.
        /// </summary>
        private void SendCommandToMpvSocket(string command)
        {
            string fileName = $"/tmp/mpvsocket{_elementInstanceNumber}";
            EndPoint endPoint = Elnero.Playback.Client.Shared.IO.EndPoint.Create(fileName);
            Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            bool socketConnection = false;

            // Trying to connect several times before failing to do so. Mpv client library needs some
            // time to create the socket and put it into a listening state.
            for (int i = 0; i < 10 && !socketConnection; ++i)
            {
                try
                {
                    socket.Connect(endPoint);
                    socketConnection = true;
                    Logger.Info($"Successfully connected to {fileName} after {i + 1} {(i + 1 == 1 ? "try" : "tries")} to send: {command}");
                }
                catch (Exception e)
                {
                    Logger.Error($"ATTEMPT {i + 1} of {10}: Cannot connect to {fileName}: {e.Message}.");
                    Thread.Sleep(50);
                }
            }

            if (!socketConnection)
            {
                Logger.Error($"Cannot establish a socket connection to {fileName} after {10} tries. Unable to send command: {command}");
                // The unconnected socket is still closed before giving up.
                socket.Close();
                return;
            }

            byte[] cmdBytes = Encoding.UTF8.GetBytes(command + "\n");   // '\n' is necessary in this context;

            try
            {
                // A short count is only logged. The rest of the buffer is not resent.
                if (socket.Send(cmdBytes) != cmdBytes.Length)
                {
                    Logger.Error("Blocking send did not send entire buffer.");
                }

            }
            catch (Exception e)
            {
                Logger.Error("Failed to send messages: " + e.Message + ".");
            }
            finally
            {
                // Runs even after a failed send, so the socket is always released.
                socket.Shutdown(SocketShutdown.Send);
                socket.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The process is killed only if it is
        /// still live. The fields are cleared in every case, so later commands are ignored because
        /// HasMpvInstance then returns false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (HasMpvInstance)
                    {
                        _mpv.Kill();
                    }
                    _stdIn?.Dispose();
                    _mpv?.Dispose();
                }

                _mpv = null;
                _stdIn = null;

                _disposed = true;
            }
        }
    }
}
