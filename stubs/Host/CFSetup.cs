// Stand-in for the frontend's setup window (valleza.Plugins.CFSetup), for a plug-in's setup page
// or a module's ICFInterfaceSetup. It shows a page's rows as buttons named setupRow1 to setupRow10
// ("text: value"); a click calls the row's handler with the row's index, or, for a row whose
// value is true or false, with the new bool, and runs the dialogs that the handler asks for.
// setupAdvanced, setupPrevious and setupNext change the view; setupOK and setupCancel close it.
using System;
using System.Windows.Forms;
using valleza.Plugins.CFControls;

namespace valleza.Plugins
{
    public delegate void CFSetupHandler(ref object value);

    public static class CFSetupButton
    {
        public const int One = 1;
    }

    public class CFSetup : CFPlugin
    {
        private const int Rows = 10;
        private int pages = 1;
        private int page = 1;
        private bool advanced;
        private readonly ICFInterfaceSetup module;

        public CFSetupHandler[] ButtonHandler = new CFSetupHandler[Rows + 1];
        public string[] ButtonText = new string[Rows + 1];
        public string[] ButtonValue = new string[Rows + 1];

        public event EventHandler CFSetup_ok;
        public event EventHandler CFSetup_cancel;

        public CFSetup()
        {
        }

        /// <summary>The frontend's setup window for a module's setup pages.</summary>
        public CFSetup(ICFInterfaceSetup module)
        {
            this.module = module;
            CFSetup_ok += delegate { module.CF_setupExitSettings(true); };
            CFSetup_cancel += delegate { module.CF_setupExitSettings(false); };
        }

        public void CF_initSetup(int setupType, int pageCount)
        {
            pages = pageCount;
        }

        /// <summary>
        /// A setup of that plug-in: it shares the plug-in's window, config and language, and opens
        /// on the advanced pages when the plug-in has no basic settings.
        /// </summary>
        public void CF_initSetup(CFPlugin plugin, int setupType, int pageCount)
        {
            advanced = !plugin.CF_params.hasBasicSettings;
            MainForm = plugin.MainForm;
            pluginConfig = plugin.pluginConfig;
            pluginLang = plugin.pluginLang;
            pages = pageCount;
        }

        public virtual void CF_setupReadSettings(int currentpage, bool advanced)
        {
            if (module != null) module.CF_setupReadSettings(currentpage, advanced, ButtonHandler, ButtonText, ButtonValue);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            for (int i = 1; i <= Rows; i++)
            {
                int row = i;
                CF_getControl("setupRow" + row, typeof(Button)).Click += delegate { RowClicked(row); };
            }
            CF_getControl("setupAdvanced", typeof(Button)).Click += delegate { advanced = !advanced; ShowPage(); };
            CF_getControl("setupPrevious", typeof(Button)).Click += delegate { if (page > 1) page--; ShowPage(); };
            CF_getControl("setupNext", typeof(Button)).Click += delegate { if (page < pages) page++; ShowPage(); };
            CF_getControl("setupOK", typeof(Button)).Click += delegate { Finish(DialogResult.OK, CFSetup_ok); };
            CF_getControl("setupCancel", typeof(Button)).Click += delegate { Finish(DialogResult.Cancel, CFSetup_cancel); };
            ShowPage();
        }

        private void ShowPage()
        {
            Array.Clear(ButtonHandler, 0, ButtonHandler.Length);
            Array.Clear(ButtonText, 0, ButtonText.Length);
            Array.Clear(ButtonValue, 0, ButtonValue.Length);
            if (module != null) pages = advanced ? module.numAdvancedSetupPages : module.numBasicSetupPages;
            CF_setupReadSettings(page, advanced);
            ShowRows();
        }

        private void ShowRows()
        {
            for (int i = 1; i <= Rows; i++)
            {
                Control row = CF_getControl("setupRow" + i, typeof(Button));
                row.Text = ButtonText[i] + ": " + ButtonValue[i];
                row.Enabled = ButtonHandler[i] != null;
            }
        }

        private void RowClicked(int row)
        {
            if (ButtonHandler[row] == null) return;
            bool on;
            bool toggle = bool.TryParse(ButtonValue[row], out on);
            object value = toggle ? (object)!on : row;
            ButtonHandler[row](ref value);
            if (toggle) ButtonValue[row] = value.ToString();
            // A handler that needs the user names a dialog; it is called again with the answer.
            CFSetupHandlerParams request = value as CFSetupHandlerParams;
            while (request != null && request.requesttype == CFSetupHandlerRequest.Request)
            {
                CFListViewItem item;
                request.result.ok = CFSystemDialog.Show(request.dialogtype, request.title, "", null, out request.result.text, out request.result.value, out item, request.listviewitems) == DialogResult.OK;
                ButtonHandler[row](ref value);
            }
            if (request != null && request.requesttype == CFSetupHandlerRequest.DisplayRequestComplete && request.writebutton && request.result.ok)
                ButtonValue[request.button] = request.writebuttonwithvalue ? request.result.value : request.result.text;
            if (request != null && request.requesttype == CFSetupHandlerRequest.Refresh)
            {
                CFListViewItem item;
                string text, answer;
                CFSystemDialog.Show(CF_Dialogs.OK, request.title, "", null, out text, out answer, out item, null);
                ShowPage();
            }
            ShowRows();
        }

        /// <summary>
        /// OK or Cancel: the plug-in's handlers run first; then the plug-in's config and language
        /// changes are saved on OK and dropped on Cancel.
        /// </summary>
        private void Finish(DialogResult result, EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
            if (DialogResult == DialogResult.None) DialogResult = result;
            foreach (ConfigReader reader in new ConfigReader[] { pluginConfig, pluginLang })
            {
                if (reader == null) continue;
                if (DialogResult == DialogResult.OK) reader.Save();
                else reader.Discard();
            }
            if (!Modal) Close();
        }
    }
}
