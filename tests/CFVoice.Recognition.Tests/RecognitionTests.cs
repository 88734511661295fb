/*
 * Tests drive MSSAPI recognition end to end. The constructor fills a temp data folder with a
 * copied mssapi.xml and a short language.xml, points VALLEZA_APPDATA and the speech input and
 * profile variables at it, and queues every VrComplete into completed. Each test makes the engine
 * listen, speaks through Microphone.Say, and takes the next result from Next as a tuple of
 * success, action number and text. Because the environment and folder are shared, the tests run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CFVoice;
using SpeechLib;
using valleza.Plugins;
using valleza.Plugins.CFControls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RecognitionTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "RecognitionTests");
    /// <summary>
    /// The list is filled from the engine's event and drained by Next on the test thread, so every
    /// access takes its lock.
    /// </summary>
    readonly List<Tuple<bool, int, string>> completed = new List<Tuple<bool, int, string>>();
    readonly MSSAPI vr;

    public RecognitionTests()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(Path.Combine(folder, "System"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System", "mssapi.xml"), Path.Combine(folder, "System", "mssapi.xml"));
        // These texts are the spoken prefixes of the list grammars; for example, "call" comes
        // before a phone book name.
        File.WriteAllText(Path.Combine(folder, "System", "language.xml"), "<APPLANG><VOICEREC><CALL>call</CALL><PLAYALBUM>play album</PLAYALBUM>"
            + "<PLAYARTIST>play artist</PLAYARTIST><PLAYGENRE>play genre</PLAYGENRE><PLAYSONG>play song</PLAYSONG></VOICEREC></APPLANG>");
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", folder);
        // The semicolon lists give the engine its inputs and profiles; the first input,
        // Microphone, is the active one at start, as the setup test checks.
        Environment.SetEnvironmentVariable("SPEECH_INPUTS", "Microphone;Line In");
        Environment.SetEnvironmentVariable("SPEECH_PROFILES", "Default;Driver");
        vr = new MSSAPI();
        // The action is cast to int so the tests can compare it with plain numbers.
        vr.VrComplete += (success, action, text) => { lock (completed) completed.Add(Tuple.Create(success, (int)action, text)); };
    }

    public void Dispose()
    {
        vr.Cleanup();
    }

    // Waits for the next VrComplete.
    Tuple<bool, int, string> Next()
    {
        // 600 tries of 20 ms each allow about 12 seconds before timing out.
        for (int i = 0; i < 600; i++)
        {
            lock (completed)
            {
                if (completed.Count > 0)
                {
                    Tuple<bool, int, string> result = completed[0];
                    completed.RemoveAt(0);
                    return result;
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException("no VrComplete");
    }

    Tuple<bool, int, string> Recognize(string phrase)
    {
        Assert.True(vr.Start());
        Microphone.Say(phrase);
        return Next();
    }

    [Fact]
    public void ListGrammarsAndCmlCommandsAreRecognized()
    {
        // Empty and blank names are in the list, yet the grammar is still created and the real
        // names stay recognizable.
        Assert.True(vr.CreateGrammar(CFVrGrammarType.PhoneBook, new[] { "John Smith", "", "   ", "Jane Doe" }));
        Assert.True(vr.CreateGrammar(CFVrGrammarType.Albums, new[] { "Abbey Road" }));
        Assert.True(vr.CreateGrammar(CFVrGrammarType.Artists, new[] { "AC / DC" }));
        Assert.True(vr.CreateGrammar(CFVrGrammarType.Genres, new[] { "Jazz" }));
        Assert.True(vr.CreateGrammar(CFVrGrammarType.Songs, new[] { "Yesterday" }));
        Assert.True(vr.AddCMLGrammar("open the garage", "garage.open", false));
        Assert.True(vr.AddCMLGrammar("close the garage", "garage.close", true));

        // The returned text keeps the list entry's casing ("Jane Doe"), not the lower-case words
        // that were spoken.
        Assert.Equal(Tuple.Create(true, 132, "Jane Doe"), Recognize("call jane doe"));
        Assert.Equal(Tuple.Create(true, 28, "Abbey Road"), Recognize("play album abbey road"));
        // The entry "AC / DC" is returned as "AC/DC", the form that was spoken.
        Assert.Equal(Tuple.Create(true, 29, "AC/DC"), Recognize("play artist AC/DC"));
        Assert.Equal(Tuple.Create(true, 30, "Jazz"), Recognize("play genre jazz"));
        Assert.Equal(Tuple.Create(true, 32, "Yesterday"), Recognize("play song yesterday"));
        // Both CML phrases report action 182 with their command string as text, whatever the third
        // argument.
        Assert.Equal(Tuple.Create(true, 182, "garage.open"), Recognize("open the garage"));
        Assert.Equal(Tuple.Create(true, 182, "garage.close"), Recognize("close the garage"));
    }

    [Fact]
    public void MainCommandsGiveTheirActions()
    {
        Assert.Equal(Tuple.Create(true, 1, ""), Recognize("main menu"));
        // "enter text" gives action 27, with the rest of the phrase as its text.
        Assert.Equal(Tuple.Create(true, 27, "hello world"), Recognize("enter text hello world"));
    }

    [Fact]
    public void NoMatchOrSilenceFails()
    {
        Assert.Equal(Tuple.Create(false, 0, ""), Recognize("open the pod bay doors"));
        // Starting without speaking also ends in a failed result and leaves the engine inactive.
        Assert.True(vr.Start());
        Assert.Equal(Tuple.Create(false, 0, ""), Next());
        Assert.False(vr.isActive);
    }

    [Fact]
    public void DictationGivesTheFreeText()
    {
        Assert.True(vr.StartSTT());
        Microphone.Say("buy milk and bread");
        // Dictation reports action 0 with the free text; afterwards, commands are recognized
        // again.
        Assert.Equal(Tuple.Create(true, 0, "buy milk and bread"), Next());
        Assert.Equal(Tuple.Create(true, 1, ""), Recognize("main menu"));
    }

    /// <summary>
    /// GetEnumResponse blocks the calling thread, so the answer is spoken from another thread once
    /// the engine reports itself active; a null answer speaks nothing and lets it time out.
    /// </summary>
    CFVrEnumResponse Ask(string answer)
    {
        if (answer != null)
        {
            new Thread(() =>
            {
                while (!vr.isActive) Thread.Sleep(20);
                Microphone.Say(answer);
            }).Start();
        }
        return vr.GetEnumResponse();
    }

    [Fact]
    public void EnumResponsesAndNoAnswer()
    {
        Assert.Equal(CFVrEnumResponse.Yes, Ask("yes"));
        Assert.Equal(CFVrEnumResponse.No, Ask("No"));
        Assert.Equal(CFVrEnumResponse.Work, Ask("work"));
        Assert.Equal(CFVrEnumResponse.Mobile, Ask("mobile"));
        Assert.Equal(CFVrEnumResponse.Home, Ask("home"));
        Assert.Equal(CFVrEnumResponse.Cancel, Ask("cancel"));
        Assert.Equal(CFVrEnumResponse.Invalid, Ask(null));
        // The timeout switched dictation off and the commands on again.
        lock (completed) completed.Clear();
        Assert.Equal(Tuple.Create(true, 1, ""), Recognize("main menu"));
    }

    string Engine(string property)
    {
        // The private recogclass field is read by reflection; the property named AudioInput or
        // Profile returns a speech token, and description 0 is its display name.
        object recognizer = typeof(MSSAPI).GetField("recogclass", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vr);
        return ((ISpeechObjectToken)recognizer.GetType().GetProperty(property).GetValue(recognizer, null)).GetDescription(0);
    }

    [Fact]
    public void SetupAppliesInputAndProfileAndEditsCommands()
    {
        Assert.Equal("Microphone", Engine("AudioInput"));
        // Each CFSystemDialog.Answer is set before the click that opens the dialog: row 1 sets the
        // profile to Driver, row 2 the input to Line In.
        Modal.While(() => new CFSetup(vr).ShowDialog(), setup =>
        {
            Modal.Click(setup, "setupAdvanced");
            CFSystemDialog.Answer(DialogResult.OK, "Driver");
            Modal.Click(setup, "setupRow1");
            CFSystemDialog.Answer(DialogResult.OK, "Line In");
            Modal.Click(setup, "setupRow2");
            Assert.EndsWith(": Line In", Modal.Text(setup, "setupRow2"));
            Modal.Click(setup, "setupOK");
        });
        Assert.Equal("Line In", Engine("AudioInput"));
        Assert.Equal("Driver", Engine("Profile"));

        CFListViewItem[] commands = vr.CF_setupLoadVoiceCommandsList();
        // The list may have null slots, so only filled ones are counted.
        Assert.Equal(39, commands.Count(c => c != null));
        Assert.Equal("1", commands[0].value);
        Assert.Contains("\"main menu\"", commands[0].text);
        // The new phrase replaces the one for command value "1"; after CreateGrammar with Clear
        // and a null list, the new phrase is recognized.
        vr.CF_setupSaveVoiceCommand("1", "home screen");
        Assert.Contains("\"home screen\"", vr.CF_setupLoadVoiceCommandsList()[0].text);
        Assert.True(vr.CreateGrammar(CFVrGrammarType.Clear, null));
        Assert.Equal(Tuple.Create(true, 1, ""), Recognize("home screen"));

        Assert.True(vr.Start());
        vr.Stop();
        Assert.False(vr.isActive);
        // After Cleanup, both Start and StartSTT report false.
        vr.Cleanup();
        Assert.False(vr.Start());
        Assert.False(vr.StartSTT());
    }
}
