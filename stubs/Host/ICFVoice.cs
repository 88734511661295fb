// Stand-in for the frontend's voice-recognition module interface (valleza.Plugins.ICFVoice).
using valleza.Plugins.CFControls;

namespace valleza.Plugins
{
    /// <summary>The frontend's actions; a recognition reports one by its number.</summary>
    public enum CF_Actions
    {
        NULL = 0,
        INFOPOPUP = 201,
        INFOHIDE = 202
    }

    public enum CFVrGrammarType
    {
        Clear,
        PhoneBook,
        Albums,
        Artists,
        Genres,
        Songs
    }

    public enum CFVrEnumResponse
    {
        Invalid,
        Yes,
        No,
        Work,
        Mobile,
        Home,
        Cancel
    }

    public delegate void CFVrCompleteHandler(bool success, CF_Actions action, string text);

    public delegate void CFVrPluginCommandHandler(string command, string param);

    public interface ICFVoice
    {
        event CFVrCompleteHandler VrComplete;
        event CFVrPluginCommandHandler VrPluginCmd;
        bool isActive { get; }
        bool CreateGrammar(CFVrGrammarType type, string[] strings);
        void InitialLoadingFinished();
        bool AddCMLGrammar(string speechcommand, string cmlcommand, bool append);
        void ExecCustomCommand(string command, string param);
        void Cleanup();
        bool Start();
        bool StartSTT();
        CFVrEnumResponse GetEnumResponse();
        void Stop();
        CFListViewItem[] CF_setupLoadVoiceCommandsList();
        void CF_setupSaveVoiceCommand(string id, string command);
    }
}
