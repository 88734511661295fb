/*
 * Tests MSSAPI speech output, with VALLEZA_APPDATA set to a fresh temp folder and SPEECH_OUTPUT
 * set to a folder where each utterance shows up as a .wav file. Spoken lists those files from
 * oldest to newest, StoredVoice reads the voice index saved in the module's config.xml, and
 * ChooseVoice picks a voice through the setup window, opened by Modal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CFVoice;
using valleza.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TtsTests
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "TtsTests");
    readonly string speech;

    public TtsTests()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        speech = Path.Combine(folder, "speech");
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", folder);
        Environment.SetEnvironmentVariable("SPEECH_OUTPUT", speech);
    }

    string[] Spoken
    {
        // Before any speech the folder does not exist, so an empty array is returned; sorting by
        // write time makes Last() the newest file.
        get { return Directory.Exists(speech) ? Directory.GetFiles(speech, "*.wav").OrderBy(f => File.GetLastWriteTimeUtc(f)).ToArray() : new string[0]; }
    }

    /// <summary>
    /// Polls every 20 ms for up to 10 seconds, then asserts once more, so a condition that becomes
    /// true late still passes.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(20);
        Assert.True(condition());
    }

    [Fact]
    public void SpeaksASentenceSynchronously()
    {
        // A config file that is not XML: the module starts from an empty one and stores it.
        Directory.CreateDirectory(Path.Combine(folder, "TtsModules", "MSSAPI"));
        File.WriteAllText(Path.Combine(folder, "TtsModules", "MSSAPI", "config.xml"), "not xml");
        MSSAPI tts = new MSSAPI();
        // With no voice chosen, the config that was rebuilt stores -1.
        Assert.Equal("-1", StoredVoice());
        int completed = 0;
        tts.TtsComplete += () => completed++;

        // With true, Start returns only after speaking, so the event has already fired once and
        // the module is idle.
        Assert.True(tts.Start("Turn left at the next junction.", true));

        Assert.Equal(1, completed);
        Assert.False(tts.isActive);
        // Exactly one .wav file is written, and its size of more than 10000 bytes shows that sound
        // was rendered.
        Assert.True(new FileInfo(Assert.Single(Spoken)).Length > 10000);
    }

    [Fact]
    public void StopEndsAsynchronousSpeech()
    {
        MSSAPI tts = new MSSAPI();
        int completed = 0;
        tts.TtsComplete += () => completed++;
        Stopwatch watch = Stopwatch.StartNew();

        // Twenty repeats make the speech long; false starts it asynchronously.
        Assert.True(tts.Start(string.Concat(Enumerable.Repeat("This is a long announcement that goes on for a while. ", 20)), false));
        WaitFor(() => tts.isActive);
        tts.Stop();

        WaitFor(() => !tts.isActive);
        WaitFor(() => completed == 1);
        // Finishing in under 8 seconds shows that Stop cut the speech short.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
    }

    string StoredVoice()
    {
        XmlDocument config = new XmlDocument();
        config.Load(Path.Combine(folder, "TtsModules", "MSSAPI", "config.xml"));
        return config.SelectSingleNode("/APPCONFIG/TTSVOICE").InnerText;
    }

    // Opens the frontend's setup window on the module, chooses a voice from the row's list, and closes it.
    static string ChooseVoice(MSSAPI tts, string voice, string close)
    {
        string[] offered = null;
        Modal.While(() => new CFSetup(tts).ShowDialog(), setup =>
        {
            // The row click opens the voice list as a nested modal, so it runs inside a second
            // While, which needs a value and gets 0.
            Modal.While(() => { Modal.Click(setup, "setupRow1"); return 0; }, dialog =>
            {
                ListBox list = (ListBox)dialog.Controls["list"];
                offered = list.Items.Cast<string>().ToArray();
                list.SelectedItem = voice;
                Modal.Click(dialog, "ok");
            });
            Assert.EndsWith(": " + voice, Modal.Text(setup, "setupRow1"));
            Modal.Click(setup, close);
        });
        // Returns the voice's position in the offered list as text, the form in which the config
        // stores it; for example, the third voice gives "2".
        return (Array.IndexOf(offered, voice)).ToString();
    }

    [Fact]
    public void SetupChoosesTheVoiceOfTheNextSpeech()
    {
        MSSAPI tts = new MSSAPI();
        Assert.Equal("-1", StoredVoice());

        string index = ChooseVoice(tts, "English (America)", "setupOK");
        Assert.Equal(index, StoredVoice());
        tts.Start("Hello.", true);
        // The newest file's name carries the chosen voice's identifier.
        Assert.Contains("gmw-en-US", Path.GetFileName(Spoken.Last()));

        ChooseVoice(tts, "German", "setupCancel");
        // Closing with Cancel leaves the stored index unchanged.
        Assert.Equal(index, StoredVoice());

        // None (its text is empty here, with no frontend language file) gives the engine back its default voice.
        Assert.Equal("0", ChooseVoice(tts, "", "setupOK"));
        tts.Start("Hello.", true);
        Assert.EndsWith("-default.wav", Spoken.Last());
    }
}
