/*
 * Tests the Bluetooth plug-in's BluetoothInterface and its parts against a stack loaded from
 * BsSDK.dll. Each test writes a text file listing the stack's devices, then drives the stack
 * through BsSim_Command and reads it back through BsSim_Query. The constructor points the plug-in
 * at a fresh temporary data folder through environment variables and installs frontend handlers
 * that record phone, streaming-audio, PIM and call-list events in lists, and the tests assert on
 * those lists. Most tests call Start, which brings the interface up by hand after Initialize
 * refuses the key; Dispose closes whatever was started. Some checks read private static fields of
 * HandsfreeBluetoothPhone or the stored settings XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BrinoVio;
using Stack;
using valleza.Plugins;
using valleza.Plugins.Bluetooth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own folder and event lists. The
/// environment variables and the CFBluetooth handlers are process-wide, which is why parallel runs
/// are switched off above.
/// </summary>
public class BluetoothTests : IDisposable
{
    /// <summary>
    /// Device addresses reused in assertions, stack commands and the settings-file checks. They
    /// must match the device lines below.
    /// </summary>
    const string PhoneAddress = "00:1A:7D:DA:71:13", PlayerAddress = "00:1B:DC:0F:2E:51";
    /// <summary>
    /// Handles the stack gives devices in the order of their lines in the file. The search results
    /// bear this out: the first device line is 0x100 and the Desk Phone line is 0x103.
    /// </summary>
    const uint PocketPhone = 0x100, MusicPlayer = 0x101, FarPhone = 0x102, DeskPhone = 0x103;
    // The devices around the car, in the stack stand-in's file format.
    const string Devices =
        "adapter 00:11:22:33:44:55 0 Car Adapter\n" +
        "device " + PhoneAddress + " 5A020C 1234 111F,1112,110A,110C paired,signal=4,battery=3 Pocket Phone\n" +
        "device " + PlayerAddress + " 240404 0000 110A,110C paired Music Player\n" +
        "device 00:1C:26:3B:44:60 5A020C 0000 111F away Far Phone\n" +
        "device 00:1D:43:12:9A:B7 5A020C 4321 111F,1112,110A - Desk Phone\n";

    /// <summary>
    /// A GUID-named subfolder keeps files from earlier runs and other tests out of each test's
    /// data.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "BluetoothTests", Guid.NewGuid().ToString("N"));
    readonly List<PhoneEventInfo> phoneEvents = new List<PhoneEventInfo>();
    readonly List<A2DPEventInfo> audioEvents = new List<A2DPEventInfo>();
    readonly List<string> pimEvents = new List<string>();
    readonly List<CallListType> callListEvents = new List<CallListType>();
    /// <summary>
    /// This PIN is handed back on every PIN request. Its starting value matches the Pocket Phone's
    /// PIN field; tests switch it to "4321" to pair the Desk Phone, whose line carries that PIN.
    /// </summary>
    string pin = "1234";
    BluetoothInterface bt;

    [DllImport("BsSDK.dll")]
    static extern int BsSim_Command(string command);

    [DllImport("BsSDK.dll")]
    static extern int BsSim_Query(string what, StringBuilder output, int size);

    /// <summary>
    /// The variables must be set before Start, because the plug-in and the stack read their folders
    /// from them.
    /// </summary>
    public BluetoothTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, "System"));
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", folder);
        Environment.SetEnvironmentVariable("BSSDK_PHONEBOOKS", Path.Combine(folder, "phonebooks"));
        // The PHONE labels are the prompt texts that SetupRowsEndOnActivationFailure expects. For
        // example, BTLICENSEKEYLBL shows up in the setup row as "Licence key: ".
        File.WriteAllText(Path.Combine(folder, "System", "language.xml"), "<APPLANG><PHONE><BTLICENSEKEYLBL>Licence key</BTLICENSEKEYLBL>"
            + "<ACTIVATEUNLOCKCODELBL>Unlock code</ACTIVATEUNLOCKCODELBL><ENTERSERIALNUMBERLBL>Serial number</ENTERSERIALNUMBERLBL>"
            + "<BTSERIALONETIMEUSE>One-time use</BTSERIALONETIMEUSE><ACTIVATIONMESSAGE>Activating</ACTIVATIONMESSAGE>"
            + "<BTACTIVATIONFAILURE>Activation failed</BTACTIVATIONFAILURE><BTACTIVATIONSUCCESS>Activated</BTACTIVATIONSUCCESS>"
            + "<SELECTUNLOCKFILE>Unlock file</SELECTUNLOCKFILE></PHONE></APPLANG>");
        // The frontend's handlers; it answers a PIN request with the PIN the user typed.
        CFBluetooth.PhoneEvent = info =>
        {
            // The plug-in reads the PIN back from the same object it raised, so writing str_data
            // answers the request.
            if (info.hf_event == PhoneEvent.PHONE_EVENT_PINREQUEST) info.str_data = pin;
            // Kept as it was when raised: the plug-in may raise one object again with new values.
            PhoneEventInfo copy = new PhoneEventInfo { hf_event = info.hf_event, hf_state = info.hf_state, int_data = info.int_data, int_exdata = info.int_exdata, str_data = info.str_data, str_exdata = info.str_exdata };
            lock (phoneEvents) phoneEvents.Add(copy);
        };
        // A2DP events are stored as raised, with no copy, unlike the phone events above.
        CFBluetooth.A2DPEvent = info => { lock (audioEvents) audioEvents.Add(info); };
        CFBluetooth.PIMEvent = path => { lock (pimEvents) pimEvents.Add(path); };
        CFBluetooth.CallListEvent = type => { lock (callListEvents) callListEvents.Add(type); };
    }

    public void Dispose()
    {
        // bt stays null in a test that never creates an interface, so there is nothing to close.
        if (bt != null) bt.Close();
    }

    static InitParams Params()
    {
        // Initialize refuses this InitKey (see the first test). Start then passes the same values
        // straight to StackManager.
        return new InitParams { DevName = "Valleza Car", DiscoverableAndPairable = true, ActivationKey = "", InitKey = "FRONTEND-INIT-KEY" };
    }

    /// <summary>
    /// The frontend's Initialize is refused at the key check; the test then runs what Initialize
    /// runs after it: the stack, then the parts it creates.
    /// </summary>
    void Start(string devices = Devices)
    {
        // The devices file is rewritten and BSSDK_DEVICES is set before any part is created, so
        // the stack sees this test's devices.
        string file = Path.Combine(folder, "devices.txt");
        File.WriteAllText(file, devices);
        Environment.SetEnvironmentVariable("BSSDK_DEVICES", file);
        bt = new BluetoothInterface();
        // Initialize returns -1024 and stops at the key check. The lines after it rebuild, in the
        // same order, what Initialize would have set up: the stack first, then the general, setup,
        // phone and audio parts, then the OBEX session.
        Assert.Equal(-1024, bt.Initialize(Params()));
        Assert.Equal(0, StackManager.Initialize(bt, Params()));
        bt.General = new GAPI();
        bt.ICFSetup = new BTSetup(bt);
        bt.Phone = new HandsfreeBluetoothPhone(bt);
        bt.StreamingAudio = new AudioStreaming(bt);
        Obex.ObexSession.Initialize(bt);
        // The private flag is set by reflection so the interface counts as initialized. Close and
        // IsInitialized then act as they would after a successful Initialize, which
        // ProfileStatusResetAndClose relies on.
        typeof(BluetoothInterface).GetField("m_isInitialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bt, true);
    }

    static string Query(string what)
    {
        StringBuilder output = new StringBuilder(256);
        // Any non-zero result from the query fails the test on the spot. The buffer's capacity
        // caps what the stack may write.
        Assert.Equal(0, BsSim_Query(what, output, output.Capacity));
        return output.ToString();
    }

    static void WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < milliseconds) Thread.Sleep(20);
        // Checks once more after the loop, so a timeout fails the test instead of returning
        // quietly.
        Assert.True(condition());
    }

    List<PhoneEventInfo> Phone(PhoneEvent kind)
    {
        // Handlers may add events from other threads. The lock and ToList hand back a snapshot
        // that later events cannot change while the caller iterates.
        lock (phoneEvents) return phoneEvents.Where(e => e.hf_event == kind).ToList();
    }

    List<PhoneState> States()
    {
        return Phone(PhoneEvent.PHONE_EVENT_STATECHANGE).Select(e => e.hf_state).ToList();
    }

    List<A2DPEventInfo> Audio(A2DPEvent kind)
    {
        lock (audioEvents) return audioEvents.Where(e => e.a2dp_event == kind).ToList();
    }

    static object HandsfreeField(string name)
    {
        // These fields are static, so their values carry over between HandsfreeBluetoothPhone
        // instances. Tests check that a disconnect clears them.
        return typeof(HandsfreeBluetoothPhone).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    string StoredDefault(string path)
    {
        XmlDocument doc = new XmlDocument();
        // Reads the settings file the plug-in keeps under the data folder. If the node is missing,
        // SelectSingleNode returns null and the InnerText read throws, which fails the test.
        doc.Load(Path.Combine(folder, "Bluetooth", "bluetooth.xml"));
        return doc.SelectSingleNode(path).InnerText;
    }

    /// <summary>Connects the default phone: STANDBY once the service-level link is up.</summary>
    void ConnectPhone()
    {
        Assert.Equal(BTError.NONE, bt.Phone.SetDefaultPhone(PocketPhone));
        Assert.Equal(BTError.NONE, bt.Phone.Connect(false));
        // Connecting returns before the link is up, so the test waits for the STANDBY state.
        WaitFor(() => bt.Phone.State == PhoneState.PHONE_STANDBY);
    }

    string CallList(string name)
    {
        string file = Path.Combine(PIMHelper.DataFolder, "Calls", name);
        // A list the plug-in has not written yet reads as empty, so DoesNotContain still works
        // before any call is logged.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    [Fact]
    public void InitializeRefusesTheFrontendKey()
    {
        bt = new BluetoothInterface();
        // The refused Initialize leaves the interface uninitialized, the stack inactive and the
        // radio off.
        Assert.Equal(-1024, bt.Initialize(Params()));
        Assert.False(bt.IsInitialized);
        Assert.False(StackManager.IsActive);
        Assert.True(Module1.IsRadioOff);
        // The device name is 41 characters long. The stack keeps a 31-character value whose first
        // 30 characters are the name's prefix; the test does not pin the 31st character.
        Assert.Equal(1, bt.SetRecordDevice("USB Audio Device Microphone Input (front)"));
        Assert.Equal("USB Audio Device Microphone In", Query("wavein").Substring(0, 30));
        Assert.Equal(31, Query("wavein").Length);
        Assert.Equal(BTError.NONE, bt.Close());
    }

    [Fact]
    public void StackStartsWithNameAndConnectability()
    {
        // With the adapter field changed from 0 to 2, the starts query is expected to answer "3".
        Start(Devices.Replace(" 0 Car Adapter", " 2 Car Adapter"));
        Assert.Equal("3", Query("starts"));
        Assert.Equal("Valleza Car", Query("name"));
        // Per the comment below, 13 is 4 plus 1 for pairable plus 8 for discoverable.
        Assert.Equal("13", Query("discovery"));
        Assert.Equal("200420", Query("class"));
        Assert.Equal("Valleza Car", bt.General.GetLocalDevName());
        Assert.Equal("00:11:22:33:44:55", bt.General.GetLocalDevAddress());
        Assert.Equal(0, bt.General.SetLocalDevName("Valleza Van"));
        Assert.Equal("Valleza Van", Query("name"));
        // Pairable adds 1 to the mode, discoverable 8.
        bt.General.SetConnectability(true, false);
        // With only the first argument true, the mode is 4 + 1 = 5; with only the second true it
        // is 4 + 8 = 12.
        Assert.Equal("5", Query("discovery"));
        bt.General.SetConnectability(false, true);
        Assert.Equal("12", Query("discovery"));
    }

    [Fact]
    public void ProfileStatusResetAndClose()
    {
        Start();
        bt.IssueProfileStatus();
        // The first status report before any connection gives a single disconnected phone state
        // and a single stopped-stream state.
        Assert.Equal(PhoneState.PHONE_DISCONNECTED, Phone(PhoneEvent.HF_CONNSTATE_IND).Single().hf_state);
        Assert.Equal(A2DPState.STREAMING_STOP, Audio(A2DPEvent.A2DP_STATECHANGE).Single().a2dp_state);

        // These changes are made so that the reset below can be seen restoring the name and mode
        // from the start-up parameters.
        bt.General.SetLocalDevName("Other");
        bt.General.SetConnectability(false, false);
        // A status report, then a Close, while the chip resets leave the reset to end.
        int reset = -1;
        Thread resetting = new Thread(() => reset = bt.ResetChip());
        resetting.Start();
        // The reset runs on its own thread. The test waits for its first init-complete event and
        // only then makes its calls, so they land while the reset is still running.
        WaitFor(() => Phone(PhoneEvent.HF_INIT_COMPLETE).Count == 1);
        bt.IssueProfileStatus();
        Assert.Equal(BTError.NONE, bt.Close());
        resetting.Join();
        Assert.Equal(0, reset);
        // The init-complete events carry int_data 1 and then 0, in that order.
        Assert.Equal(new ulong[] { 1, 0 }, Phone(PhoneEvent.HF_INIT_COMPLETE).Select(e => e.int_data));
        Assert.Equal("Valleza Car", Query("name"));
        Assert.Equal("13", Query("discovery"));
        // The Close made during the reset did not end the interface; the second Close below does.
        Assert.True(bt.IsInitialized);

        Assert.Equal(BTError.NONE, bt.Close());
        // After Close, the last state is DISABLED, the frontend handlers and parts are cleared,
        // and the stack is reported missing.
        Assert.Equal(PhoneState.PHONE_DISABLED, States().Last());
        Assert.Null(CFBluetooth.PhoneEvent);
        Assert.Null(CFBluetooth.PIMEvent);
        Assert.Null(bt.Phone);
        Assert.Null(bt.StreamingAudio);
        Assert.False(bt.IsInitialized);
        Assert.True(Module1.IsStackMissing);
    }

    [Fact]
    public void SetupRowsEndOnActivationFailure()
    {
        Start();
        string unlockFile = Path.Combine(folder, "unlock.txt");
        File.WriteAllText(unlockFile, "UNLOCK-0123456789-ABCDEFGHIJ");
        List<string> prompts = new List<string>();
        Action<string> shown = prompt => prompts.Add(prompt);
        CFSystemDialog.Shown += shown;
        try
        {
            // Modal.While shows the dialog and runs the callback against it. Each queued answer is
            // consumed by the next system dialog shown, in order.
            Modal.While(() => new CFSetup(bt.ICFSetup).ShowDialog(), setup =>
            {
                Assert.Equal("Licence key: ", Modal.Text(setup, "setupRow1"));
                // Four answers, one for each of the four prompts row 1 shows: serial number,
                // one-time use, activating, failure.
                foreach (string answer in new[] { "SERIAL-0001", "", "SERIAL-0001", "" }) CFSystemDialog.Answer(DialogResult.OK, answer);
                Modal.Click(setup, "setupRow1");
                // Row 2 shows only three prompts, with no "Activating", so three answers are
                // queued for it.
                foreach (string answer in new[] { unlockFile, "", "" }) CFSystemDialog.Answer(DialogResult.OK, answer);
                Modal.Click(setup, "setupRow2");
                Modal.Click(setup, "setupCancel");
            });
        }
        finally
        {
            // The handler is removed in finally so it does not collect prompts in later tests,
            // even when an assertion fails.
            CFSystemDialog.Shown -= shown;
        }
        Assert.Equal(new[] { "Serial number", "One-time use", "Activating", "Activation failed", "Unlock file", "One-time use", "Activation failed" }, prompts);
    }

    [Fact]
    public void SettingsFileIsRebuiltAndItsFailuresReported()
    {
        // A file without the phone's address is rebuilt from the template when first read.
        string settings = Path.Combine(folder, "Bluetooth", "bluetooth.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        File.WriteAllText(settings, "<APPDATA><GENERAL /></APPDATA>");
        // fileChecked is static and may have been set by an earlier test. Resetting it makes the
        // store check this file again on first read.
        typeof(BluetoothXml.BluetoothXmlStore).GetField("fileChecked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Start();
        Assert.Equal(BTError.NONE, bt.Phone.SetDefaultPhone(PocketPhone));
        // The file held no phone entry, yet the default is stored at the expected node, so the
        // file was rebuilt before the write.
        Assert.Equal(PhoneAddress, StoredDefault("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR"));

        // A field name that is no XPath step fails and leaves the file as it is.
        Assert.NotEqual(BTError.NONE, BluetoothXml.BluetoothXmlStore.SetPhoneField("PBAP[", "True"));
        Assert.Equal("", BluetoothXml.BluetoothXmlStore.GetPhoneField("PBAP["));
        Assert.Equal(PhoneAddress, StoredDefault("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR"));

        // A file that cannot be read: the default is not stored, and the caller is told.
        File.WriteAllText(settings, "not xml");
        // The file no longer parses as XML, so storing the default source fails with GENERIC.
        Assert.Equal(BTError.GENERIC, bt.StreamingAudio.SetDefaultSource(MusicPlayer));
    }

    [Fact]
    public void SearchReportsTheDevicesInRange()
    {
        Start();
        Assert.Equal(0, bt.Phone.Search(false));
        WaitFor(() => Phone(PhoneEvent.PHONE_EVENT_SEARCHCOMPLETE).Count == 1);
        List<PhoneEventInfo> found = Phone(PhoneEvent.PHONE_EVENT_DEVICEFOUND);
        // The Far Phone's line is marked away, so only handles 0x100, 0x101 and 0x103 are found.
        Assert.Equal(new ulong[] { PocketPhone, MusicPlayer, DeskPhone }, found.Select(e => e.int_data));
        // Each found device is reported as its address followed by its name in parentheses.
        Assert.Equal("00:1D:43:12:9A:B7 (Desk Phone)", found[2].str_data);

        Assert.Equal(0, bt.StreamingAudio.Search(false));
        WaitFor(() => Audio(A2DPEvent.SearchDone).Count == 1);
        // Index 1 is the Music Player because the audio search lists devices in the same order as
        // the phone search.
        Assert.Equal(PlayerAddress + " (Music Player)", Audio(A2DPEvent.Device)[1].str_data);

        // A cancelled search ends without its complete event.
        Assert.Equal(0, bt.Phone.Search(false));
        Assert.Equal(0, bt.Phone.Search(true));
        // Gives a cancelled search time to finish. Only the first search's complete event may be
        // present, and fewer than six device events means the second search reported fewer than
        // its three.
        Thread.Sleep(600);
        Assert.Single(Phone(PhoneEvent.PHONE_EVENT_SEARCHCOMPLETE));
        Assert.True(Phone(PhoneEvent.PHONE_EVENT_DEVICEFOUND).Count < 6);
    }

    [Fact]
    public void PairingTakesThePinTheFrontendGives()
    {
        Start();
        bt.Phone.Search(false);
        WaitFor(() => Phone(PhoneEvent.PHONE_EVENT_SEARCHCOMPLETE).Count == 1);
        // An unknown device: the stack's error, and no pairing is left in progress.
        Assert.Equal(0x0401, bt.Phone.Pair(0x1FF));

        // The frontend answers with "1234" while the Desk Phone expects "4321". Pair still returns
        // NONE, but the completion carries 0 and the phone is not added.
        Assert.Equal(BTError.NONE, bt.Phone.Pair(DeskPhone));
        Assert.Single(Phone(PhoneEvent.PHONE_EVENT_PINREQUEST));
        Assert.Equal(0UL, Phone(PhoneEvent.PHONE_EVENT_PAIRCOMPLETE).Single().int_data);
        Assert.DoesNotContain(bt.Phone.GetPhones(), p => p.Handle == DeskPhone);

        pin = "4321";
        Assert.Equal(BTError.NONE, bt.Phone.Pair(DeskPhone));
        Assert.Equal(1UL, Phone(PhoneEvent.PHONE_EVENT_PAIRCOMPLETE).Last().int_data);
        Assert.Contains(bt.Phone.GetPhones(), p => p.Handle == DeskPhone);
        // A successful pairing also stores the new phone as the default.
        Assert.Equal("00:1D:43:12:9A:B7", StoredDefault("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR"));
        // Pairing a phone that is already paired is refused with -1027.
        Assert.Equal(-1027, bt.Phone.Pair(DeskPhone));
    }

    [Fact]
    public void ServiceSearchReportsTheProfilesOffered()
    {
        // The Pocket Phone's service list is replaced before start; the flags below are what the
        // search reports for it.
        Start(Devices.Replace("111F,1112,110A,110C paired", "111F,110A,112F paired"));
        Capabilities.DeviceCapabilities offered = null;
        Assert.Equal(0, Sdp.SdpService.StartServiceSearch(PocketPhone, caps => offered = caps, false));
        // offered is read right after the call, so the callback has run before StartServiceSearch
        // returns.
        Assert.Equal(PocketPhone, offered.DeviceHandle);
        Assert.True(offered.HandsFree);
        Assert.False(offered.Headset);
        Assert.True(offered.A2dp);
        Assert.True(offered.Pbap);
    }

    [Fact]
    public unsafe void ConnectionEventsReachTheCallbackOfTheirClass()
    {
        // The phone is busy at the first try: the connect is retried.
        Start(Devices.Replace("paired,signal", "paired,busy=1,signal"));
        uint handle = 0;
        // The handle is written through a pointer, which is why the test method is unsafe. busy=1
        // makes the first attempt fail, so success here shows the retry.
        Assert.Equal(0, Connection.ConnectionManager.ConnectDevice(PocketPhone, 0x111F, &handle));
        Assert.NotEqual(0u, handle);
        Assert.Equal(handle, HandsfreeField("_HFRE_HFHandle"));
        Assert.Equal(PocketPhone, HandsfreeField("_HFRE_clientBdAddr"));
        Assert.Equal(0, Connection.ConnectionManager.Disconnect(handle));
        Assert.Equal(0u, HandsfreeField("_HFRE_HFHandle"));
        Assert.Equal(0u, HandsfreeField("_HFRE_clientBdAddr"));
        // The Desk Phone is not paired, so connecting it fails.
        Assert.NotEqual(0, Connection.ConnectionManager.ConnectDevice(DeskPhone, 0x111F, &handle));
    }

    [Fact]
    public void PhonesAreListedSetAsDefaultAndDeleted()
    {
        Start();
        // Only the Pocket Phone is listed, and no default is set until SetDefaultPhone is called.
        Assert.Equal(new ulong[] { PocketPhone }, bt.Phone.GetPhones().Select(p => p.Handle));
        Assert.Equal(0UL, bt.Phone.GetDefaultPhone().Handle);
        // The Desk Phone is not paired, so it cannot become the default.
        Assert.Equal(-3, bt.Phone.SetDefaultPhone(DeskPhone));
        Assert.Equal(BTError.NONE, bt.Phone.SetDefaultPhone(PocketPhone));
        Assert.Equal(PhoneAddress, StoredDefault("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR"));
        Assert.Equal(PocketPhone, bt.Phone.GetDefaultPhone().Handle);

        Assert.Equal(BTError.NONE, bt.Phone.DeletePhone(PocketPhone));
        Assert.Empty(bt.Phone.GetPhones());
        // Deleting the default phone resets the stored default to an all-zero address, and the
        // deleted handle can no longer be made default.
        Assert.Equal("00:00:00:00:00:00", StoredDefault("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR"));
        Assert.NotEqual(0, bt.Phone.SetDefaultPhone(PocketPhone));
    }

    [Fact]
    public void PhoneConnectsOnceOrByPollingAndDisconnects()
    {
        // The Pocket Phone starts away, so the first connect attempt fails.
        Start(Devices.Replace("paired,signal", "paired,away,signal"));
        Assert.Equal(BTError.NONE, bt.Phone.SetDefaultPhone(PocketPhone));
        // Out of range: polling keeps trying until the phone answers.
        Assert.Equal(BTError.NONE, bt.Phone.Connect(true));
        WaitFor(() => States().Contains(PhoneState.PHONE_DISCONNECTED));
        Assert.Equal(0, BsSim_Command("away " + PhoneAddress + " off"));
        WaitFor(() => bt.Phone.State == PhoneState.PHONE_STANDBY);
        // Polling records one failed try (CONNECTING, DISCONNECTED), then a second try once the
        // phone is back in range.
        Assert.Equal(new[] { PhoneState.PHONE_CONNECTING, PhoneState.PHONE_DISCONNECTED, PhoneState.PHONE_CONNECTING, PhoneState.PHONE_STANDBY }, States().ToArray());

        Assert.Equal(0, bt.Phone.Disconnect(true));
        Assert.Equal(PhoneState.PHONE_DISCONNECTED, bt.Phone.State);
        Assert.Equal(0u, HandsfreeField("_HFRE_HFHandle"));
        // A disconnect clears the link handle and leaves the disconnecting flag off.
        Assert.False((bool)HandsfreeField("_HFRE_disconnecting"));

        BsSim_Command("away " + PhoneAddress + " on");
        bt.Phone.Connect(true);
        // The earlier sequence already holds two CONNECTING states, so a count of three means one
        // new polling try has started.
        WaitFor(() => States().Count(s => s == PhoneState.PHONE_CONNECTING) == 3);
        bt.Phone.CancelPollConnect();
        Assert.False((bool)HandsfreeField("_HFRE_PollingForClient"));
        // Polling is cancelled and the phone is still away, so a single connect fails and the
        // state stays DISCONNECTED.
        Assert.NotEqual(0, bt.Phone.Connect(false));
        Assert.Equal(PhoneState.PHONE_DISCONNECTED, bt.Phone.State);
    }

    [Fact]
    public void DialledCallIsLoggedAsOutgoing()
    {
        Start();
        ConnectPhone();
        Assert.Equal(BTError.INVALID_PHONE_NUMBER, bt.Phone.Dial("12"));
        // Two digits are too short and 33 are too long. The state change below shows that "(555)
        // 012-3456" is dialled as its ten digits only.
        Assert.Equal(BTError.INVALID_PHONE_NUMBER, bt.Phone.Dial(new string('5', 33)));
        Assert.Equal(BTError.NONE, bt.Phone.Dial("(555) 012-3456"));
        Assert.Equal("5550123456", Phone(PhoneEvent.PHONE_EVENT_STATECHANGE).Single(e => e.hf_state == PhoneState.PHONE_CALLING).str_data);
        // The call is in progress as soon as Dial returns, with the audio event's int_data at 1.
        Assert.Equal(PhoneState.PHONE_INCALL, bt.Phone.State);
        Assert.Equal(1UL, Phone(PhoneEvent.PHONE_EVENT_AUDIO).Last().int_data);
        Assert.Equal(0, BsSim_Command("hangup"));
        Assert.Equal(PhoneState.PHONE_STANDBY, bt.Phone.State);
        // Ending the call writes the number to the outgoing list and raises one OUTGOING call-list
        // event.
        Assert.Contains("TEL;CELL:5550123456", CallList("och.vcf"));
        Assert.Equal(new[] { CallListType.OUTGOING }, callListEvents.ToArray());

        // The link is lost: the number is kept, the phone connected, then the number dialled.
        BsSim_Command("away " + PhoneAddress + " on");
        BsSim_Command("away " + PhoneAddress + " off");
        Assert.Equal(BTError.NONE, bt.Phone.Dial("5550199"));
        WaitFor(() => Phone(PhoneEvent.PHONE_EVENT_STATECHANGE).Any(e => e.hf_state == PhoneState.PHONE_CALLING && e.str_data == "5550199"));
    }

    [Fact]
    public void IncomingCallsAreLoggedAsAnsweredOrMissed()
    {
        Start();
        ConnectPhone();
        Assert.Equal(0, BsSim_Command("ring 5550111 Alice Smith"));
        // The ring reports the caller's number in str_data and the name in str_exdata.
        PhoneEventInfo caller = Phone(PhoneEvent.PHONE_EVENT_PHONENUMBER).Single();
        Assert.Equal("5550111", caller.str_data);
        Assert.Equal("Alice Smith", caller.str_exdata);
        Assert.Equal(PhoneState.PHONE_RINGING, bt.Phone.State);
        Assert.Single(Phone(PhoneEvent.PHONE_EVENT_RING));
        // The Pocket Phone's line has no inband flag, so the ring comes as a RING event and
        // InBandRingTone is false.
        Assert.False(bt.Phone.InBandRingTone);
        BsSim_Command("answer");
        Assert.Equal(PhoneState.PHONE_INCALL, bt.Phone.State);
        BsSim_Command("hangup");
        Assert.Contains("TEL;CELL:5550111", CallList("ich.vcf"));

        BsSim_Command("ring 5550222 Bob");
        BsSim_Command("hangup");
        Assert.Equal(PhoneState.PHONE_STANDBY, bt.Phone.State);
        // A call hung up while still ringing goes only to the missed list, not the incoming one.
        Assert.Contains("TEL;CELL:5550222", CallList("mch.vcf"));
        Assert.DoesNotContain("5550222", CallList("ich.vcf"));
        Assert.Equal(new[] { CallListType.INCOMING, CallListType.MISSED }, callListEvents.ToArray());
    }

    [Fact]
    public void DtmfAndAudioTransferOnlyInACall()
    {
        Start();
        ConnectPhone();
        // Without a call, DTMF is refused with -3 and an audio transfer with GENERIC.
        Assert.Equal(-3, bt.Phone.TransmitDTMF((byte)'5'));
        Assert.Equal(BTError.GENERIC, bt.Phone.TransferAudio());
        bt.Phone.Dial("5550123");
        Assert.Equal(0, bt.Phone.TransmitDTMF((byte)'5'));
        Assert.Equal(0, bt.Phone.TransmitDTMF((byte)'#'));
        // The stack records the tones it was sent in order, so two sends read back as "5#".
        Assert.Equal("5#", Query("dtmf"));
        Assert.Equal(0, bt.Phone.TransferAudio());
        // Each transfer toggles the audio: the call starts at 1, the first transfer reports 0 and
        // the second reports 1 again.
        Assert.Equal(0UL, Phone(PhoneEvent.PHONE_EVENT_AUDIO).Last().int_data);
        Assert.Equal(0, bt.Phone.TransferAudio());
        Assert.Equal(1UL, Phone(PhoneEvent.PHONE_EVENT_AUDIO).Last().int_data);
    }

    [Fact]
    public void SignalAndBatteryArePolledAndRingToneIsInBand()
    {
        Start(Devices.Replace("paired,signal", "paired,inband,signal"));
        ConnectPhone();
        // The monitor asks for the indicators' names, then for their values: signal 4 and
        // battery 3 of 5.
        WaitFor(() => Phone(PhoneEvent.PHONE_EVENT_BATTERY).Count > 0);
        // With the device flags signal=4 and battery=3, the reported values are 24 and 60.
        Assert.Equal(24UL, Phone(PhoneEvent.PHONE_EVENT_SIGNAL).First().int_data);
        Assert.Equal(60UL, Phone(PhoneEvent.PHONE_EVENT_BATTERY).First().int_data);
        // Polling turned on again keeps the one monitor that the connection started.
        object monitor = HandsfreeField("procThread");
        bt.Phone.AtPollSignalBattery(true);
        // Asking again for polling does not replace the monitor thread the connection started.
        Assert.Same(monitor, HandsfreeField("procThread"));
        BsSim_Command("ring 5550111 Alice");
        // With the inband flag set, the ring raises no RING event, and InBandRingTone turns true.
        Assert.Empty(Phone(PhoneEvent.PHONE_EVENT_RING));
        Assert.True(bt.Phone.InBandRingTone);
    }

    [Fact]
    public void StreamedAudioConnectsAndDisconnects()
    {
        Start();
        // The stack's sink name is the device name from the start-up parameters.
        Assert.Equal("Valleza Car", Query("sink"));
        Assert.Equal(0, BsSim_Command("a2dp " + PlayerAddress + " connect"));
        // A connect from the player raises one Connect event carrying the Streaming state, the
        // player's name and its address.
        A2DPEventInfo connected = Audio(A2DPEvent.Connect).Single();
        Assert.Equal(A2DPState.Streaming, connected.a2dp_state);
        Assert.Equal("Music Player", connected.str_data);
        Assert.Equal(PlayerAddress, connected.str_exdata);
        // The frontend is told the stream stopped, whatever its state.
        bt.IssueProfileStatus();
        Assert.Equal(A2DPState.STREAMING_STOP, Audio(A2DPEvent.A2DP_STATECHANGE).Single().a2dp_state);

        BsSim_Command("a2dp " + PlayerAddress + " disconnect");
        Assert.Equal(A2DPState.Idle, Audio(A2DPEvent.Connect).Last().a2dp_state);

        BsSim_Command("a2dp " + PlayerAddress + " connect");
        // The event list is cleared under the handler's lock just before the call, so only the
        // events raised by Disconnect are left.
        lock (audioEvents) audioEvents.Clear();
        Assert.Equal(BTError.NONE, bt.StreamingAudio.Disconnect());
        // Disconnecting raises an AVRCP event first and then a Connect event whose state is Idle.
        Assert.Equal(new[] { A2DPEvent.AVRCP, A2DPEvent.Connect }, audioEvents.Select(e => e.a2dp_event).ToArray());
        Assert.Equal(A2DPState.Idle, audioEvents.Last().a2dp_state);
    }

    [Fact]
    public void MediaButtonPressesReachTheFrontend()
    {
        Start();
        BsSim_Command("a2dp " + PlayerAddress + " connect");
        // Play, pause, forward and backward; the releases are not reported.
        foreach (string op in new[] { "44", "46", "4B", "4C" }) Assert.Equal(0, BsSim_Command("button " + PlayerAddress + " " + op));
        // An operation that is no panel button is not reported.
        Assert.Equal(0, BsSim_Command("button " + PlayerAddress + " 7E"));
        // Each reported value is the operation code less 0x40; for example, 4B gives 11. 7E is
        // dropped.
        Assert.Equal(new ulong[] { 4, 6, 11, 12 }, Audio(A2DPEvent.Button).Select(e => e.int_data));
        Assert.All(Audio(A2DPEvent.Button), e => Assert.Equal(A2DPState.Streaming, e.a2dp_state));
    }

    [Fact]
    public void SourcesArePairedSetAsDefaultAndDeleted()
    {
        Start();
        bt.StreamingAudio.Search(false);
        WaitFor(() => Audio(A2DPEvent.SearchDone).Count == 1);
        pin = "4321";
        // The unknown handle gets the stack's 0x0401 error, as in the phone pairing test.
        Assert.Equal(0x0401, bt.StreamingAudio.Pair(0x1FF));
        Assert.Equal(BTError.NONE, bt.StreamingAudio.Pair(DeskPhone));
        // Pairing through the audio part raises its completion through the phone handler, with
        // int_data 1 for success.
        Assert.Equal(1UL, Phone(PhoneEvent.PHONE_EVENT_PAIRCOMPLETE).Single().int_data);
        Assert.Equal(new ulong[] { PocketPhone, MusicPlayer, DeskPhone }, bt.StreamingAudio.GetSources().Select(s => s.Handle));

        Assert.Equal(BTError.NONE, bt.StreamingAudio.SetDefaultSource(MusicPlayer));
        Assert.Equal(PlayerAddress, StoredDefault("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR"));
        Assert.Equal(BTError.NONE, bt.StreamingAudio.DeleteSource(MusicPlayer));
        Assert.Equal(new ulong[] { PocketPhone, DeskPhone }, bt.StreamingAudio.GetSources().Select(s => s.Handle));
        // Deleting the default source moves the stored default to the Pocket Phone, the first
        // source left.
        Assert.Equal(PhoneAddress, StoredDefault("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR"));
    }

    /// <summary>The phone's contacts and call lists, as the stack stand-in serves them.</summary>
    string PhoneBook(string name)
    {
        // The folder sits under BSSDK_PHONEBOOKS, named after the phone's address with its colons
        // turned into dashes.
        string phoneFolder = Path.Combine(folder, "phonebooks", PhoneAddress.Replace(':', '-'));
        Directory.CreateDirectory(phoneFolder);
        // The number is "555" followed by the list name's length, so "pb" gives 5552.
        string card = "BEGIN:VCARD\r\nVERSION:2.1\r\nN:" + name + "\r\nTEL;CELL:555" + name.Length + "\r\nEND:VCARD\r\n";
        File.WriteAllText(Path.Combine(phoneFolder, name + ".vcf"), card);
        return card;
    }

    [Fact]
    public void PhoneBookIsPulledIntoTheDataFolder()
    {
        string contacts = PhoneBook("pb");
        Start(Devices.Replace("111F,1112,110A,110C paired", "111F,110A,112F paired"));
        ConnectPhone();
        // The service search found the phone book and fetched the call lists.
        WaitFor(() => callListEvents.Count == 1);
        Assert.Equal(BTError.NONE, bt.Phone.GetPhonebook());
        Assert.Equal(contacts, File.ReadAllText(Path.Combine(PIMHelper.DataFolder, "pb.vcf")));
        // The phone book pull raises one PIM event, carrying the data folder.
        Assert.Equal(new[] { PIMHelper.DataFolder }, pimEvents);
    }

    [Fact]
    public void CallListsArePulled()
    {
        string[] names = { "cch", "ich", "och", "mch" };
        // Writes one vCard per list and keeps its text under the list's name for comparison.
        Dictionary<string, string> lists = names.ToDictionary(n => n, PhoneBook);
        Start(Devices.Replace("111F,1112,110A,110C paired", "111F,110A,112F paired"));
        Assert.Equal(BTError.NONE, bt.Phone.SetDefaultPhone(PocketPhone));
        // The service search finds the phone book and fetches the combined list.
        WaitFor(() => callListEvents.Count == 1);
        Assert.Equal(lists["cch"], CallList("cch.vcf"));
        CallListType[] types = { CallListType.INCOMING, CallListType.OUTGOING, CallListType.MISSED };
        for (int i = 0; i < types.Length; i++)
        {
            Assert.Equal(BTError.NONE, bt.Phone.GetCallList(types[i]));
            // WaitFor runs inside the iteration, so the lambda sees the current i. Each pull adds
            // one event, so after the i-th pull there are i + 2.
            WaitFor(() => callListEvents.Count == i + 2);
            // The types are in the same order as names after "cch": INCOMING reads ich, OUTGOING
            // och and MISSED mch.
            Assert.Equal(lists[names[i + 1]], CallList(names[i + 1] + ".vcf"));
        }
        // Every call-list event, including those for single lists, carries the ALL type.
        Assert.All(callListEvents, type => Assert.Equal(CallListType.ALL, type));
    }

    [Fact]
    public void PushedContactLandsInTheInbox()
    {
        Start();
        string card = Path.Combine(folder, "alice-" + Guid.NewGuid().ToString("N") + ".vcf");
        File.WriteAllText(card, "BEGIN:VCARD\r\nN:Alice\r\nEND:VCARD\r\n");
        Assert.Equal(0, BsSim_Command("push " + PhoneAddress + " " + card));
        // Backslashes in the inbox path are turned into forward slashes before the received file's
        // name is appended to it.
        string received = Path.Combine(BluetoothInterface.InboxFolder.Replace('\\', '/'), Path.GetFileName(card));
        Assert.Equal(File.ReadAllText(card), File.ReadAllText(received));
        // Receiving the card raises one PIM event, carrying the inbox folder.
        Assert.Equal(new[] { BluetoothInterface.InboxFolder }, pimEvents);
        File.Delete(received);
        // A device that is not paired is refused the service.
        Assert.NotEqual(0, BsSim_Command("push 00:1D:43:12:9A:B7 " + card));
        Assert.False(File.Exists(received));
    }
}
