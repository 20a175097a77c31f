/*
 * Shows an HTML design by pointing a WinForms WebBrowser at either the design file's local path
 * or, for URL-type files, the address stored inside that file. The browser fills the base class's
 * container. Initialise must run before Enqueue or Play, because both reach _webBrowser through
 * PrepareForPlay. A double-buffering setting, read once from configuration and cached, decides
 * whether navigation happens at Enqueue time or at Play time. Pause and resume only log a warning,
 * and failures while preparing are stored in Error rather than thrown.
 */
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorroRen.GUI.Controls
{
    public class WbUrlMediaElement : BaseMediaElementControl
    {

        private System.Windows.Forms.WebBrowser _webBrowser;
        /// <summary>
        /// Null until Supported is first read; after that it holds the cached answer, so the
        /// platform check and its log lines run only once.
        /// </summary>
        private bool? _supported;
        private bool? _doubleBuffered;

        public override string Name
        {
            get { return "UrlMediaElement"; }
        }

        public override bool Supported
        {
            get
            {
                if (!_supported.HasValue)
                {
                    //Only supported on Windows
                    _supported = true;
                    Logger.WarnFormat("Checking for support of WbUrlMediaElement. Windows: {0}. Linux: {1}.", 
                        PlatformDetection.IsWindows, PlatformDetection.IsLinux);
                    // Any platform other than Windows gives false, and the cached false is
                    // returned from then on.
                    if(!PlatformDetection.IsWindows)
                    {
                        _supported = false;
                        Logger.Warn("Only supported on windows");
                        return _supported.Value;
                    }
                }
                return _supported.Value;
            }
        }

        public override MediaType SourceType
        {
            get { return MediaType.Html; }
        }

        public override bool SupportsDoubleBuffering
        {
            get
            {
                if (!_doubleBuffered.HasValue)
                {
                    // bool.Parse accepts only true or false, in any letter case, so any other
                    // configured text throws here; a missing key falls back to false. The value
                    // stays fixed for the life of this element.
                    _doubleBuffered = bool.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "WbUrlMediaElement.DoubleBuffered", "false"));
                }
                return _doubleBuffered.Value;
            }
        }

        public override void Initialise()
        {
            base.Initialise();

            Logger.Warn("Initializing web element");
            _webBrowser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true, 
                ScrollBarsEnabled = false
            };

            _container.Controls.Add(_webBrowser);
        }

        public override void Enqueue(IExecution execution)
        {
            base.Enqueue(execution);
            // With double buffering the page starts loading as soon as the execution is queued, so
            // it can already be loaded when Play is called.
            if (SupportsDoubleBuffering)
            {
                //Navigate to asset
                PrepareForPlay(execution);
            }
        }

        private void PrepareForPlay(IExecution execution)
        {
            try
            {
                // Before each navigation the container is stretched to its parent's full size and
                // moved to the parent's top-left corner.
                _container.Size = _container.Parent.Size;
                _container.Left = 0;
                _container.Top = 0;

                var url = LibraryService.DesignPath(execution.Design.URN).LocalPath;
                // For files whose extension is in MediaExtensions.Url, compared ignoring case, the
                // whole file text becomes the address to open in place of the file's own path.
                if (MediaExtensions.Url.Contains(Path.GetExtension(execution.Design.URN), StringComparer.OrdinalIgnoreCase))
                {
                    using (var sr = new StreamReader(Elnero.Playback.Client.Shared.IO.File.OpenRead(LibraryService.DesignPath(execution.Design.URN))))
                    {
                        url = sr.ReadToEnd();
                    }
                }

                _webBrowser.Navigate(url);
            }
            catch(Exception ex)
            {
                // Read or navigation failures are kept in Error, so Enqueue and Play carry on
                // without throwing.
                Error = ex;
            }
        }

        public override void Play()
        {
            // Double-buffered elements were already navigated in Enqueue; otherwise the current
            // execution is navigated here, just before base playback starts.
            if (SupportsDoubleBuffering)
            {
                //Already prepared
            }
            else
            {
                var currentExecution = CurrentExecution;
                PrepareForPlay(currentExecution);
            }
            //Start the timer
            base.Play();
        }

        public override void OnPause()
        {
            Logger.Warn($"{GetType().Name} does not support pausing");
        }

        public override void OnResume()
        {
            Logger.Warn($"{GetType().Name} does not support resuming");
        }

        public override bool RequiresValidationBeforePlay
        {
            get
            {
                if (PlatformDetection.IsLinux)
                {
                    return true;
                }
                return false;
            }
        }

        public override void ChangeSize(Size size)
        {
            // An unchanged size returns early, so the base resize work is skipped.
            if (Size == size)
            {
                return;
            }
            base.ChangeSize(size);
        }
    }
}
