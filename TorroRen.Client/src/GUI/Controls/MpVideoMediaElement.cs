/*
 * Plays video through an external MPlayer process that renders into the element's inner panel.
 * Enqueue starts loading the next clip muted, and Play later raises it to the design's volume, so
 * a clip can be prepared before it is shown. With double buffering the player is re-initialised
 * for every clip; otherwise one player instance is kept and reused. Output from the player pauses
 * and restarts the timer around font scanning and records failures in Error. ResizeContainer fits
 * the panel to its parent according to the stretch mode, and a nested platform provider supplies
 * the MPlayer binary path and whether it is installed on Windows or Linux.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Logging;

using TorroRen.Environment;
using TorroRen.GUI.SimpleWinForms;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;

using Hyena;
using Paths = TorroRen.Environment.Paths;

namespace TorroRen.GUI.Controls
{
        internal sealed class MpVideoMediaElement : BaseMediaElementControl
        {
                /// <summary>
                /// Created in Initialise, so Enqueue, Play, Stop and the pause handlers all need
                /// Initialise to have run first.
                /// </summary>
                private MPlayer _mplayer;

                private bool? _supported = null;
                /// <summary>
                /// True when a clip was enqueued without double buffering while the timer was
                /// already running; Play then steps the player once after base.Play.
                /// </summary>
                private bool _isAlreadyPlaying = false;
                /// <summary>
                /// Set while the player reports font scanning after the timer had started, so the
                /// timer is restarted only if this element stopped it.
                /// </summary>
                private bool _isScanningFonts = false;
                /// <summary>
                /// Caches the configuration value, which is read once on the first
                /// SupportsDoubleBuffering call.
                /// </summary>
                private bool? _doubleBuffered = null;

                #region Temporary platform based suport setup

                /// <summary>
                /// Chooses the platform provider once, in the static constructor, from the detected
                /// operating system. On any other system the first access throws.
                /// </summary>
                private static class PlatformProvider
                {
                        private static readonly object Mutex;

                        internal static IPlatformProvider Platform
                        {
                                get;
                        }

                        static PlatformProvider()
                        {
                                Mutex = new object();

                                lock (Mutex)
                                {
                                        if (Platform != null)
                                        {
                                                return;
                                        }

                                        Type type;

                                        if (PlatformDetection.IsWindows)
                                        {
                                                type = typeof(PlatformProviderWindows);
                                        }
                                        else if (PlatformDetection.IsLinux)
                                        {
                                                type = typeof(PlatformProviderLinux);
                                        }
                                        else
                                        {
                                                throw new PlatformNotSupportedException();
                                        }

                                        Platform = (IPlatformProvider)Activator.CreateInstance(type);
                                }
                        }
                }

                private interface IPlatformProvider
                {
                        string MPlayerBinaryPath
                        {
                                get;
                        }

                        bool MPlayerInstalled
                        {
                                get;
                        }
                }

                private class PlatformProviderWindows : IPlatformProvider
                {
                        private string _mplayerBinaryPath;

                        public string MPlayerBinaryPath
                        {
                                get
                                {
                                        if (_mplayerBinaryPath == null)
                                        {
                                                // The path is resolved on first access and then
                                                // kept.
                                                _mplayerBinaryPath = Paths.SystemMPlayerExecutablePath;
                                        }

                                        return _mplayerBinaryPath;
                                }
                        }

                        /// <summary>
                        /// On Windows the binary must exist at the resolved path, while the Linux
                        /// provider only checks that a path was resolved.
                        /// </summary>
                        public bool MPlayerInstalled => Elnero.Playback.Client.Shared.IO.File.Exists(new Uri(MPlayerBinaryPath));
                }

                private class PlatformProviderLinux : IPlatformProvider
                {
                        private string _mplayerBinaryPath;

                        private bool? _mplayerInstalled;

                        public string MPlayerBinaryPath
                        {
                                get
                                {
                                        if (_mplayerBinaryPath == null)
                                        {
                                                _mplayerBinaryPath = Paths.SystemMPlayerExecutablePath;
                                        }

                                        return _mplayerBinaryPath;
                                }
                        }

                        public bool MPlayerInstalled
                        {
                                get
                                {
                                        if (!_mplayerInstalled.HasValue)
                                        {
                                                // Computed once; a null or empty path counts as not
                                                // installed.
                                                _mplayerInstalled = !string.IsNullOrEmpty(MPlayerBinaryPath);
                                        }

                                        return _mplayerInstalled.GetValueOrDefault();
                                }
                        }
                }

                #endregion

                #region IMediaElement Implementation
                public override string Name => "MpVideoMediaElement";
                internal static string MPlayerPath => PlatformProvider.Platform.MPlayerBinaryPath;

                public override bool Supported
                {
                        get
                        {
                                // Checking the system first means other platforms never touch
                                // PlatformProvider, whose initialisation throws for them.
                                if (!PlatformDetection.IsWindows && !PlatformDetection.IsLinux)
                                {
                                        _supported = false;
                                }
                                else
                                {
                                        // The value comes from the provider on each read; the
                                        // factory reads it once per probe instance.
                                        _supported = PlatformProvider.Platform.MPlayerInstalled;
                                }

                                return _supported.GetValueOrDefault();
                        }
                }

                public override bool SupportsDoubleBuffering
                {
                        get
                        {
                                if (!_doubleBuffered.HasValue)
                                {
                                        // Defaults to true; any value other than true or false
                                        // makes bool.Parse throw.
                                        _doubleBuffered = bool.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "MpVideoMediaElement.DoubleBuffered", "true"));

                                        // Because the result is cached, this override applies only
                                        // if Zone was set before the first read; a
                                        // ZoneWithTransitions then forces double buffering back
                                        // on.
                                        if (_doubleBuffered == false && Zone is ZoneWithTransitions)
                                        {
                                                Logger.Error("MpVideoMediaElement.DoubleBuffered is set to false, but transitions are enabled. Transitions require double buffering. Forcing it to be enabled.");
                                                _doubleBuffered = true;
                                        }
                                }
                                return _doubleBuffered.Value;
                        }
                }

                public override Library.MediaType SourceType => Library.MediaType.Video;

                public override void Initialise()
                {
                        base.Initialise();

                        // The player renders into the inner panel's window handle, and
                        // base.Initialise has already added that panel to this control.
                        _mplayer = new MPlayer(_container.Handle);
                        _mplayer.OnMPlayerDataReceived += mplayer_MPlayerDataReceived;
                        _mplayer.OnMPlayerErrorReceived += mplayer_MPlayerErrorReceived;
                }
                #endregion

                #region MPlayer Event Handlers
                private void mplayer_MPlayerDataReceived(object sender, DataReceivedEventArgs e)
                {
                        // Every non-empty output line is logged, and two kinds of line drive the
                        // timer. A scanning notice while the timer runs stops it, and "Starting
                        // playback..." restarts it only when this handler was the one that stopped
                        // it, so scanning time is not counted.
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                                Logger.DebugFormat(e.Data);

                                // Catch scanning messages for slow loading zone clips
                                //      Pause/Resume any timers
                                //      Starting playback... starts timers
                                if (e.Data.StartsWith("\tScanning file") && Timer.IsStarted)
                                {
                                        _isScanningFonts = true;

                                        // Stop any running timer
                                        Timer.Stop(false);
                                }
                                if (e.Data == "Starting playback..." && !Timer.IsStarted && _isScanningFonts)
                                {
                                        _isScanningFonts = false;

                                        // Start the timer
                                        Timer.Start();
                                }
                        }
                }
                private void mplayer_MPlayerErrorReceived(object sender, DataReceivedEventArgs e)
                {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                                Logger.Debug(e.Data);

                                // Any error line containing "failed", matched case-sensitively,
                                // sets Error. HasError then reports it until the next Enqueue
                                // clears it.
                                if (e.Data.IndexOf("failed", StringComparison.Ordinal) > -1)
                                {
                                        Error = new MPlayerException(e.Data);
                                }
                        }
                }
                #endregion

                public override void Enqueue(IExecution execution)
                {
                        lock (ExecutionsLock)
                        {
                                // Only one clip may wait. While one is queued, further executions
                                // are dropped without being queued or loaded.
                                if (Executions.Count != 0)
                                {
                                        Logger.Debug("MpVideoMediaElement - Enqueue - WARNING, more than 1 spot in the queue... ignoring execution.");
                                        return;
                                }
                        }
                        Logger.Debug("MpVideoMediaElement - Enqueue - Queueing execution " + execution.Design.DesignID);
                        // base.Enqueue resets Error, queues the execution and, with double
                        // buffering, loads the timer.
                        base.Enqueue(execution);

                        // The design's URN is resolved to a local file path for the player.
                        string videoPath = LibraryService.DesignPath(execution.Design.URN).LocalPath;

                        // Broken .wmv files playback improvement:
                        // In the new version of MPlayer, there is a bug
                        // with synchronization between audio and video frame rate.
                        // So sometimes (real fault IS in .wmv file)
                        // .wmv video files are played with our custom parameters (either video or audio playback can be broken a little)
                        bool isWmvVideo = (Path.GetExtension(videoPath).ToLower() == ".wmv");

                        int customMplayerParam;
                        // A missing or non-numeric CustomParams leaves the value at 0.
                        int.TryParse(execution.CustomParams, out customMplayerParam);

                        if (SupportsDoubleBuffering)
                        {
                                // With double buffering every clip gets a fresh Init sized to its
                                // own dimensions and is loaded muted, ready for Play to raise the
                                // volume.
                                _isAlreadyPlaying = false;

                                ResizeContainer(execution.Design.Stretch, execution.Design.Width, execution.Design.Height);
                                _mplayer.Init(_container.Size,
                                        isWmvVideo
                                                ? false
                                                : execution.RunInSync, // On .wmv flag is off always
                                        customMplayerParam);
                                _mplayer.SetVolume(0, true);
                                _mplayer.Play(videoPath, true);
                        }
                        else
                        {
                                // Without double buffering, a running timer shows that a clip is
                                // already on screen, and the next clip then replaces it in the
                                // same player instance.
                                _isAlreadyPlaying = Timer.IsStarted;

                                // The single player instance is created once, sized for the first
                                // clip. Later clips reuse it, and the panel is not resized here.
                                if (!_mplayer.HasMPlayerInstance)
                                {
                                        ResizeContainer(execution.Design.Stretch, execution.Design.Width, execution.Design.Height);
                                        _mplayer.Init(_container.Size,
                                                isWmvVideo
                                                        ? false
                                                        : execution.RunInSync, // On .wmv flag is off always
                                                customMplayerParam);
                                }
                                if (_isAlreadyPlaying)
                                {
                                        // While another clip is playing, the new one is passed
                                        // with false and is not muted.
                                        _mplayer.Play(videoPath, false);
                                }
                                else
                                {
                                        _mplayer.SetVolume(0, true);
                                        _mplayer.Play(videoPath, true);
                                }
                        }
                }
                public override void Play()
                {
                        // True when the queue is empty and the current clip is played again; the
                        // player is then muted and sought back to the start.
                        var isFirstInQueue = false;
                        IExecution execution;
                        lock (ExecutionsLock)
                        {
                                if (Executions.Count > 0)
                                {
                                        // The item is peeked, not dequeued; base.Play dequeues the
                                        // same item below, so this is the execution that becomes
                                        // current.
                                        execution = Executions.Peek();
                                }
                                else
                                {
                                        execution = _currentExecution;
                                        isFirstInQueue = true;
                                }
                        }

                        if (isFirstInQueue)
                        {
                                _mplayer.SetVolume(0, true);
                                // Replaying the current clip rewinds it to position 0 while it is
                                // muted.
                                _mplayer.Seek(0);
                        }

                        Logger.Debug("MpVideoMediaElement - Play - Playing execution " + execution.Design.DesignID);

                        base.Play();

                        if (_isAlreadyPlaying)
                        {
                                // Step is called only when Enqueue found the timer already running
                                // without double buffering.
                                _mplayer.Step();
                        }
                        // The volume is raised last, so the clip stays silent until it is current,
                        // visible and timed.
                        _mplayer.SetVolume(execution.Design.Volume, false);
                }

                public override void Stop(bool forceTriggeringDesignEvents)
                {
                        base.Stop(forceTriggeringDesignEvents);

                        // The player is muted and stopped after base.Stop has already stopped the
                        // timer and hidden the control.
                        _mplayer.SetVolume(0, false);
                        _mplayer.Stop();
                }

                public override void OnPause()
                {
                        _mplayer.Pause();
                }
                public override void OnResume()
                {
                        _mplayer.Pause();
                }

                public override void ChangeSize(Size size)
                {
                        // Resizes this control and, once a stretch mode is known, the panel. The
                        // panel's parent is this control at its new size, so width and height
                        // equal the parent's size and every stretch mode gives the panel the full
                        // area at 0,0. For example, Uniform computes a scale of 1 on both axes.
                        if (Size == size) { return; }

                        Size = size;
                        Stretch? stretchMode = GetCurrentStretchMode();
                        if (stretchMode.HasValue)
                        {
                                ResizeContainer(stretchMode.Value, size.Width, size.Height);
                        }
                }

                private void ResizeContainer(Stretch stretch, int width, int height)
                {
                        Stretch newStretch;
                        // A zero width or height would put zero into the divisions of the Uniform
                        // scales, so Fill is used instead.
                        if (width == 0 || height == 0)
                        {
                                newStretch = Stretch.Fill;
                        }
                        else
                        {
                                newStretch = stretch;
                        }

                        switch (newStretch)
                        {
                                // Keeps the native size, centred; a clip larger than its parent
                                // gets negative offsets and is cropped.
                                case Stretch.None:
                                        _container.Size = new Size(width, height);
                                        _container.Left = (_container.Parent.Width - _container.Width) / 2;
                                        _container.Top = (_container.Parent.Height - _container.Height) / 2;
                                        break;
                                case Stretch.Uniform:
                                        // Uses the smaller scale so the clip fits inside. For
                                        // example, 640x480 in 1920x1080 gives xscale 3 and yscale
                                        // 2.25, so the panel becomes 1440x1080 at Left 240, Top 0.
                                        double xscale = (double)_container.Parent.Width / (double)width;
                                        double yscale = (double)_container.Parent.Height / (double)height;

                                        if (xscale <= yscale) { double scale = xscale; _container.Size = new Size((int)(width * scale), (int)(height * scale)); }
                                        else { double scale = yscale; _container.Size = new Size((int)(width * scale) , (int)(height * scale)); }

                                        _container.Left = (_container.Parent.Width - _container.Width) / 2;
                                        _container.Top = (_container.Parent.Height - _container.Height) / 2;
                                        break;
                                case Stretch.UniformToFill:
                                        // Uses the larger scale so the clip covers the parent. The
                                        // same 640x480 in 1920x1080 scales by 3 to 1920x1440 at
                                        // Top -180, overflowing at top and bottom.
                                        double xscale2 = (double)_container.Parent.Width / (double)width;
                                        double yscale2 = (double)_container.Parent.Height / (double)height;

                                        if (xscale2 >= yscale2) { double scale = xscale2; _container.Size = new Size((int)(width * scale) , (int)(height * scale)); }
                                        else { double scale = yscale2; _container.Size = new Size((int)(width * scale) , (int)(height * scale)); }

                                        _container.Left = (_container.Parent.Width - _container.Width) / 2;
                                        _container.Top = (_container.Parent.Height - _container.Height) / 2;
                                        break;
                                case Stretch.Fill:
                                        // Fill ignores the clip's dimensions and takes the
                                        // parent's size at 0,0.
                                        _container.Size = _container.Parent.Size;
                                        _container.Left = 0;
                                        _container.Top = 0;
                                        break;
                                // Handled the same way as None.
                                case Stretch.ForceNone:
                                        _container.Size = new Size(width, height);
                                        _container.Left = (_container.Parent.Width - _container.Width) / 2;
                                        _container.Top = (_container.Parent.Height - _container.Height) / 2;
                                        break;
                        }
                }

                protected override void Dispose(bool disposing)
                {
                        if (disposing)
                        {
                                if (_mplayer != null)
                                {
                                        // The player is quit and disposed only when it has a
                                        // running instance; base.Dispose then releases the timer.
                                        if (_mplayer.HasMPlayerInstance)
                                        {
                                                _mplayer.Quit();
                                                _mplayer.Dispose();
                                        }
                                }
                        }

                        base.Dispose(disposing);
                }
        }

        /// <summary>
        /// Stored in Error when the player reports a failure, with the player's output line as its
        /// message.
        /// </summary>
        internal class MPlayerException : Exception
        {
                public MPlayerException(string message) : base(message)
                {
                }
        }
}
