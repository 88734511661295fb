/*
 * Animates a gate transition. The old image is cut at a fraction of its height or width into two
 * parts that slide apart to uncover the new image. In reverse, parts cut from the new image slide
 * in from outside and close over the old image. SetParameters fills the settings from a text
 * string, and Invoke then runs a timed loop that moves two offsets per step and hands them to
 * PaintHorizontal or PaintVertical. Each frame is built in a fresh copy of BackgroundImage (gap
 * content, optional zoom, shadows, then the two moving parts) and painted to the form, with
 * Thread.Sleep between frames. Errors in either entry point are reported through ProcessingError
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;

using Valleza.Interfaces;

namespace Valleza.Transitions
{
    /// <summary>
    /// Horizontal cuts the picture along its height into a top and a bottom part that move up and
    /// down; Vertical cuts along its width into a left and a right part that move sideways.
    /// </summary>
    public enum EffectOptions
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// The fields hold settings read by Invoke and the paint helpers; they are set by the
    /// constructor and SetParameters, and the animation loops only read them.
    /// </summary>
    public class Gate : TransitionBase
    {
        /// <summary>
        /// Pixels the smaller part moves per frame; also the step of the loop counter i.
        /// </summary>
        int StepWidth;
        float StepWidthZoom;
        float StepWidthZoomRampOut;
        float StepWidthZoomRampIn;
        /// <summary>
        /// StartScale and EndScale bound the zoom factor of the new image: forward runs grow from
        /// StartScale toward EndScale, reverse runs shrink from EndScale down to StartScale.
        /// </summary>
        float StartScale;
        float EndScale;
        /// <summary>
        /// Scale at which forward zoom growth switches from StepWidthZoom to the finer
        /// StepWidthZoomRampOut step.
        /// </summary>
        float RampOut;       
        /// <summary>
        /// Milliseconds passed to Thread.Sleep after each frame, blocking the calling thread for
        /// that time.
        /// </summary>
        int Delay;
        EffectOptions EffectOption;
        bool Zoom;
        bool Fade;
        /// <summary>
        /// Compared with the loop counter i, not with the scale: zoomed drawing happens only on
        /// frames where i is at least this value.
        /// </summary>
        int ZoomStart;
        /// <summary>
        /// Fraction of the height (or width) given to the first part; for example 0.25 of 400
        /// pixels gives a 100-pixel top part and a 300-pixel bottom part.
        /// </summary>
        float Split;
        bool Reverse;
        bool Shadow;
        int ShadowDepth;
        /// <summary>
        /// Used as the alpha of the shadow color through Color.FromArgb, which throws for values
        /// outside 0 to 255.
        /// </summary>
        int ShadowIntensity;
        Color ShadowColor;

        /// <summary>
        /// Sets defaults; EffectOption is not assigned, so it stays at the enum's zero value,
        /// Horizontal.
        /// </summary>
        public Gate()
        {
            this.StepWidth = 8;
            this.StartScale = 0.05F;
            this.EndScale = 1.0F;
            this.RampOut = 0.8F;
            this.StepWidthZoom = 0.05F;
            this.StepWidthZoomRampOut = 0.01F;
            this.StepWidthZoomRampIn = 0.01F;
            this.Delay = 10;
            this.Zoom = false;
            this.Fade = false;
            this.ZoomStart = 80;
            this.Split = 0.5F;
            this.Reverse = false;
            this.Shadow = true;
            this.ShadowDepth = 12;
            this.ShadowIntensity = 80;
            this.ShadowColor = Color.Black;
        }

        /// <summary>
        /// Raised with the name of the failing method ("SetParameters" or "Invoke") and the caught
        /// exception; with no handler attached the exception is still caught and goes unreported.
        /// </summary>
        public override event EventHandler<ProcessingErrorEventArgs> ProcessingError;

        #region TransitionBase Members

        public override string Info
        {
            get
            {
                return "Gate transition effect.";
            }
        }

        public override IList<string> ParameterInfo
        {
            get
            {
                // The list is rebuilt on every read and sorted before return, so callers see the
                // entries alphabetically regardless of the order they are added here.
                List<string> info = new List<string>();
                info.Add("StepWidth: integer");
                info.Add("StepWidthZoom: decimal (0.0 - 1.0)");
                info.Add("StepWidthZoomRampOut: decimal (0.0 - 1.0)");
                info.Add("RampOut: decimal (0.0 - 0.99)");
                info.Add("StartScale: decimal (0.0 - 0.99)");
                info.Add("Reverse: true | false");
                info.Add("Shadow: true | false");
                info.Add("ShadowDepth: integer");
                info.Add("ShadowIntensity: integer (1-255)");
                info.Add("Zoom: true | false");
                info.Add("ZoomStart: integer");
                info.Add("Fade: true | false");
                info.Add("Delay: integer");
                info.Add("EffectOption: Horizontal | Vertical");
                info.Add("Split: decimal (0.1-0.9)");
                info.Sort();
                return info;
            }
        }

        /// <summary>
        /// Returns false for a null or empty string. Keys are matched case-insensitively after
        /// trimming. An unknown key makes the result false but the loop continues, so later keys
        /// are still applied; entries for which SplitKeyValue does not give two non-empty strings
        /// are skipped without changing the result. An exception ends the loop: settings applied
        /// before it stay, the rest are ignored, the result is false, and ProcessingError is
        /// raised.
        /// </summary>
        public override bool SetParameters(string parameters)
        {
            bool success = true;

            if (String.IsNullOrEmpty(parameters))
            {
                return false;
            }

            try
            {
                IList<string> splits = SplitParameters(parameters);

                foreach (string s in splits)
                {
                    if (String.IsNullOrEmpty(s))
                    {
                        continue;
                    }

                    string[] pair = SplitKeyValue(s);

                    if (pair.Length == 2 && !String.IsNullOrEmpty(pair[0]) && !String.IsNullOrEmpty(pair[1]))
                    {
                        switch (pair[0].ToUpper().Trim())
                        {
                            case "ZOOM":
                                this.Zoom = ParseValue(pair[1], this.Zoom);
                                break;
                            case "FADE":
                                this.Fade = ParseValue(pair[1], this.Fade);
                                break;
                            case "STEPWIDTH":
                                this.StepWidth = ParseValue(pair[1], this.StepWidth, ScaleOptions.Round);
                                break;
                            case "ZOOMSTART":
                                this.ZoomStart = ParseValue(pair[1], this.ZoomStart, ScaleOptions.Round);
                                break;
                            case "STEPWIDTHZOOM":
                                this.StepWidthZoom = ParseValue(pair[1], this.StepWidthZoom);
                                break;
                            case "STEPWIDTHZOOMRAMPOUT":
                                this.StepWidthZoomRampOut = ParseValue(pair[1], this.StepWidthZoomRampOut);
                                break;
                            case "STEPWIDTHZOOMRAMPIN":
                                this.StepWidthZoomRampIn = ParseValue(pair[1], this.StepWidthZoomRampIn);
                                break;
                            case "DELAY":
                                this.Delay = ParseValue(pair[1], this.Delay, ScaleOptions.Round);
                                break;
                            case "EFFECTOPTION":                                
                                // Enum.Parse with ignoreCase true accepts any casing of Horizontal
                                // or Vertical; an unknown name throws and lands in the catch
                                // below.
                                this.EffectOption = (EffectOptions)Enum.Parse(typeof(EffectOptions), pair[1], true);
                                break;
                            case "RAMPOUT":
                                this.RampOut = ParseValue(pair[1], this.RampOut);
                                break;
                            case "STARTSCALE":
                                this.StartScale = ParseValue(pair[1], this.StartScale);
                                break;
                            case "SPLIT":
                                this.Split = ParseValue(pair[1], this.Split);
                                break;
                            case "REVERSE":
                                this.Reverse = ParseValue(pair[1], this.Reverse);
                                break;
                            case "SHADOW":
                                this.Shadow = ParseValue(pair[1], this.Shadow);
                                break;
                            case "SHADOWDEPTH":
                                this.ShadowDepth = ParseValue(pair[1], this.ShadowDepth);
                                break;
                            case "SHADOWINTENSITY":
                                this.ShadowIntensity = ParseValue(pair[1], this.ShadowIntensity);
                                break;
                            default:
                                success = false;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                if (this.ProcessingError != null)
                {
                    this.ProcessingError(this, new ProcessingErrorEventArgs("SetParameters", ex));
                }
            }

            return success;
        }

        /// <summary>
        /// Returns at once when Bounds is empty. The Graphics from MainForm.CreateGraphics is
        /// shared by every frame and disposed in finally even when painting fails.
        /// </summary>
        public override void Invoke(Image orgImage, Image newImage, bool merge)
        {
            if (this.Bounds.IsEmpty)
            {
                return;
            }

            Graphics g = null;
            try
            {
                g = this.MainForm.CreateGraphics();

                if (this.EffectOption == EffectOptions.Horizontal)
                {
                    // Example: Height 400 and Split 0.25 give h1 = 100 and h2 = 300. The ratio of
                    // the larger to the smaller part times StepWidth, here round(3 * 8) = 24,
                    // becomes the step of the larger part, so both parts leave the bounds after
                    // about the same number of frames (100 / 8 and 300 / 24 are both about 13).
                    // Both parts must be non-zero for the ratio to be finite.
                    int h1 = (int)(this.Bounds.Height * this.Split);
                    int h2 = this.Bounds.Height - h1;
                    int stepWidth;
                    
                    if (h1 > h2)
                        stepWidth = (int)Math.Round(((float)h1 / (float)h2) * this.StepWidth);
                    else
                        stepWidth = (int)Math.Round(((float)h2 / (float)h1) * this.StepWidth);

                    // Forward: the old image's parts start at rest (top at y1 = 0, bottom at y2 =
                    // h1 + 1) and move outward while the new image fills the gap between them.
                    if (this.Reverse == false)
                    {
                        int y1 = 0;
                        int y2 = h1 + 1;
                        float scale = this.StartScale;

                        // The counter i caps the number of frames and is passed on for the
                        // ZoomStart test; the gap test inside usually ends the loop first. Example
                        // with Height 400, Split 0.5, StepWidth 8: y1 reaches -208 and y2 reaches
                        // 409 on the 27th frame, where i is 208.
                        for (int i = 0; i < this.Bounds.Height; i = i + this.StepWidth)
                        {
                            PaintHorizontal(h1, h2, i, newImage, scale, orgImage, y1, y2, g);

                            // Growth stops once scale reaches EndScale. With defaults, about
                            // fifteen steps of 0.05 lift 0.05 to around RampOut 0.8, after which
                            // each step adds 0.01.
                            if (this.Zoom && scale < this.EndScale)
                            {
                                if (scale >= RampOut)
                                    scale += this.StepWidthZoomRampOut;
                                else
                                    scale += this.StepWidthZoom;
                            }

                            // Tested after the frame is painted and before the offsets move, so
                            // the last frame drawn shows both parts fully outside the bounds.
                            if (y1 + h1 < 0 && y2 > this.Bounds.Height)
                            {
                                break;
                            }

                            // Exactly one of these three branches runs: at exactly 0.5 both parts
                            // use StepWidth; otherwise the smaller part uses StepWidth and the
                            // larger uses the scaled stepWidth.
                            if (this.Split == 0.5F)
                            {
                                y1 -= this.StepWidth;
                                y2 += this.StepWidth;
                            }

                            if (this.Split < 0.5F)
                            {
                                y1 -= this.StepWidth;
                                y2 += stepWidth;
                            }

                            if (this.Split > 0.5F)
                            {
                                y1 -= stepWidth;
                                y2 += this.StepWidth;
                            }

                            Thread.Sleep(this.Delay);
                        }
                    }
                    else
                    {
                        // Reverse: PaintHorizontal gets the images swapped, so the moving parts
                        // are cut from newImage and orgImage shows in the gap. The parts start
                        // fully outside (the top part ending at 0, the bottom part starting at
                        // Height) and move inward.
                        int y1 = -h1;
                        int y2 = this.Bounds.Height;
                        // Zoom runs backward here, shrinking from EndScale by StepWidthZoom and
                        // clamped so it never drops below StartScale.
                        float scale = this.EndScale;

                        // i falls from Height, so the ZoomStart test holds on the early frames
                        // instead of the late ones.
                        for (int i = this.Bounds.Height; i > 0; i = i - this.StepWidth)
                        {
                            PaintHorizontal(h1, h2, i, orgImage, scale, newImage, y1, y2, g);

                            if (this.Zoom && scale > this.StartScale)
                                scale -= this.StepWidthZoom;

                            if (this.Zoom && scale < this.StartScale)
                                scale = this.StartScale;

                            // Ends once both parts have passed their resting places; the paint
                            // helper clamps their positions. Example: Height 400, Split 0.5: y1
                            // runs -200, -192 and so on, and the frame with y1 = 8 and y2 = 192 is
                            // drawn at 0 and 200, closing the gate, before the loop stops.
                            if (y1 > 0 && y2 < h1)
                            {
                                break;
                            }

                            if (this.Split == 0.5F)
                            {
                                y1 += this.StepWidth;
                                y2 -= this.StepWidth;
                            }

                            if (this.Split < 0.5F)
                            {
                                y1 += this.StepWidth;
                                y2 -= stepWidth;
                            }

                            if (this.Split > 0.5F)
                            {
                                y1 += stepWidth;
                                y2 -= this.StepWidth;
                            }

                            Thread.Sleep(this.Delay);
                        }
                    }

                    // Paints the new image onto the form once the horizontal movement has
                    // finished.
                    this.PaintBufferToForm(g, newImage, false);
                }

                if (this.EffectOption == EffectOptions.Vertical)
                {
                    int w1 = (int)(this.Bounds.Width * this.Split);
                    int w2 = this.Bounds.Width - w1;
                    int stepWidth;

                    if (w1 > w2)
                        stepWidth = (int)Math.Round(((float)w1 / (float)w2) * this.StepWidth);
                    else
                        stepWidth = (int)Math.Round(((float)w2 / (float)w1) * this.StepWidth);

                    // The vertical loops count with the width, the distance the halves move, and
                    // the gap test ends the movement.
                    if (this.Reverse == false)
                    {
                        int x1 = 0;
                        int x2 = w1 + 1;
                        float scale = this.StartScale;

                        for (int i = 0; i < this.Bounds.Width; i = i + this.StepWidth)
                        {
                            PaintVertical(w1, w2, i, newImage, scale, orgImage, x1, x2, g);

                            if (this.Zoom && scale <= this.EndScale)
                            {
                                if (scale >= RampOut)
                                    scale += this.StepWidthZoomRampOut;
                                else
                                    scale += this.StepWidthZoom;
                            }

                            if (x1 + w1 < 0 && x2 > this.Bounds.Width)
                            {
                                break;
                            }

                            if (this.Split == 0.5F)
                            {
                                x1 -= this.StepWidth;
                                x2 += this.StepWidth;
                            }

                            if (this.Split < 0.5F)
                            {
                                x1 -= this.StepWidth;
                                x2 += stepWidth;
                            }

                            if (this.Split > 0.5F)
                            {
                                x1 -= stepWidth;
                                x2 += this.StepWidth;
                            }

                            Thread.Sleep(this.Delay);
                        }
                    }
                    else
                    {
                        // Mirrors the horizontal reverse case: parts cut from newImage start fully
                        // outside on the left and right and close inward along x.
                        int x1 = -w1;
                        int x2 = this.Bounds.Width;
                        float scale = this.EndScale;

                        for (int i = this.Bounds.Width; i > 0; i = i - this.StepWidth)
                        {
                            PaintVertical(w1, w2, i, orgImage, scale, newImage, x1, x2, g);

                            if (this.Zoom && scale > this.StartScale)
                                scale -= this.StepWidthZoom;

                            if (this.Zoom && scale < this.StartScale)
                                scale = this.StartScale;

                            if (x1 > 0 && x2 < w1)
                            {
                                break;
                            }

                            if (this.Split == 0.5F)
                            {
                                x1 += this.StepWidth;
                                x2 -= this.StepWidth;
                            }

                            if (this.Split < 0.5F)
                            {
                                x1 += this.StepWidth;
                                x2 -= stepWidth;
                            }

                            if (this.Split > 0.5F)
                            {
                                x1 += stepWidth;
                                x2 -= this.StepWidth;
                            }

                            Thread.Sleep(this.Delay);
                        }
                    }
                }

                // Runs for both options, leaving the full new image on the form before MergeImage
                // is called when merge is set.
                this.PaintBufferToForm(g, newImage, false);
                                
                if (merge)
                {
                    this.MergeImage(newImage);
                }
            }
            catch (Exception ex)
            {
                if (this.ProcessingError != null)
                {
                    this.ProcessingError(this, new ProcessingErrorEventArgs("Invoke", ex));
                }
            }
            finally
            {
                if (g != null) g.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Composes one horizontal frame. h1 and h2 are the part heights, y1 and y2 the current
        /// tops of the upper and lower part, and i the loop counter for the ZoomStart test. The
        /// order matters: background copy, then gap content, then shadows, then the two parts last,
        /// so they cover any zoomed or shaded pixels outside the gap.
        /// </summary>
        private void PaintHorizontal(int h1, int h2, int i, Image newImage, float scale, Image orgImage, int y1, int y2, Graphics g)
        {
            // Each frame starts from a new copy of BackgroundImage, so nothing from the previous
            // frame carries over.
            Image bufferImage = new Bitmap(this.BackgroundImage);

            using (Graphics g2 = Graphics.FromImage(bufferImage))
            {
                if (!this.Zoom)
                {
                    // The clip spans from the bottom edge of the upper part (y1 + h1) to the top
                    // of the lower part (y2), so the new image shows only in the gap. Example: h1
                    // = 200, y1 = -16, y2 = 217 give a clip starting at 184 with height 33.
                    g2.SetClip(new Rectangle(0, y1 + h1, this.Bounds.Width, y2 - (y1 + h1)));
                    g2.DrawImage(newImage, 0, 0);
                    g2.ResetClip();
                }

                // With Zoom on, no clip is set: the scaled image is drawn over the whole buffer,
                // and the parts drawn afterwards hide what lies outside the gap. While i is below
                // ZoomStart nothing is drawn here, so the gap shows the background copy.
                if (this.Zoom && i >= this.ZoomStart)
                {
                    Matrix matrix = this.GetMatrix(scale);
                    g2.Transform = matrix;

                    if (this.Fade)
                    {
                        // The value passed grows from 0 as scale rises above StartScale.
                        using (ImageAttributes attributes = this.CreateImageAttributes(scale - this.StartScale))
                            g2.DrawImage(newImage, new Rectangle(0, 0, this.Bounds.Width, this.Bounds.Height), 0, 0, this.Bounds.Width, this.Bounds.Height, GraphicsUnit.Pixel, attributes);
                    }
                    else
                    {
                        g2.DrawImage(newImage, 0, 0);
                    }

                    g2.ResetTransform();
                    matrix.Dispose();
                }

                if (this.Shadow)
                {
                    // The first band starts one pixel above the upper part's bottom edge and, at
                    // 90 degrees, runs downward into the gap from ShadowColor at ShadowIntensity
                    // alpha to transparent. The second band ends at y2 and, at 270 degrees, fades
                    // upward from the lower part.
                    Rectangle rect = new Rectangle(0, y1 + h1 - 1, this.Bounds.Width, this.ShadowDepth);
                    using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(this.ShadowIntensity, this.ShadowColor), Color.Transparent, 90F))
                    {
                        brush.WrapMode = WrapMode.TileFlipX;
                        g2.FillRectangle(brush, rect);
                    }

                    rect = new Rectangle(0, y2 - this.ShadowDepth, this.Bounds.Width, this.ShadowDepth);
                    using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(this.ShadowIntensity, this.ShadowColor), Color.Transparent, 270F))
                    {
                        brush.WrapMode = WrapMode.TileFlipX;
                        g2.FillRectangle(brush, rect);
                    }
                }

                // The source rectangles cut the old image at h1. The destination positions are
                // clamped so the upper part is never drawn below 0 and the lower part never above
                // h1, which holds the parts at rest when reverse offsets overshoot.
                g2.DrawImage(orgImage, 0, y1 > 0 ? 0 : y1, new Rectangle(0, 0, this.Bounds.Width, h1), GraphicsUnit.Pixel);
                g2.DrawImage(orgImage, 0, y2 < h1 ? h1 : y2, new Rectangle(0, h1 + 1, this.Bounds.Width, h2), GraphicsUnit.Pixel);
            }

            this.PaintBufferToForm(g, bufferImage, true);
        }

        /// <summary>
        /// Same composition as PaintHorizontal with x and width in place of y and height: w1 and w2
        /// are the part widths, x1 is the left edge of the left part and x2 the left edge of the
        /// right part.
        /// </summary>
        private void PaintVertical(int w1, int w2, int i, Image newImage, float scale, Image orgImage, int x1, int x2, Graphics g)
        {
            Image bufferImage = new Bitmap(this.BackgroundImage);

            using (Graphics g2 = Graphics.FromImage(bufferImage))
            {
                if (!this.Zoom)
                {
                    g2.SetClip(new Rectangle(x1 + w1, 0, x2 - (x1 + w1), this.Bounds.Height));
                    g2.DrawImage(newImage, 0, 0);
                    g2.ResetClip();
                }

                if (this.Zoom && i >= this.ZoomStart)
                {
                    Matrix matrix = this.GetMatrix(scale);
                    g2.Transform = matrix;

                    if (this.Fade)
                    {
                        using (ImageAttributes attributes = this.CreateImageAttributes(scale - this.StartScale))
                            g2.DrawImage(newImage, new Rectangle(0, 0, this.Bounds.Width, this.Bounds.Height), 0, 0, this.Bounds.Width, this.Bounds.Height, GraphicsUnit.Pixel, attributes);
                    }
                    else
                    {
                        g2.DrawImage(newImage, 0, 0);
                    }

                    g2.ResetTransform();
                    matrix.Dispose();
                }

                if (this.Shadow)
                {
                    // At 0 degrees the left band fades rightward into the gap from the left part's
                    // edge; at 180 degrees the right band fades leftward from the right part's
                    // edge.
                    Rectangle rect = new Rectangle(x1 + w1 - 1, 0, this.ShadowDepth, this.Bounds.Height);
                    using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(this.ShadowIntensity, this.ShadowColor), Color.Transparent, 0F))
                    {
                        brush.WrapMode = WrapMode.TileFlipX;
                        g2.FillRectangle(brush, rect);
                    }

                    rect = new Rectangle(x2 - this.ShadowDepth + 1, 0, this.ShadowDepth, this.Bounds.Height);
                    using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(this.ShadowIntensity, this.ShadowColor), Color.Transparent, 180F))
                    {
                        brush.WrapMode = WrapMode.TileFlipX;
                        g2.FillRectangle(brush, rect);
                    }
                }

                g2.DrawImage(orgImage, x1 > 0 ? 0 : x1, 0, new Rectangle(0, 0, w1, this.Bounds.Height), GraphicsUnit.Pixel);
                g2.DrawImage(orgImage, x2 < w1 ? w1 : x2, 0, new Rectangle(w1 + 1, 0, w2, this.Bounds.Height), GraphicsUnit.Pixel);
            }

            this.PaintBufferToForm(g, bufferImage, true);
        }

        /// <summary>
        /// Builds a transform that scales by i about the center of Bounds. Translate followed by
        /// Scale prepends the scale, so a point x maps to i * x + (Width - Width * i) / 2. Example:
        /// Width 800 and i 0.5 give an offset of 200, placing the 400-pixel image between 200 and
        /// 600. The callers dispose the returned Matrix.
        /// </summary>
        private Matrix GetMatrix(float i)
        {
            int tw = this.Bounds.Width;
            int th = this.Bounds.Height;

            Matrix matrix = new Matrix();

            matrix.Translate((tw - this.Bounds.Width * i) / 2F, (th - this.Bounds.Height * i) / 2F);
            matrix.Scale(i, i);

            return matrix;
        }
    }
}
