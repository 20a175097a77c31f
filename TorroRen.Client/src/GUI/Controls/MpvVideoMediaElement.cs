/*
 * Plays video designs in a zone by driving mpv through the Mpv class, which is given the container
 * control's window handle. Initialise creates that wrapper and subscribes to its output and error
 * events. Enqueue sizes the container for the design's stretch mode and starts mpv with the
 * design's local file. Play then either starts playback or only steps it, while pause, resume,
 * stop and dispose forward to the wrapper. A nested static provider chooses a Windows or Linux
 * implementation once, and that implementation supplies the mpv binary path and whether mpv counts
 * as installed.
 */
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.IO;
using TorroRen.Playlist.Interfaces;
using System;
using System.Diagnostics;
using System.Drawing;
using Hyena;

namespace TorroRen.GUI.Controls
{
    internal sealed class MpvVideoMediaElement : BaseMediaElementControl
    {
        public override string Name { get { return "MpvVideoMediaElement"; } }

        /// <summary>
        /// First access runs PlatformProvider's static constructor, which throws on platforms other
        /// than Windows and Linux.
        /// </summary>
        internal static string MpvPath => PlatformProvider.Platform.MpvBinaryPath;

        public override bool Supported
        {
            get
            {
                // The platform check must come first so PlatformProvider is reached only on
                // Windows or Linux, where its static constructor can succeed.
                if (!PlatformDetection.IsWindows && !PlatformDetection.IsLinux)
                    return false;

                return PlatformProvider.Platform.MpvInstalled;
            }
        }

        private Mpv _mpv;
        /// <summary>
        /// Set in Enqueue and read in Play: when true, Play steps mpv instead of starting it,
        /// because the new source was already handed to mpv during Enqueue.
        /// </summary>
        private bool _isAlreadyPlaying;

        public override bool SupportsDoubleBuffering { get { return true; } }

        public override Library.MediaType SourceType
        {
            get { return Library.MediaType.Video; }
        }

        public override void Initialise()
        {
            base.Initialise();

            // The wrapper takes the container's handle and this element's instance number;
            // Enqueue, Play and the pause and stop handlers all use _mpv, so Initialise has to run
            // before any of them.
            _mpv = new Mpv(_container.Handle, _elementInstanceNumber);
            _mpv.OnMpvDataReceived += mpv_DataReceived;
            _mpv.OnMpvErrorReceived += mpv_ErrorReceived;
        }

        /// <summary>
        /// Non-empty standard output lines from mpv are written to the debug log; empty lines are
        /// skipped.
        /// </summary>
        void mpv_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
                Logger.DebugFormat(e.Data);
        }

        /// <summary>
        /// Non-empty lines are logged as errors unless they begin with "V: " or "(Paused) V: ",
        /// which are dropped without logging.
        /// </summary>
        void mpv_ErrorReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data) && 
                (!e.Data.StartsWith("(Paused) V: ") && !e.Data.StartsWith("V: ")))
            {
                Logger.Error(e.Data);

                // Matching ignores case, so "Failed to open" also sets Error to an MpvException
                // that carries the whole line.
                if (e.Data.IndexOf("failed", StringComparison.OrdinalIgnoreCase) > -1)
                    Error = new MpvException(e.Data);
            }
        }

        /// <summary>
        /// Only one pending execution is accepted: if the queue already holds any, the new
        /// execution is logged and returned without being queued.
        /// </summary>
        public override void Enqueue(IExecution execution)
        {
            lock (ExecutionsLock)
            {
                if (Executions.Count != 0)
                {
                    Logger.Debug($"MpvVideoMediaElement - Enqueue - WARNING, more than 1 spot in the queue... ignoring execution on {_elementInstanceNumber}");
                    return;
                }
            }

			Logger.Debug($"MpvVideoMediaElement - Enqueue - Queueing execution {execution.Design.DesignID} on {_elementInstanceNumber}");
            base.Enqueue(execution);

            // mpv is given the local file path that the library resolves from the design's URN.
            string source = Library.LibraryService.DesignPath(execution.Design.URN).LocalPath;
				
			Logger.Debug($"Handling double buffering on {_elementInstanceNumber}");
			
			// With double buffering, every enqueue resizes the container and calls Init with the
			// new source. _isAlreadyPlaying is cleared so that Play will call Play rather than
			// Step.
			if (SupportsDoubleBuffering)
			{
                _isAlreadyPlaying = false;

                ResizeContainer(execution.Design.Stretch, execution.Design.Width, execution.Design.Height);
                _mpv.Init(_container.Size, source, execution.Design.Volume);
            }
			else
			{
                // Without double buffering, Init runs only if no mpv instance exists yet. If the
                // zone timer is already running, the new source is played at once on the existing
                // instance, and Play later only steps it.
                _isAlreadyPlaying = Timer.IsStarted;

                if (!_mpv.HasMpvInstance)
                {
                    ResizeContainer(execution.Design.Stretch, execution.Design.Width, execution.Design.Height);
                    _mpv.Init(_container.Size, source, execution.Design.Volume);
                }
                
                if (_isAlreadyPlaying)
                    _mpv.Play(source);
			}

			Logger.Debug($"Handled double buffering on {_elementInstanceNumber}");
		}

        public override void Play()
        {
            IExecution exec;
            // The queued execution is peeked, not removed, and is used only for the log line.
            if (Executions.Count > 0)
            {
                exec = Executions.Peek();
            }
            else
            {
                //Continue playing...
                exec = _currentExecution;
                // With nothing queued, the current execution repeats: seeking to 0 restarts the
                // same video from its start.
                _mpv.Seek(0);
            }

            Logger.Debug($"MpvVideoMediaElement - Play - Playing execution {exec.Design.DesignID} on {_elementInstanceNumber}");
            base.Play();

            if (_isAlreadyPlaying)
            {
                _mpv.Step();
            }
            else
                _mpv.Play();
        }

        public override void Stop(bool forceTriggeringDesignEvents)
        {
            // The base stop runs before mpv is told to stop.
            base.Stop(forceTriggeringDesignEvents);
            _mpv.Stop();
        }

        public override void OnPause()
        {
            _mpv.Pause();
        }

        public override void OnResume()
        {
            _mpv.Play();
        }

        /// <summary>
        /// Sizes and positions the container inside its parent for the given stretch mode. A zero
        /// width or height forces Fill, because the other modes divide the parent's size by these
        /// values. A stretch value that matches no case leaves the container unchanged.
        /// </summary>
        private void ResizeContainer(Stretch stretch, int width, int height)
        {
            Stretch currentStretch = stretch;

            if (width == 0 || height == 0)
                currentStretch = Stretch.Fill;

            switch (currentStretch) 
            { 
                case Stretch.Center: 
                    // Natural size, centred; content larger than the parent gives negative Left or
                    // Top.
                    _container.Size = new Size(width, height); 
                    _container.Left = (_container.Parent.Width - _container.Width)/2; 
                    _container.Top = (_container.Parent.Height - _container.Height)/2;
                    break; 
                
                case Stretch.FillAndCrop: 
                    // The larger scale factor is used, so the container covers the parent and the
                    // overflow falls outside it. For example, 1000x1000 in 1920x1080 gives ac=1.92
                    // and ah=1.08, so the size is 1920x1920 and Top=(1080-1920)/2=-420.
                    double ac = (double)_container.Parent.Width / width; 
                    double ah = (double)_container.Parent.Height / height; 
                    
                    if (ac > ah) 
                        _container.Size = new Size((int)(width * ac), (int)(height * ac)); 
                    else 
                        _container.Size = new Size((int)(width * ah), (int)(height * ah)); 
                    
                    _container.Left = (_container.Parent.Width - _container.Width) / 2; _container.Top = (_container.Parent.Height - _container.Height) / 2; 
                    break; 
                
                case Stretch.Zoom:
                    // The smaller scale factor is used, so the whole frame fits inside the parent.
                    // The same 1000x1000 in 1920x1080 uses zh=1.08, giving 1080x1080 with
                    // Left=420.
                    double zc = (double)_container.Parent.Width / width;
                    double zh = (double)_container.Parent.Height / height; 
                    
                    if (zc >= zh) 
                        _container.Size = new Size((int)(width * zh), (int)(height * zh)); 
                    else 
                        _container.Size = new Size((int)(width * zc), (int)(height * zc)); 
                    
                    _container.Left = (_container.Parent.Width - _container.Width) / 2; _container.Top = (_container.Parent.Height - _container.Height) / 2; 
                    break; 
                
                case Stretch.Fill:
                    // Matches the parent exactly, ignoring aspect ratio.
                    _container.Size = _container.Parent.Size;
                    _container.Left = 0; _container.Top = 0;
                    break;
            
                case Stretch.DownscaleOnly:
                    // Same as Zoom but the factor is capped at 1.0, so small content is never
                    // enlarged. For example, 640x360 in 1920x1080 has factor min(3,3)=3, capped to
                    // 1, giving 640x360 at Left=640, Top=360.
                    double dc = Math.Min(1.0, Math.Min((double)_container.Parent.Width / width, (double)_container.Parent.Height / height));
                    _container.Size = new Size((int)(width * dc), (int)(height * dc));
                    _container.Left = (_container.Parent.Width - _container.Width) / 2;
                    _container.Top = (_container.Parent.Height - _container.Height) / 2;
                    break;
            }
        }

        public override void ChangeSize(Size size)
        {
            // Repeated calls with an unchanged size do nothing.
            if (Size == size)
                return;

            Size = size;
            // The stretch mode is reapplied using the new size as the content dimensions; a null
            // mode leaves the container as it is.
            Stretch? stretch = GetCurrentStretchMode();

            if (stretch != null)
                ResizeContainer(stretch.Value, size.Width, size.Height);
        }

        protected override void Dispose(bool disposing)
        {
            // Quit is sent before Dispose, and both happen only when disposing and the wrapper
            // reports a live mpv instance.
            if (disposing && _mpv != null && _mpv.HasMpvInstance)
            {
                Logger.Debug("MpvVideoMediaElement - Dispose - Quitting");
                _mpv.Quit();
                _mpv.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Resolves the platform implementation once, in the static constructor, and exposes it
        /// through Platform.
        /// </summary>
        private static class PlatformProvider
        {
            internal static IPlatformProvider Platform { get; }
            private static readonly object Mutex;

            static PlatformProvider()
            {
                Mutex = new object();

                lock (Mutex)
                {
                    if (Platform != null)
                        return;

                    Type implType;
                    
                    // Windows is tested before Linux. Any other platform throws
                    // PlatformNotSupportedException, which reaches callers as a
                    // TypeInitializationException on first use of the provider.
                    if (PlatformDetection.IsWindows)
                        implType = typeof(PlatformProviderWindows);
                    else if (PlatformDetection.IsLinux)
                        implType = typeof(PlatformProviderLinux);
                    else
                        throw new PlatformNotSupportedException();

                    // The implementation is created through Activator.CreateInstance and cast to
                    // the interface.
                    Platform = (IPlatformProvider) Activator.CreateInstance(implType);
                }
            }
        }

		/// <summary>
		/// The path is read once and cached, but MpvInstalled checks for the file on every access.
		/// </summary>
		private class PlatformProviderWindows : IPlatformProvider
        {
            private string _mpvBinaryPath;

            public string MpvBinaryPath => _mpvBinaryPath ?? (_mpvBinaryPath = Environment.Paths.CurrentMpvExecutablePath);

            public bool MpvInstalled => File.Exists(new Uri(MpvBinaryPath));
        }

		/// <summary>
		/// Both values are cached after their first read, and "installed" here only means the path
		/// is not empty; the file itself is not checked.
		/// </summary>
		private class PlatformProviderLinux : IPlatformProvider
        {
            private string _mpvBinaryPath;
            private bool? _mpvInstalled;

            public string MpvBinaryPath => _mpvBinaryPath ?? (_mpvBinaryPath = Environment.Paths.CurrentMpvExecutablePath);

            public bool MpvInstalled => _mpvInstalled ?? (_mpvInstalled = !String.IsNullOrEmpty(MpvBinaryPath)).Value;
        }

        /// <summary>
        /// The members each platform implementation must supply: where mpv lives and whether it is
        /// usable.
        /// </summary>
        private interface IPlatformProvider
        {
            string MpvBinaryPath { get; }

            bool MpvInstalled { get; }
        }
    }
}
