using System;
using System.Threading;
using Player.Core.Services;
using TorroRen.Bootstrapper;
using TorroRen.GUI;
using TorroRen.GUI.SimpleWinForms;
using TorroRen.Network;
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
            // Mono reads each child's output (every LinuxBrowser's and mpv's) on a thread-pool thread that blocks
            // for the child's life, and the pool grows slowly past its minimum (the core count): with more
            // children than that, their start lines waited seconds and the player killed them as hung.
            ThreadPool.SetMinThreads(64, 64);

            using (var processLock = new LinuxProcessLock(logger))
            {
                if (processLock.Exists)
                {
                    logger.Error("Another player is running; leaving");
                    return (int)ExitStatus.Failure;
                }

                CefRuntime.Initialize();

                // The shell lays out the layout it finds when it starts and listens for changes only after that,
                // so a check-in waits until it listens: a layout stored meanwhile would never be shown.
                var shellListens = new ManualResetEvent(false);
                ServiceManager.OnServiceInitialized += a =>
                {
                    if (a.Service is NetworkService network)
                    {
                        network.OnCheckingIn += (s, e) => shellListens.WaitOne();
                    }
                };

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
                    shellListens.Set();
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
                    shellListens.Set();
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
