// Stand-in for the frontend's transition interface (Valleza.Interfaces), which is not here. The
// frontend hands a transition its window (MainForm), the area to draw in (Bounds) and the
// background that frames are built on; a transition draws straight onto the window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valleza.Interfaces
{
    public class ProcessingErrorEventArgs : EventArgs
    {
        public ProcessingErrorEventArgs(string method, Exception exception)
        {
            Method = method;
            Exception = exception;
        }

        public string Method { get; private set; }

        public Exception Exception { get; private set; }

        public override string ToString()
        {
            return Method + ": " + Exception.Message;
        }
    }

    public abstract class TransitionBase
    {
        /// <summary>How a parsed number is brought into range.</summary>
        public enum ScaleOptions
        {
            /// <summary>The value may be given multiplied by 100: a decimal above 1 is divided by 100, an integer below 1 multiplied.</summary>
            Multiplied100,
            /// <summary>An integer given with decimals is rounded.</summary>
            Round,
            /// <summary>No less than 1 for an integer, no less than 0.01 for a decimal, so a step always moves on.</summary>
            NoLess,
            /// <summary>Round and NoLess.</summary>
            Both,
            /// <summary>Kept within 0.01 to 1 for a decimal, 1 to 1000 for an integer.</summary>
            Limited
        }

        private Form mainForm;
        private Rectangle clip = Rectangle.Empty;

        /// <summary>Mono's X11 driver sends drawing to the X server only from its message loop; XFlush sends it now.</summary>
        private static readonly FieldInfo x11Display = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("DisplayHandle", BindingFlags.NonPublic | BindingFlags.Static);

        [DllImport("libX11")]
        private static extern int XFlush(IntPtr display);

        public abstract event EventHandler<ProcessingErrorEventArgs> ProcessingError;

        public abstract string Info { get; }

        public abstract IList<string> ParameterInfo { get; }

        public abstract bool SetParameters(string parameters);

        public abstract void Invoke(Image orgImage, Image newImage, bool merge);

        /// <summary>The frontend's window; setting it sizes Bounds and the background to its client area.</summary>
        public Form MainForm
        {
            get { return mainForm; }
            set
            {
                mainForm = value;
                Bounds = value.ClientRectangle;
                BackgroundImage = new Bitmap(Bounds.Width, Bounds.Height);
                using (Graphics g = Graphics.FromImage(BackgroundImage)) g.Clear(value.BackColor);
            }
        }

        public Rectangle Bounds { get; set; }

        public Image BackgroundImage { get; set; }

        /// <summary>Draws an image at Bounds on the window; disposes it when asked (a frame buffer).</summary>
        protected void PaintBufferToForm(Graphics g, Image image, bool dispose)
        {
            if (!clip.IsEmpty) g.SetClip(clip);
            g.DrawImage(image, Bounds);
            g.Flush();
            XFlush((IntPtr)x11Display.GetValue(null));
            if (dispose) image.Dispose();
        }

        /// <summary>A merge transition: the image becomes the background.</summary>
        protected void MergeImage(Image image)
        {
            BackgroundImage = new Bitmap(image, Bounds.Size);
        }

        protected ImageAttributes CreateImageAttributes(float opacity)
        {
            ColorMatrix matrix = new ColorMatrix();
            matrix.Matrix33 = opacity;
            ImageAttributes attributes = new ImageAttributes();
            attributes.SetColorMatrix(matrix);
            return attributes;
        }

        /// <summary>Limits drawing on the window to "x,y,width,height".</summary>
        protected void SetClipRegion(string region)
        {
            string[] parts = region.Split(',');
            clip = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
        }

        /// <summary>Entries are separated by ';'.</summary>
        public static IList<string> SplitParameters(string parameters)
        {
            return parameters.Split(';');
        }

        /// <summary>An entry is key=value.</summary>
        public static string[] SplitKeyValue(string parameter)
        {
            return parameter.Split('=');
        }

        public static bool ParseValue(string text, bool defaultValue)
        {
            bool value;
            return bool.TryParse(text.Trim(), out value) ? value : defaultValue;
        }

        public static int ParseValue(string text, int defaultValue)
        {
            int value;
            return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static float ParseValue(string text, float defaultValue)
        {
            float value;
            return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static int ParseValue(string text, int defaultValue, ScaleOptions options)
        {
            double value;
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return defaultValue;
            if (options == ScaleOptions.Multiplied100 && value < 1) value *= 100;
            if (options == ScaleOptions.Limited) value = Math.Min(1000, value);
            if (options == ScaleOptions.NoLess || options == ScaleOptions.Both || options == ScaleOptions.Limited) value = Math.Max(1, value);
            return (int)Math.Round(value);
        }

        public static float ParseValue(string text, float defaultValue, ScaleOptions options)
        {
            float value = ParseValue(text, float.NaN);
            if (float.IsNaN(value)) return defaultValue;
            if (options == ScaleOptions.Multiplied100 && value > 1) value /= 100;
            if (options == ScaleOptions.Limited) value = Math.Min(1, value);
            if (options == ScaleOptions.NoLess || options == ScaleOptions.Both || options == ScaleOptions.Limited) value = Math.Max(0.01f, value);
            return value;
        }
    }
}
