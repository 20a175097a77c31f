/*
 * Concrete shell window that starts in kiosk mode and creates each face as a child control placed
 * relative to the layout's origin. Start shows the window and switches to kiosk. On Windows it
 * then removes leftover player processes from a previous run, raises OnStarted and may schedule a
 * one-off switch to windowed and back. CreateFace and DestroyFace keep the inherited Faces
 * dictionary in step with the child controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.ServiceStack;
using Timer = System.Timers.Timer;

namespace TorroRen.GUI.SimpleWinForms
{
    public class Shell : BaseShellForm
    {
        #region properties
        public override bool SupportsMultipleFaces
        {
            get { return true; }
        }
        #endregion properties

        #region public methods
        public override void Start()
        {
            Show();
            CurrentWindowMode = WindowMode.Kiosk;
            CleanupPreviousRun();
            RaiseOnStarted();
            Reposition();
        }

        private void Reposition()
        {
            if (!Hyena.PlatformDetection.IsWindows)
            {
                return;
            }

            // The toggle stays off unless the configured value equals true, ignoring case, and it
            // only runs on Windows.
            var toggle = ServiceManager.ConfigurationService.GetValue(
                "TorroRen.GUI.Controls", "Shell.AutoToggleWindowsModeAfterStart", "false");
            if (!"true".Equals(toggle, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A System.Timers.Timer raises Elapsed on a pool thread, so the sleep below does not
            // block the UI; mode changes go through SetWindowMode's InvokeSync.
            var t = new Timer(5000);
            t.Elapsed += (sender, args) =>
            {
                try
                {
                    // If the mode is still the enum's default value, nothing is toggled.
                    if (CurrentWindowMode == default(WindowMode))
                    {
                        return;
                    }

                    // Toggle kiosk status
                    CurrentWindowMode = CurrentWindowMode == WindowMode.Windowed ? WindowMode.Kiosk : WindowMode.Windowed;

                    // After 3 s the mode is flipped back. Starting from kiosk, the window goes
                    // windowed about 5 s after Start and returns to kiosk about 3 s later.
                    Thread.Sleep(3000);
                    //and back. Since we are in kiosk right now, we know where to put it back if this app did puke and lost its windowed position
                    CurrentWindowMode = CurrentWindowMode == WindowMode.Windowed ? WindowMode.Kiosk : WindowMode.Windowed;
                }
                catch (Exception e)
                {
                    logger.Error("Failed to toggle window mode after start", e);
                }
                finally
                {
                    // Stopping and disposing in finally makes the toggle run at most once,
                    // although the timer would otherwise fire again every 5 s.
                    t.Stop();
                    t.Dispose();
                }
            };
            t.Start();
        }

        private static void CleanupPreviousRun()
        {
            if (Hyena.PlatformDetection.IsWindows)
            {
                try
                {
                // Every process with this name is killed, waited on for up to 5 s and then
                // disposed. Any exception ends the loop and is only logged.
                var procs = Process.GetProcessesByName("mpv");
                foreach (var p in procs)
                using (p)
                {
                    p.Kill();

                    if (p.WaitForExit(5000))
                    {
                        logger.Info("Successfully killed mpv process");
                    }
                    else
                    {
                        logger.Info("Unsuccessfully killed mpv process within the time allowed");
                    }
                }

                }
                catch (Exception e)
                {
                    logger.Error("Failed to kill mpv process", e);
                }
            }
        }

        public override void Stop()
        {
            RaiseOnStopped();
        }

        public override void CreateFace(TorroRen.Layout.IFace faceLayout)
        {
            base.CreateFace(faceLayout);

            var face = new Face
            {
                FaceID = faceLayout.FaceID
            };

            this.InvokeSync(() =>
            {
                // Example: with layout bounds at (1920,0), a face at layout position (1920,100) is
                // placed at (0,100) in the window.
                var faceBounds = new Point(
                    faceLayout.Bounds.X + ScreenOriginXOffset,
                    faceLayout.Bounds.Y + ScreenOriginYOffset);
                face.Location = faceBounds;
                face.Size = new Size(faceLayout.Bounds.Width, faceLayout.Bounds.Height);

                logger.DebugFormat("Instantiating face [{0}] [{1}] [{2}]", face.FaceID, face.Bounds, faceBounds);
                Controls.Add(face);
            });

            // A second face with the same ID makes Faces.Add throw, after its control has already
            // been added.
            Faces.Add(face.FaceID, face);
        }

        public override void DestroyFace(TorroRen.GUI.Views.IFace face)
        {
            base.DestroyFace(face);

            if (face == null)
            {
                return;
            }

            // The face is stopped and removed from Faces before its control is taken out of the
            // window.
            face.Stop();
            Faces.Remove(face.FaceID);

            this.InvokeSync(() =>
            {
                Controls.Remove((Control)face);
            });
        }
        #endregion public methods
    }
}
