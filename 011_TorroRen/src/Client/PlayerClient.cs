using System;
using System.Threading;
using Player.Core.Services;
using TorroRen.Bootstrapper;
using TorroRen.GUI;
using TorroRen.GUI.SimpleWinForms;
using TorroRen.ServiceStack;
using Xilium.CefGlue;

namespace TorroRen.Client
{
    /// <summary>
    /// The player program: starts the services and shows the player window until the application
    /// shuts down; its exit status tells its host whether to start it again (ExitStatus.Restart).
    /// </summary>
    public class PlayerClient : TorroRen.ServiceStack.Client
    {
        public override string ClientID => "TorroRen.Client";

        [STAThread]
        public static int Main(string[] arguments)
        {
            args = arguments;

            using (var processLock = new LinuxProcessLock(logger))
            {
                if (processLock.Exists)
                {
                    logger.Error("Another player is running; leaving");
                    return (int)ExitStatus.Failure;
                }

                CefRuntime.Initialize();

                var client = new PlayerClient();
                Application.Initialise(null);
                Application.PushClient(client);
                Application.Run();

                ServiceManager.RegisterService<GUIService>();
                var shell = (BaseShellForm)ServiceManager.Get<GUIService>().Shell;

                // The zones are stopped (once) off the UI thread, which keeps serving their calls
                // meanwhile, and before the services they use are disposed.
                var stopping = 0;
                var stopped = new ManualResetEvent(false);
                Action stopShell = () =>
                {
                    if (Interlocked.Exchange(ref stopping, 1) == 0)
                    {
                        try
                        {
                            shell.Stop();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Error stopping the player window", ex);
                        }

                        stopped.Set();
                    }

                    stopped.WaitOne();
                };

                // Once the application agrees to shut down (or restart), the zones stop, the window
                // closes and Main leaves with the exit status the application set.
                var shutdownRequested = false;
                Application.ShutdownRequested += () =>
                {
                    shutdownRequested = true;
                    if (shell.IsHandleCreated)
                    {
                        if (shell.InvokeRequired)
                        {
                            stopShell();
                        }

                        shell.BeginInvoke(new Action(shell.Close));
                    }

                    return true;
                };

                client.OnStarted();

                shell.Shown += (s, e) =>
                {
                    if (shutdownRequested)
                    {
                        shell.Close();
                        return;
                    }

                    shell.Start();
                    ServiceManager.RunAfterZoneReady();
                };

                shell.FormClosing += (s, e) =>
                {
                    if (stopped.WaitOne(0))
                    {
                        return;
                    }

                    e.Cancel = true;
                    new Thread(() =>
                    {
                        stopShell();
                        shell.BeginInvoke(new Action(shell.Close));
                    }) { IsBackground = true }.Start();
                };

                if (!shutdownRequested)
                {
                    System.Windows.Forms.Application.Run(shell);
                }

                if (shutdownRequested)
                {
                    // The services are still being disposed on the thread that asked.
                    SpinWait.SpinUntil(() => !Application.ShuttingDown);
                }
                else
                {
                    Application.Shutdown();
                }

                CefRuntime.Shutdown();
            }

            logger.InfoFormat("Leaving with exit status [{0}]", (ExitStatus)System.Environment.ExitCode);
            System.Environment.Exit(System.Environment.ExitCode);
            return System.Environment.ExitCode;
        }
    }
}
