// Stand-in for the frontend's plug-in SDK (valleza.Plugins), which is not here. Plain: a plug-in
// window is a Form whose named controls are made on first use; there are no skin files.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using valleza.Plugins.CFControls;

namespace valleza.Plugins
{
    /// <summary>The frontend's main window, handed to plug-ins and passed through.</summary>
    public interface ICFMain
    {
    }

    /// <summary>The state of a skin button when its command is sent; later states compare greater.</summary>
    public enum CF_ButtonState
    {
        Pressed = 1,
        Click = 2,
        Clicked = Click
    }

    public class CFDisplayHooks
    {
        public int displayNumber;
        public bool rearScreen;
    }

    /// <summary>What a plug-in tells the frontend about itself.</summary>
    public class CFParams
    {
        public bool supportsRearScreen;
        public bool hasBasicSettings = true;
        public string displayName;
        public string settingsDisplayDesc;
    }

    /// <summary>The frontend's events that a plug-in may follow; the stand-in raises none.</summary>
    public class CFEvents
    {
        public event Microsoft.Win32.PowerModeChangedEventHandler powerModeChanged;
        public event EventHandler connectionEstablished;
        public event EventHandler connectionLost;
    }

    public class CFPlugin : Form
    {
        /// <summary>True only while a show or hide transition runs; the stand-in runs none.</summary>
        protected bool _transitions;

        public ICFMain MainForm;
        public CFDisplayHooks CF_displayHooks = new CFDisplayHooks();
        public CFParams CF_params = new CFParams();
        public CFEvents CF_events = new CFEvents();
        /// <summary>The skin's advanced lists; a list takes the next free place when first named.</summary>
        public CFControlsExtender.CFAdvancedList[] advancedlistArray = new CFControlsExtender.CFAdvancedList[8];

        /// <summary>The skin's button navigation: the button pressed last, and the buttons in tab order.</summary>
        protected CFButton currButton = new CFButton();
        protected CFButtonIndex[] buttonIndexes;
        protected bool buttonSelected;
        protected int buttonLocation;
        public ConfigReader pluginConfig;
        public LanguageReader pluginLang;

        public virtual void CF_pluginInit()
        {
        }

        public virtual void CF_localskinsetup()
        {
        }

        /// <summary>A skin button's command; false when the plug-in does not know it.</summary>
        public virtual bool CF_pluginCMLCommand(string command, string[] strparams, CF_ButtonState state, int zone)
        {
            return false;
        }

        public virtual void CF_pluginShow()
        {
        }

        public virtual DialogResult CF_pluginShowSetup()
        {
            return DialogResult.Cancel;
        }

        public virtual void CF_pluginClose()
        {
        }

        public virtual void CF_pluginSetClickMode(bool singleclick)
        {
        }

        /// <summary>A command from another plug-in.</summary>
        public virtual void CF_pluginCommand(string command, string param1, string param2)
        {
        }

        /// <summary>Data that another plug-in asks for.</summary>
        public virtual string CF_pluginData(string command, string param)
        {
            return "";
        }

        /// <summary>The plug-in's config.xml as it is first written.</summary>
        public virtual string CF_pluginDefaultConfig()
        {
            return "<APPCONFIG></APPCONFIG>";
        }

        /// <summary>
        /// Loads the plug-in's config (Plugins\name\config.xml under CFTools.AppDataPath, first written
        /// from CF_pluginDefaultConfig) and its language file (Languages\English.xml beside the
        /// plug-in's assembly).
        /// </summary>
        public void CF3_initPlugin(string name, bool loadLanguage)
        {
            string config = Path.Combine(Path.Combine(Path.Combine(CFTools.AppDataPath, "Plugins"), name), "config.xml");
            if (!File.Exists(config))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, CF_pluginDefaultConfig());
            }
            pluginConfig = new ConfigReader(config);
            string folder = Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath);
            pluginLang = new LanguageReader(Path.Combine(Path.Combine(folder, "Languages"), "English.xml"));
        }

        /// <summary>Selects the skin section of the window; the stand-in shows its name as the title.</summary>
        public void CF3_initSection(string section)
        {
            Text = section;
        }

        public void CF3_initDialog(string dialog)
        {
            CF3_initSection(dialog);
        }

        public void CF_createButtonClick(string name, MouseEventHandler handler)
        {
            CF_getControl(name, typeof(Button)).Click += delegate(object sender, EventArgs e)
            {
                handler(sender, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            };
        }

        public void CF_updateText(string name, string text)
        {
            OnWindow(delegate { CF_getControl(name, typeof(Label)).Text = text; });
        }

        public void CF_updateButtonText(string name, string text)
        {
            OnWindow(delegate { CF_getControl(name, typeof(Button)).Text = text; });
        }

        public string CF_getButtonText(string name)
        {
            return CF_getControl(name, typeof(Button)).Text;
        }

        /// <summary>Sets a skin button's images; the stand-in has no skin images.</summary>
        public void CF_loadButtonIcons(string name, string offImage, string downImage)
        {
        }

        /// <summary>The frontend's commands; INFOPOPUP shows its text in the INFOPOPUP label, INFOHIDE hides it.</summary>
        public void CF_systemCommand(CF_Actions action, params string[] parameters)
        {
            OnWindow(delegate
            {
                Control info = CF_getControl("INFOPOPUP", typeof(Label));
                if (action == CF_Actions.INFOPOPUP) info.Text = parameters[0];
                info.Visible = action == CF_Actions.INFOPOPUP;
            });
        }

        /// <summary>The index in advancedlistArray of the named list, made on first use.</summary>
        public int CF_getAdvancedListID(string name)
        {
            CFControlsExtender.CFAdvancedList list = (CFControlsExtender.CFAdvancedList)CF_getControl(name, typeof(CFControlsExtender.CFAdvancedList));
            int id = Array.IndexOf(advancedlistArray, list);
            if (id >= 0) return id;
            id = Array.IndexOf(advancedlistArray, null);
            advancedlistArray[id] = list;
            return id;
        }

        /// <summary>Runs on the window's thread, later when called from another.</summary>
        private void OnWindow(MethodInvoker action)
        {
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        /// <summary>Lights a skin button; the stand-in shows it as a pressed-in toggle.</summary>
        public void CF_setButtonOn(string name)
        {
            ((CheckBox)CF_getControl(name, typeof(CheckBox))).Checked = true;
        }

        public void CF_setButtonOff(string name)
        {
            ((CheckBox)CF_getControl(name, typeof(CheckBox))).Checked = false;
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string prompt)
        {
            string text, value;
            CFListViewItem item;
            return CFSystemDialog.Show(dialog, prompt, "", null, out text, out value, out item, null);
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string prompt, out string resultValue, out string resultText)
        {
            return CF_systemDisplayDialog(dialog, prompt, "", out resultValue, out resultText);
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string prompt, string defaultValue, out string resultValue, out string resultText)
        {
            CFListViewItem item;
            return CFSystemDialog.Show(dialog, prompt, defaultValue, null, out resultText, out resultValue, out item, null);
        }

        /// <summary>A list dialog: the value and the text of the item chosen.</summary>
        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string prompt, string header, string defaultValue, out string resultValue, out string resultText, CFListViewItem[] items)
        {
            CFListViewItem item;
            return CFSystemDialog.Show(dialog, prompt, defaultValue, null, out resultText, out resultValue, out item, items);
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string prompt, string defaultValue, string mode, out string resultValue, out string resultText, out object resultObject,
            object parameters, bool option1, bool option2, bool option3, bool option4, bool option5, bool option6, int display)
        {
            CFListViewItem item;
            DialogResult result = CFSystemDialog.Show(dialog, prompt, defaultValue, mode, out resultText, out resultValue, out item, parameters as CFListViewItem[]);
            resultObject = item;
            return result;
        }

        /// <summary>The named control of this window, made as a control of that type on first use.</summary>
        internal Control CF_getControl(string name, Type type)
        {
            Control[] found = Controls.Find(name, true);
            if (found.Length > 0) return found[0];
            Control control = (Control)Activator.CreateInstance(type);
            CheckBox toggle = control as CheckBox;
            if (toggle != null) { toggle.Appearance = Appearance.Button; toggle.AutoCheck = false; }
            control.Name = name;
            control.Text = name;
            // A plain flow: the first place, row by row, that overlaps no control of the window; the window grows to hold it.
            Rectangle place = new Rectangle(new Point(8, 8), control is CFControlsExtender.CFAdvancedList ? new Size(470, 200) : new Size(112, 26));
            while (Controls.Cast<Control>().Any(c => c.Bounds.IntersectsWith(place)))
            {
                place.X += 120;
                if (place.Right + 8 > ClientSize.Width) place.Location = new Point(8, place.Y + 32);
            }
            control.Bounds = place;
            ClientSize = new Size(Math.Max(ClientSize.Width, place.Right + 8), Math.Max(ClientSize.Height, place.Bottom + 8));
            Controls.Add(control);
            return control;
        }
    }

    public class CFDialog : CFPlugin
    {
        protected override void OnLoad(EventArgs e)
        {
            CF_pluginInit();
            base.OnLoad(e);
        }
    }
}
