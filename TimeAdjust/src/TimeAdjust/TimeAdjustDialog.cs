/*
 * Holds a time value in a popup dialog where hour and minute buttons step it by one unit, and
 * Confirm or Close ends the dialog with OK or Cancel. CF_pluginInit binds the skin section and
 * button handlers first, then calls updateTime to show the starting value. Each step handler calls
 * updateTime again after changing the field, and callers read the adjusted value back through
 * CurrentTime.
 */
using System;
using System.Windows.Forms;
using valleza.Plugins;

namespace TimeAdjust
{
    internal partial class TimeAdjustDialog : CFDialog
    {
        /// <summary>
        /// Working copy of the time, which the step handlers below replace with each change.
        /// </summary>
        private DateTime _currentTime;

        internal DateTime CurrentTime
        {
            get { return _currentTime; }
        }

        internal TimeAdjustDialog(ICFMain PluginParent, String SkinPath, DateTime currentTime)
            : this(PluginParent, SkinPath, currentTime, 1)
        {
        }

        public override void CF_pluginInit()
        {
            // The section and button handlers are bound before updateTime shows the first value.
            CF_localskinsetup();
            updateTime();
        }

        public override void CF_localskinsetup()
        {
            CF3_initSection("popupTimeDlg");

            // Create button events
            CF_createButtonClick("btnHourUp",  new MouseEventHandler(btnHourUp_Click));
            CF_createButtonClick("btnHourDown",  new MouseEventHandler(btnHourDown_Click));
            CF_createButtonClick("btnMinuteUp", new MouseEventHandler(btnMinuteUp_Click));
            CF_createButtonClick("btnMinuteDown", new MouseEventHandler(btnMinuteDown_Click));
            CF_createButtonClick("btnClose", new MouseEventHandler(btnClose_Click));
            CF_createButtonClick("btnConfirm", new MouseEventHandler(btnConfirm_Click)); 
        }

        private void btnHourUp_Click(object sender, MouseEventArgs e)
        {
            // Clicks are ignored while _transitions is set, so the time stays unchanged.
            if (this._transitions) return;

            try
            {
                // DateTime is immutable, so the result is assigned back. AddHours carries into the
                // date, so 23:30 plus one hour is 00:30 the next day. Past DateTime.MaxValue it
                // throws ArgumentOutOfRangeException, which the catch logs while the field keeps
                // its old value.
                _currentTime = _currentTime.AddHours(1);
                updateTime();
            }
            catch (Exception eX)
            {
                CFTools.writeError(eX.Message, eX.StackTrace);
            }
        }

        private void btnHourDown_Click(Object sender, MouseEventArgs e)
        {
            if (this._transitions) return;

            try
            {
                // Going below DateTime.MinValue throws here; the error is logged and the field
                // keeps its old value.
                _currentTime = _currentTime.AddHours(-1);
                updateTime();
            }
            catch (Exception eX)
            {
                CFTools.writeError(eX.Message, eX.StackTrace);
            }
        }

        private void btnMinuteUp_Click(Object sender, MouseEventArgs e)
        {
            // AddMinutes carries into the hour. For example, 10:59 plus one minute is 11:00, so
            // the hour is shown again too.
            _currentTime = _currentTime.AddMinutes(1);
            updateTime();
        }

        private void btnMinuteDown_Click(Object sender, MouseEventArgs e)
        {
            // Borrows from the hour, so 11:00 minus one minute is 10:59.
            _currentTime = _currentTime.AddMinutes(-1);
            updateTime();
        }

        private void btnClose_Click(Object sender, MouseEventArgs e)
        {
            // Cancel lets the caller tell a dismissal apart from btnConfirm's OK, although
            // CurrentTime still holds any steps taken.
            this.DialogResult = DialogResult.Cancel;
        }

        private void btnConfirm_Click(Object sender, MouseEventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Attached in the constructor, with KeyPreview set, so Esc cancels whichever control
        /// has the focus.
        /// </summary>
        private void TimeAdjustDialog_KeyUp(Object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.DialogResult = DialogResult.Cancel;
            }
        }
    }
}
