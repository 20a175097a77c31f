using TorroRen.Client.CEF;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.IO;
using File = Elnero.Playback.Client.Shared.IO.File;
using Xilium.CefGlue;

namespace TorroRen.GUI.Controls
{
	public class WebMediaElement : BaseMediaElementControl
	{
		#region fields

		private CefWebBrowser _browserCtl;
		private readonly SynchronizationContext _pUIThread;

		#endregion

		#region constructor

		public WebMediaElement()
		{
			this._pUIThread = SynchronizationContext.Current;
		}

		#endregion

		#region own properties

		public override string Name { get { return "WebMediaElement"; } }

		public override bool HasDeferredInitialisation { get { return true; } }

		public override bool Supported
		{
			get { return CefRuntime.IsInitialized; }
		}

		public override MediaType SourceType
		{
			get { return MediaType.Html; }
		}

		public override bool SupportsDoubleBuffering { get { return true; } }

		#endregion

		#region public methods

		public override void Initialise()
		{
			this.InitialisationWatch = new Stopwatch();
			this.InitialisationWatch.Start();

			base.Initialise();

			this._container.Dock = DockStyle.Fill;

			this._browserCtl = new CefWebBrowser
			{
				Dock = DockStyle.Fill,
				Visible = true,
			};

			this._browserCtl.BringToFront();

			this._browserCtl.BrowserCreated += this.BrowserCtl_BrowserCreated;

			this._container.Controls.Add(this._browserCtl);
		}

		private void BrowserCtl_BrowserCreated(object sender, EventArgs e)
		{
			IsInitialised = true;

			this.InitialisationWatch.Stop();

			Logger.Debug(string.Format("Initialisation completed after {0} ms.", this.InitialisationWatch.ElapsedMilliseconds));
		}

		public override void Enqueue(IExecution execution)
		{
			base.Enqueue(execution);

			this.PrepareForPlay(execution);
		}

		private void PrepareForPlay(IExecution execution)
		{
			try
			{
				if (!IsInitialised)
					throw new ApplicationException("Browser not ready");

				// load from url/file
				bool fromContent = false;
				string webPage = LibraryService.DesignPath(execution.Design.URN).LocalPath;

				if (MediaExtensions.Url.Contains(Path.GetExtension(execution.Design.URN), StringComparer.OrdinalIgnoreCase))
				{
					using (StreamReader reader = new StreamReader(File.OpenRead(LibraryService.DesignPath(execution.Design.URN))))
					{
						fromContent = true;
						webPage = reader.ReadToEnd();
					}
				}

				if (!fromContent)
				{
					webPage = webPage.Replace('\\', '/');
					webPage = "file:///" + webPage;
				}

				this._browserCtl.LoadUrl(webPage);
			}
			catch (Exception ex)
			{
				Error = ex;
			}
		}

		public override void Play()
		{
			base.Play();
			this._browserCtl.ExecuteJavaScript(string.Format("play('{0}')", Zone.ZoneID));
		}

		public override void Stop(bool forceTriggeringDesignEvents)
		{
			base.Stop(forceTriggeringDesignEvents);

			IDesign currentDesign = CurrentExecution?.Design;

			if (currentDesign == null || !currentDesign.IsProgrammaticDesign)
			{
				this._browserCtl.ExecuteJavaScript("stop()");
				this._browserCtl.LoadUrl("about:blank");
			}
		}

		public override void OnPause()
		{
			this._browserCtl.ExecuteJavaScript("pause()");
		}

		public override void OnResume()
		{
			this._browserCtl.ExecuteJavaScript("play()");
		}

		public override bool RequiresValidationBeforePlay
		{
			get { return true; }
		}

		public override MediaElementReadyState ReadyState
		{
			get { return GetReadyState(); }
		}
		#endregion

		#region private methods

		private MediaElementReadyState GetReadyState()
		{
			string isReadyValue;
			ManualResetEvent isReadySignal;
			MediaElementReadyState result = new MediaElementReadyState();

			try
			{
				Logger.DebugFormat("Asking a CefWebBrowser for the Ready state of the page");
				isReadySignal = new ManualResetEvent(false);
				isReadyValue = "none";
				ThreadPool.QueueUserWorkItem((u) =>
				{
					// If we need to skip the super-ad the page executes: setPageTitle("Skip : HandledSuperAd");
					// when the page is ready to go it executes:  setPageTitle("Ready : HandledSuperAd");
					// If it is still busy it executes: setPageTitle("Wait : HandledSuperAd");
				
					int maximumTimeoutLoop = 10;
					int loop = 1;
					while (loop < maximumTimeoutLoop)
					{
						// so first we make sure the page has finished loading
						if (!this._browserCtl.IsLoading)
						{
							int checkTitleMaxLoop = 10;

							while (checkTitleMaxLoop > 0)
							{
								checkTitleMaxLoop--;

								// once the page is loaded we can execute our super-ad handling checks.
								var bufferedTitle = this._browserCtl.Title;
								string readyVal = bufferedTitle?.Split(':')[0].ToLower().Trim();

								if (readyVal == "ready" || readyVal == "skip" || readyVal == "wait")
								{
									isReadyValue = bufferedTitle;
									break;
								}
								else
								{
									// Status returned was not valid or timedout.
									isReadyValue = "failure, title was: " + readyVal;
								}

								Thread.Sleep(20);
							}

							break;

						}

						else // If IsLoading is true we need to sleep a little bit and increase the loop value.
						{
							loop++;

							Thread.Sleep(33);
						}
					}

					// Signal that we have completed our ready check
					try
					{
						isReadySignal.Set();
					}
					catch (ObjectDisposedException)
					{
						// The caller stopped waiting and released the handle already.
					}

				});

				// Timeout here...
				if (!isReadySignal.WaitOne(1000))
				{
					// We could not handle this..  so we exit gracefully though.
					Logger.DebugFormat("Haven't received the Ready state in time.");
				}
				else
				{
					Logger.DebugFormat("Received the Ready state. It is " + isReadyValue);
				}

				isReadySignal.Dispose();

				string[] splitValue = isReadyValue.Split(':'); //Split the returned value into 2: status:message
				switch (splitValue[0].ToLower().Trim())
				{
					case "ready":
						result.State = TorroRen.GUI.Controls.ReadyState.Ready;
						break;

					case "skip":
						result.State = TorroRen.GUI.Controls.ReadyState.Skip;
						break;

					case "wait":
						result.State = TorroRen.GUI.Controls.ReadyState.Wait;
						break;

					default:
						//If HTML has not been modified it simply goes back to trying to play.
						//This can be caused when the user does not set the setPageTitle("Ready : Reason");
						result.State = TorroRen.GUI.Controls.ReadyState.Ready;
						break;
				}

				if (splitValue.Length > 1)
				{
					int firstColon = isReadyValue.IndexOf(':');
					result.Reason = isReadyValue.Substring(firstColon + 1);
				}
			}
			catch (Exception e)
			{
				Logger.Error("Error getting ready state", e);
			}

			return result;
		}

		#endregion

		#region Cleanup

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				this._browserCtl?.Dispose();

			base.Dispose(disposing);
		}

		#endregion
	}
}
