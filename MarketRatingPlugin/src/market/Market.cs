/*
 * Implements the frontend's plug-in hooks for a rating plug-in. Init registers it under the name
 * Market, and show opens the rating dialog modally on the current display. Setup opens the setup
 * page with the plug-in's config and language. Each hook logs an exception instead of letting it
 * reach the frontend.
 */
using System;
using System.Windows.Forms;
using valleza.Plugins;

namespace market
{
    /// <summary>
    /// The Market plug-in that the frontend loads. It keeps the review that the rating dialog edits,
    /// opens the rating dialog when shown, and opens its setup page.
    /// </summary>
    public class Market : CFPlugin
    {
        /// <summary>
        /// Static, so the review is shared by every instance and outlives each dialog that edits
        /// it.
        /// </summary>
        public static string reviewText = "";
        public static int reviewRating = 0;

        public override void CF_pluginInit()
        {
            try
            {
                CF3_initPlugin("Market", true);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override string CF_pluginDefaultConfig()
        {
            // Default config with empty credentials and event logging off.
            return "<APPCONFIG><USERNAME></USERNAME><PASSWORD></PASSWORD><LOGEVENTS>False</LOGEVENTS></APPCONFIG>";
        }

        public override void CF_pluginShow()
        {
            try
            {
                using (MarketRatingPlugin.RatingDialog dialog = new MarketRatingPlugin.RatingDialog(CF_displayHooks.displayNumber, CF_displayHooks.rearScreen))
                {
                    dialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override DialogResult CF_pluginShowSetup()
        {
            try
            {
                using (setup page = new setup(MainForm, pluginConfig, pluginLang))
                {
                    return page.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            // Reached only when the setup page throws, so the frontend then sees Cancel.
            return DialogResult.Cancel;
        }
    }
}
