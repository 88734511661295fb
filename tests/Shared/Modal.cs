/*
 * While opens a modal window by calling show and, from a WinForms timer that keeps ticking in the
 * modal's message loop, hands the new window to act; Click and Text look up controls by name
 * anywhere in a window.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>Acts on a modal window while the call that opened it waits, as the user would.</summary>
public static class Modal
{
    public static T While<T>(Func<T> show, Action<Form> act)
    {
        // Forms already open are counted so that only a window opened afterward is picked.
        int open = Application.OpenForms.Count;
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            Form window = Application.OpenForms.Cast<Form>().Skip(open).FirstOrDefault(f => f.Modal && f.Visible);
            if (window == null) return;
            // The timer stops before act runs, so act runs once, even if it opens a nested modal.
            timer.Stop();
            act(window);
        };
        timer.Start();
        try
        {
            return show();
        }
        finally
        {
            timer.Dispose();
        }
    }

    public static void Click(Form window, string name)
    {
        Control control = window.Controls.Find(name, true)[0];
        // Controls that are not buttons get their protected OnClick called through reflection.
        if (control is IButtonControl) ((IButtonControl)control).PerformClick();
        else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    public static string Text(Form window, string name)
    {
        return window.Controls.Find(name, true)[0].Text;
    }
}
