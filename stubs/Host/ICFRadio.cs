// Stand-in for the frontend's radio interface (valleza.Plugins), which is not here.
namespace valleza.Plugins
{
    public enum RADIO_TYPE
    {
        FM
    }

    public enum RADIO_DIRECTION
    {
        UP,
        DOWN
    }

    public enum RADIO_TUNE_BAND
    {
    }

    /// <summary>A radio module; frequencies are in the frontend's units (9950 is 99.50 MHz).</summary>
    public interface ICFRadio
    {
        string RadioDevice { get; }
        RADIO_TYPE RadioType { get; }
        int SubChannel { get; set; }
        bool InitializeRadio();
        void ShutdownRadio();
        void Mute();
        void UnMute();
        void StandbyRadio(int currentFreq);
        bool ResumeRadio(int currentFreq);
        int TuneFreq(int Freq);
        int SeekFreq(RADIO_DIRECTION searchDirection, int currentFreq);
        bool SetTuneBand(RADIO_TUNE_BAND Band);
        int GetStation();
        string GetRDSInformation();
        bool StereoLockSupport();
        bool StereoLock();
    }
}
