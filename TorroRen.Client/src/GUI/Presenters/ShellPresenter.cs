/*
 * Owns the shell window's faces: on start it builds them from the current layout and subscribes to
 * layout service events, and on stop it unsubscribes and destroys them. Every layout change
 * destroys all faces and recreates them from the new layout under LayoutMutex, which face
 * presenters also take, then starts them. Face triggers go to the matching GUI face with that
 * face's layout zones, and display setting changes reapply kiosk mode.
 */
using System;
using System.Linq;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.Layout.Events;

namespace TorroRen.GUI.Presenters
{
	public class ShellPresenter : BasePresenter
	{
		public override string PresenterName => "ShellPresenter";

		protected IShell View => (IShell) base.View;

		public ShellPresenter(IShell presenterView)
			: base(presenterView)
		{
			presenterView.OnStarted += this.PresenterView_OnStarted;
			presenterView.OnStopped += this.PresenterView_OnStopped;
		}

		#region Event Handlers

		private void PresenterView_OnStarted(object sender, EventArgs e)
		{
			this.Layout(LayoutService.GetLayout());
			LayoutService.OnLayoutChanged += this.LayoutService_OnLayoutChanged;
			LayoutService.OnDisplaySettingsChanged += this.LayoutService_OnDisplaySettingsChanged;
			LayoutService.OnFaceTriggerTriggered += this.LayoutService_OnFaceTrigger;
		}

		private void PresenterView_OnStopped(object sender, EventArgs e)
		{
			LayoutService.OnLayoutChanged -= this.LayoutService_OnLayoutChanged;
			LayoutService.OnDisplaySettingsChanged -= this.LayoutService_OnDisplaySettingsChanged;
			LayoutService.OnFaceTriggerTriggered -= this.LayoutService_OnFaceTrigger;
			// ToList copies the faces so DestroyFace can change the dictionary during the loop.
			foreach (Views.IFace face in View.Faces.Values.ToList())
			{
				View.DestroyFace(face);
			}
		}

		private void LayoutService_OnLayoutChanged(object sender, LayoutChangedEventArgs e)
		{
			this.Layout(e.Layout);
		}

		private void LayoutService_OnDisplaySettingsChanged(object sender, EventArgs e)
		{
			// Only kiosk mode is reapplied; other window modes are left as they are after a
			// display change.
			if (this.View.CurrentWindowMode == WindowMode.Kiosk)
			{
				this.View.SetWindowMode(WindowMode.Kiosk);
			}
		}

		private void LayoutService_OnFaceTrigger(object sender, FaceTriggerEventArgs e)
		{
			// The layout is read fresh for each trigger; if the face is missing from the GUI or
			// the layout, the trigger is only logged at info level.
			ILayout layout = LayoutService.GetLayout();
			if (this.View.Faces.ContainsKey(e.FaceID))
			{
				Views.IFace guiFace = this.View.Faces[e.FaceID];
				if (layout.Faces.ContainsKey(e.FaceID))
				{
					TorroRen.Layout.IFace layoutFace = layout.Faces[e.FaceID];
					guiFace.TriggerZones(e, layoutFace.Zones.ToList());
				}
				else
				{
					Logger.InfoFormat("Received face trigger for Face {0}, which was not found in the layout.", e.FaceID);
				}
			}
			else
			{
				Logger.InfoFormat("Received face trigger for Face {0}, which was not found in the dictionary", e.FaceID);
			}
		}

		#endregion

		/// <summary>
		/// Taken by this Layout and by FacePresenter's layout and teardown; Monitor locks are
		/// reentrant, so the same thread can take it again while already holding it.
		/// </summary>
		public static readonly object LayoutMutex = new object();

		private void Layout(ILayout layout)
		{
			lock (LayoutMutex)
			{
				// destroy all faces
				foreach (Views.IFace face in View.Faces.Values.ToList())
				{
					View.DestroyFace(face);
				}

				// set new layout on view
				View.SetLayout(layout);

				// A null or empty layout leaves the shell with no faces.
				if(layout != null && layout.Faces.Any()){
					foreach (TorroRen.Layout.IFace face in layout.Faces.Values)
					{
						View.CreateFace(face);

						// if the current view doesn't support multiple faces,
						// break out of the loop because no one else is gonna be able to be created after it.
						// faces that have an index higher than 0 must come from a view instance that supports multiple faces.
						if (!View.SupportsMultipleFaces)
							break;
					}

				}

				// Faces are started only after all of them are created, still inside the lock.
				foreach (Views.IFace face in View.Faces.Values)
				{
					face.Start();
				}
			}
		}
	}
}
