/*
 * Drives the time adjustment dialog through TimeAdjustment.Show, clicking its named buttons and
 * reading their texts while it is shown, then checks the DateTime it returns. The constructor
 * gives every test the same language file, VALLEZA_APPDATA and a 24-hour culture. The dialog's
 * hour display follows the thread culture: en-GB gives 24 hours and en-US gives 12, so the 12-hour
 * tests switch the culture first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TimeAdjust;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TimeAdjustTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this resets the culture that an earlier 12-hour
    /// test left on the same thread.
    /// </summary>
    public TimeAdjustTests()
    {
        // The frontend's language file, with texts for the AM/PM label ids.
        string appData = Path.Combine(Path.GetTempPath(), "TimeAdjustTests");
        Directory.CreateDirectory(Path.Combine(appData, "System"));
        File.WriteAllText(Path.Combine(appData, "System", "language.xml"),
            "<APPLANG><T ID='[188]'>t188</T><T ID='[189]'>t189</T><T ID='[190]'>t190</T><T ID='[191]'>t191</T></APPLANG>");
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", appData);
        Hours24(true);
    }

    static void Hours24(bool on)
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo(on ? "en-GB" : "en-US");
    }

    // Opens the dialog through the entry as the frontend does, and acts on it while it is shown.
    static DateTime Open(DateTime time, Action<Form> act)
    {
        return Modal.While(() => TimeAdjustment.Show(null, "", time), act);
    }

    static string Text(Form dialog, string name)
    {
        return Modal.Text(dialog, name);
    }

    static void Click(Form dialog, string name)
    {
        Modal.Click(dialog, name);
    }

    [Fact]
    public void OpensOnTheTimeIn24Hours()
    {
        Open(new DateTime(2026, 5, 1, 23, 30, 0), dialog =>
        {
            Assert.Equal("23", Text(dialog, "btnHour"));
            Assert.Equal("30", Text(dialog, "btnMinute"));
            Click(dialog, "btnConfirm");
        });
    }

    [Fact]
    public void TwelveHourMappingUsesTheLabelIds()
    {
        Hours24(false);
        // Each tuple holds an hour, its hour text and its AM/PM label text. In 12-hour display 13
        // shows "01", midnight "00" and noon "12", and the label's second text is t188 before noon
        // and t189 from noon on.
        foreach (var expected in new[] { Tuple.Create(13, "01", "t190 t189"), Tuple.Create(0, "00", "t190 t188"), Tuple.Create(12, "12", "t191 t189"), Tuple.Create(9, "09", "t191 t188") })
        {
            Open(new DateTime(2026, 5, 1, expected.Item1, 0, 0), dialog =>
            {
                Assert.Equal(expected.Item2, Text(dialog, "btnHour"));
                Assert.Equal(expected.Item3, Text(dialog, "btnAMPM"));
                Click(dialog, "btnConfirm");
            });
        }
    }

    [Fact]
    public void HourStepsRollOverTheDay()
    {
        // The hour step moves the whole DateTime, so 23:30 steps up to 00:30 of the next day and
        // back down to 23:30 of the day before.
        DateTime up = Open(new DateTime(2026, 5, 1, 23, 30, 0), dialog =>
        {
            Click(dialog, "btnHourUp");
            Assert.Equal("00", Text(dialog, "btnHour"));
            Click(dialog, "btnConfirm");
        });
        Assert.Equal(new DateTime(2026, 5, 2, 0, 30, 0), up);

        DateTime down = Open(new DateTime(2026, 5, 2, 0, 30, 0), dialog =>
        {
            Click(dialog, "btnHourDown");
            Assert.Equal("23", Text(dialog, "btnHour"));
            Click(dialog, "btnConfirm");
        });
        Assert.Equal(new DateTime(2026, 5, 1, 23, 30, 0), down);
    }

    [Fact]
    public void MinuteStepsCarryIntoTheHourShown()
    {
        Hours24(false);
        // One minute up from 11:59 carries into 12:00, changing the hour text and turning the
        // label's t188 into t189; two steps down cross back to 11:58, which Confirm returns.
        DateTime result = Open(new DateTime(2026, 5, 1, 11, 59, 0), dialog =>
        {
            Click(dialog, "btnMinuteUp");
            Assert.Equal("00", Text(dialog, "btnMinute"));
            Assert.Equal("12", Text(dialog, "btnHour"));
            Assert.Equal("t191 t189", Text(dialog, "btnAMPM"));
            Click(dialog, "btnMinuteDown");
            Click(dialog, "btnMinuteDown");
            Assert.Equal("58", Text(dialog, "btnMinute"));
            Assert.Equal("11", Text(dialog, "btnHour"));
            Assert.Equal("t191 t188", Text(dialog, "btnAMPM"));
            Click(dialog, "btnConfirm");
        });
        Assert.Equal(new DateTime(2026, 5, 1, 11, 58, 0), result);
    }

    [Fact]
    public void CancelAndEscapeKeepTheOriginalTime()
    {
        DateTime start = new DateTime(2026, 5, 1, 8, 15, 0);
        // Close discards the hour step, so the start time comes back.
        Assert.Equal(start, Open(start, dialog => { Click(dialog, "btnHourUp"); Click(dialog, "btnClose"); }));
        Assert.Equal(start, Open(start, dialog =>
        {
            Click(dialog, "btnMinuteUp");
            // OnKeyUp is protected on Control, so reflection calls it to hand the dialog an Escape
            // key release.
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { new KeyEventArgs(Keys.Escape) });
        }));
    }
}
