/*
 * Builds the zones of one display face from the current layout when its view starts, and destroys
 * them when it stops. Both paths hold ShellPresenter.LayoutMutex, so zone work never overlaps the
 * shell rebuilding faces. Layout decides for each zone whether it gets fullsize content and
 * synchronization, creates it on the view, then starts every zone on a pool thread and waits up to
 * five seconds for each one.
 */
using System;
using System.Linq;
using System.Threading;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.Layout.Events;

namespace TorroRen.GUI.Presenters
{
	public class FacePresenter : BasePresenter
	{
		public override string PresenterName => "FacePresenter";

		protected Views.IFace View => (Views.IFace)base.View;

		public FacePresenter(IView presenterView)
			: base(presenterView)
		{
			presenterView.OnStarted += this.presenterView_OnStarted;
			presenterView.OnStopped += this.presenterView_OnStopped;
		}

		#region event handlers

		private void presenterView_OnStarted(object sender, EventArgs e)
		{
			this.Layout(LayoutService.GetLayout());
		}

		private void presenterView_OnStopped(object sender, EventArgs e)
		{
			lock(ShellPresenter.LayoutMutex)
			{
				// ToList copies the zones first, so the loop does not enumerate a collection that
				// DestroyZone may change.
				foreach (var zone in View.Zones.ToList())
				{
					View.DestroyZone(zone);
				}
			}
		}

		#endregion

		void Layout(ILayout layout)
		{
			lock (ShellPresenter.LayoutMutex)
			{
				if (layout != null)
				{
					// Fullscreen-capable zones are gathered across every face of the layout, not
					// only this one; one such zone on another face means a zone here without the
					// flag gets no fullsize content.
					var zonesWhichCanPlayFullsizeContent = layout.Faces.Values.SelectMany(f => f.Zones.Where(z => z.CanPlayFullscreenContent)).ToList();

					if (zonesWhichCanPlayFullsizeContent.Count > 1)
						Logger.Warn("This face has multiple zones who can play fullscreen spots. This is not supported and may cause issues. ");

					if (layout.Faces.ContainsKey(View.FaceID))
					{
						var face = layout.Faces[View.FaceID];
						if (face.Zones.Any())
						{
							foreach (var zone in face.Zones)
							{
								//If this zone claims, fullsized content, or if there isn't ANY fullsize content zone, we'll assign it fullsized
								var usesFullsizeContent = zone.CanPlayFullscreenContent || !zonesWhichCanPlayFullsizeContent.Any();

								//If we're NOT fullsized this zone and synchronization is enabled on this zone, we will assign this zone as being synchronized
								var isSynchronized = true;

								// isSynchronized stays true unless another synchronizing
								// fullscreen-capable zone shares this zone's group name; fullsize
								// zones and zones with synchronization off always keep true.
								if (!usesFullsizeContent && zone.EnableSynchronization)
									isSynchronized = !zonesWhichCanPlayFullsizeContent.Any(z => z.SynchronizationGroupName == zone.SynchronizationGroupName && (z.ZoneID != zone.ZoneID) && z.EnableSynchronization);

								View.CreateZone(zone, face.Bounds.Size, usesFullsizeContent, isSynchronized);

								// A view that supports one zone only creates the first zone of the
								// face.
								if (!View.SupportsMultipleZones)
									break;
							}
						}
					}
				}

				foreach (var zone in View.Zones)
				{
					// Hidden zones are deactivated before they are started.
					if (zone.IsHiddenZone)
						zone.DeactivateHiddenZone();

					// Start runs on a pool thread while WaitOne blocks up to five seconds for the
					// zone's Created signal; the result is ignored, so a slow zone only delays the
					// loop, with the mutex still held.
					ThreadPool.QueueUserWorkItem(ts => zone.Start());

					((ZonePresenter)zone.Presenter).Created.WaitOne(TimeSpan.FromSeconds(5), false);
				}
			}
		}
	}
}
