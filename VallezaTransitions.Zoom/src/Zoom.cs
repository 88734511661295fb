/*
 * Plays a zoom transition on the main form: each frame copies the background image, draws one
 * image scaled through a matrix (and faded if Fade is set), paints that copy to the form and
 * sleeps Delay milliseconds. SetParameters fills the fields that Invoke reads, so it must run
 * first for non-default settings. Invoke chooses its phases from EffectOption, FullCycle and
 * Reverse: a shrink phase from EndScale down to StartScale and a grow phase from StartScale up to
 * EndScale. Exceptions in either method are caught and, if a handler is attached, passed to
 * ProcessingError.
 */
using Valleza.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace Valleza.Transitions
{
    /// <summary>
    /// Grow makes the incoming image grow in, and shrinks the old one first only with FullCycle.
    /// Shrink makes the old image shrink away, and grows the new one afterwards only with
    /// FullCycle.
    /// </summary>
    public enum EffectOptions
    {
        Grow,
        Shrink
    }

    public class Zoom : TransitionBase
    {
        /// <summary>
        /// Scale change per frame in the shrink phase, and in the grow phase until the scale
        /// reaches RampOut.
        /// </summary>
        float StepWidth = 0.1F;
        /// <summary>
        /// Grow-phase step once the scale is at or above RampOut, giving finer frames near full
        /// size.
        /// </summary>
        float StepWidthRampOut = 0.01F;
        bool Centered = true;
        float StartScale = 0.4F;
        float EndScale = 1.0F;
        float RampOut = 0.9F;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep after each frame, which blocks the calling thread
        /// for the whole animation.
        /// </summary>
        int Delay = 10;
        /// <summary>
        /// Has no initializer, so it defaults to Grow, the first member.
        /// </summary>
        EffectOptions EffectOption;
        /// <summary>
        /// False by default, so only one phase runs.
        /// </summary>
        bool FullCycle;
        bool Fade = false;
        /// <summary>
        /// Swaps which image each phase draws.
        /// </summary>
        bool Reverse = false;

        public override event EventHandler<ProcessingErrorEventArgs> ProcessingError;

        public override string Info
        {
            get { return "Zoom transition effect."; }
        }

        public override IList<string> ParameterInfo
        {
            get
            {
                // Rebuilt on every get and sorted alphabetically, so callers do not see the order
                // written here.
                List<string> info = new List<string>(new string[] {
                    "Centered: true | false",
                    "FullCycle: true | false",
                    "Fade: true | false",
                    "Reverse: true | false",
                    "StepWidth: decimal (0.0 - 1.0)",
                    "StepWidthRampOut: decimal (0.0 - 1.0)",
                    "RampOut: decimal (0.0 - 0.99)",
                    "Delay: integer",
                    "EffectOption: Grow | Shrink",
                    "StartScale: decimal (0.0 - 1.0)",
                    "EndScale: decimal (0.0 - 1.0)" });
                info.Sort();
                return info;
            }

        }

        public override bool SetParameters(string parameters)
        {
            bool valid = true;
            // Returns false without changing any field.
            if (String.IsNullOrEmpty(parameters)) return false;
            try
            {
                IList<string> pList = SplitParameters(parameters);
                foreach (string p in pList)
                {
                    if (!String.IsNullOrEmpty(p))
                    {
                        string[] param = SplitKeyValue(p);
                        // Entries lacking a key or a value are skipped without clearing valid.
                        if (param.Length == 2 && !String.IsNullOrEmpty(param[0]) && !String.IsNullOrEmpty(param[1]))
                        {
                            // Keys are matched case-insensitively after trimming, but the value
                            // goes to the parse helpers untrimmed.
                            switch (param[0].ToUpper().Trim())
                            {
                                case "CENTERED":
                                    Centered = ParseValue(param[1], Centered);
                                    break;
                                case "FULLCYCLE":
                                    FullCycle = ParseValue(param[1], FullCycle);
                                    break;
                                case "FADE":
                                    Fade = ParseValue(param[1], Fade);
                                    break;
                                case "REVERSE":
                                    Reverse = ParseValue(param[1], Reverse);
                                    break;
                                case "STEPWIDTH":
                                    // StepWidth and Delay are parsed with ScaleOptions.Limited,
                                    // and the other numbers are parsed without it.
                                    StepWidth = ParseValue(param[1], StepWidth, ScaleOptions.Limited);
                                    break;
                                case "STEPWIDTHRAMPOUT":
                                    StepWidthRampOut = ParseValue(param[1], StepWidthRampOut);
                                    break;
                                case "DELAY":
                                    Delay = ParseValue(param[1], Delay, ScaleOptions.Limited);
                                    break;
                                case "EFFECTOPTION":
                                    // Ignores case, and an unknown name throws. The catch below
                                    // then skips the remaining entries, while fields set earlier
                                    // keep their new values.
                                    EffectOption = (EffectOptions)Enum.Parse(typeof(EffectOptions), param[1], true);
                                    break;
                                case "STARTSCALE":
                                    StartScale = ParseValue(param[1], StartScale);
                                    break;
                                case "ENDSCALE":
                                    EndScale = ParseValue(param[1], EndScale);
                                    break;
                                case "RAMPOUT":
                                    RampOut = ParseValue(param[1], RampOut);
                                    break;
                                case "CLIP":
                                    SetClipRegion(param[1]);
                                    break;
                                default:  // unknown parameter, set valid flag to false
                                    // The loop keeps going, so later known keys are still applied.
                                    valid = false;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                valid = false;
                if (ProcessingError != null) ProcessingError(this, new ProcessingErrorEventArgs("SetParameters", ex));
            }
            return valid;
        }

        public override void Invoke(Image orgImage, Image newImage, bool merge)
        {
            // With empty bounds nothing is drawn and nothing is merged.
            if (Bounds.IsEmpty) return;
            Graphics g = null;
            try
            {
                // One Graphics serves every frame and is disposed in the finally block.
                g = MainForm.CreateGraphics();

                if (EffectOption == Valleza.Transitions.EffectOptions.Grow)
                {
                    if (orgImage != null && FullCycle)
                    {
                        // With the defaults the scale runs 1.0, 0.9, … down to about 0.4. Float
                        // accumulation decides whether the last frame at 0.4 is drawn.
                        for (float i = EndScale; i >= StartScale; i = i - StepWidth)
                        {
                            // A fresh copy of the background each frame keeps a larger earlier
                            // frame from showing around a smaller one.
                            Image finalBuffer = new Bitmap(BackgroundImage);
                            using (Graphics gBuffered = Graphics.FromImage(finalBuffer))
                            {
                                PaintToBuffer(Reverse ? newImage : orgImage, i, gBuffered);
                            }
                            PaintBufferToForm(g, finalBuffer, true);
                            Thread.Sleep(Delay);
                        }
                    }
                    // In Grow mode the grow phase runs whenever its image is non-null, whatever
                    // FullCycle is.
                    if ((Reverse ? orgImage : newImage) != null)
                    {
                        for (float i = StartScale; i <= EndScale; )
                        {
                            Image finalBuffer = new Bitmap(BackgroundImage);
                            using (Graphics gBuffered = Graphics.FromImage(finalBuffer))
                            {
                                PaintToBuffer(Reverse ? orgImage : newImage, i, gBuffered);
                            }
                            PaintBufferToForm(g, finalBuffer, true);
                            Thread.Sleep(Delay);
                            // The step is chosen after the frame is drawn. With the defaults the
                            // scale goes 0.4, 0.5, … in steps of 0.1 until about 0.9, then in
                            // steps of 0.01 to 1.0, which adds roughly ten fine frames.
                            if (i >= RampOut) i = i + StepWidthRampOut;
                            else i = i + StepWidth;
                        }
                    }
                }
                else
                {
                    if (orgImage != null)
                    {
                        for (float i = EndScale; i >= StartScale; i = i - StepWidth)
                        {
                            Image finalBuffer = new Bitmap(BackgroundImage);
                            using (Graphics gBuffered = Graphics.FromImage(finalBuffer))
                            {
                                PaintToBuffer(Reverse ? newImage : orgImage, i, gBuffered);
                            }
                            PaintBufferToForm(g, finalBuffer, true);
                            Thread.Sleep(Delay);
                        }
                    }
                    // In Shrink mode the grow phase follows only with FullCycle.
                    if ((Reverse ? orgImage : newImage) != null && FullCycle)
                    {
                        for (float i = StartScale; i <= EndScale; )
                        {
                            Image finalBuffer = new Bitmap(BackgroundImage);
                            using (Graphics gBuffered = Graphics.FromImage(finalBuffer))
                            {
                                PaintToBuffer(Reverse ? orgImage : newImage, i, gBuffered);
                            }
                            PaintBufferToForm(g, finalBuffer, true);
                            Thread.Sleep(Delay);
                            if (i >= RampOut) i = i + StepWidthRampOut;
                            else i = i + StepWidth;
                        }
                    }
                }
                // Whatever the phases drew, the form ends showing newImage.
                PaintBufferToForm(g, newImage, false);
                if (merge) MergeImage(newImage);
            }
            catch (Exception ex)
            {
                if (ProcessingError != null) ProcessingError(this, new ProcessingErrorEventArgs("Invoke", ex));
            }
            finally
            {
                if (g != null) g.Dispose();
            }
        }

        /// <summary>
        /// Since width and height equal the bounds, each offset works out to Bounds × (1 − i) / 2.
        /// </summary>
        private Matrix GetMatrix(float i)
        {
            int width = Bounds.Width;
            int height = Bounds.Height;
            Matrix matrix = new Matrix();
            // Matrix methods default to MatrixOrder.Prepend. Here the translate is recorded first
            // and the scale is prepended, so points are scaled and then shifted. For example,
            // width 800 and i = 0.5 give a 400-pixel image at x 200 to 600.
            if (Centered) matrix.Translate((width - Bounds.Width * i) / 2, (height - Bounds.Height * i) / 2);
            matrix.Scale(i, i);
            // Here the translate is prepended after the scale, so it applies first and is itself
            // scaled. With width 800 and i = 0.5 the 200 offset becomes 100, placing the image at
            // x 100 to 500.
            if (!Centered) matrix.Translate((width - Bounds.Width * i) / 2, (height - Bounds.Height * i) / 2);
            return matrix;
        }

        private void PaintToBuffer(Image image, float i, Graphics gBuffered)
        {
            Matrix m = GetMatrix(i);
            gBuffered.Transform = m;
            if (Fade)
            {
                // Copies a bounds-sized pixel area from the image's top-left into a bounds-sized
                // rectangle, using attributes built from the current scale i.
                using (ImageAttributes attributes = CreateImageAttributes(i)) gBuffered.DrawImage(image, new Rectangle(0, 0, Bounds.Width, Bounds.Height), 0, 0, Bounds.Width, Bounds.Height, GraphicsUnit.Pixel, attributes);
            }
            else gBuffered.DrawImage(image, new Point());
            m.Dispose();
        }
    }
}
