/*
 * Loads face and zone rectangles from two database tables, builds a layout from them, caches it
 * and tells subscribers when it changes. GetLayout builds the layout on first use. SaveLayout
 * replaces every stored row in one transaction and then rebuilds. GenerateLayout reads faces
 * through GetFaces, falls back to a single full-desktop face and zone when none are stored, and
 * logs geometry warnings. It swaps the cached layout and raises OnLayoutChanged only when Equals
 * reports a difference. All public work runs under one lock, and the nested data objects map rows
 * to SQL parameters and back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;

using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;

using Player.Core.Services.OperatingHours;
using TorroRen.ServiceStack;

namespace TorroRen.Layout
{
	/// <summary>
	/// Owns the data access object and the cached layout; the layout is rebuilt from the database,
	/// never edited in place.
	/// </summary>
	public class LayoutManager : ILayoutManager, IDisposable
	{
		private static readonly ILogger _logger = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );
		/// <summary>
		/// Null until GenerateLayout first runs; after that it is only replaced, and only by a
		/// layout that differs from it.
		/// </summary>
		private ILayout _layout;

		/// <summary>
		/// Every public method locks this object. C# locks are reentrant, so SaveLayout can call
		/// GenerateLayout, and GenerateLayout can call GetFaces, on the same thread without
		/// deadlocking.
		/// </summary>
		private readonly object _mutex = new object();
		/// <summary>
		/// Created in the constructor and disposed only by Dispose(true); all queries and
		/// transactions go through it.
		/// </summary>
		private readonly BaseDalc _dalc;

		/// <summary>
		/// Raised from inside the lock, so handlers run while the mutex is held and other threads
		/// calling into the manager wait until they return.
		/// </summary>
		public event EventHandler<LayoutChangedEventArgs> OnLayoutChanged;

		public LayoutManager()
		{
			// The cast throws InvalidCastException if the database service returns a data access
			// object that is not a BaseDalc.
			_dalc = (BaseDalc) ServiceManager.DatabaseService.CreateDalc();
		}

		~LayoutManager()
		{
			// Passes false, so only the disposed flag is set; _dalc is left for its own
			// finalization.
			Dispose( false );
		}

		public ILayout GetLayout()
		{
			lock( _mutex )
			{
				// The first caller triggers a full read from the database; later callers get the
				// cached instance until a save or rebuild replaces it.
				if( _layout == null )
				{
					GenerateLayout();
				}
			}

			return _layout;
		}

		public IList<IFace> GetFaces()
		{
			lock( _mutex )
			{
				// Runs the face query once, then reruns the whole zone query for each face and
				// filters by FaceID in memory, so three faces cost four queries. Zone rows whose
				// FaceID matches no face are never returned. Each zone also receives its parent
				// face's width and height.
				return _dalc.Query<FaceDataObject>( FaceDataObject.SelectSql, FaceDataObject.Read )
					.Select<FaceDataObject, IFace>( fdo => new Face( fdo.FaceID, fdo.X, fdo.Y, fdo.Width, fdo.Height, _dalc.Query<ZoneDataObject>(
						                                                                         ZoneDataObject.SelectSql,
					                                                                         ZoneDataObject.Read )
						                                                                         .Where( zdo => zdo.FaceID == fdo.FaceID )
						                                                                         .Select( zdo => new Zone( zdo.ZoneID,
						                                                                                                   zdo.X,
						                                                                                                   zdo.Y,
						                                                                                                   zdo.Width,
						                                                                                                   zdo.Height,
						                                                                                                   zdo.EnableSynchronization,
						                                                                                                   zdo.
							                                                                                                   SynchronizationGroupName,
						                                                                                                   zdo.
							                                                                                                   FrameSynchPortRangeStart,
						                                                                                                   zdo.
							                                                                                                   EnableTransitions,
						                                                                                                   zdo.
							                                                                                                   TransitionDurationMs,
						                                                                                                   zdo.
							                                                                                                   TransitionModeIDsStringified,
						                                                                                                   zdo.TransitionEasingModeID,
						                                                                                                   fdo.Width,
						                                                                                                   fdo.Height,
						                                                                                                   zdo.AlternateX,
						                                                                                                   zdo.AlternateY,
						                                                                                                   zdo.AlternateWidth,
						                                                                                                   zdo.AlternateHeight,
						                                                                                                   zdo.
							                                                                                                   EnableClockSynchronization,
						                                                                                                   zdo.CanPlayFullscreenContent,
						                                                                                                   zdo.Attributes ) ).
						                                                                         ToList() ) )
					.ToList();
			}
		}

		public void SaveLayout( IList<IFace> faces )
		{
			lock( _mutex )
			{
				// Declared outside the try so the catch block can roll back the same transaction.
				IDbTransaction tx = null;

				try
				{
					tx = _dalc.StartTransaction();
					// Every existing row is removed before inserting, so a face or zone missing
					// from the argument disappears from storage. Zones are deleted before faces.
					_dalc.Execute( tx, "delete from CoreZoneLayout" );
					_dalc.Execute( tx, "delete from CoreFaceLayout" );

					// With an empty list the transaction commits with both tables empty, and
					// GenerateLayout then falls back to the default layout. A null list throws
					// here, inside the try, so the deletes are rolled back.
					if( faces.Any() )
					{
						// PlayerID is not taken from the face; every row is stamped with the
						// current player's ID from PlayerService.
						_dalc.Update( tx,
						             @"insert or replace into CoreFaceLayout ( 
                                                    FaceID, PlayerID, Height, Width, X, Y ) values ( 
                                                    @FaceID, @PlayerID, @Height, @Width, @X, @Y )",
						             faces.Select( f => new FaceDataObject { FaceID = f.FaceID, PlayerID = ServiceManager.PlayerService.PlayerID, Height = f.Bounds.Height, Width = f.Bounds.Width, X = f.Bounds.X, Y = f.Bounds.Y } ),
						             FaceDataObject.GenerateParameters,
						             FaceDataObject.FillParameters );

						// Zone inserts are skipped when no face has zones, leaving CoreZoneLayout
						// empty.
						if( faces.SelectMany( f => f.Zones ).Any() )
						{
							// Each zone row takes its FaceID from the enclosing face, not from the
							// zone. A missing AlternateBounds writes null to all four alternate
							// columns together, and a null Attributes dictionary is stored as an
							// empty one.
							_dalc.Update( tx,
							              @"insert or replace into CoreZoneLayout ( 
                                                    ZoneID, FaceID, Height, Width, X, Y, EnableSynchronization, SynchronizationGroupName, EnableTransitions, TransitionDurationMs, FrameSynchPortRangeStart, TransitionModeIDsStringified, TransitionEasingModeID, AlternateHeight, AlternateWidth, AlternateX, AlternateY, EnableClockSynchronization, CanPlayFullscreenContent, Attributes ) values ( 
                                                    @ZoneID, @FaceID, @Height, @Width, @X, @Y, @EnableSynchronization, @SynchronizationGroupName, @EnableTransitions, @TransitionDurationMs, @FrameSynchPortRangeStart, @TransitionModeIDsStringified, @TransitionEasingModeID, @AlternateHeight, @AlternateWidth, @AlternateX, @AlternateY, @EnableClockSynchronization, @CanPlayFullscreenContent, @Attributes )",
							              faces.SelectMany( f => f.Zones, ( f, z ) => new ZoneDataObject { ZoneID = z.ZoneID, FaceID = f.FaceID, Height = z.Bounds.Height, Width = z.Bounds.Width, X = z.Bounds.X, Y = z.Bounds.Y, EnableSynchronization = z.EnableSynchronization, SynchronizationGroupName = z.SynchronizationGroupName, EnableTransitions = z.EnableTransitions, TransitionDurationMs = z.TransitionDurationMs, FrameSynchPortRangeStart = z.FrameSynchPortRangeStart, TransitionModeIDsStringified = z.TransitionModeIDsStringified, TransitionEasingModeID = z.TransitionEasingModeID, AlternateX = z.AlternateBounds == null ? (int?) null : z.AlternateBounds.Value.X, AlternateY = z.AlternateBounds == null ? (int?) null : z.AlternateBounds.Value.Y, AlternateWidth = z.AlternateBounds == null ? (int?) null : z.AlternateBounds.Value.Width, AlternateHeight = z.AlternateBounds == null ? (int?) null : z.AlternateBounds.Value.Height, EnableClockSynchronization = z.EnableClockSynchronization, CanPlayFullscreenContent = z.CanPlayFullscreenContent, Attributes = z.Attributes ?? new Dictionary<string, string>() } ),
							              ZoneDataObject.GenerateParameters,
							              ZoneDataObject.FillParameters );
						}
					}

					_dalc.CommitTransaction( tx );
				}
				catch
				{
					// Undoes the deletes as well as any partial inserts, then rethrows the
					// original exception with its stack intact; the cached layout is left
					// unchanged.
					_dalc.RollbackTransaction( tx );
					throw;
				}

				// Runs only after a successful commit and reads the rows back, so the new layout
				// reflects what was actually stored rather than the objects passed in.
				GenerateLayout();
			}
		}

		public void GenerateLayout()
		{
			lock( _mutex )
			{
				// Read on every rebuild, so a change in the display setup is picked up the next
				// time the layout is generated.
				var virtualDesktop = LayoutService.GetVirtualDesktop();
				var faces = GetFaces();

				ILayout newLayout;

				// Stored faces win; the default layout is used only when the face table is empty.
				if( faces.Any() )
				{
					newLayout = CreateLayout( virtualDesktop, faces );

					// The geometry checks only log warnings; an out-of-bounds layout is still
					// cached and published.
					if( !virtualDesktop.Contains( newLayout.Bounds ) )
					{
						_logger.Warn( "Generated layout appears outside the bounds of the current display" );
					}

					// These checks cover every stored face, including faces that CreateLayout
					// leaves out because they are outside operating hours.
					if( !faces.All( f => newLayout.Bounds.Contains( f.Bounds ) ) )
					{
						_logger.Warn( "A face appears outside the bounds of the current display" );
					}

					foreach( var face in faces )
					{
						// Zone bounds are relative to their face, so they are shifted by the face
						// origin first. For a face at (100,50) sized 800x600 and a zone at (700,0)
						// sized 200x100, the shifted zone is (800,50,200,100); its right edge is
						// at 1000, past the face edge at 900, so a warning is logged.
						if( !face.Zones.All( z => face.Bounds.Contains( new Rectangle( face.Bounds.X + z.Bounds.X, face.Bounds.Y + z.Bounds.Y, z.Bounds.Width, z.Bounds.Height ) ) ) )
						{
							_logger.Warn( "A zone appears outside the bounds of its parent" );
						}

						// Compares each zone with every other zone in the same face, skipping
						// itself via Equals. Rectangle.IntersectsWith uses strict comparisons, so
						// zones that only share an edge, such as (0,0,400,600) and
						// (400,0,400,600), do not trigger the warning.
						if( face.Zones.Any( zone => face.Zones.Any( otherZone => !zone.Equals( otherZone ) && zone.Bounds.IntersectsWith( otherZone.Bounds ) ) ) )
						{
							_logger.Warn( "One of more zones appears to intersect another" );
						}
					}
				}
				else
				{
					newLayout = CreateDefaultLayout( virtualDesktop );
				}

				// A rebuild that yields an equal layout leaves the cache untouched and raises no
				// event, so repeated saves of the same data do not notify subscribers.
				if( !newLayout.Equals( _layout ) )
				{
					_layout = newLayout;
					RaiseOnLayoutChanged( newLayout );
				}
			}
		}

		protected ILayout CreateLayout( Rectangle virtualDesktop, IList<IFace> faces )
		{
			// The layout bounds are accumulated from all faces, including ones skipped below, so
			// the bounds can cover faces that are not added.
			var newLayout = new Layout( LayoutService.Accumulate( faces.Select( f => f.Bounds ).ToList() ) );

			// Resolved on each call rather than stored, so the layout uses whatever service
			// instance is registered at rebuild time.
			var operatingTimesService = ServiceManager.Get<OperatingTimesService>();

			foreach( var face in faces )
			{
				// A face outside its operating hours is simply left out; if none are operational,
				// the layout has bounds but no faces.
				if( operatingTimesService.IsOperational( face.FaceID ) )
				{
					newLayout.AddFace( face );
				}
			}

			return newLayout;
		}

		/// <summary>
		/// Virtual so a subclass can supply a different fallback; it is used only when no faces are
		/// stored.
		/// </summary>
		protected virtual ILayout CreateDefaultLayout( Rectangle virtualDesktop )
		{
			var newLayout = new Layout( virtualDesktop );
			// One face and one zone, both keyed by LayoutService.DefaultID and both covering the
			// whole virtual desktop; the zone is given an empty attribute dictionary rather than
			// null.
			newLayout.AddFace( new Face( LayoutService.DefaultID, newLayout.Bounds, new Zone( LayoutService.DefaultID, newLayout.Bounds, false, null, 16000, false, 0, null, Guid.Empty, newLayout.Bounds.Size, null, null, null, null, false, false, new Dictionary<string, string>() ).AsEnumerable() ) );

			return newLayout;
		}

		private void RaiseOnLayoutChanged( ILayout layout )
		{
			// Copies the delegate first so a handler unsubscribing between the null check and the
			// call cannot cause a NullReferenceException.
			var evt = OnLayoutChanged;
			if( evt != null )
			{
				evt( this, new LayoutChangedEventArgs( layout ) );
			}
		}

		#region Dispose

		/// <summary>
		/// Makes Dispose idempotent; later calls return immediately.
		/// </summary>
		private bool _disposed;

		public void Dispose()
		{
			Dispose( true );

			// The finalizer has nothing left to do after an explicit dispose, so finalization is
			// skipped.
			GC.SuppressFinalize( this );
		}
		public void Dispose( bool disposing )
		{
			// Repeated calls, including the finalizer after an explicit dispose, do nothing.
			if( _disposed )
			{
				return;
			}

			// Managed resources are released only on an explicit dispose; from the finalizer,
			// _dalc may already have been finalized.
			if( disposing )
			{
				if( _dalc != null )
				{
					_dalc.Dispose();
				}
			}

			_disposed = true;
		}

		#endregion Dispose

		#region FaceDataObject

		/// <summary>
		/// Maps CoreFaceLayout rows to and from objects for the data access helpers; its members
		/// are used only by GetFaces and SaveLayout.
		/// </summary>
		private class FaceDataObject : BaseDataObject
		{
			/// <summary>
			/// Column name to position in the select result, filled together with SelectSql by
			/// PopulateSelectCache in the static constructor.
			/// </summary>
			private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
			/// <summary>
			/// These names must match the keys used in Read and the order of the generated select.
			/// </summary>
			private static readonly string[] Columns = { "FaceID", "PlayerID", "Height", "Width", "X", "Y" };

			private const string TableName = "CoreFaceLayout";

			internal static readonly string SelectSql;
			/// <summary>
			/// Same statement text that SaveLayout passes to Update.
			/// </summary>
			internal const string UpdateSql = @"insert or replace into CoreFaceLayout ( 
                                                    FaceID, PlayerID, Height, Width, X, Y ) values ( 
                                                    @FaceID, @PlayerID, @Height, @Width, @X, @Y )";

			/// <summary>
			/// The value array is sized from the cache, so GetValues copies exactly the selected
			/// columns. Each property is then read by cached position, which depends on the select
			/// column order matching the cache.
			/// </summary>
			internal static readonly Func<IDataRecord, FaceDataObject> Read = record =>
				{
					var values = new object[SelectColumnCache.Count];
					record.GetValues( values );

					return new FaceDataObject
					{
						FaceID = values.GetValue<Guid>( SelectColumnCache["FaceID"] ),
						PlayerID = values.GetValue<Guid>( SelectColumnCache["PlayerID"] ),
						Height = values.GetValue<int>( SelectColumnCache["Height"] ),
						Width = values.GetValue<int>( SelectColumnCache["Width"] ),
						X = values.GetValue<int>( SelectColumnCache["X"] ),
						Y = values.GetValue<int>( SelectColumnCache["Y"] )
					};
				};

			/// <summary>
			/// The instance argument is ignored; a fresh set of typed input parameters is created.
			/// Their names must match the @ placeholders in the insert statement.
			/// </summary>
			public static readonly Func<FaceDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = ( instance, dalc ) =>
				new List<IDbDataParameter>
			{
				dalc.CreateInParameter("@FaceID", DbType.Guid ),
				dalc.CreateInParameter("@PlayerID", DbType.Guid ),
				dalc.CreateInParameter("@Height", DbType.Int32 ),
				dalc.CreateInParameter("@Width", DbType.Int32 ),
				dalc.CreateInParameter("@X", DbType.Int32 ),
				dalc.CreateInParameter("@Y", DbType.Int32 )
			};

			/// <summary>
			/// Parameters are found by name, so order does not matter, but First throws
			/// InvalidOperationException if a name was not generated.
			/// </summary>
			public static readonly Action<FaceDataObject, IList<IDbDataParameter>> FillParameters = ( instance, parameters ) =>
				{
					parameters.First( p => p.ParameterName == "@FaceID" ).Value = instance.FaceID;
					parameters.First( p => p.ParameterName == "@PlayerID" ).Value = instance.PlayerID;
					parameters.First( p => p.ParameterName == "@Height" ).Value = instance.Height;
					parameters.First( p => p.ParameterName == "@Width" ).Value = instance.Width;
					parameters.First( p => p.ParameterName == "@X" ).Value = instance.X;
					parameters.First( p => p.ParameterName == "@Y" ).Value = instance.Y;
				};

			/// <summary>
			/// Runs after the static field initializers and before any static member is first used,
			/// so SelectSql and the column cache are ready before GetFaces queries.
			/// </summary>
			static FaceDataObject()
			{
				PopulateSelectCache( Columns, TableName, ref SelectColumnCache, ref SelectSql );
			}

			internal Guid FaceID { get; set; }
			internal Guid PlayerID { get; set; }
			internal int Height { get; set; }
			internal int Width { get; set; }
			internal int X { get; set; }
			internal int Y { get; set; }
		}

		#endregion FaceDataObject

		#region ZoneDataObject

		/// <summary>
		/// Maps CoreZoneLayout rows to and from objects; its Attributes dictionary is stored in a
		/// single string column.
		/// </summary>
		private class ZoneDataObject : BaseDataObject
		{
			private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
			/// <summary>
			/// Must list the same names used by Read, GenerateParameters and FillParameters; a name
			/// missing from the cache makes Read throw KeyNotFoundException.
			/// </summary>
			private static readonly string[] Columns = { "ZoneID", "FaceID", "Height", "Width", "X", "Y", "EnableSynchronization", "SynchronizationGroupName", "EnableTransitions", "TransitionDurationMs", "FrameSynchPortRangeStart", "TransitionModeIDsStringified", "TransitionEasingModeID", "AlternateHeight", "AlternateWidth", "AlternateX", "AlternateY", "EnableClockSynchronization", "CanPlayFullscreenContent", "Attributes" };

			private const string TableName = "CoreZoneLayout";

			internal static readonly string SelectSql;
			internal const string UpdateSql = @"insert or replace into CoreZoneLayout ( 
                                                    ZoneID, FaceID, Height, Width, X, Y, EnableSynchronization, SynchronizationGroupName, EnableTransitions, TransitionDurationMs, FrameSynchPortRangeStart, TransitionModeIDsStringified, TransitionEasingModeID, AlternateHeight, AlternateWidth, AlternateX, AlternateY, EnableClockSynchronization, CanPlayFullscreenContent, Attributes ) values ( 
                                                    @ZoneID, @FaceID, @Height, @Width, @X, @Y, @EnableSynchronization, @SynchronizationGroupName, @EnableTransitions, @TransitionDurationMs, @FrameSynchPortRangeStart, @TransitionModeIDsStringified, @TransitionEasingModeID, @AlternateHeight, @AlternateWidth, @AlternateX, @AlternateY, @EnableClockSynchronization, @CanPlayFullscreenContent, @Attributes )";

			/// <summary>
			/// Alternate columns are read as nullable ints so empty columns stay null, and the
			/// Attributes string is turned back into a dictionary with the table name passed along.
			/// </summary>
			internal static readonly Func<IDataRecord, ZoneDataObject> Read = record =>
				{
					var values = new object[SelectColumnCache.Count];
					record.GetValues( values );

					return new ZoneDataObject
					{
						ZoneID = values.GetValue<Guid>( SelectColumnCache["ZoneID"] ),
						FaceID = values.GetValue<Guid>( SelectColumnCache["FaceID"] ),
						Height = values.GetValue<int>( SelectColumnCache["Height"] ),
						Width = values.GetValue<int>( SelectColumnCache["Width"] ),
						X = values.GetValue<int>( SelectColumnCache["X"] ),
						Y = values.GetValue<int>( SelectColumnCache["Y"] ),
						EnableSynchronization = values.GetValue<bool>( SelectColumnCache["EnableSynchronization"] ),
						SynchronizationGroupName = values.GetValue<string>( SelectColumnCache["SynchronizationGroupName"] ),
						EnableTransitions = values.GetValue<bool>( SelectColumnCache["EnableTransitions"] ),
						TransitionDurationMs = values.GetValue<int>( SelectColumnCache["TransitionDurationMs"] ),
						FrameSynchPortRangeStart = values.GetValue<int>( SelectColumnCache["FrameSynchPortRangeStart"] ),
						TransitionModeIDsStringified = values.GetValue<string>( SelectColumnCache["TransitionModeIDsStringified"] ),
						TransitionEasingModeID = values.GetValue<Guid>( SelectColumnCache["TransitionEasingModeID"] ),
						AlternateHeight = values.GetValue<int?>( SelectColumnCache["AlternateHeight"] ),
						AlternateWidth = values.GetValue<int?>( SelectColumnCache["AlternateWidth"] ),
						AlternateX = values.GetValue<int?>( SelectColumnCache["AlternateX"] ),
						AlternateY = values.GetValue<int?>( SelectColumnCache["AlternateY"] ),
						EnableClockSynchronization = values.GetValue<bool>( SelectColumnCache["EnableClockSynchronization"] ),
						CanPlayFullscreenContent = values.GetValue<bool>( SelectColumnCache["CanPlayFullscreenContent"] ),
						Attributes = DeserializeAttributes( values.GetValue<string>( SelectColumnCache["Attributes"] ), TableName )
					};
				};

			/// <summary>
			/// Creates one typed parameter per column, twenty in all, named to match UpdateSql.
			/// </summary>
			public static readonly Func<ZoneDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = ( instance, dalc ) =>
				new List<IDbDataParameter>
			{
				dalc.CreateInParameter("@ZoneID", DbType.Guid ),
				dalc.CreateInParameter("@FaceID", DbType.Guid ),
				dalc.CreateInParameter("@Height", DbType.Int32 ),
				dalc.CreateInParameter("@Width", DbType.Int32 ),
				dalc.CreateInParameter("@X", DbType.Int32 ),
				dalc.CreateInParameter("@Y", DbType.Int32 ),
				dalc.CreateInParameter("@EnableSynchronization", DbType.Boolean ),
				dalc.CreateInParameter("@SynchronizationGroupName", DbType.String ),
				dalc.CreateInParameter("@EnableTransitions", DbType.Boolean ),
				dalc.CreateInParameter("@TransitionDurationMs", DbType.Int32 ),
				dalc.CreateInParameter("@FrameSynchPortRangeStart", DbType.Int32 ),
				dalc.CreateInParameter("@TransitionModeIDsStringified", DbType.String ),
				dalc.CreateInParameter("@TransitionEasingModeID", DbType.Guid ),
				dalc.CreateInParameter("@AlternateHeight", DbType.Int32 ),
				dalc.CreateInParameter("@AlternateWidth", DbType.Int32 ),
				dalc.CreateInParameter("@AlternateX", DbType.Int32 ),
				dalc.CreateInParameter("@AlternateY", DbType.Int32 ),
				dalc.CreateInParameter("@EnableClockSynchronization", DbType.Boolean ),
				dalc.CreateInParameter("@CanPlayFullscreenContent", DbType.Boolean ),
				dalc.CreateInParameter("@Attributes", DbType.String )
			};

			public static readonly Action<ZoneDataObject, IList<IDbDataParameter>> FillParameters = ( instance, parameters ) =>
				{
					parameters.First( p => p.ParameterName == "@ZoneID" ).Value = instance.ZoneID;
					parameters.First( p => p.ParameterName == "@FaceID" ).Value = instance.FaceID;
					parameters.First( p => p.ParameterName == "@Height" ).Value = instance.Height;
					parameters.First( p => p.ParameterName == "@Width" ).Value = instance.Width;
					parameters.First( p => p.ParameterName == "@X" ).Value = instance.X;
					parameters.First( p => p.ParameterName == "@Y" ).Value = instance.Y;
					parameters.First( p => p.ParameterName == "@EnableSynchronization" ).Value = instance.EnableSynchronization;
					parameters.First( p => p.ParameterName == "@SynchronizationGroupName" ).Value = instance.SynchronizationGroupName;
					parameters.First( p => p.ParameterName == "@EnableTransitions" ).Value = instance.EnableTransitions;
					parameters.First( p => p.ParameterName == "@TransitionDurationMs" ).Value = instance.TransitionDurationMs;
					parameters.First( p => p.ParameterName == "@FrameSynchPortRangeStart" ).Value = instance.FrameSynchPortRangeStart;
					parameters.First( p => p.ParameterName == "@TransitionModeIDsStringified" ).Value = instance.TransitionModeIDsStringified;
					parameters.First( p => p.ParameterName == "@TransitionEasingModeID" ).Value = instance.TransitionEasingModeID;
					parameters.First( p => p.ParameterName == "@AlternateHeight" ).Value = instance.AlternateHeight;
					parameters.First( p => p.ParameterName == "@AlternateWidth" ).Value = instance.AlternateWidth;
					parameters.First( p => p.ParameterName == "@AlternateX" ).Value = instance.AlternateX;
					parameters.First( p => p.ParameterName == "@AlternateY" ).Value = instance.AlternateY;
					parameters.First( p => p.ParameterName == "@EnableClockSynchronization" ).Value = instance.EnableClockSynchronization;
					parameters.First( p => p.ParameterName == "@CanPlayFullscreenContent" ).Value = instance.CanPlayFullscreenContent;
					// The dictionary is serialized to a string so it fits the single DbType.String
					// column declared for it.
					parameters.First( p => p.ParameterName == "@Attributes" ).Value = SerializeAttributes( instance.Attributes, TableName );
				};

			/// <summary>
			/// Fills the column cache and SelectSql for zones, just as FaceDataObject does for
			/// faces.
			/// </summary>
			static ZoneDataObject()
			{
				PopulateSelectCache( Columns, TableName, ref SelectColumnCache, ref SelectSql );
			}

			internal Guid ZoneID { get; set; }
			internal Guid FaceID { get; set; }
			internal int Height { get; set; }
			internal int Width { get; set; }
			internal int X { get; set; }
			internal int Y { get; set; }
			internal bool EnableSynchronization { get; set; }
			internal string SynchronizationGroupName { get; set; }

			internal bool EnableTransitions { get; set; }
			internal int TransitionDurationMs { get; set; }
			internal int FrameSynchPortRangeStart { get; set; }
			internal string TransitionModeIDsStringified { get; set; }
			internal Guid TransitionEasingModeID { get; set; }

			/// <summary>
			/// SaveLayout sets these four together, all null or all from one rectangle, while
			/// GetFaces passes them to Zone separately.
			/// </summary>
			internal int? AlternateHeight { get; set; }
			internal int? AlternateWidth { get; set; }
			internal int? AlternateX { get; set; }
			internal int? AlternateY { get; set; }
			internal bool EnableClockSynchronization { get; set; }
			internal bool CanPlayFullscreenContent { get; set; }
			internal Dictionary<string,string> Attributes { get; set; }
		}

		#endregion ZoneDataObject
	}
}
