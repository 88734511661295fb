/*
 * Tests the Market plugin's setup rows and rating dialog. The constructor clears a temp data
 * folder, saves the text of the shared English.xml language file (which setup changes), resets the
 * static review fields and initializes the plugin; Dispose writes the file back. Windows are
 * driven through Modal, and each CFSystemDialog.Answer sets the reply that the next system dialog,
 * opened by a click, will return.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using market;
using valleza.Plugins;
using Xunit;

public class MarketTests : IDisposable
{
    readonly string appData = Path.Combine(Path.GetTempPath(), "MarketTests");
    readonly string languageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "English.xml");
    readonly string language;
    readonly Market plugin = new Market();

    public MarketTests()
    {
        if (Directory.Exists(appData)) Directory.Delete(appData, true);
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", appData);
        // The saved text lets Dispose undo the display name that setup writes into English.xml.
        language = File.ReadAllText(languageFile);
        // These fields are static and outlive a test, so each test resets them.
        Market.reviewText = "";
        Market.reviewRating = 0;
        plugin.CF_pluginInit();
    }

    public void Dispose()
    {
        File.WriteAllText(languageFile, language);
        plugin.Dispose();
    }

    static string Read(string file, string xpath)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(file);
        return doc.SelectSingleNode(xpath).InnerText;
    }

    string Config(string xpath)
    {
        return Read(Path.Combine(appData, "Plugins", "Market", "config.xml"), xpath);
    }

    [Fact]
    public void SetupRowsWriteTheirSettings()
    {
        DialogResult result = Modal.While(() => plugin.CF_pluginShowSetup(), setup =>
        {
            Assert.StartsWith("Display Name: ", Modal.Text(setup, "setupRow1"));
            Assert.Equal("Password: ", Modal.Text(setup, "setupRow3"));
            // Row 5 stays disabled until the advanced page is shown.
            Assert.False(setup.Controls.Find("setupRow5", true)[0].Enabled);

            CFSystemDialog.Answer(DialogResult.OK, "Shop");
            Modal.Click(setup, "setupRow1");
            CFSystemDialog.Answer(DialogResult.OK, "driver");
            Modal.Click(setup, "setupRow2");
            // An answer cancelled with Cancel keeps the user name "driver".
            CFSystemDialog.Answer(DialogResult.Cancel, "nobody");
            Modal.Click(setup, "setupRow2");
            CFSystemDialog.Answer(DialogResult.OK, "secret");
            Modal.Click(setup, "setupRow3");
            // The mask has 28 characters because the stored value is a 20-byte SHA-1 hash in
            // base64: ceil(20 / 3) × 4 = 28.
            Assert.Equal("Password: " + new string('*', 28), Modal.Text(setup, "setupRow3"));
            // Confirmed as shown, the mask keeps the password.
            CFSystemDialog.Answer(DialogResult.OK, new string('*', 28));
            Modal.Click(setup, "setupRow3");

            Modal.Click(setup, "setupAdvanced");
            Assert.Equal("Log Events: False", Modal.Text(setup, "setupRow5"));
            // The click flips Log Events from False to True.
            Modal.Click(setup, "setupRow5");
            Modal.Click(setup, "setupOK");
        });

        Assert.Equal(DialogResult.OK, result);
        Assert.Equal("Shop", Read(languageFile, "/APPLANG/MARKET/DISPLAYNAME"));
        Assert.Equal("driver", Config("/APPCONFIG/USERNAME"));
        // The password is stored as the base64 SHA-1 of its ASCII bytes, never as plain text.
        Assert.Equal(Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes("secret"))), Config("/APPCONFIG/PASSWORD"));
        Assert.Equal("True", Config("/APPCONFIG/LOGEVENTS"));
    }

    /// <summary>
    /// The shown dialog is itself a CFPlugin; commands are sent to it with a plain Click unless
    /// another state is given.
    /// </summary>
    static bool Command(Form dialog, string command, CF_ButtonState state = CF_ButtonState.Click)
    {
        return ((CFPlugin)dialog).CF_pluginCMLCommand(command, null, state, 0);
    }

    static bool Lit(Form dialog, int star)
    {
        // Each star is a check box named after its number, found anywhere in the dialog.
        return ((CheckBox)dialog.Controls.Find("Valleza.Market.Rating.Rate" + star, true)[0]).Checked;
    }

    [Fact]
    public void RatingCommandsStoreTheRatingAndReview()
    {
        // The display settings set here must be carried over to the dialog that gets shown.
        plugin.CF_displayHooks.displayNumber = 2;
        plugin.CF_displayHooks.rearScreen = true;
        DialogResult closedWith = DialogResult.None;
        Modal.While(() => { plugin.CF_pluginShow(); return 0; }, dialog =>
        {
            Assert.Equal(2, ((CFPlugin)dialog).CF_displayHooks.displayNumber);
            Assert.True(((CFPlugin)dialog).CF_displayHooks.rearScreen);
            // The skin set-up stays behind the protection check: no star is set on opening.
            Assert.Empty(dialog.Controls.Find("Valleza.Market.Rating.Rate1", true));

            for (int rating = 1; rating <= 5; rating++)
            {
                Assert.True(Command(dialog, "Valleza.Market.Rating.Rate" + rating));
                Assert.Equal(rating, Market.reviewRating);
                // After rating r, stars 1 to r are checked and the rest are not; for r = 3, that
                // gives true, true, true, false, false.
                Assert.Equal(Enumerable.Range(1, 5).Select(star => star <= rating), Enumerable.Range(1, 5).Select(star => Lit(dialog, star)));
            }
            // The lower-case name is accepted, but in the Pressed state the rating stays at 5.
            Assert.True(Command(dialog, "valleza.market.rating.rate2", CF_ButtonState.Pressed));
            Assert.Equal(5, Market.reviewRating);
            // An unknown command returns false.
            Assert.False(Command(dialog, "valleza.market.rating.stars"));

            CFSystemDialog.Answer(DialogResult.OK, "Works well");
            Assert.True(Command(dialog, "valleza.market.rating.review"));
            Assert.Equal("Works well", Market.reviewText);
            Assert.Equal("Works well", Modal.Text(dialog, "lblReview"));
            // Cancel keeps the review, while OK with an empty text clears it.
            CFSystemDialog.Answer(DialogResult.Cancel, "ignored");
            Command(dialog, "valleza.market.rating.review");
            Assert.Equal("Works well", Market.reviewText);
            CFSystemDialog.Answer(DialogResult.OK, "");
            Command(dialog, "valleza.market.rating.review");
            Assert.Equal("", Market.reviewText);

            // The ok command closes the dialog with OK; cancel, below, closes it with Cancel.
            Assert.True(Command(dialog, "valleza.market.rating.ok"));
            closedWith = dialog.DialogResult;
        });
        Assert.Equal(DialogResult.OK, closedWith);

        Modal.While(() => { plugin.CF_pluginShow(); return 0; }, dialog =>
        {
            Command(dialog, "valleza.market.rating.cancel");
            closedWith = dialog.DialogResult;
        });
        Assert.Equal(DialogResult.Cancel, closedWith);
    }
}
