/*
 * Stores dynamic content sent by the server and draws a design's dynamic content items (images and
 * text) onto a Graphics surface. Initialise must run first, because it creates the three managers
 * that OnResponse writes to. DrawContent asks the refresh service for current values, copies them
 * onto each item, and passes each item to Paint. Paint fits images into their box and draws text
 * through GDI+, falling back to GDI TextRenderer if GDI+ throws. When an item is dynamically
 * resized, the font size is found by a GDI doubling and binary search, then scaled again by GDI+
 * measurement ratios.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;

namespace Player.Core.Services.DynamicContent
{
    /// <summary>
    /// Defines the dynamic content service for the player
    /// </summary>
    public class DynamicContentService : IInitialiseService, IService, IRegisterOnDemandService, IRequestResponseService
    {
        #region Private Static Fields

        /// <summary>
        /// The logger is keyed by the declaring type of the static initialiser, which is
        /// DynamicContentService.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion

        #region Internal Statics

        /// <summary>
        /// Registered with the event log service in Initialise, paired with ServiceName.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("0C16F7E0-9528-4C12-83D8-6A3431CF92FB");

        #endregion

        #region Private Fields

        /// <summary>
        /// These stay null until Initialise runs, so OnResponse called earlier would throw a
        /// NullReferenceException at the first Save.
        /// </summary>
        private DynamicContentManager _dynamicContentManager;
        private Core.Services.DesignCondition.DesignConditionManager _designConditionManager;
        private Core.Services.DesignScheduleItem.DesignScheduleItemManager _designScheduleItemManager;

        #endregion

        #region IService Implementation

        /// <summary>
        /// The name of the service
        /// </summary>
        public string ServiceName
        {
            // Also used as the event source name when the source is registered.
            get { return "Elnero.Splash.Player.DynamicContent.DynamicContentService"; }
        }

        /// <summary>
        /// Perform initialisation specific routines to initialise the component service
        /// </summary>
        void IInitialiseService.Initialise()
        {
            _dynamicContentManager = new DynamicContentManager();
            _designConditionManager = new Core.Services.DesignCondition.DesignConditionManager();
            _designScheduleItemManager = new Core.Services.DesignScheduleItem.DesignScheduleItemManager();

            // Register the event source
            ServiceManager.EventLogService.RegisterSource(DynamicContentService.EventSourceID, this.ServiceName);
        }

        /// <summary>
        /// Each call returns a new DynamicContentRequest; OnResponse only acts on a
        /// DynamicContentResponse.
        /// </summary>
        Agatha.Common.Request IRequestResponseService.GetRequest()
        {
            return new DynamicContentRequest();
        }

        void IRequestResponseService.OnResponse(Agatha.Common.Response response)
        {
            DynamicContentResponse content = response as DynamicContentResponse;
            // Any other response type is ignored without logging.
            if (content == null)
                return;

            _dynamicContentManager.Save(content.DynamicContent);
            _designConditionManager.Save(content.DesignConditions);
            _designScheduleItemManager.Save(content.DesignScheduleItems);
            // Cleanup runs only after all three saves, so it sees the newly stored content,
            // conditions and schedule items.
            _dynamicContentManager.CleanupUnusedData();
        }

        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Dispose of unmanaged resources held by this class
        /// </summary>
        public void Dispose()
        {

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Draw the content for a supplied design.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="d"></param>
        public void DrawContent(Graphics g, IDesign d)
        {
            _logger.Info("DrawContent - Before refreshing all value");
            // One refresh info is built per item, carrying its id, design, type, properties and
            // link so the refresh service can compute a value.
            var valuesToUpdate = (from dc in d.DynamicContent
                select new DynamicContentRefreshInfo()
                {
                    PrimaryKeyID = dc.DynamicContentID,
                    DesignID = dc.DesignID,
                    DynamicContentTypeID = dc.DynamicContentTypeID,
                    Properties = dc.Properties,
                    Link = dc.Link
                }).ToList();

            // Values are read back from these same list objects below, so the refresh service is
            // expected to set Value on them in place.
            ServiceManager.DynamicContentRefreshService.FillDynamicContentValues(valuesToUpdate);

            foreach (var dc in d.DynamicContent)
            {
                // Items are matched by PrimaryKeyID; if ids repeat, the first match supplies the
                // value for each of them.
                dc.Value = valuesToUpdate.FirstOrDefault(x => x.PrimaryKeyID == dc.DynamicContentID).Value;
                _logger.Info("DrawContent - Before paint");
                Paint(g, dc);
                _logger.Info("DrawContent - After paint");
            }
        }


        private void Paint(Graphics g, IDynamicContent dc)
        {
            try
            {
                // Items with no value bytes draw nothing, not even their background fill.
                if (dc.Value == null || dc.Value.Length == 0)
                    return;

                // Both image types are treated as encoded image bytes that Image.FromStream can
                // decode.
                if (dc.DynamicContentTypeID == DynamicContentType.Image || dc.DynamicContentTypeID == DynamicContentType.XMLImage)
                {
                    // The stream and the image are both disposed when drawing ends, so the image
                    // is drawn inside these blocks.
                    using (MemoryStream m = new MemoryStream(dc.Value))
                    {
                        using (Image img = Image.FromStream(m))
                        {
                            Rectangle newRec = new Rectangle(dc.X, dc.Y, dc.Width, dc.Height);
                            Rectangle oldRec = newRec;

                            //Resize image
                            double imgRatio = (double)img.Width / (double)img.Height;
                            // Comparing the two ratios shows which side of the box limits the
                            // image; for example, a 400x200 image has ratio 2 and a 300x300 box
                            // has ratio 1.
                            double rectRatio = (double)newRec.Width / (double)newRec.Height;

                            bool isUniformScale = true;

                            if (isUniformScale)
                            {
                                // With the example above, imgRatio > rectRatio, so the height
                                // becomes round(300 / 2) = 150 and the width stays 300, keeping
                                // the image's proportions.
                                if (imgRatio > rectRatio)
                                    newRec.Height = (int)Math.Round((double)newRec.Width / imgRatio);
                                else if (imgRatio < rectRatio)
                                    newRec.Width = (int)Math.Round((double)newRec.Height * imgRatio);
                            }
                            else
                            {
                                if (imgRatio > rectRatio)
                                    newRec.Width = (int)Math.Round((double)newRec.Height * imgRatio);
                                else if (imgRatio < rectRatio)
                                    newRec.Height = (int)Math.Round((double)newRec.Width / imgRatio);
                            }
                            //Center the image in the place holder box.
                            newRec.X += (oldRec.Width - newRec.Width) / 2;
                            // Centring splits the spare space evenly; in the example, Y moves down
                            // by (300 - 150) / 2 = 75 and X is unchanged.
                            newRec.Y += (oldRec.Height - newRec.Height) / 2;

                            //Draw scaled image
                            g.DrawImage(img, new Rectangle(newRec.X, newRec.Y, newRec.Width, newRec.Height));
                        }
                    }
                }
                else
                {
                    // The bytes are decoded with Encoding.Default, so the resulting text depends
                    // on the runtime's default encoding.
                    var text = Encoding.Default.GetString(dc.Value);
                    FontStyle fStyle = FontStyle.Regular;

                    if (dc.Italic)
                        fStyle = FontStyle.Italic;

                    // Bold is OR-ed onto the style, so an item that is both italic and bold gets
                    // both.
                    if (dc.Bold)
                        fStyle |= FontStyle.Bold;

                    // The font size is in pixels, matching the pixel fonts created by the GDI size
                    // search below.
                    using (Font f = new Font(dc.FontFamily, dc.FontSize, fStyle, GraphicsUnit.Pixel))
                    {
                        // The GDI flags are built here even on the GDI+ path, because they are
                        // used for measuring and for the GDI fallback.
                        TextFormatFlags flags = GetGDIFlags(dc);

                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.TextRenderingHint = TextRenderingHint.AntiAlias;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        if (dc.BgFilled)
                        {
                            using (Brush fill = new SolidBrush(ColorTranslator.FromHtml(dc.BgColor)))
                            {
                                // BgColor is parsed with ColorTranslator.FromHtml, for example
                                // "#FF0000"; the fill extends half a pixel past the box's width
                                // and height.
                                g.FillRectangle(fill, (float)dc.X, (float)dc.Y, dc.Width + 0.5f, dc.Height + 0.5f);
                            }
                        }

                        Size targetSize = new Size() { Width = dc.Width, Height = dc.Height };
                        Point targetPos = new Point(dc.X, dc.Y);

                        // This GDI measurement is only the starting value; for resized items,
                        // MeasureDynamicTextGDI overwrites textSize and targetSize by ref.
                        Size textSize = TextRenderer.MeasureText(g, text, f, targetSize, flags);

                        if (dc.IsDynamicallyResized)
                        {
                            // Resizing happens in two stages: this GDI search picks a font, then
                            // PaintText scales that font again with GDIPlus_FindFont. The font
                            // fitted here is disposed after painting.
                            using (Font fittedFont = MeasureDynamicTextGDI(g, dc, text, f, flags, ref targetSize, ref textSize))
                            {
                                PaintText(g, dc, targetPos, textSize, targetSize, fittedFont, text, flags);
                            }
                        }
                        else
                        {
                            PaintText(g, dc, targetPos, textSize, targetSize, f, text, flags);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and only this item is skipped; DrawContent carries on with
                // the next item.
                _logger.Error("Error while drawing dynamic content", e);
            }
        }

        /// <summary>
        /// Draws with GDI+ DrawString. targetPos, textSize and flags are used only if drawing fails
        /// and the GDI fallback runs.
        /// </summary>
        private void PaintText(Graphics g, IDynamicContent dc, Point targetPos, Size textSize, Size targetSize, Font font, string text, TextFormatFlags flags)
        {
            try
            {
                //Substitute the GDI renderer for GDI+ and add some alignment parameters to it
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
                {
                    using (Brush fg = new SolidBrush(ColorTranslator.FromHtml(dc.FgColor)))
                    {
                        sf.FormatFlags = StringFormatFlags.NoClip;
                        sf.Trimming = StringTrimming.None;
                        // The match ignores case: "center" maps to Center and "left" to Near, and
                        // any other value, including "right", maps to Far.
                        sf.Alignment = (dc.HztlAlign.ToLower() == "center" ? StringAlignment.Center : (dc.HztlAlign.ToLower() == "left" ? StringAlignment.Near : StringAlignment.Far));
                        // Text is centred vertically by default; only "top" or "bottom" (in any
                        // case) changes this, and other values keep it centred.
                        sf.LineAlignment = StringAlignment.Center;

                        if (!string.IsNullOrEmpty(dc.VertAlign))
                        {
                            if (dc.VertAlign.ToLower() == "top")
                                sf.LineAlignment = StringAlignment.Near;
                            else if (dc.VertAlign.ToLower() == "bottom")
                                sf.LineAlignment = StringAlignment.Far;
                        }

                        if (dc.IsDynamicallyResized) //Need to find the optimal size
                        {
                            // NoWrap makes GDIPlus_FindFont measure the text as one unwrapped
                            // line, so the font is scaled to fit that line in the box.
                            sf.FormatFlags = sf.FormatFlags | StringFormatFlags.NoWrap;
                            using (Font fittedFont = GDIPlus_FindFont(g, text, new Size(targetSize.Width, targetSize.Height), font, sf))
                            {
                                // The font is drawn into the full target box, and the text's
                                // placement inside it comes from the alignments set above.
                                g.DrawString(text, fittedFont, fg, new Rectangle(dc.X, dc.Y, targetSize.Width, targetSize.Height), sf);
                            }
                        }
                        else
                        {
                            g.DrawString(text, font, fg, new Rectangle(dc.X, dc.Y, targetSize.Width, targetSize.Height), sf);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On any GDI+ failure, the same item is drawn with GDI using the font passed in;
                // for resized items, PaintWithGDI fits the size again.
                _logger.Warn("Failed to render dynamic content text with GDI+, trying with GDI", e);
                PaintWithGDI(g, dc, targetPos, ref textSize, ref targetSize, font, text, flags);
            }
        }

        /// <summary>
        /// Scales the font by the smaller of the height and width ratios between the room and the
        /// measured text. For example, a room of 200x50 and a measured size of 400x25 give ratios
        /// of 2 and 0.5, so a 20 px font becomes 10 px. The text is then measured again with that
        /// font, and a second factor, applied to the original size, replaces the result only if it
        /// is smaller. The caller must dispose the returned font.
        /// </summary>
        private static Font GDIPlus_FindFont(Graphics g, string longString, Size room, Font preferedFont, StringFormat sf)
        {
            //get the GDI measures of the emulated 'required' area
            var textArea = g.MeasureString(longString, preferedFont, room.Width, sf);

            float heightdiff = (float)room.Height / (float)(textArea.Height);
            float widthdiff = (float)room.Width / (float)(textArea.Width);
            float chosenSizediff = heightdiff < widthdiff ? heightdiff : widthdiff;

            double preferedFontSize = preferedFont.Size * chosenSizediff;

            //Instead of dealing just with the size, we'll recreate the font even if the size didn't change since GDI+ returns wrong values when the Style == Italic
            using (Font recreatedFont = new Font(preferedFont.FontFamily, (float)preferedFontSize, preferedFont.Style, preferedFont.Unit))
            {
                //this should provide the correct area info
                textArea = g.MeasureString(longString, recreatedFont, room.Width, sf);

                heightdiff = (float)room.Height / (float)(textArea.Height);
                widthdiff = (float)room.Width / (float)(textArea.Width);
                chosenSizediff = heightdiff < widthdiff ? heightdiff : widthdiff;

                //fixate the font size. Just in case the diff factor yields a font **bigger** than the initial size, force it to downsize the font
                //this can happen if the font is formated for Italic style
                if (preferedFont.Size * chosenSizediff < preferedFontSize)
                    preferedFontSize = preferedFont.Size * chosenSizediff;

                return new Font(preferedFont.FontFamily, (float)preferedFontSize, preferedFont.Style, preferedFont.Unit);
            }
        }

        /// <summary>
        /// Works like GDIPlus_FindFont, but measures through GDIPlus_MeasureTextArea using
        /// character ranges instead of MeasureString.
        /// </summary>
        private Font GDIPlus_FindFontByCharacterRange(Graphics g, string text, Size room, Font preferedFont, StringFormat sf, Point targetPos)
        {
            var directMeasure = GDIPlus_MeasureTextArea(g, text, room, preferedFont, sf, targetPos);

            float heightdiff = (float)room.Height / (float)(directMeasure.Height);
            float widthdiff = (float)room.Width / (float)(directMeasure.Width);
            float chosenSizediff = heightdiff < widthdiff ? heightdiff : widthdiff;

            double preferedFontSize = preferedFont.Size * chosenSizediff;

            //Instead of dealing just with the size, we'll recreate the font even if the size didn't change since GDI+ returns wrong values when the Style == Italic
            using (Font recreatedFont = new Font(preferedFont.FontFamily, (float)preferedFontSize, preferedFont.Style, preferedFont.Unit))
            {
                //GDI+ returns wrong values when the Style == Italic, so we'll use the current measure and discard the last one
                directMeasure = GDIPlus_MeasureTextArea(g, text, room, recreatedFont, sf, targetPos);

                heightdiff = (float)room.Height / (float)(directMeasure.Height);
                widthdiff = (float)room.Width / (float)(directMeasure.Width);
                chosenSizediff = heightdiff < widthdiff ? heightdiff : widthdiff;

                //fixate the font size. Just in case the diff factor yields a font **bigger** than the initial size, force it to downsize the font
                //this can happen if the font is formated for Italic style
                if (preferedFont.Size * chosenSizediff < preferedFontSize)
                    preferedFontSize = preferedFont.Size * chosenSizediff;

                return new Font(preferedFont.FontFamily, (float)preferedFontSize, preferedFont.Style, preferedFont.Unit);
            }
        }

        private static RectangleF GDIPlus_MeasureTextArea(Graphics g, string text, Size room, Font preferedFont, StringFormat sf, Point targetPos)
        {
            // MeasureCharacterRanges returns one region per range set on sf with
            // SetMeasurableCharacterRanges, laid out inside a box at targetPos.
            var characterRanges = g.MeasureCharacterRanges(text, preferedFont, new RectangleF(targetPos, room), sf);

            // -1 means "not yet set" for the min values; the max values start at -1 and are raised
            // by any larger edge.
            float minY = -1, maxY = -1;
            float minX = -1, maxX = -1;

            foreach (var region in characterRanges)
            {
                var bounds = region.GetBounds(g);
                // minY keeps the smallest bottom edge and maxY the largest top edge, so the height
                // returned below is that bottom minus that top.
                if (minY == -1 || bounds.Bottom < minY)
                    minY = bounds.Bottom;

                if (bounds.Top > maxY)
                    maxY = bounds.Top;

                //the left coord has the parameter of starting at the left edge of the text
                if (minX == -1 || bounds.Left < minX)
                    minX = bounds.Left;

                if (bounds.Right > maxX)
                    maxX = bounds.Right;
            }

            // With no regions, every value stays -1 and the result is a 0x0 rectangle at (-1, -1).
            return new RectangleF(new PointF(minX, maxY), new SizeF(maxX - minX, minY - maxY));
        }

        /// <summary>
        /// WordBreak wraps at word boundaries, NoPrefix draws '&amp;' as itself, and NoClipping and
        /// NoPadding keep the text at the box's exact bounds.
        /// </summary>
        private static TextFormatFlags GetGDIFlags(IDynamicContent dc)
        {
            TextFormatFlags flags = 0;

            flags |= TextFormatFlags.WordBreak;
            flags |= TextFormatFlags.NoPrefix;
            flags |= TextFormatFlags.NoClipping;
            flags |= TextFormatFlags.NoPadding;

            // Alignment is matched ignoring case. An unknown value adds no flag, which leaves
            // TextRenderer's default left alignment, unlike the GDI+ path, where unknown values
            // map to Far.
            switch (dc.HztlAlign.ToLower())
            {
                case "center":
                    flags |= TextFormatFlags.HorizontalCenter;
                    break;
                case "left":
                    flags |= TextFormatFlags.Left;
                    break;
                case "right":
                    flags |= TextFormatFlags.Right;
                    break;
                default:
                    break;
            }
            return flags;
        }

        /// <summary>
        /// For resized items, the font is fitted again and the text is centred vertically by hand,
        /// because the flags carry no vertical alignment. Other items are drawn from the top of the
        /// box. The background is Color.Transparent, so any fill painted earlier stays visible.
        /// </summary>
        private void PaintWithGDI(Graphics g, IDynamicContent dc, Point targetPos, ref Size textSize, ref Size targetSize, Font font, string text, TextFormatFlags flags)
        {
            if (dc.IsDynamicallyResized)
            {
                using (Font fittedFont = MeasureDynamicTextGDI(g, dc, text, font, flags, ref targetSize, ref textSize))
                {
                    // For example, with dc.Y = 100, Height = 50 and a text height of 70, Y becomes
                    // 100 + (50 - 70) / 2 = 90, which the clamp below raises back to 100.
                    targetPos.Y = dc.Y + (dc.Height - textSize.Height) / 2;
                    if (targetPos.Y < dc.Y)
                        targetPos.Y = dc.Y;

                    TextRenderer.DrawText(g, text, fittedFont, new Rectangle(targetPos.X, targetPos.Y, targetSize.Width, targetSize.Height), ColorTranslator.FromHtml(dc.FgColor), Color.Transparent, flags);
                }
            }
            else
            {
                TextRenderer.DrawText(g, text, font, new Rectangle(targetPos.X, targetPos.Y, targetSize.Width, targetSize.Height), ColorTranslator.FromHtml(dc.FgColor), Color.Transparent, flags);
            }
        }

        /// <summary>
        /// Rebuilds the style from only the Bold and Italic flags of the given font and returns a
        /// new pixel font that the caller must dispose. The measured size of the chosen font is
        /// passed back through textSize.
        /// </summary>
        private Font MeasureDynamicTextGDI(Graphics g, IDynamicContent dc, string text, Font font, TextFormatFlags flags, ref Size targetSize, ref Size textSize)
        {
            float newSize = font.Size;
            FontStyle fStyle = FontStyle.Regular;

            if (font.Bold)
                fStyle |= FontStyle.Bold;

            if (font.Italic)
                fStyle |= FontStyle.Italic;

            string fontFamily = font.FontFamily.Name;

            newSize = FindOptimalFontForTextGDI(g, text, targetSize, font, fStyle, flags, out textSize);

            return new Font(fontFamily, newSize, fStyle, GraphicsUnit.Pixel);
        }

        private float FindOptimalFontForTextGDI(Graphics g, string text, Size targetSize, Font font, FontStyle fontStyle, TextFormatFlags flags, out Size textSize)
        {
            textSize = TextRenderer.MeasureText(g, text, font, targetSize, flags);
            float newSize = font.Size;
            string fontFamily = font.FontFamily.Name;

            // If the text fits with room to spare in both directions, the search grows the font;
            // otherwise it shrinks it, searching from 1 px up to the current size.
            if (textSize.Height < targetSize.Height && textSize.Width < targetSize.Width)
            {
                int iterations = 1;

                //Going to scale up, increase font size until it it no longer fits
                while (textSize.Height < targetSize.Height && textSize.Width < targetSize.Width)
                {
                    // For example, starting at 10 px, sizes 20 and 40 are tried; if 20 fits but 40
                    // does not, the loop stops at 40.
                    newSize *= 2;
                    iterations *= 2;
                    using (Font newFont = new Font(fontFamily, newSize, fontStyle, GraphicsUnit.Pixel))
                    {
                        textSize = TextRenderer.MeasureText(g, text, newFont, targetSize, flags);
                    }
                }

                //We've been doubling the largest font size so far, which could lead to undersized
                //vlaues. We want it bigger, so we're going to switch to binary search but we wwill step the
                //last doubling back by one iteration size so that we are searching between
                //the largest known fit size, and the candidates that didn't fit.
                if (newSize > 1.0 && iterations > 1)
                    newSize = (float)Math.Floor(newSize / 2.0f);

                newSize = BinarySearchFontSizeGDI(g, newSize, newSize * 2.0f, fontFamily, fontStyle, targetSize, flags, text, out textSize);
            }
            else
            {
                //We're going to scale down and look for the largest size that will fit.
                newSize = BinarySearchFontSizeGDI(g, 1, newSize, fontFamily, fontStyle, targetSize, flags, text, out textSize);
            }
            return newSize;
        }

        /// <summary>
        /// Binary search for the largest whole pixel size whose measured text fits within the
        /// target box (&lt;= on both sides). The upper bound is rounded up, the lower bound
        /// truncated, and the midpoint rounded up. For example, with bounds 1 and 20, the first try
        /// is 11: if it fits, the lower bound becomes 11; if not, the upper bound becomes 10. When
        /// the bounds meet, midSize equals the lower bound, which is returned even if that size
        /// does not fit. textSize holds the measurement of the returned size.
        /// </summary>
        private float BinarySearchFontSizeGDI(Graphics g, float originalLowerBound, float originalUpperBound, string fontFamilyName, FontStyle fontStyle, Size targetSize, TextFormatFlags gdiFlags, string text, out Size textSize)
        {
            int upperBound = (int)Math.Ceiling(originalUpperBound);
            int lowerBound = (int)originalLowerBound;

            int midSize;
            if (upperBound != lowerBound)
                midSize = (int)(Math.Ceiling((upperBound - lowerBound) / 2d) + lowerBound);
            else
                midSize = upperBound;

            using (Font testingFont = new Font(fontFamilyName, (float)midSize, fontStyle, GraphicsUnit.Pixel))
            {
                textSize = TextRenderer.MeasureText(g, text, testingFont, targetSize, gdiFlags);
            }

            while (lowerBound < upperBound)
            {
                if (textSize.Width <= targetSize.Width && textSize.Height <= targetSize.Height)
                    lowerBound = midSize;
                else
                    upperBound = midSize - 1;

                midSize = (int)(Math.Ceiling((upperBound - lowerBound) / 2d) + lowerBound);

                using (Font testingFont = new Font(fontFamilyName, midSize, fontStyle, GraphicsUnit.Pixel))
                {
                    textSize = TextRenderer.MeasureText(g, text, testingFont, targetSize, gdiFlags);
                }
            }

            return midSize;
        }

        #endregion
    }
}
