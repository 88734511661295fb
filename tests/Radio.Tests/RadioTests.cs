using System;
using System.IO;
using Radio;
using valleza.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RadioTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "RadioTests");
    readonly Silabs radio = new Silabs();

    public RadioTests()
    {
        // The band the tuner stand-in simulates, and the frontend's data folder for its log.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // 88100 is in stereo with text, 99500 has text, 101300 is mono with no text, and 105700 is
        // mono with text.
        File.WriteAllText(Path.Combine(folder, "stations.txt"), "88100 1 JAZZ 88\n99500 1 RADIO ONE\n101300 0\n105700 0 NEWS\n");
        Environment.SetEnvironmentVariable("SILRADIO_STATIONS", Path.Combine(folder, "stations.txt"));
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", folder);
        Assert.True(radio.InitializeRadio());
    }

    public void Dispose()
    {
        radio.ShutdownRadio();
    }

    bool ErrorLogged
    {
        // Any log file at all counts as an error having been logged.
        get { return File.Exists(Path.Combine(folder, "valleza.log")); }
    }

    // Loads the radio from a folder without its driver, as on a machine where the driver is missing.
    public class WithoutDriver : MarshalByRefObject
    {
        public bool Initialize()
        {
            return new Silabs().InitializeRadio();
        }
    }

    [Fact]
    public void InitializeFailsAndLogsWithoutTheDriver()
    {
        string bare = Path.Combine(folder, "bare");
        Directory.CreateDirectory(bare);
        // Only these three assemblies are copied, so the radio's driver cannot be found from the
        // new domain's base folder.
        foreach (string assembly in new[] { "Radio.dll", "valleza.Plugins.dll", "Radio.Tests.dll" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), Path.Combine(bare, assembly));
        AppDomain domain = AppDomain.CreateDomain("bare", null, new AppDomainSetup { ApplicationBase = bare });
        try
        {
            WithoutDriver radio = (WithoutDriver)domain.CreateInstanceAndUnwrap("Radio.Tests", typeof(WithoutDriver).FullName);
            Assert.False(radio.Initialize());
        }
        finally
        {
            // The domain is unloaded even when the assertion fails.
            AppDomain.Unload(domain);
        }
        Assert.Contains("silradio", File.ReadAllText(Path.Combine(folder, "valleza.log")));
    }

    [Fact]
    public void TuneReturnsTheStationTheChipReports()
    {
        Assert.Equal(9950, radio.TuneFreq(9950));
        Assert.Equal(10000, radio.TuneFreq(10000));
        // A request for 11000 comes back as 10800, so callers must use the returned value.
        Assert.Equal(10800, radio.TuneFreq(11000));
    }

    [Fact]
    public void SeekFindsTheNextStationInEachDirection()
    {
        radio.TuneFreq(10000);
        // Seeking up from 10000 stops at the next listed station, 10130, even though it is mono
        // and has no text.
        Assert.Equal(10130, radio.SeekFreq(RADIO_DIRECTION.UP, 10000));
        Assert.Equal(10570, radio.SeekFreq(RADIO_DIRECTION.UP, 10130));
        Assert.Equal(10130, radio.SeekFreq(RADIO_DIRECTION.DOWN, 10570));
        Assert.Equal(9950, radio.SeekFreq(RADIO_DIRECTION.DOWN, 10130));
    }

    [Fact]
    public void RdsTextOfTheTunedStation()
    {
        radio.TuneFreq(9950);
        Assert.Equal("RADIO ONE", radio.GetRDSInformation());
        radio.TuneFreq(10130);
        // A station without text gives an empty string.
        Assert.Equal("", radio.GetRDSInformation());
    }

    [Fact]
    public void StereoLockFollowsTheStationAndMuteWorks()
    {
        radio.TuneFreq(8810);
        Assert.True(radio.StereoLock());
        radio.TuneFreq(10570);
        Assert.False(radio.StereoLock());
        radio.Mute();
        radio.UnMute();
        Assert.False(ErrorLogged);
    }

    [Fact]
    public void StandbyThenResumeTunesAgain()
    {
        radio.TuneFreq(9950);
        radio.StandbyRadio(9950);
        // In standby no text is reported; ResumeRadio tunes the frequency it is given.
        Assert.Equal("", radio.GetRDSInformation());
        Assert.True(radio.ResumeRadio(10570));
        Assert.Equal("NEWS", radio.GetRDSInformation());
        radio.ShutdownRadio();
        // After shutdown, StereoLock reports false without logging an error.
        Assert.False(radio.StereoLock());
        Assert.False(ErrorLogged);
    }
}
