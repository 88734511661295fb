/*
 * Drives a rating dialog. CF_pluginInit initializes the plugin and then calls CF_localskinsetup,
 * which loads the "RatingDialog" skin and copies market.Market.reviewText and reviewRating onto
 * the review label and the five rate buttons. CF_pluginCMLCommand normalizes each incoming command
 * string and, on a click, sends it to a handler that updates both the market.Market field and the
 * on-screen controls. Rating and review edits are written to market.Market as soon as they are
 * made, so Accept and Cancel only set DialogResult and restore nothing.
 */
using System;
using valleza.Plugins;

namespace MarketRatingPlugin
{
    /// <summary>
    /// Most handlers catch their own exceptions and log them with CFTools.writeError, so a failure
    /// leaves the dialog open and possibly partly updated instead of propagating.
    /// </summary>
    internal class RatingDialog : CFDialog
    {
        public RatingDialog(int displayNumber, bool rearScreen)
        {
            // Runs outside the try block, so an exception from Bootstrap propagates to whoever
            // constructs the dialog; only the display-hook assignments below are guarded.
            Core.Bootstrap.Initialize();
            try
            {
                // Stores the display number and rear-screen flag on CF_displayHooks; if this
                // throws, the error is only logged and construction still completes.
                CF_displayHooks.displayNumber = displayNumber;
                CF_displayHooks.rearScreen = rearScreen;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override void CF_pluginInit()
        {
            try
            {
                // If CF3_initPlugin throws, CF_localskinsetup is skipped and the error is logged,
                // so the skin is never loaded.
                CF3_initPlugin("Market", true);
                CF_localskinsetup();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override void CF_localskinsetup()
        {
            // When ValidateBlock(148) returns false, the whole setup is skipped: no skin is loaded
            // and the label and buttons keep whatever state they had.
            if (AssemblyLoader.ProcessMemory.ValidateBlock(148))
            {
                try
                {
                    CF3_initDialog("RatingDialog");
                    // The label shows the stored review text, so any text already in market.Market
                    // appears as soon as the skin loads.
                    base.CF_updateText("lblReview", market.Market.reviewText);
                    // Turns on buttons 1 through reviewRating and the rest off. For example,
                    // rating 3 turns Rate1–Rate3 on and Rate4–Rate5 off. A value outside 0–5
                    // matches no case, so all five buttons stay as the skin loaded them.
                    switch (market.Market.reviewRating)
                    {
                        case 0:
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
                            break;
                        case 1:
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
                            break;
                        case 2:
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
                            break;
                        case 3:
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
                            break;
                        case 4:
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
                            break;
                        case 5:
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate4");
                            base.CF_setButtonOn("Valleza.Market.Rating.Rate5");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    CFTools.writeError(ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns true for any of the eight rating commands in any button state, marking the
        /// command as handled. Unknown commands, and any exception during handling, return false.
        /// </summary>
        public override bool CF_pluginCMLCommand(string command, string[] strparams, CF_ButtonState state, int zone)
        {
            try
            {
                // Normalizes the command, so "Valleza.Market.Rating.OK " becomes
                // "market.rating.ok". Replace removes every "valleza." in the string, not only
                // a leading one. A null command throws here, is logged, and gives false.
                command = command.ToLower().Replace("valleza.", "").Trim();
                switch (command)
                {
                    case "market.rating.ok":
                        // Only Click or a state ordered after it runs the handler; earlier states
                        // still return true without acting.
                        if (state >= CF_ButtonState.Click)
                        {
                            Accept();
                        }
                        return true;
                    case "market.rating.cancel":
                        if (state >= CF_ButtonState.Click)
                        {
                            Cancel();
                        }
                        return true;
                    case "market.rating.review":
                        if (state >= CF_ButtonState.Click)
                        {
                            EnterReview();
                        }
                        return true;
                    case "market.rating.rate1":
                        if (state >= CF_ButtonState.Click)
                        {
                            Rate1();
                        }
                        return true;
                    case "market.rating.rate2":
                        if (state >= CF_ButtonState.Click)
                        {
                            Rate2();
                        }
                        return true;
                    case "market.rating.rate3":
                        if (state >= CF_ButtonState.Click)
                        {
                            Rate3();
                        }
                        return true;
                    case "market.rating.rate4":
                        if (state >= CF_ButtonState.Click)
                        {
                            Rate4();
                        }
                        return true;
                    case "market.rating.rate5":
                        if (state >= CF_ButtonState.Click)
                        {
                            Rate5();
                        }
                        return true;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            // Reached for unmatched commands and after a logged exception.
            return false;
        }

        private void Accept()
        {
            // The rating and review are already saved in market.Market by the other handlers, so
            // OK performs no further write.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void Cancel()
        {
            // Cancel does not roll back market.Market.reviewRating or reviewText; changes made
            // while the dialog was open remain.
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        private void EnterReview()
        {
            try
            {
                // Starts empty so that OK with blank input clears the review instead of keeping
                // the old text.
                string text = "";
                string resultValue;
                string resultText;
                object resultObject;
                // Shows a simple input prompt with the localized ENTERREVIEW text. Any result
                // other than OK leaves the label and the stored review unchanged.
                if (CF_systemDisplayDialog(CF_Dialogs.CF_SIMPLEINPUT, pluginLang.ReadField("/APPLANG/REVIEW/ENTERREVIEW"), "", null, out resultValue, out resultText, out resultObject, null, true, true, true, true, false, false, 1) == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(resultValue))
                    {
                        text = resultValue;
                    }
                    // The label and market.Market.reviewText are set together so the dialog and
                    // the stored state agree.
                    base.CF_updateText("lblReview", text);
                    market.Market.reviewText = text;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void Rate1()
        {
            try
            {
                // The rating is stored before the buttons change. If a button call throws, the new
                // rating is kept while the buttons may be only partly updated.
                market.Market.reviewRating = 1;
                base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate2");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate3");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void Rate2()
        {
            try
            {
                // Same order as Rate1 with a rating of 2: Rate1–Rate2 on and Rate3–Rate5 off,
                // matching case 2 in CF_localskinsetup.
                market.Market.reviewRating = 2;
                base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate3");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void Rate3()
        {
            try
            {
                // A rating of 3 turns Rate1–Rate3 on and Rate4–Rate5 off, the same pattern
                // CF_localskinsetup uses for 3.
                market.Market.reviewRating = 3;
                base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate4");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void Rate4()
        {
            try
            {
                // A rating of 4 leaves only Rate5 off, matching case 4 in CF_localskinsetup.
                market.Market.reviewRating = 4;
                base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate4");
                base.CF_setButtonOff("Valleza.Market.Rating.Rate5");
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void Rate5()
        {
            try
            {
                // The top rating turns all five buttons on, matching case 5 in CF_localskinsetup.
                market.Market.reviewRating = 5;
                base.CF_setButtonOn("Valleza.Market.Rating.Rate1");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate2");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate3");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate4");
                base.CF_setButtonOn("Valleza.Market.Rating.Rate5");
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
    }
}
