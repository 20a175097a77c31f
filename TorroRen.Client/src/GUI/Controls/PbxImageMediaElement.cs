/*
 * Shows a design's image in a PictureBox placed inside the base control's container. Enqueue loads
 * the design's image file, sizes and positions the box according to the design's stretch mode, and
 * passes the execution to the base class. It then draws any dynamic content directly onto the
 * loaded bitmap. The current image and its source stream stay in fields until the next enqueue
 * replaces them or Stop releases them. The design's width and height are stored so that ChangeSize
 * can redo the layout.
 */
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.IO;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Player.Core.Services.DynamicContent;
using IOFile = Elnero.Playback.Client.Shared.IO.File;

namespace TorroRen.GUI.Controls
{
	public class PbxImageMediaElement : BaseMediaElementControl
	{
		#region Members

		/// <summary>
		/// Stream the shown image was decoded from; it stays open while the image is in use,
		/// because an Image from Image.FromStream needs its stream.
		/// </summary>
		private Stream _imageStream;
		protected PictureBox _pictureBox = new PictureBox();
		/// <summary>
		/// Design size from the last enqueue, reused by ChangeSize to recompute the layout.
		/// </summary>
		private int _designWidth;
		private int _designHeight;

		#endregion

		#region Properties

		public override string Name { get { return "ImageMediaElement"; } }
		public override bool Supported { get { return true; } }

		public override bool SupportsDoubleBuffering { get { return true; } }

		public override MediaType SourceType { get { return MediaType.Image; } }

		#endregion

		#region Methods

		#region Public

        public override void Initialise()
        {
            base.Initialise();

            this._container.Dock = DockStyle.Fill;
            this._container.Controls.Add(this._pictureBox);
        }

        /// <summary>
        /// Failures while resizing, loading or in base.Enqueue are stored in Error instead of being
        /// thrown. If loading fails, base.Enqueue is skipped.
        /// </summary>
        private void EnqueueInternal(IExecution execution)
		{
            Logger.Debug($"PbxImageMediaElement - Enqueue - Queueing execution {execution.Design.DesignID}");

			try
			{
				_designWidth = execution.Design.Width;
				_designHeight = execution.Design.Height;
				ResizePictureBox(execution.Design.Stretch, execution.Design.Width, execution.Design.Height);

                Logger.Debug($"PbxImageMediaElement - Enqueue - Resized {execution.Design.DesignID}");

                // The old image and stream are kept so they can be disposed after the swap,
                // whether or not the new load succeeds.
                var previousImageStream = _imageStream;
			    var previousImage = this._pictureBox.Image;

			    try
			    {
			        _imageStream = IOFile.OpenRead(LibraryService.DesignPath(execution.Design.URN));
			        Logger.Debug("PbxImageMediaElement - Read image");

			        this._pictureBox.Image = Image.FromStream(_imageStream);
			    }
			    finally
			    {
			        // On a failed load the box would still hold the old image that is about to be
			        // disposed, so it is cleared; a stream field still pointing at the old stream
			        // is cleared the same way.
			        if (this._pictureBox.Image == previousImage) this._pictureBox.Image = null;
			        if (_imageStream == previousImageStream) _imageStream = null;
			        // Disposal errors are swallowed because an exception thrown in a finally block
			        // would replace the load exception.
			        try { previousImage?.Dispose(); } catch { }
			        try { previousImageStream?.Dispose(); } catch { }
			    }

				base.Enqueue(execution);
			}
			catch (Exception ex)
			{
				Error = ex;
			}
		}

        public override void Enqueue(IExecution execution)
        {
            // Drawing below still runs if this recorded an error; the image check then decides
            // whether anything is drawn.
            EnqueueInternal(execution);

            try
            {
                // Render dynamic content with Graphics object
                IDesign design = execution.Design;

                // Content is drawn into the freshly loaded bitmap on every enqueue, so earlier
                // drawing never builds up. The step is skipped when no image is present.
                if (design != null && design.DynamicContent.Any() && this._pictureBox.Image != null)
                {
                    Logger.Debug("Drawing dynamic content");
                    DynamicContentService svc = ServiceManager.Get<DynamicContentService>();

                    // Render the image elements in the execution to a graphics surface
                    using (Graphics graphics = Graphics.FromImage(this._pictureBox.Image))
                    {
                        svc.DrawContent(graphics, design);
                    }
                    Logger.Debug("Done drawing dynamic content");
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                Logger.Error("Error in PbxImageMediaElement.Enqueue", ex);
            }
        }

        /// <summary>
        /// The box starts container-sized at the origin. Each case then changes its size mode, size
        /// or offset. A stretch value not listed keeps this size and the previous SizeMode.
        /// </summary>
        private void ResizePictureBox(Stretch stretch, int width, int height)
        {
            this._pictureBox.Size = this._container.Size;
            this._pictureBox.Left = 0;
            this._pictureBox.Top = 0;

            switch (stretch)
            {
                case Stretch.Center:
                    this._pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
                    // The box is still container-sized here, so these offsets come out as zero.
                    this._pictureBox.Left = (this._container.Width - this._pictureBox.Width) / 2;
                    this._pictureBox.Top = (this._container.Height - this._pictureBox.Height) / 2;
                    break;

                case Stretch.Centre:
                    this._pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                    this._pictureBox.Left = (this._container.Width - this._pictureBox.Width) / 2;
                    this._pictureBox.Top = (this._container.Height - this._pictureBox.Height) / 2;
                    break;

                case Stretch.Uniform:
                    this._pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
                    // Scales by the larger ratio, so the box covers the container and may overflow
                    // it. Example: container 1920x1080 and design 1000x1000 give ratios 1.92 and
                    // 1.08, so the box is 1920x1920 at Top (1080-1920)/2 = -420.
                    var widthRatio = (double)this._container.Width / width;
                    var heightRatio = (double)this._container.Height / height;
                    var zoomRatio = Math.Max(widthRatio, heightRatio);
                    this._pictureBox.Size = new Size((int)(width * zoomRatio), (int)(height * zoomRatio));
                    this._pictureBox.Left = (this._container.Width - this._pictureBox.Width) / 2;
                    this._pictureBox.Top = (this._container.Height - this._pictureBox.Height) / 2;
                    break;

                case Stretch.UniformToFill:
                    this._pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
                    break;

                case Stretch.Original:
                    this._pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
                    // The box takes the design's own size, centred. Example: a 1920x1080 container
                    // and an 800x600 design give Left 560 and Top 240.
                    this._pictureBox.Size = new Size(width, height);
                    this._pictureBox.Left = (this._container.Width - this._pictureBox.Width) / 2;
                    this._pictureBox.Top = (this._container.Height - this._pictureBox.Height) / 2;
                    break;

                case Stretch.Fill:
                    // Normal mode draws the image unscaled from the box's top-left, cropping
                    // whatever does not fit.
                    this._pictureBox.SizeMode = PictureBoxSizeMode.Normal;
                    this._pictureBox.Left = 0;
                    this._pictureBox.Top = 0;
                    break;
            }
        }

		#endregion

		#region Protected

		public override void Stop(bool forceTriggeringDesignEvents)
		{
			// The image is disposed before its stream, and both fields are nulled so a later
			// Enqueue or Stop will not dispose them again.
			base.Stop(forceTriggeringDesignEvents);

			if (this._pictureBox.Image != null)
			{
				this._pictureBox.Image.Dispose();
				this._pictureBox.Image = null;
			}

			if (_imageStream != null)
			{
				_imageStream.Dispose();
				_imageStream = null;
			}
		}

		#region Pause & Resume support

		public override void OnPause()
		{
			// Nothing to do
		}

		public override void OnResume()
		{
			// Nothing to do
		}

		#endregion

		public override void ChangeSize(Size size)
		{
			// An unchanged size returns early, with no relayout or repaint.
			if (base.Size.Equals(size))
				return;

			base.ChangeSize(size);
			// Layout is redone only when a stretch mode is available, using the design size stored
			// by the last enqueue.
			Stretch? stretch = GetCurrentStretchMode();
			if (stretch.HasValue)
			{
				ResizePictureBox(stretch.Value, _designWidth, _designHeight);
			}
			this.Refresh();
		}

		#endregion

		#endregion
	}
}
