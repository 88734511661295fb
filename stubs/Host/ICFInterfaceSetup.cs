// Stand-in for the frontend's setup protocol for modules (valleza.Plugins.ICFInterfaceSetup): the
// frontend's setup window calls a row's handler with its index; a handler that needs the user
// hands back a CFSetupHandlerParams naming a dialog, and is called again with the answer in
// result until it reports the request done.
using valleza.Plugins.CFControls;

namespace valleza.Plugins
{
    public interface ICFInterfaceSetup
    {
        int numAdvancedSetupPages { get; }
        int numBasicSetupPages { get; }
        void CF_setupReadSettings(int page, bool advanced, CFSetupHandler[] ButtonHandler, string[] ButtonText, string[] ButtonValue);
        void CF_setupExitSettings(bool save);
        void CF_setupReloadSharedSettings();
    }

    public enum CFSetupHandlerRequest
    {
        /// <summary>Show the dialog and call again with the answer.</summary>
        Request,
        SetupRequestComplete = Request,
        SetupDialog = Request,
        /// <summary>Done: write the answer's text to the row when writebutton is set.</summary>
        DisplayRequestComplete,
        Unlock = DisplayRequestComplete,
        /// <summary>Done: show the title as a message and read the page again.</summary>
        Refresh,
        /// <summary>Done, nothing to show.</summary>
        Exit
    }

    /// <summary>The user's answer to a dialog request.</summary>
    public class CFSetupHandlerResult
    {
        public bool ok;
        public string value;
        public string text;
    }

    public class CFSetupHandlerParams
    {
        public CFSetupHandlerRequest requesttype;
        public int button;
        public CF_Dialogs dialogtype;
        public CFListViewItem[] listviewitems;
        public bool writebutton;
        public bool writebuttonwithvalue;
        public string title;
        public string listheader;
        public int userdata1;
        public string userdata2;
        public CFSetupHandlerResult result = new CFSetupHandlerResult();
    }
}

namespace valleza.Plugins.CFControls
{
    /// <summary>An entry of a list dialog: the text shown and the value it stands for.</summary>
    public class CFListViewItem
    {
        public string text;
        public string value;

        public CFListViewItem(string text, string value, int image, bool selected)
        {
            this.text = text;
            this.value = value;
        }

        public CFListViewItem(string text, string value, bool selected)
            : this(text, value, -1, selected)
        {
        }
    }
}
