// Stand-in for the frontend's plug-in SDK (valleza.Plugins), which is not here. Plain: a plug-in
// window is a Form whose named controls are made on first use; there are no skin files.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace valleza.Plugins
{
    /// <summary>The frontend's main window, handed to plug-ins and passed through.</summary>
    public interface ICFMain
    {
    }

    public class CFPlugin : Form
    {
        /// <summary>True only while a show or hide transition runs; the stand-in runs none.</summary>
        protected bool _transitions;

        public ICFMain MainForm;

        public virtual void CF_pluginInit()
        {
        }

        public virtual void CF_localskinsetup()
        {
        }

        /// <summary>Selects the skin section of the window; the stand-in shows its name as the title.</summary>
        public void CF3_initSection(string section)
        {
            Text = section;
        }

        public void CF_createButtonClick(string name, MouseEventHandler handler)
        {
            CF_getControl(name, true).Click += delegate(object sender, EventArgs e)
            {
                handler(sender, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            };
        }

        public void CF_updateText(string name, string text)
        {
            CF_getControl(name, false).Text = text;
        }

        /// <summary>The named control of this window, made as a button or a label on first use.</summary>
        private Control CF_getControl(string name, bool button)
        {
            Control[] found = Controls.Find(name, true);
            if (found.Length > 0) return found[0];
            Control control = button ? (Control)new Button() : new Label();
            control.Name = name;
            control.Text = name;
            control.Bounds = new Rectangle(8 + (Controls.Count % 4) * 120, 8 + (Controls.Count / 4) * 32, 112, 26);
            Controls.Add(control);
            return control;
        }
    }

    public class CFDisplayHooks
    {
        public int displayNumber;
    }

    public class CFDialog : CFPlugin
    {
        public CFDisplayHooks CF_displayHooks = new CFDisplayHooks();

        protected override void OnLoad(EventArgs e)
        {
            CF_pluginInit();
            base.OnLoad(e);
        }
    }
}
