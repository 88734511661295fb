/*
 * Animates a slide transition from one image to another on the main form, with one edge moving
 * step by step across the bounds in one of four directions. Invoke picks the direction, then loops
 * a position i over the width or height. For each frame a DrawImages helper composes both images
 * into a copy of BackgroundImage, split at i. GetStepWidth shrinks the step near the end of
 * travel, and SetDelay sleeps before the next step. SetParameters can change every field
 * beforehand. Overlay and Reverse change how each frame is drawn.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using Valleza.Interfaces;


namespace Valleza.Transitions
{
    /// <summary>
    /// Slide directions. BottomToTop is 0, so it is what an unset EffectOption field holds.
    /// </summary>
    public enum EffectOptions
    {
        BottomToTop = 0,
        TopToBottom = 1,
        RightToLeft = 2,
        LeftToRight = 3
    }

	/// <summary>
	/// The constructor sets only the speed fields and Overlay. EffectOption therefore starts as
	/// BottomToTop and Reverse starts false until SetParameters changes them.
	/// </summary>
	public class Slide: TransitionBase
	{
        /// <summary>
        /// When true, the outgoing image stays fixed and is covered by the incoming one. When
        /// false, the edge pushes it along.
        /// </summary>
        bool Overlay;

        int StepWidth;
        /// <summary>
        /// RampOut1 and RampOut2 are distances in pixels from the end of travel. Inside them the
        /// step becomes StepWidthRampOut1 or StepWidthRampOut2.
        /// </summary>
        int RampOut1;
        int RampOut2;
        int StepWidthRampOut1;
        int StepWidthRampOut2;
        /// <summary>
        /// SetDelay uses this sleep instead of Delay for any step equal to StepWidthRampOut1.
        /// </summary>
        int DelayRampOut1;
        int Delay;

        EffectOptions EffectOption;
        /// <summary>
        /// Swaps the two images and runs i the opposite way, so the slide plays in the reverse
        /// direction.
        /// </summary>
        bool Reverse;

        public Slide()
            : base()
        {
            Overlay = false;

            StepWidth = 8;
            RampOut1 = 10;
            RampOut2 = 20;
            StepWidthRampOut1 = 1;
            StepWidthRampOut2 = 4;
            DelayRampOut1 = 20;
            Delay = 10;
        }

        public override event EventHandler<ProcessingErrorEventArgs> ProcessingError;

        public override string Info
        {
            get { return "Sliding transition effect."; }
        }

        /// <summary>
        /// Builds a new alphabetically sorted list on each call. It describes the keys that
        /// SetParameters accepts.
        /// </summary>
        public override IList<string> ParameterInfo
        {
            get
            {
                var info = new List<string>();
                info.Add("Overlay: true | false");
                info.Add("Reverse: true | false");
                info.Add("StepWidth: integer");
                info.Add("StepWidthRampOut1: integer");
                info.Add("StepWidthRampOut2: integer");
                info.Add("EffectOption: LeftToRight | RightToLeft | TopToBottom | BottomToTop");
                info.Add("Delay: integer");
                info.Add("DelayRampOut1: integer");
                info.Add("RampOut1: integer");
                info.Add("RampOut2: integer");
                info.Sort();
                return info;
            }
        }

        public override bool SetParameters(string parameters)
        {
            var retValue = true;

            // A null or empty string changes nothing and reports failure.
            if (string.IsNullOrEmpty(parameters))
            {
                return false;
            }

            try
            {
                var items = SplitParameters(parameters);

                foreach (string item in items)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        var kvp = SplitKeyValue(item);

                        // An item without exactly one key and one non-empty value is skipped and
                        // does not set the result to false.
                        if (kvp.Length == 2 && !string.IsNullOrEmpty(kvp[0]) && !string.IsNullOrEmpty(kvp[1]))
                        {
                            // Keys match case-insensitively, and surrounding spaces are ignored.
                            // The value is passed as it is.
                            switch (kvp[0].ToUpper().Trim())
                            {
                                case "OVERLAY":
                                    Overlay = ParseValue(kvp[1], Overlay);
                                    break;

                                case "REVERSE":
                                    Reverse = ParseValue(kvp[1], Reverse);
                                    break;

                                case "RAMPOUT1":
                                    RampOut1 = ParseValue(kvp[1], RampOut1, ScaleOptions.Both);
                                    break;

                                case "RAMPOUT2":
                                    RampOut2 = ParseValue(kvp[1], RampOut2, ScaleOptions.Both);
                                    break;

                                case "STEPWIDTH":
                                    StepWidth = ParseValue(kvp[1], StepWidth, ScaleOptions.Both);
                                    break;

                                case "STEPWIDTHRAMPOUT1":
                                    StepWidthRampOut1 = ParseValue(kvp[1], StepWidthRampOut1, ScaleOptions.Both);
                                    break;

                                case "STEPWIDTHRAMPOUT2":
                                    StepWidthRampOut2 = ParseValue(kvp[1], StepWidthRampOut2, ScaleOptions.Both);
                                    break;

                                case "DELAY":
                                    Delay = ParseValue(kvp[1], Delay, ScaleOptions.Both);
                                    break;

                                case "DELAYRAMPOUT1":
                                    DelayRampOut1 = ParseValue(kvp[1], DelayRampOut1, ScaleOptions.Both);
                                    break;

                                case "EFFECTOPTION":
                                    // Parsing ignores case. A name or number that cannot be parsed
                                    // throws, so the catch below stops processing and no later
                                    // item is applied.
                                    EffectOption = (EffectOptions)Enum.Parse(typeof(EffectOptions), kvp[1], true);
                                    break;

                                default:
                                    // An unknown key makes the result false, but the remaining
                                    // items are still applied.
                                    retValue = false;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through ProcessingError only when a handler is attached.
                // With no handler, the failure shows only as a false return.
                retValue = false;
                if (ProcessingError != null)
                    ProcessingError(this, new ProcessingErrorEventArgs("SetParameters", ex));
            }

            return retValue;
        }

        public override void Invoke(Image orgImage, Image newImage, bool merge)
        {
            Graphics graphics;
            int i;

            Rectangle preTransRect = this.Bounds;

            // With empty bounds nothing is drawn, not even the final image.
            if (preTransRect.IsEmpty)
            {
                return;
            }

            try
            {
                graphics = base.MainForm.CreateGraphics();
                int SlideAmount = StepWidth;

                if (EffectOption == EffectOptions.RightToLeft)
                {
                    if (!Reverse)
                    {
                        // The edge starts one step in from the far side and moves toward 0.
                        // Example: width 100, defaults. i runs 92, 84, … 20 in steps of 8. At 12
                        // the step becomes 4, then at 8 it becomes 1. Frames follow at 7 through
                        // 1, and the loop stops at 0.
                        for (i = base.Bounds.Width - SlideAmount; i > 0; i -= SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesRtl(i, orgImage, newImage, graphics);
                        }
                    }
                    else
                    {
                        // Reverse runs the same drawing with the images swapped, so i grows from
                        // StepWidth toward the width.
                        for (i = SlideAmount; i < base.Bounds.Width; i += SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesRtl(i, newImage, orgImage, graphics);
                        }
                    }
                }
                else if (EffectOption == EffectOptions.LeftToRight)
                {
                    if (!Reverse)
                    {
                        for (i = SlideAmount; i < base.Bounds.Width; i += SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesLtr(i, orgImage, newImage, graphics);
                        }
                    }
                    else
                    {
                        for (i = base.Bounds.Width - SlideAmount; i > 0; i -= SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesLtr(i, newImage, orgImage, graphics);
                        }
                    }
                }
                else if (EffectOption == EffectOptions.BottomToTop)
                {
                    if (!Reverse)
                    {
                        for (i = base.Bounds.Height - SlideAmount; i > 0; i -= SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesBtt(i, orgImage, newImage, graphics);
                        }
                    }
                    else
                    {
                        for (i = SlideAmount; i < base.Bounds.Height; i += SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesBtt(i, newImage, orgImage, graphics);
                        }
                    }
                }
                else if (EffectOption == EffectOptions.TopToBottom)
                {
                    if (!Reverse)
                    {
                        for (i = SlideAmount; i < base.Bounds.Height; i += SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesTtb(i, orgImage, newImage, graphics);
                        }
                    }
                    else
                    {
                        for (i = base.Bounds.Height - SlideAmount; i > 0; i -= SetDelay(GetStepWidth(i)))
                        {
                            DrawImagesTtb(i, newImage, orgImage, graphics);
                        }
                    }
                }

                // The loops stop before the edge reaches the border, so the complete new image is
                // painted at the end.
                base.PaintBufferToForm(graphics, newImage, false);

                if (merge)
                {
                    MergeImage(newImage);
                }

                if (graphics != null)
                {
                    graphics.Dispose();
                    graphics = null;
                }
            }
            catch (Exception ex)
            {
                if (ProcessingError != null)
                    ProcessingError(this, new ProcessingErrorEventArgs("Invoke", ex));
            }
        }

        /// <summary>
        /// Top to bottom. Rows above i show the bottom i rows of newImage, moved up by Height − i.
        /// Rows below i show orgImage pushed down by i, or left fixed when Overlay is set.
        /// </summary>
        private void DrawImagesTtb(int i, Image orgImage, Image newImage, Graphics g)
        {
            Image bmp = new Bitmap(base.BackgroundImage);

            using (Graphics bmpG = Graphics.FromImage(bmp))
            {
                bmpG.SetClip(new Rectangle(0, 0, base.Bounds.Width, i));
                bmpG.DrawImageUnscaled(newImage, 0, -(base.Bounds.Height - i));
                bmpG.SetClip(new Rectangle(0, i, base.Bounds.Width, base.Bounds.Height - i));
                bmpG.DrawImageUnscaled(orgImage, 0, Overlay ? 0 : i);
            }

            base.PaintBufferToForm(g, bmp, true);
        }

        /// <summary>
        /// Bottom to top. Rows above i show the lower part of orgImage moved up, or its top part
        /// when Overlay is set. Rows below i show newImage starting at i, so it rises as i falls.
        /// </summary>
        private void DrawImagesBtt(int i, Image orgImage, Image newImage, Graphics g)
        {
            Image bmp = new Bitmap(base.BackgroundImage);

            using (Graphics bmpG = Graphics.FromImage(bmp))
            {
                bmpG.SetClip(new Rectangle(0, 0, base.Bounds.Width, i));
                bmpG.DrawImageUnscaled(orgImage, 0, Overlay ? 0 : -(base.Bounds.Height - i));
                bmpG.SetClip(new Rectangle(0, i, base.Bounds.Width, base.Bounds.Height - i));
                bmpG.DrawImageUnscaled(newImage, 0, i);
            }

            base.PaintBufferToForm(g, bmp, true);
        }

        /// <summary>
        /// Left to right. Columns left of i show the right end of newImage, moved left by Width −
        /// i. Columns right of i show orgImage pushed right by i, or fixed when Overlay is set.
        /// </summary>
        private void DrawImagesLtr(int i, Image orgImage, Image newImage, Graphics g)
        {
            Image bmp = new Bitmap(base.BackgroundImage);

            using (Graphics bmpG = Graphics.FromImage(bmp))
            {
                bmpG.SetClip(new Rectangle(i, 0, base.Bounds.Width - i, base.Bounds.Height));
                bmpG.DrawImageUnscaled(orgImage, Overlay ? 0 : i, 0);
                bmpG.SetClip(new Rectangle(0, 0, i, base.Bounds.Height));
                bmpG.DrawImageUnscaled(newImage, -(base.Bounds.Width - i), 0);
            }

            base.PaintBufferToForm(g, bmp, true);
        }

        /// <summary>
        /// Right to left. Columns left of i show the right part of orgImage, moved left by Width −
        /// i, or fixed when Overlay is set. Columns right of i show newImage from its left edge, so
        /// it comes in as i falls.
        /// </summary>
        private void DrawImagesRtl(int i, Image orgImage, Image newImage, Graphics g)
        {
            Image bmp = new Bitmap(base.BackgroundImage);

            using (Graphics bmpG = Graphics.FromImage(bmp))
            {
                bmpG.SetClip(new Rectangle(0, 0, i, base.Bounds.Height));
                bmpG.DrawImageUnscaled(orgImage, Overlay ? 0 : -(base.Bounds.Width - i), 0);
                bmpG.SetClip(new Rectangle(i, 0, base.Bounds.Width - i, base.Bounds.Height));
                bmpG.DrawImageUnscaled(newImage, i, 0);
            }

            base.PaintBufferToForm(g, bmp, true);
        }

        /// <summary>
        /// Called in each loop's step expression, so it waits after each frame and passes the step
        /// through. It compares by value: if StepWidth equals StepWidthRampOut1, every step uses
        /// DelayRampOut1.
        /// </summary>
        private int SetDelay(int stepWidth)
        {
            if (stepWidth == StepWidthRampOut1)
                Thread.Sleep(DelayRampOut1);
            else
                Thread.Sleep(Delay);
            return stepWidth;
        }

        /// <summary>
        /// Only the direction of travel matters here. With RightToLeft or BottomToTop (not
        /// reversed), or the reversed opposite, i falls toward 0, so the ramps sit near 0.
        /// Otherwise i rises, so they sit near the full width or height.
        /// </summary>
        private int GetStepWidth(float i)
        {
            int stepWidth = StepWidth;

            if (EffectOption == EffectOptions.LeftToRight || EffectOption == EffectOptions.RightToLeft)
            {
                if ((EffectOption == EffectOptions.RightToLeft && !Reverse) || (EffectOption == EffectOptions.LeftToRight && Reverse))
                {
                    // RampOut1 is tested second and wins where the zones overlap. With defaults,
                    // 10 ≤ i < 20 gives a step of 4, and i < 10 gives 1.
                    if (i < RampOut2) stepWidth = StepWidthRampOut2;
                    if (i < RampOut1) stepWidth = StepWidthRampOut1;
                }
                else
                {
                    // Example: width 100 with defaults. i from 81 to 90 gives a step of 4, and
                    // above 90 gives 1.
                    if (i > base.Bounds.Width - RampOut2) stepWidth = StepWidthRampOut2;
                    if (i > base.Bounds.Width - RampOut1) stepWidth = StepWidthRampOut1;
                }
            }
            else if (EffectOption == EffectOptions.TopToBottom || EffectOption == EffectOptions.BottomToTop)
            {
                if ((EffectOption == EffectOptions.BottomToTop && !Reverse) || (EffectOption == EffectOptions.TopToBottom && Reverse))
                {
                    if (i < RampOut2) stepWidth = StepWidthRampOut2;
                    if (i < RampOut1) stepWidth = StepWidthRampOut1;
                }
                else
                {
                    if (i > base.Bounds.Height - RampOut2) stepWidth = StepWidthRampOut2;
                    if (i > base.Bounds.Height - RampOut1) stepWidth = StepWidthRampOut1;
                }
            }

            // A step of 0 is replaced by 1. Otherwise a loop's step would be 0 and i would never
            // change.
            return stepWidth != 0 ? stepWidth : 1;
        }

    }
}
