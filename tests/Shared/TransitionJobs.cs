using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Valleza.Interfaces;
using Xunit;

/// <summary>
/// The two jobs of a transition, run for each one: its parameters, and its animation on a window.
/// </summary>
public abstract class TransitionJobs<T> where T : TransitionBase, new()
{
    /// <summary>Every key of the transition's parameter switch, with a valid value.</summary>
    protected abstract string AllKeys { get; }

    /// <summary>Parameters for an animation of about a second.</summary>
    protected abstract string Animation { get; }

    /// <summary>Whether the last image the transition paints is the new one.</summary>
    protected virtual bool EndsOnNewImage { get { return true; } }

    static object Field(T transition, string name)
    {
        return typeof(T).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(transition);
    }

    [Fact]
    public void ParametersApplyAndReportErrors()
    {
        T transition = new T();
        List<ProcessingErrorEventArgs> errors = new List<ProcessingErrorEventArgs>();
        transition.ProcessingError += (s, e) => errors.Add(e);

        Assert.True(transition.SetParameters(AllKeys));
        Assert.False(transition.SetParameters("Delay=37;NoSuchKey=1"));
        Assert.Equal(37, Field(transition, "Delay"));
        Assert.Empty(errors);

        Assert.False(transition.SetParameters("EffectOption=Sideways"));
        Assert.Equal("SetParameters", Assert.Single(errors).Method);
        Assert.False(transition.SetParameters(null));
        Assert.False(transition.SetParameters(""));

        Assert.NotEmpty(transition.Info);
        Assert.Equal(transition.ParameterInfo.OrderBy(p => p, StringComparer.Ordinal), transition.ParameterInfo);
        Assert.Contains(transition.ParameterInfo, p => p.StartsWith("EffectOption: "));
    }

    static Bitmap Picture(Size size, Color color)
    {
        Bitmap picture = new Bitmap(size.Width, size.Height);
        using (Graphics g = Graphics.FromImage(picture)) g.Clear(color);
        return picture;
    }

    /// <summary>What the window shows: its row at y = 24 and its column at x = 80.</summary>
    static string Screen(Form window)
    {
        using (Bitmap screen = new Bitmap(160, 96))
        {
            using (Graphics g = Graphics.FromImage(screen)) g.CopyFromScreen(window.PointToScreen(Point.Empty), Point.Empty, screen.Size);
            return string.Join(" ", Enumerable.Range(0, 160).Select(x => screen.GetPixel(x, 24).Name)) + " | "
                + string.Join(" ", Enumerable.Range(0, 96).Select(y => screen.GetPixel(80, y).Name));
        }
    }

    static string Solid(Color color)
    {
        return string.Join(" ", Enumerable.Repeat(color.Name, 160)) + " | " + string.Join(" ", Enumerable.Repeat(color.Name, 96));
    }

    [Fact]
    public void InvokeAnimatesOnTheWindowAndMerges()
    {
        // The test assemblies run side by side on one X display: each transition's window has a place of its own, right of the other tests' windows.
        Point place = new Point(1100, 110 * Array.IndexOf(new[] { "Flip", "Gate", "Gleam", "Slide", "Zoom" }, typeof(T).Name));
        using (Form window = new Form { StartPosition = FormStartPosition.Manual, Location = place, ClientSize = new Size(160, 96), FormBorderStyle = FormBorderStyle.None })
        {
            window.Show();
            Application.DoEvents();
            T transition = new T();
            transition.MainForm = window;
            Assert.True(transition.SetParameters(Animation));
            transition.ProcessingError += (s, e) => Assert.Null(e.Exception);
            Color old = Color.FromArgb(200, 0, 0), next = Color.FromArgb(0, 0, 200);

            // What the window shows, watched while the transition draws.
            List<string> seen = new List<string>();
            bool animating = true;
            Thread watcher = new Thread(() => { while (animating) { seen.Add(Screen(window)); Thread.Sleep(5); } });
            watcher.Start();
            transition.Invoke(Picture(window.ClientSize, old), Picture(window.ClientSize, next), true);
            animating = false;
            watcher.Join();

            Assert.Contains(seen, frame => frame.Contains(old.Name) && frame != Solid(old));
            Assert.True(seen.Distinct().Count() > 3, "frames seen: " + seen.Distinct().Count());
            Assert.Equal(Solid(EndsOnNewImage ? next : old), Screen(window));
            Assert.Equal(next, ((Bitmap)transition.BackgroundImage).GetPixel(80, 48));
        }
    }
}
