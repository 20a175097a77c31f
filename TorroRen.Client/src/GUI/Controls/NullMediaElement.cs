/*
 * A media control that shows nothing: it keeps the media type it was built for, reports itself as
 * supported and double-buffered, and only logs a warning when asked to pause or resume.
 */
using TorroRen.Library;

namespace TorroRen.GUI.Controls
{
	internal sealed class NullMediaElement : BaseMediaElementControl
	{
		#region Constructors

	    public NullMediaElement(MediaType mediaType)
		{
			// SourceType is get-only, so this constructor is the only place it can be set.
			this.SourceType = mediaType;
		}

		#endregion

	    #region Properties

		public override string Name { get { return "NullMediaElement"; } }
		public override bool Supported { get { return true; } }

		public override bool SupportsDoubleBuffering { get { return true; } }

		public override MediaType SourceType { get; }

	    #endregion

        #region Methods

		#region Public

		public override void OnPause()
		{
			Logger.Warn(this.GetType().Name + " does not support pausing");
		}

		public override void OnResume()
		{
			Logger.Warn(this.GetType().Name + " does not support resuming");
		}

		#endregion

		#endregion
	}
}
