using TorroRen.ServiceStack;
using System;
using System.Drawing;
using System.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using Microsoft.Win32;
using Elnero.Playback.Client.Shared.Addins;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Extensions;
using TorroRen.Display;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Helpers;
using TorroRen.Management;
using TorroRen.Layout.Events;
using ILogger = Elnero.Playback.Client.Shared.Logging.ILogger;

namespace TorroRen.Layout
{
	/// <summary>
	/// Service to provide layout information to other components of the system.
	/// </summary>
	public class LayoutService : IInitialiseService, IService, IRegisterOnDemandService, IRequestResponseService, IDisposable
	{
		#region Private Fields

		/// <summary>
		/// Logger.
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Layout under management.
		/// </summary>
		private ILayoutManager _layoutManager;

		/// <summary>
		///  Flag to indicate whether this instance has been disposed.
		/// </summary>
		private bool _disposed;

		/// <summary>
		/// The alternate layout mode at the moment.
		/// </summary>
		private bool _alternateLayoutActive;

		#endregion


		#region Events

		/// <summary>
		/// Occurs when [on layout changed].
		/// </summary>
		public event EventHandler<LayoutChangedEventArgs> OnLayoutChanged;

		/// <summary>
		/// Occurs when [on display settings changed].
		/// </summary>
		public event EventHandler OnDisplaySettingsChanged;

		/// <summary>
		/// Occurs when [on face trigger triggered].
		/// </summary>
		public event EventHandler<FaceTriggerEventArgs> OnFaceTriggerTriggered;

		#endregion


		#region Public Properties

		/// <summary>
		/// Gets the default ID.
		/// <note>
		/// This is the default handler ID for a layout manager.
		/// </note>
		/// </summary>
		public static Guid DefaultID => Guid.Empty;
		#endregion

		#region Destructor
		/// <summary>
		/// Finalizes an instance of the <see cref="LayoutService" /> class.
		/// </summary>
		~LayoutService()
		{
			Dispose(false);
		}

		#endregion

		#region IService Implementation

		/// <summary>
		/// Gets the name of the service.
		/// </summary>
		/// <value>
		/// The name of the service.
		/// </value>
		string IService.ServiceName
		{
			get { return "TorroRen.Layout.LayoutService"; }
		}

		#endregion

		#region IInitialiseService Implementation

		/// <summary>
		/// Initialises this instance.
		/// </summary>
		void IInitialiseService.Initialise()
		{
			// loading layout manager
			_layoutManager = ExtensionLoader.LoadExtension<ILayoutManager>(
				"/TorroRen/Layout/LayoutManager",
				typeof(LayoutManager));
			_layoutManager.OnLayoutChanged += LayoutManager_OnLayoutChanged;

			// SystemEvents is used only on NT platforms. Dispose detaches it under the same check.
			if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
			}

			// Management and operating-hours handlers are attached only once the service manager
			// has started, so commands raised before then are not seen. They are never detached,
			// which is why the handlers check _disposed.
			ServiceManager.OnStarted += (sender, args) =>
			{
				ServiceManager.ManagementService.OnInterruptCommand += ManagementService_OnInterruptCommand;
				ServiceManager.ManagementService.OnLayoutChange += ManagementService_OnLayoutChange;

				// Every minute the layout is rebuilt, so zones are included or dropped according
				// to their operating times.
				ServiceManager.Get<global::Player.Core.Services.OperatingHours.OperatingTimesService>().
					RefreshEveryMinute += (s, e) => { GenerateLayout(); };


			};
		}

		#endregion

		private void ManagementService_OnLayoutChange(int layout, int enableTransitions, int transitionDuration)
		{
			if (_disposed)
			{
				return;
			}
			// 0 selects the normal layout and 1 the alternate one. Any other value is ignored.
			switch (layout)
			{
				case 0:
				{
					AlternateLayout(false, enableTransitions, transitionDuration);
					break;
				}
				case 1:
				{
					AlternateLayout(true, enableTransitions, transitionDuration);
					break;
				}
			}
		}

		private void GenerateLayout()
		{
			// Generate layout again but this time filter out 'zones'
			// that shouldn't be active for the start and stop times
			if (_disposed)
			{
				return;
			}
			_layoutManager.GenerateLayout();
		}

		private void ManagementService_OnInterruptCommand(ManagementService.InterruptEvent @event)
		{
			if (_disposed)
			{
				return;
			}
			// Interrupt states other than these two leave the layout untouched.
			switch (@event.InterruptState)
			{
				case InterruptState.NormalLayout:
				{
					AlternateLayout(false);
					break;
				}
				case InterruptState.AlternateLayout:
				{
					AlternateLayout(true);
					break;
				}
			}
		}

		private void AlternateLayout(bool goToAlternateLayout, int enableTransitions = 0, int transitionDuration = 0)
		{
			// The flag is stored before the triggers are raised, so a layout change raised from a
			// handler replays the new state.
			_alternateLayoutActive = goToAlternateLayout;

			foreach (Guid faceid in GetLayout().Faces.Keys)
			{
				var eventArgs = new FaceTriggerEventArgs
				{
					Type = FaceTriggerType.AlternateLayout,
					FaceID = faceid,
					IsActive = goToAlternateLayout,
					EnableTransitionForAlternateDimensions = enableTransitions,
					TransitionDuration = transitionDuration
				};

				Trigger_OnFaceTriggerTriggered(eventArgs);
			}

		}

		/// <summary>
		/// Handles the OnDisplaySettingsChanged event of the SystemEvents control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
		{
			foreach (var display in DisplayManager.Instance.GetAllDisplays().Select(d => new Common.Display
			{
				Height = d.Height,
				Width = d.Width,
				X = d.OriginX,
				Y = d.OriginY,
				DeviceName = d.DeviceName,
				Primary = d.Primary
			}).ToList())
			{
				Logger.DebugFormat("{0}: X = {1}, Y =  {2}, Size = {3}x{4}", display.DeviceName, display.X, display.Y, display.Width, display.Height);
			}

			// Before the layout manager is loaded, display changes are only logged and not
			// forwarded.
			if (_layoutManager != null)
			{
				var layout = GetLayout();
				Logger.Warn("Display Settings has changed. Generating the layout...");

				Logger.DebugFormat("Size of layout {0}.", layout.Bounds.Size);
				foreach (var face in layout.Faces.Values)
				{
					Logger.DebugFormat("face {0}: X = {1}, Y = {2}, Size = {3}", face.FaceID, face.Bounds.X, face.Bounds.Y, face.Bounds.Size);
					foreach (var zone in face.Zones)
					{
						Logger.DebugFormat("zone {0}: X = {1}, Y = {2}, Size = {3}", zone.ZoneID, zone.Bounds.X, zone.Bounds.Y, zone.Bounds.Size);
					}
				}

				OnDisplaySettingsChanged?.Invoke(this, e);
			}
		}

		private void Trigger_OnFaceTriggerTriggered(FaceTriggerEventArgs e)
		{
			if (OnFaceTriggerTriggered != null)
			{
				OnFaceTriggerTriggered(this, e);
			}
			else
			{
				// A trigger with no subscriber is dropped after this warning.
				Logger.Warn("Face triggerred but no handler");
			}
		}

		#region IRequestResponseService Implementation

		/// <summary>
		/// Gets the request.
		/// </summary>
		/// <returns></returns>
		Request IRequestResponseService.GetRequest()
		{
			var displays = DisplayManager.Instance.GetAllDisplays().Select(d => new Common.Display
			{
				Height = d.Height,
				Width = d.Width,
				X = d.OriginX,
				Y = d.OriginY,
				DeviceName = d.DeviceName,
				Primary = d.Primary
			}).ToList();
			var request = new LayoutRequest { IsEmpty = false, Displays = displays };
			return request;
		}

		/// <summary>
		/// Called the server request has been made.
		/// </summary>
		/// <param name="response"></param>
		void IRequestResponseService.OnResponse(Response response)
		{
			var layoutResponse = response as LayoutResponse;
			if (layoutResponse == null)
			{
				return;
			}

			var faces = Enumerable.Empty<IFace>();
			// A reply without faces saves an empty list, which clears the layout rather than
			// keeping the old one.
			if (layoutResponse.HasFaces)
			{
				faces = layoutResponse.Faces.Select(f => (IFace)new Face(f.FaceID, f.X, f.Y, f.Width, f.Height,
					f.Zones.Select(z => (IZone)new Zone(z.ZoneID, z.X, z.Y,
						z.Width, z.Height, z.EnableSynchronization, z.SynchronizationGroupName, z.FrameSynchPortRangeStart, z.EnableTransitions,
						z.TransitionDurationMs, z.TransitionModeIDsStringified, z.TransitionEasingModeID, f.Width, f.Height, z.AlternateX, z.AlternateY, z.AlternateWidth, z.AlternateHeight, z.EnableClockSynchronization, z.CanPlayFullscreenContent, z.Attributes))));
			}

			// The face projection is lazy, so it is run once here and the manager gets a fixed
			// list.
			_layoutManager.SaveLayout(faces.ToList());
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns the layout of the service.
		/// </summary>
		/// <returns>
		/// Compiled layout.
		/// </returns>
		public ILayout GetLayout()
		{
			if (_layoutManager == null)
			{
				return null;
			}

			return _layoutManager.GetLayout();
		}

		private void LayoutManager_OnLayoutChanged(object sender, LayoutChangedEventArgs e)
		{
			// Subscribers see the new layout before the alternate trigger is replayed on top of
			// it.
			OnLayoutChanged?.Invoke(this, e);
			// Send alternate layout trigger events
			if (_alternateLayoutActive)
			{
				// After a rebuild, faces that are new or were recreated would otherwise show the
				// normal layout, so the alternate trigger is sent again. It uses zero transition
				// values, not the ones from the original command.
				AlternateLayout(true);
			}

		}

		public void SetFullScreenZone(Guid zoneID, bool setFullScreen)
		{
			// Need to find the face that has this zone
			var face = GetLayout().Faces.Values.FirstOrDefault(f => f.Zones.Any(z => z.ZoneID == zoneID));
			if (face != null)
			{
				// The fullscreen rectangle starts at the face origin, so it is in face-relative
				// coordinates and covers the whole face.
				var fullScreenEvent = new ZoneFullScreenFaceTriggerEventArgs(zoneID, face.FaceID, new Rectangle(new Point(0, 0), face.Bounds.Size), setFullScreen);
				Trigger_OnFaceTriggerTriggered(fullScreenEvent);
			}
			else
			{
				Logger.DebugFormat("ZoneID {0} or it's face not found in faces when trying to make it fullscreen", zoneID);
			}
		}

		public void SetZoneMasterSlaveState(Guid zoneID, MasterSlaveState state)
		{
			// An empty ID is ignored.
			if(zoneID == Guid.Empty)
			{
				return;
			}
			
			// Each face contributes its first zone with this ID, so a zone shared by several faces
			// gets the state on all of them.
			var zones = GetLayout().Faces.Values.Select(f => f.Zones.FirstOrDefault(z => z.ZoneID == zoneID)).ToList();
			foreach (var zone in zones)
			{
				if (zone != null)
				{
					zone.MasterSlaveState = state;
				}
			}
		}

		#endregion

		internal static Rectangle GetVirtualDesktop()
		{
			var allDisplaysBounds = DisplayManager.Instance.GetAllDisplays().Select(d => new Rectangle(d.OriginX, d.OriginY, d.Width, d.Height)).ToList();
			return Accumulate(allDisplaysBounds);
		}

		/// <summary>
		/// Generate the union from a list of rectangles.
		/// </summary>
		/// <param name="allDisplaysBounds">Rectangles.</param>
		/// <returns>Union of all rectangles.</returns>
		internal static Rectangle Accumulate(IList<Rectangle> allDisplaysBounds)
		{
			// The seed's Right and Bottom evaluate to -1, so the first bound sets the left and top
			// edges. With an empty list the seed itself is returned. For example, (0,0,1920,1080)
			// and (1920,0,1280,1024) give (0,0,3200,1080).
			Rectangle accumul = new Rectangle(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
			foreach (var bound in allDisplaysBounds)
			{
				accumul = Rectangle.Union(accumul, bound);
			}
			return accumul;
		}

		public ILayout GetLayoutIncludingFacesOutsideOperatingHours()
		{
			var facesOutsideOfHours = _layoutManager.GetFaces();

			// Bounds come from all faces, including those outside operating hours. With no faces,
			// the union seed is used as the bounds.
			var layout = new Layout(Accumulate(facesOutsideOfHours.Select(f => f.Bounds).ToList()));
			facesOutsideOfHours.ForEach(layout.AddFace);

			return layout;
		}


		/// <summary>
		///  Releases unmanaged and managed resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		///  Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">
		///  <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
		/// </param>
		public void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				_layoutManager?.Dispose();
				if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
				}			
			}

			// The flag is set on the finalizer path too, so later management events are ignored
			// even though their handlers stay attached.
			_disposed = true;
		}
	}
}
