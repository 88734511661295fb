/*
 * Drives the WiFi plug-in through the calls a frontend makes (init, show, CML commands, plug-in
 * commands and data, setup), against system state kept in the XML file named by WIFI_STATE. It
 * checks the network table, control texts, prompts shown, and the state and config files. Each
 * test gets its own folder with two adapters, three networks and a HomeNet profile. Replies go to
 * CFSystemDialog.Answer before the step that prompts, in prompt order. The plug-in's table,
 * binding source and scan flag are static, so tests run one at a time and wait for scans to end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using valleza.Plugins;
using WiFi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WiFiTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance keeps each test's state and plug-in config apart.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "WiFiTests", Guid.NewGuid().ToString("N"));
    readonly string state;
    readonly string languageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "English.xml");
    readonly string language;
    readonly List<string> dialogs = new List<string>();
    /// <summary>
    /// Kept in a field so Dispose removes the same delegate from the static Shown event; otherwise
    /// earlier tests' handlers would go on filling their own lists.
    /// </summary>
    readonly Action<string> shown;
    wifi plugin;

    public WiFiTests()
    {
        Directory.CreateDirectory(folder);
        state = Path.Combine(folder, "state.xml");
        File.WriteAllText(state, "<WIFI service='1' firewall='1'>"
            + "<ADAPTER name='Wireless LAN' guid='{A1}' wireless='1' enabled='1' connectflag='0' nettype='2'/>"
            + "<ADAPTER name='Ethernet' guid='{E1}' wireless='0' enabled='1'/>"
            + "<NETWORK ssid='HomeNet' signal='85' auth='7' cipher='4' type='1' key='homesecret'/>"
            + "<NETWORK ssid='CafeFree' signal='45' auth='0' cipher='0' type='1' key=''/>"
            + "<NETWORK ssid='Office' signal='62' auth='4' cipher='2' type='1' key='officekey'/>"
            + "<PROFILE name='HomeNet' ssid='HomeNet' connectionmode='auto' keymaterial='homesecret'/>"
            + "</WIFI>");
        Environment.SetEnvironmentVariable("WIFI_STATE", state);
        Environment.SetEnvironmentVariable("VALLEZA_APPDATA", folder);
        language = File.ReadAllText(languageFile);
        shown = prompt => { lock (dialogs) dialogs.Add(prompt); };
        CFSystemDialog.Shown += shown;
    }

    public void Dispose()
    {
        CFSystemDialog.Shown -= shown;
        // Puts English.xml back to the text read in the constructor, so a change made during a
        // test does not reach the next.
        File.WriteAllText(languageFile, language);
        if (plugin != null)
        {
            // Waits up to 100 rounds of 50 ms for a running scan to end before closing, since what
            // that scan writes is static and shared with the next test's instance.
            for (int i = 0; i < 100 && Scanning; i++) Pump(50);
            plugin.CF_pluginClose();
            plugin.Dispose();
        }
    }

    // The plug-in keeps its scan state in static fields: a scan runs while this is set.
    static bool Scanning
    {
        get { return (bool)typeof(wifi).GetField("updateThreadRunning", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    }

    static void WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // DoEvents lets queued window messages, such as control updates, be handled while polling.
        // After the timeout (10 s by default) the final assert fails the test rather than
        // returning quietly.
        while (!condition() && watch.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    static void Pump(int milliseconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // The frontend loads the plug-in and shows it; the first search fills the list.
    void Start(int rows = 3)
    {
        plugin = new wifi();
        plugin.CF_pluginInit();
        plugin.CF_pluginShow();
        // && binds tighter than ||, so with rows 0 only the end of the scan is awaited, as when
        // the adapter is off. Otherwise the table must also hold that many rows and LISTCOUNT must
        // have left "-/-".
        WaitFor(() => (rows == 0 || wifi.dtAPs.Rows.Count == rows && Text("LISTCOUNT") != "-/-") && !Scanning);
    }

    void ChangeState(Action<XmlDocument> change)
    {
        // The plug-in reads this file, so an edit made here shows on its next scan or connect.
        XmlDocument doc = new XmlDocument();
        doc.Load(state);
        change(doc);
        doc.Save(state);
    }

    void AddNetwork(string ssid, string key)
    {
        ChangeState(doc =>
        {
            XmlElement network = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("NETWORK"));
            // Lab gets the same auth and cipher values as Office and a signal of 50.
            foreach (string[] a in new[] { new[] { "ssid", ssid }, new[] { "signal", "50" }, new[] { "auth", "4" }, new[] { "cipher", "2" }, new[] { "type", "1" }, new[] { "key", key } })
                network.SetAttribute(a[0], a[1]);
        });
    }

    string StateOf(string xpath)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(state);
        XmlNode node = doc.SelectSingleNode(xpath);
        // Null when nothing matches, which tests use to see a connection or profile gone;
        // attribute nodes give their Value, elements fall back to InnerText.
        return node == null ? null : node.Value ?? node.InnerText;
    }

    string Config(string xpath)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(Path.Combine(folder, "Plugins", "WiFi", "config.xml"));
        return doc.SelectSingleNode(xpath).InnerText;
    }

    string Text(string name)
    {
        // Searches child controls at every depth and takes the first match; an unknown name
        // throws.
        return plugin.Controls.Find(name, true)[0].Text;
    }

    string[] Names
    {
        get { return wifi.dtAPs.Rows.Cast<DataRow>().Select(r => (string)r["DisplayName"]).ToArray(); }
    }

    bool Command(string command, CF_ButtonState state = CF_ButtonState.Clicked)
    {
        // Clicked is the default; paging and the long press send Pressed first.
        return plugin.CF_pluginCMLCommand(command, null, state, 0);
    }

    void Select(string ssid)
    {
        // IndexOf gives -1 for a name not in the list; DoEvents lets the position change be
        // handled before the next command.
        wifi.apBindingSource.Position = Array.IndexOf(Names, ssid);
        Application.DoEvents();
    }

    // Connects the network selected, as the connect button does (refused while a scan runs).
    void Connect(string ssid)
    {
        WaitFor(() => !Scanning);
        Select(ssid);
        Assert.True(Command("wifi.connect"));
        // Gives the connect, and any scan it starts, time to settle before the test reads state.
        Pump(300);
    }

    [Fact]
    public void ShowListsTheNetworksConnectedFirst()
    {
        // A CONNECTED element marks Office as the network in use.
        ChangeState(doc => ((XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("CONNECTED"))).SetAttribute("ssid", "Office"));
        Start();

        Assert.Equal("{A1}", Config("/APPCONFIG/WIRELESSADAPTERGUID"));
        // The connected network moves to the top and the rest keep their state-file order:
        // HomeNet, CafeFree, Office becomes Office, HomeNet, CafeFree.
        Assert.Equal(new[] { "Office", "HomeNet", "CafeFree" }, Names);
        DataRow office = wifi.dtAPs.Rows[0], home = wifi.dtAPs.Rows[1], cafe = wifi.dtAPs.Rows[2];
        // Signals 62 and 85 show as levels "3" and "4". CafeFree, with auth and cipher 0, is not
        // secure, and HomeNet's auto profile gives AutoConnect.
        Assert.Equal(new object[] { "3", true, true }, new[] { office["Signal"], office["Connected"], office["Secure"] });
        Assert.Equal(new object[] { "4", false, true, true }, new[] { home["Signal"], home["Connected"], home["Secure"], home["AutoConnect"] });
        Assert.Equal(false, cafe["Secure"]);
        Assert.Equal("Connected:  Office", Text("LISTHEADER"));
        Assert.Equal("1/3", Text("LISTCOUNT"));
        Assert.Equal("Disconnect", Text("CONNECT"));
    }

    [Fact]
    public void PagingMovesThroughTheListAndRefreshScansAgain()
    {
        Start();
        // Each page step is a press and then a click; one step down moves the count from 1/3 to
        // 2/3.
        Command("wifi.pagedown", CF_ButtonState.Pressed);
        Command("wifi.pagedown");
        Assert.Equal("2/3", Text("LISTCOUNT"));
        Command("wifi.pageup", CF_ButtonState.Pressed);
        Command("wifi.pageup");
        Assert.Equal("1/3", Text("LISTCOUNT"));

        AddNetwork("Lab", "labkey");
        Assert.True(Command("wifi.refresh"));
        // Refresh returns at once, and the new network appears when the scan it starts finishes.
        WaitFor(() => wifi.dtAPs.Rows.Count == 4);
        Assert.Contains("Lab", Names);
    }

    [Fact]
    public void ConnectAndDisconnectTheSelectedNetwork()
    {
        AddNetwork("Lab", "labkey");
        Start(4);

        // HomeNet has a saved profile with its key, so it connects without a prompt.
        Connect("HomeNet");
        Assert.Equal("HomeNet", StateOf("/WIFI/CONNECTED/@ssid"));
        Assert.Equal("Connected:  HomeNet", Text("LISTHEADER"));
        Assert.Empty(dialogs);

        // Connecting the network already connected disconnects it.
        Connect("HomeNet");
        Assert.Null(StateOf("/WIFI/CONNECTED/@ssid"));

        // Office has no profile: the first reply answers the auto-connect question, the second
        // gives the key, and the new profile is saved as auto.
        CFSystemDialog.Answer(DialogResult.OK, "");
        CFSystemDialog.Answer(DialogResult.OK, "officekey");
        Connect("Office");
        Assert.Equal("Office", StateOf("/WIFI/CONNECTED/@ssid"));
        Assert.Equal(new[] { "Connect to this network automatically?", "Enter the network key" }, dialogs);
        Assert.Equal("auto", StateOf("/WIFI/PROFILE[@ssid='Office']/@connectionmode"));

        dialogs.Clear();
        // Three replies: the auto-connect question, the wrong key, and the failure message that
        // follows.
        CFSystemDialog.Answer(DialogResult.OK, "");
        CFSystemDialog.Answer(DialogResult.OK, "wrong");
        CFSystemDialog.Answer(DialogResult.OK, "");
        Connect("Lab");
        Assert.Equal("Could not connect to Lab", dialogs.Last());
        Assert.Null(StateOf("/WIFI/CONNECTED/@ssid"));
        // Office was disconnected for the refused switch: none is connected, and Office connects again.
        Assert.Equal("Select a network", Text("LISTHEADER"));
        Assert.Equal("", plugin.CF_pluginData("CURRENTSSID", null));
        Connect("Office");
        Assert.Equal("Office", StateOf("/WIFI/CONNECTED/@ssid"));
    }

    [Fact]
    public void RefreshWithTheAdapterOffTurnsItOnAndSearches()
    {
        // The adapter chosen earlier is off.
        Directory.CreateDirectory(Path.Combine(folder, "Plugins", "WiFi"));
        // Inserts {A1} right after the WIRELESSADAPTERGUID opening tag of the default config, so
        // the plug-in starts on that adapter.
        File.WriteAllText(Path.Combine(folder, "Plugins", "WiFi", "config.xml"), new wifi().CF_pluginDefaultConfig().Replace("<WIRELESSADAPTERGUID>", "<WIRELESSADAPTERGUID>{A1}"));
        ChangeState(doc => ((XmlElement)doc.SelectSingleNode("/WIFI/ADAPTER")).SetAttribute("enabled", "0"));
        Start(0);
        // The adapter is enabled before the refresh command returns, and the scan then lists all
        // three networks.
        CFSystemDialog.Answer(DialogResult.OK, "");
        Assert.True(Command("wifi.refresh"));
        Assert.Equal("1", StateOf("/WIFI/ADAPTER/@enabled"));
        WaitFor(() => Names.Length == 3);
    }

    [Fact]
    public void ConfigureANetworkThenClearItsProfileWithALongPress()
    {
        Start();
        Select("Office");
        // Six replies for the configure prompts, in order; the ones given ESS, WPAPSK, TKIP and
        // the key end up in Office's profile, and Office is then connected.
        foreach (string answer in new[] { "", "ESS", "", "WPAPSK", "TKIP", "officekey" }) CFSystemDialog.Answer(DialogResult.OK, answer);
        Assert.True(Command("wifi.config"));
        Pump(500);
        Assert.Equal("Office", StateOf("/WIFI/CONNECTED/@ssid"));
        Assert.Equal(new[] { "ESS", "WPAPSK", "TKIP", "officekey" },
            new[] { "connectiontype", "authentication", "encryption", "keymaterial" }.Select(o => StateOf("/WIFI/PROFILE[@ssid='Office']/@" + o)));

        WaitFor(() => Names.Length == 3 && !Scanning);
        Select("Office");
        CFSystemDialog.Answer(DialogResult.OK, "");
        CFSystemDialog.Answer(DialogResult.OK, "");
        // Pressed without release is the long press: the test holds it until the cleared message
        // shows, then releases with a click. Only Office's profile goes; HomeNet's stays.
        Command("wifi.config", CF_ButtonState.Pressed);
        WaitFor(() => dialogs.Contains("The network's settings were cleared."), 5000);
        Command("wifi.config");
        Assert.Null(StateOf("/WIFI/PROFILE[@ssid='Office']/@name"));
        Assert.NotNull(StateOf("/WIFI/PROFILE[@ssid='HomeNet']/@name"));
    }

    [Fact]
    public void CommandsAndDataForOtherPlugins()
    {
        ChangeState(doc => ((XmlElement)doc.SelectSingleNode("/WIFI/ADAPTER")).SetAttribute("connectflag", "16384"));
        Start();
        Assert.Equal("", plugin.CF_pluginData("CURRENTSSID", null));

        // The SSID matches without regard to case: "homenet" connects HomeNet.
        plugin.CF_pluginCommand("CONNECT", "homenet", null);
        WaitFor(() => plugin.CF_pluginData("CURRENTSSID", null) == "HomeNet");
        Assert.Equal("HomeNet", StateOf("/WIFI/CONNECTED/@ssid"));
        Assert.Equal("true", plugin.CF_pluginData("WIRELESSSTATUS", null));
        Assert.Equal("true", plugin.CF_pluginData("AUTOCONNECT", null));
        // The list comes from the table as the last scan left it: let the connect's scan end.
        WaitFor(() => !Scanning);
        Assert.Equal("HomeNet,CafeFree,Office", plugin.CF_pluginData("NETWORKLIST", null));

        plugin.CF_pluginCommand("DISCONNECT", null, null);
        // DISCONNECT takes effect before the call returns, so CURRENTSSID is empty at once.
        Assert.Equal("", plugin.CF_pluginData("CURRENTSSID", null));
        Assert.Null(StateOf("/WIFI/CONNECTED/@ssid"));
    }

    [Fact]
    public void SetupKeepsItsChoicesOnOkOnly()
    {
        Directory.CreateDirectory(Path.Combine(folder, "Plugins", "WiFi"));
        File.WriteAllText(Path.Combine(folder, "Plugins", "WiFi", "config.xml"), new wifi().CF_pluginDefaultConfig().Replace("<INTERVAL>30s</INTERVAL>", "<INTERVAL>1s</INTERVAL>"));
        Start();
        string title = Text("LISTHEADER");

        DialogResult result = Modal.While(() => plugin.CF_pluginShowSetup(), setup =>
        {
            Assert.Equal("Display name: Wi-Fi", Modal.Text(setup, "setupRow1"));
            Assert.Equal("Select the wireless adapter: Wireless LAN", Modal.Text(setup, "setupRow2"));
            Assert.Equal("Refresh interval: None", Modal.Text(setup, "setupRow3"));
            // Each row click prompts once, so its reply is given just before: a display name, the
            // adapter, the interval; the empty reply then answers the prompt that OK brings up.
            CFSystemDialog.Answer(DialogResult.OK, "Car Wi-Fi");
            Modal.Click(setup, "setupRow1");
            CFSystemDialog.Answer(DialogResult.OK, "Wireless LAN");
            Modal.Click(setup, "setupRow2");
            CFSystemDialog.Answer(DialogResult.OK, "1s");
            Modal.Click(setup, "setupRow3");
            Assert.Equal("Refresh interval: 1 seconds", Modal.Text(setup, "setupRow3"));
            CFSystemDialog.Answer(DialogResult.OK, "");
            Modal.Click(setup, "setupOK");
        });

        Assert.Equal(DialogResult.OK, result);
        Assert.Equal("1s", Config("/APPCONFIG/REFRESHINTERVAL"));
        Assert.Equal("{A1}", Config("/APPCONFIG/WIRELESSADAPTERGUID"));
        Assert.Equal("Car Wi-Fi", plugin.CF_params.displayName);
        // The refresh timer now searches at that interval.
        WaitFor(() => wifi.dtAPs.Rows.Count == 3);
        AddNetwork("Lab", "labkey");
        // No refresh command is sent, so Lab can only appear through the timer's scan.
        WaitFor(() => Names.Contains("Lab"), 5000);

        Modal.While(() => plugin.CF_pluginShowSetup(), setup =>
        {
            CFSystemDialog.Answer(DialogResult.OK, "NONE");
            Modal.Click(setup, "setupRow3");
            // The interval changed to NONE is dropped on Cancel, so the config keeps 1s.
            Modal.Click(setup, "setupCancel");
        });
        Assert.Equal("1s", Config("/APPCONFIG/REFRESHINTERVAL"));
    }

    [Fact]
    public void SetupOnOtherSystemVersionsTogglesTheFirewallLive()
    {
        string commands = "CF_pluginInit\nCF_pluginShowSetup\n!text setupRow4\n!text setupRow6\n!click setupRow6\n!text setupRow6\n!wait 300\n!click setupCancel\n";
        // setarch runs the host as aarch64 with --uname-2.6, so uname reports a 2.6 kernel.
        // ExampleHost loads WiFi.wifi from WiFi.dll and runs the script read from standard input.
        ProcessStartInfo info = new ProcessStartInfo("setarch", "aarch64 --uname-2.6 mono ExampleHost.exe WiFi.dll WiFi.wifi");
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        // EnvironmentVariables starts from this process's environment, so WIFI_STATE and
        // VALLEZA_APPDATA from the constructor reach the host too.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process host = Process.Start(info);
        host.StandardInput.Write(commands);
        // Closing input ends the script; ReadToEnd then returns once the host closes its output.
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(30000));

        Assert.Contains("setupRow4 = Select the network types: All networks", output);
        // The row shows the firewall on; a click turns it off, and Cancel turns it on again.
        Assert.Equal(new[] { "setupRow6 = Firewall: True", "setupRow6 = Firewall: False" }, output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("setupRow6 = ")).ToArray());
        Assert.Equal("1", StateOf("/WIFI/@firewall"));
    }
}
