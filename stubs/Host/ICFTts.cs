// Stand-in for the frontend's text-to-speech module interface (valleza.Plugins.ICFTts).
namespace valleza.Plugins
{
    public delegate void CFTtsCompleteHandler();

    public interface ICFTts
    {
        event CFTtsCompleteHandler TtsComplete;
        bool isActive { get; }
        bool Start(string text, bool synchronous);
        void Stop();
        void Cleanup();
    }
}
