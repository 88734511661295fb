/*
 * Adapts the native tuner functions imported from silradio.dll to the ICFRadio interface that the
 * host calls. Every public method that calls into the library wraps those calls in try/catch, logs
 * any exception through CFTools.writeError, and then returns a fallback value (false, -1, the
 * requested frequency or null) instead of throwing. Initialization and resume both disable
 * internal audio before HWInit, and both shutdown and standby mute before HWDeInit. Frequencies
 * are scaled at the boundary: values sent to the library are multiplied by 10, and values read
 * back are divided by 10.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using valleza.Plugins;

namespace Radio
{
    /// <summary>
    /// Valleza radio driver that wraps silradio.dll. Every native call is wrapped in try/catch
    /// so that a failure is logged instead of being thrown into the host.
    /// </summary>
    public class Silabs : ICFRadio
    {
        #region DLL Imports

        [DllImport("silradio.dll")]
        public static extern bool HWInit();

        [DllImport("silradio.dll")]
        public static extern bool HWDeInit();

        [DllImport("silradio.dll")]
        public static extern bool FMTune(int frequency);

        [DllImport("silradio.dll")]
        public static extern int SeekStation(int SeekUp);

        [DllImport("silradio.dll")]
        public static extern String GetRDS();

        [DllImport("silradio.dll")]
        public static extern String GetModuleName();

        [DllImport("silradio.dll")]
        public static extern int GetSignal();

        [DllImport("silradio.dll")]
        public static extern int GetCurrStation();

        [DllImport("silradio.dll")]
        public static extern void SetMute(int mute);

        [DllImport("silradio.dll")]
        public static extern bool IsStereo();

        [DllImport("silradio.dll")]
        public static extern int VB_GetModuleName(string sNameBuffer, ref Int16 iNameLenght);

        [DllImport("silradio.dll")]
        public static extern int VB_GetRDS(StringBuilder sRDSBuffer, ref Int16 iRDSLength);

        [DllImport("silradio.dll")]
        public static extern int VB_GetRadioRegisters(string sRegBuffer, ref Int16 iRegLenght);

        [DllImport("silradio.dll")]
        public static extern int VB_GetRDSRegisters(string sRegBuffer, ref Int16 iRegLenght);

        [DllImport("silradio.dll")]
        public static extern void SetVolume(int left, int right);

        [DllImport("silradio.dll")]
        public static extern char GetSeekThreshold();

        [DllImport("silradio.dll")]
        public static extern bool SetSeekThreshold(char seekThreshold);

        [DllImport("silradio.dll")]
        public static extern void DontUseInternalAudio();

        #endregion

        /// <summary>
        /// Off and On cast to 0 and 1, which are the int values passed to SetMute.
        /// </summary>
        public enum MuteCondition { Off, On };

        public string RadioDevice
        {
            get
            {
                return "Silabs";
            }
        }

        public RADIO_TYPE RadioType
        {
            get
            {
                return RADIO_TYPE.FM;
            }
        }

        public int SubChannel
        {
            get
            {
                return 0;  //no HD support on tuner
            }
            set
            {

            }
        }

        #region CFRadio Methods

        /// <summary>
        /// Returns HWInit's result, or false if either native call throws, for example when
        /// silradio.dll cannot be loaded; DontUseInternalAudio is called first, in the same order
        /// as in ResumeRadio.
        /// </summary>
        public bool InitializeRadio()
        {
            bool success = false;

            try
            {
                DontUseInternalAudio();
                success = HWInit();

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return success;

        }

        /// <summary>
        /// Mutes before HWDeInit; if SetMute throws, HWDeInit is skipped because both calls share
        /// one try block.
        /// </summary>
        public void ShutdownRadio()
        {
            try
            {
                SetMute((int)MuteCondition.On);
                HWDeInit();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public void Mute()
        {
            try
            {
                SetMute((int)MuteCondition.On);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public void UnMute()
        {
            try
            {
                SetMute((int)MuteCondition.Off);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// currentFreq is not used here; ResumeRadio is the method that receives the frequency to
        /// retune to.
        /// </summary>
        public void StandbyRadio(int currentFreq)
        {
            try
            {
                SetMute((int)MuteCondition.On);
                HWDeInit();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Repeats InitializeRadio's sequence, then mutes and retunes, so the radio comes back
        /// muted on currentFreq and stays silent until UnMute is called. FMTune's result is not
        /// checked, so true only means that HWInit succeeded and nothing threw.
        /// </summary>
        public bool ResumeRadio(int currentFreq)
        {
            try
            {
                DontUseInternalAudio();
                if (!HWInit())
                    return false;
                SetMute((int)MuteCondition.On);
                FMTune(currentFreq * 10);

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the frequency the chip reports after tuning, not the one requested, in the
        /// caller's units. Freq 1011 goes to FMTune as 10110, and a reported 10110 comes back as
        /// 1011. Integer division drops any remainder, so a reported 10115 would also return 1011.
        /// On an exception the requested Freq is returned unchanged.
        /// </summary>
        public int TuneFreq(int Freq)
        {
            try
            {
                FMTune(Freq * 10);
                return GetCurrStation() / 10;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return Freq;
        }

        public int SeekFreq(RADIO_DIRECTION searchDirection, int currentFreq)
        {
            try
            {
                switch (searchDirection)
                {
                    case RADIO_DIRECTION.UP:
                        // SeekStation seeks up when SeekUp is 1. The reported station is divided
                        // by 10 to match TuneFreq's units.
                        return SeekStation(1) / 10;

                    case RADIO_DIRECTION.DOWN:
                        // SeekStation(0) seeks downward; the result is scaled the same way as for
                        // UP.
                        return SeekStation(0) / 10;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            // Reached when the native call throws or when the direction is neither UP nor DOWN.
            return -1;
        }

        public bool SetTuneBand(RADIO_TUNE_BAND Band)
        {
            return false; //Not implemented in Band Chip

        }

        public int GetStation()
        {
            int iStation = -1;

            return iStation;
        }

        #endregion

        #region Band FM Methods

        /// <summary>
        /// Returns null when the call fails, which callers can tell apart from the empty string
        /// returned when there is no text.
        /// </summary>
        public string GetRDSInformation()
        {
            try
            {
                Int16 iRDSLength = 0;
                string sRDS = "";

                StringBuilder sRDSBuffer;
                // The native call writes into this buffer and reports in iRDSLength how many
                // characters it used.
                sRDSBuffer = new StringBuilder(256);

                VB_GetRDS(sRDSBuffer, ref iRDSLength);

                // Keeps only the first iRDSLength characters; if the reported length exceeds the
                // text in the buffer, Substring throws, and the method logs the exception and
                // returns null.
                sRDS = sRDSBuffer.ToString().Substring(0, iRDSLength).Trim();

                // A trimmed "..." is returned as an empty string.
                return (sRDS == "...") ? "" : sRDS;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return null;
        }

        public bool StereoLockSupport()
        {
            return true;
        }

        /// <summary>
        /// A false result covers both mono reception and a failed native call.
        /// </summary>
        public bool StereoLock()
        {
            try
            {
                bool stereo = IsStereo();
                return stereo;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return false;
        }

        #endregion

    }
}
