/*
 * Provides the full-size form that hosts the faces and keeps its size and position tied to the
 * current layout. SetLayout stores the layout's bounds and the negated origin offsets that
 * subclasses add to face positions. It then re-applies the current window mode, so the window
 * follows the new area. SetWindowMode takes that area, or the primary screen while no layout is
 * set, and applies the kiosk or windowed settings. Key presses go to CommandDispatcher, and
 * OnLoaded fires once the window handle is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Commands;
using TorroRen.GUI.Presenters;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using IFace = TorroRen.GUI.Views.IFace;

namespace TorroRen.GUI.SimpleWinForms
{
    /// <summary>
    /// The player's window. Its presenter lays the faces out in it; the faces are placed at their
    /// layout position less the layout's origin, so the window covers exactly the layout's area.
    /// </summary>
    public abstract class BaseShellForm : Form, IShell
    {
        protected static readonly ILogger logger = LogManager.GetLogger(typeof(BaseShellForm));

        private readonly ShellPresenter _presenter;
        /// <summary>
        /// Remembered so that SetLayout can re-apply the same mode after the bounds change.
        /// </summary>
        private WindowMode _currentWindowMode;
        /// <summary>
        /// Rectangle.Empty until a layout is set, and again after SetLayout(null).
        /// </summary>
        private Rectangle _layoutBounds;

        public event OnLoadedHandler OnLoaded;

        public event OnStartedHandler OnStarted;

        public event OnStoppedHandler OnStopped;

        protected BaseShellForm()
        {
            Text = "Splash Player";
            BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual;
            // KeyPreview lets the form see key presses before the focused child control does, so
            // commands work whatever has focus.
            KeyPreview = true;

            HandleCreated += (s, e) => RaiseOnLoaded();
            // The key counts as handled only when the dispatcher reports that it ran a command.
            KeyDown += (s, e) => e.Handled = CommandDispatcher.DispatchCommand(e.KeyCode, e.Modifiers);

            _presenter = new ShellPresenter(this);
        }

        public BasePresenter Presenter => _presenter;

        public IDictionary<Guid, IFace> Faces { get; } = new Dictionary<Guid, IFace>();

        public abstract bool SupportsMultipleFaces { get; }

        public int ScreenOriginXOffset { get; private set; }

        public int ScreenOriginYOffset { get; private set; }

        public WindowMode CurrentWindowMode
        {
            get { return _currentWindowMode; }
            set { SetWindowMode(value); }
        }

        public abstract void Start();

        public abstract void Stop();

        /// <summary>
        /// Kiosk: borderless over the layout's area (the primary screen while there is no layout),
        /// without a mouse pointer. Windowed: a sizable window whose client area has the layout's size.
        /// </summary>
        public void SetWindowMode(WindowMode windowMode)
        {
            this.InvokeSync(() =>
            {
                _currentWindowMode = windowMode;
                // Example: with no layout and a 1920x1080 primary screen, kiosk mode covers
                // (0,0,1920,1080).
                var area = _layoutBounds.IsEmpty ? Screen.PrimaryScreen.Bounds : _layoutBounds;

                if (windowMode == WindowMode.Kiosk)
                {
                    FormBorderStyle = FormBorderStyle.None;
                    Bounds = area;
                    Cursor = Utilities.Cursor.BlankCursor;
                }
                else if (windowMode == WindowMode.Windowed)
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    // Windowed mode sets only the client size; the window's position is not set
                    // here.
                    ClientSize = area.Size;
                    Cursor = Cursors.Default;
                }

                logger.DebugFormat("Window mode [{0}], bounds [{1}]", windowMode, Bounds);
            });
        }

        public void SetLayout(ILayout layout)
        {
            this.InvokeSync(() =>
            {
                _layoutBounds = layout?.Bounds ?? Rectangle.Empty;
                // A layout at (1920,0) gives offsets of -1920 and 0, so a face at layout X 1920
                // lands at the window's left edge.
                ScreenOriginXOffset = -_layoutBounds.X;
                ScreenOriginYOffset = -_layoutBounds.Y;

                // While the mode is still None, storing the bounds is enough; the next
                // SetWindowMode call picks them up.
                if (_currentWindowMode != WindowMode.None)
                {
                    SetWindowMode(_currentWindowMode);
                }
            });
        }

        public virtual void CreateFace(TorroRen.Layout.IFace faceLayout)
        {
            logger.DebugFormat("Creating face [{0}] at [{1}]", faceLayout.FaceID, faceLayout.Bounds);
        }

        public virtual void DestroyFace(IFace face)
        {
            logger.DebugFormat("Destroying face [{0}]", face?.FaceID);
        }

        protected void RaiseOnLoaded()
        {
            OnLoaded?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnStarted()
        {
            OnStarted?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnStopped()
        {
            OnStopped?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _presenter?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
