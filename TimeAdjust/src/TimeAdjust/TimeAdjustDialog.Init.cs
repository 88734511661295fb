using System;
using System.Windows.Forms;
using valleza.Plugins;

namespace TimeAdjust
{
    internal partial class TimeAdjustDialog
    {
        private String _skinPath;

        internal TimeAdjustDialog(ICFMain PluginParent, String SkinPath, DateTime currentTime, int displayNumber)
        {
            MainForm = PluginParent;
            _skinPath = SkinPath;
            _currentTime = currentTime;
            CF_displayHooks.displayNumber = displayNumber;

            // Esc cancels, whichever button has the focus.
            this.KeyPreview = true;
            this.KeyUp += new KeyEventHandler(TimeAdjustDialog_KeyUp);
        }

        /// <summary>
        /// Shows the whole time. In 12-hour mode, hours 13-23 show as 01-11 with one period label,
        /// and hour 12 shows as 12. Midnight shows as 00, not 12. For example, 15:00 shows 03.
        /// </summary>
        private void updateTime()
        {
            try
            {
                if (CFTools.OSDisplay24Hr() == false)
                {
                    if (_currentTime.Hour > 12)
                    {
                        CF_updateText("btnHour", (_currentTime.Hour - 12).ToString("00"));
                        CF_updateText("btnAMPM", LanguageReader.GetText("[190]") + " " + LanguageReader.GetText("[189]"));
                    }
                    else if (_currentTime.Hour == 0)
                    {
                        CF_updateText("btnHour", "00");
                        CF_updateText("btnAMPM", LanguageReader.GetText("[190]") + " " + LanguageReader.GetText("[188]"));
                    }
                    else
                    {
                        CF_updateText("btnHour", _currentTime.Hour.ToString("00"));
                        // Noon falls in the same branch as hours 1-11, but it takes the same
                        // second label word as the afternoon hours.
                        if (_currentTime.Hour == 12)
                        {
                            CF_updateText("btnAMPM", LanguageReader.GetText("[191]") + " " + LanguageReader.GetText("[189]"));
                        }
                        else
                        {
                            CF_updateText("btnAMPM", LanguageReader.GetText("[191]") + " " + LanguageReader.GetText("[188]"));
                        }
                    }
                }
                else
                {
                    CF_updateText("btnHour", _currentTime.Hour.ToString("00"));
                }
                CF_updateText("btnMinute", _currentTime.Minute.ToString("00"));
            }
            catch (Exception eX)
            {
                CFTools.writeError(eX.Message, eX.StackTrace);
            }
        }
    }

    /// <summary>
    /// The frontend's entry to the time dialog: opens it on a time and gives back the time chosen with
    /// OK, or the unchanged time after Cancel. It does not set the clock.
    /// </summary>
    public static class TimeAdjustment
    {
        public static DateTime Show(ICFMain mainForm, String skinPath, DateTime time)
        {
            using (TimeAdjustDialog dialog = new TimeAdjustDialog(mainForm, skinPath, time))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.CurrentTime : time;
            }
        }
    }
}
