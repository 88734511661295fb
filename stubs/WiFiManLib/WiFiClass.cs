// Stand-in for the Wi-Fi COM library (WiFiManLib), which is not here, and for the adapters and
// networks it drives. Its state is the XML file that the environment variable WIFI_STATE names,
// shared by every WiFiClass (each call reads it, each change writes it back); nothing reaches the
// machine's network. For example:
//   <WIFI service="1" firewall="0">
//     <ADAPTER name="Wireless" guid="{A1}" wireless="1" enabled="1" connectflag="0" nettype="2" />
//     <NETWORK ssid="Home" signal="80" auth="7" cipher="4" type="1" key="secret" ip="192.168.1.5" mask="255.255.255.0" gateway="192.168.1.1" />
//     <PROFILE name="Home" ssid="Home" connectionmode="auto" keymaterial="secret" />
//     <CONNECTED ssid="Home" />
//   </WIFI>
// A network is secure when it has a key; connecting needs a profile of its name whose key matches.
// Results are the library's: counts, lengths or 0, and codes above 0x70000000 for errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace WiFiManLib
{
    public class WiFiClass
    {
        private const int InvalidAdapter = 0x70000003;
        private const int InvalidNetwork = 0x70000007;
        private const int InvalidProfile = 0x70000008;
        private const int ConnectFailed = 0x70000009;
        private const int ProfileNotFound = 0x7000000A;
        private const int InvalidParameter = 0x7000000B;
        private const int NoCurrentNetwork = 0x70000010;
        private const int OptionNotFound = 0x70000025;
        private const int RecordNotFound = 0x70000028;

        private static readonly object sync = new object();
        private static readonly Dictionary<int, Dictionary<string, string>> tmpProfiles = new Dictionary<int, Dictionary<string, string>>();
        private static int nextTmpProfile = 1;
        private string logFile;

        /// <summary>Runs a call on the state file, and saves the file when the call changes it.</summary>
        private static T Use<T>(Func<XmlDocument, T> call, bool change = false)
        {
            lock (sync)
            {
                string file = Environment.GetEnvironmentVariable("WIFI_STATE");
                XmlDocument state = new XmlDocument();
                state.Load(file);
                T result = call(state);
                if (change) state.Save(file);
                return result;
            }
        }

        private static List<XmlElement> All(XmlDocument state, string name)
        {
            return state.DocumentElement.SelectNodes(name).Cast<XmlElement>().ToList();
        }

        private static List<XmlElement> Wireless(XmlDocument state)
        {
            return All(state, "ADAPTER").Where(a => a.GetAttribute("wireless") == "1" && a.GetAttribute("enabled") == "1").ToList();
        }

        /// <summary>The element at that index, or null.</summary>
        private static XmlElement At(List<XmlElement> list, int index)
        {
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        /// <summary>An attribute of an element that may be missing (null).</summary>
        private static string Get(XmlElement element, string name)
        {
            return element == null ? null : element.GetAttribute(name);
        }

        private static int Number(XmlElement element, string name, int error)
        {
            return element == null ? error : int.Parse("0" + element.GetAttribute(name));
        }

        /// <summary>Hands back a text in the caller's buffer; the result is its length, or the error when there is none.</summary>
        private static int Fill(string text, ref string buffer, int error)
        {
            if (text == null) return error;
            buffer = text;
            return text.Length;
        }

        private static XmlElement Connected(XmlDocument state)
        {
            XmlElement connected = (XmlElement)state.DocumentElement.SelectSingleNode("CONNECTED");
            return connected == null ? null : All(state, "NETWORK").FirstOrDefault(n => n.GetAttribute("ssid") == connected.GetAttribute("ssid"));
        }

        private static List<XmlElement> Networks(XmlDocument state, int adapter)
        {
            return At(Wireless(state), adapter) == null ? null : All(state, "NETWORK");
        }

        private static List<XmlElement> Profiles(XmlDocument state, int adapter)
        {
            return At(Wireless(state), adapter) == null ? null : All(state, "PROFILE");
        }

        /// <summary>An option's name in a profile: without a leading '.', in any case.</summary>
        private static string Option(string name)
        {
            return name.TrimStart('.').ToLowerInvariant();
        }

        public int GetWIFIServiceStatus()
        {
            return Use(s => int.Parse(s.DocumentElement.GetAttribute("service")));
        }

        public int SetWIFIServiceStatus(int status)
        {
            return Use(s => { s.DocumentElement.SetAttribute("service", status.ToString()); return 0; }, true);
        }

        public int EnumerateAdapters()
        {
            return Use(s => Wireless(s).Count);
        }

        public int GetAdapterName(int adapter, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(Wireless(s), adapter), "name")), ref buffer, InvalidAdapter);
        }

        public int GetAdapterGUID(int adapter, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(Wireless(s), adapter), "guid")), ref buffer, InvalidAdapter);
        }

        public int EnumerateAllNetAdapters()
        {
            return Use(s => All(s, "ADAPTER").Count);
        }

        public int IsNetAdapterWiFi(int adapter)
        {
            return Use(s => Number(At(All(s, "ADAPTER"), adapter), "wireless", InvalidAdapter));
        }

        public int GetNetAdapterName(int adapter, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(All(s, "ADAPTER"), adapter), "name")), ref buffer, InvalidAdapter);
        }

        public int GetNetAdapterGUID(int adapter, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(All(s, "ADAPTER"), adapter), "guid")), ref buffer, InvalidAdapter);
        }

        public int EnableNetAdapter(int adapter)
        {
            return Use(s =>
            {
                XmlElement a = At(All(s, "ADAPTER"), adapter);
                if (a == null) return InvalidAdapter;
                a.SetAttribute("enabled", "1");
                return 0;
            }, true);
        }

        /// <summary>Options: 3 the network types (0 ad hoc, 1 access points, 2 all), 16384 the connect flag.</summary>
        public int GetAdapterOption(int adapter, int option)
        {
            return Use(s => Number(At(Wireless(s), adapter), option == 3 ? "nettype" : "connectflag", InvalidAdapter));
        }

        public int SetAdapterOption(int adapter, int option, int value)
        {
            return Use(s =>
            {
                XmlElement a = At(Wireless(s), adapter);
                if (a == null) return InvalidAdapter;
                a.SetAttribute(option == 3 ? "nettype" : "connectflag", value.ToString());
                return 0;
            }, true);
        }

        /// <summary>The adapter is never busy: 0, or the error for an unknown adapter.</summary>
        public int CheckAdapterBusyStatus(int adapter, int timeout)
        {
            return Use(s => At(Wireless(s), adapter) == null ? InvalidAdapter : 0);
        }

        /// <summary>The networks in range; the radio takes a moment to list them, longer to search again.</summary>
        public int EnumerateAvailableNetworks(int adapter, int rescan)
        {
            System.Threading.Thread.Sleep(rescan == 1 ? 500 : 100);
            return Use(s => Networks(s, adapter) == null ? InvalidAdapter : Networks(s, adapter).Count);
        }

        public int GetAvailableNetworkName(int adapter, int network, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(Networks(s, adapter) ?? new List<XmlElement>(), network), "ssid")), ref buffer, InvalidNetwork);
        }

        public int GetAvailableNetworkSignalQuality(int adapter, int network)
        {
            return Use(s => Number(At(Networks(s, adapter) ?? new List<XmlElement>(), network), "signal", InvalidNetwork));
        }

        public int GetAvailableNetworkAuthMode(int adapter, int network)
        {
            return Use(s => Number(At(Networks(s, adapter) ?? new List<XmlElement>(), network), "auth", InvalidNetwork));
        }

        public int GetAvailableNetworkCipherMode(int adapter, int network)
        {
            return Use(s => Number(At(Networks(s, adapter) ?? new List<XmlElement>(), network), "cipher", InvalidNetwork));
        }

        public int GetAvailableNetworkType(int adapter, int network)
        {
            return Use(s => Number(At(Networks(s, adapter) ?? new List<XmlElement>(), network), "type", InvalidNetwork));
        }

        public int IsAvailableNetworkSecure(int adapter, int network)
        {
            return Use(s =>
            {
                XmlElement n = At(Networks(s, adapter) ?? new List<XmlElement>(), network);
                return n == null ? InvalidNetwork : (n.GetAttribute("key").Length > 0 ? 1 : 0);
            });
        }

        /// <summary>The connected network's name; the result is its length, 0 when not connected.</summary>
        public int GetCurrentNetworkName(int adapter, ref string buffer, int length)
        {
            string ssid = Use(s => At(Wireless(s), adapter) == null ? null : Get(Connected(s), "ssid") ?? "");
            return Fill(ssid, ref buffer, InvalidAdapter);
        }

        public int GetAdapterCurrentIPInfo(int adapter, ref string ip, ref string mask, ref string gateway, int length)
        {
            string[] info = Use(s => Connected(s) == null ? null : new[] { Get(Connected(s), "ip"), Get(Connected(s), "mask"), Get(Connected(s), "gateway") });
            if (info == null) return NoCurrentNetwork;
            ip = info[0];
            mask = info[1];
            gateway = info[2];
            return 0;
        }

        /// <summary>Connects with the stored profile of that name, when its key is the network's.</summary>
        public int ConnectToNetwork(int adapter, string ssid)
        {
            return Use(s =>
            {
                List<XmlElement> networks = Networks(s, adapter);
                if (networks == null) return InvalidAdapter;
                XmlElement network = networks.FirstOrDefault(n => n.GetAttribute("ssid") == ssid);
                XmlElement profile = All(s, "PROFILE").FirstOrDefault(p => p.GetAttribute("ssid") == ssid);
                if (network == null) return InvalidNetwork;
                if (profile == null) return ProfileNotFound;
                if (profile.GetAttribute("keymaterial") != network.GetAttribute("key")) return ConnectFailed;
                XmlElement connected = (XmlElement)s.DocumentElement.SelectSingleNode("CONNECTED") ?? (XmlElement)s.DocumentElement.AppendChild(s.CreateElement("CONNECTED"));
                connected.SetAttribute("ssid", ssid);
                return 0;
            }, true);
        }

        public int DisconnectFromNetwork(int adapter)
        {
            return Use(s =>
            {
                XmlNode connected = s.DocumentElement.SelectSingleNode("CONNECTED");
                if (At(Wireless(s), adapter) == null) return InvalidAdapter;
                if (connected == null) return NoCurrentNetwork;
                s.DocumentElement.RemoveChild(connected);
                return 0;
            }, true);
        }

        public int EnumerateProfiles(int adapter)
        {
            return Use(s => Profiles(s, adapter) == null ? InvalidAdapter : Profiles(s, adapter).Count);
        }

        public int GetProfileName(int adapter, int profile, ref string buffer, int length)
        {
            return Fill(Use(s => Get(At(Profiles(s, adapter) ?? new List<XmlElement>(), profile), "name")), ref buffer, InvalidProfile);
        }

        /// <summary>The index of the profile for that network, or the code for no record.</summary>
        public int GetProfileNetworkIndex(int adapter, string ssid)
        {
            return Use(s =>
            {
                List<XmlElement> profiles = Profiles(s, adapter);
                if (profiles == null) return InvalidAdapter;
                int index = profiles.FindIndex(p => p.GetAttribute("ssid") == ssid);
                return index < 0 ? RecordNotFound : index;
            });
        }

        public int DeleteProfile(int adapter, int profile)
        {
            return Use(s =>
            {
                XmlElement p = At(Profiles(s, adapter) ?? new List<XmlElement>(), profile);
                if (p == null) return InvalidProfile;
                s.DocumentElement.RemoveChild(p);
                return 0;
            }, true);
        }

        /// <summary>A temporary profile to fill with options; the result is its handle.</summary>
        public int CreateTmpProfile(int template)
        {
            lock (sync)
            {
                tmpProfiles[nextTmpProfile] = new Dictionary<string, string>();
                return nextTmpProfile++;
            }
        }

        public int SetTmpProfileOption(int profile, string option, string value)
        {
            lock (sync)
            {
                if (!tmpProfiles.ContainsKey(profile)) return InvalidParameter;
                tmpProfiles[profile][Option(option)] = value;
                return 0;
            }
        }

        public int GetTmpProfileOption(int profile, string option, ref string buffer, int length)
        {
            string value = null;
            lock (sync)
            {
                if (tmpProfiles.ContainsKey(profile)) tmpProfiles[profile].TryGetValue(Option(option), out value);
            }
            return Fill(value, ref buffer, OptionNotFound);
        }

        /// <summary>A temporary profile made from a stored one.</summary>
        public int GetTmpProfileFromAdapter(int adapter, int profile)
        {
            Dictionary<string, string> options = Use(s =>
            {
                XmlElement p = At(Profiles(s, adapter) ?? new List<XmlElement>(), profile);
                return p == null ? null : p.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value);
            });
            if (options == null) return InvalidProfile;
            lock (sync)
            {
                tmpProfiles[nextTmpProfile] = options;
                return nextTmpProfile++;
            }
        }

        /// <summary>Stores a temporary profile on the adapter, in place of one of the same name.</summary>
        public int SetTmpProfileToAdapter(int profile, int adapter)
        {
            Dictionary<string, string> options;
            lock (sync)
            {
                if (!tmpProfiles.TryGetValue(profile, out options)) return InvalidParameter;
            }
            return Use(s =>
            {
                List<XmlElement> profiles = Profiles(s, adapter);
                if (profiles == null) return InvalidAdapter;
                XmlElement stored = profiles.FirstOrDefault(p => p.GetAttribute("name") == options["name"]) ?? (XmlElement)s.DocumentElement.AppendChild(s.CreateElement("PROFILE"));
                stored.Attributes.RemoveAll();
                foreach (KeyValuePair<string, string> option in options) stored.SetAttribute(option.Key, option.Value);
                return 0;
            }, true);
        }

        public int FreeTmpProfile(int profile)
        {
            lock (sync)
            {
                return tmpProfiles.Remove(profile) ? 0 : InvalidParameter;
            }
        }

        /// <summary>1 when the firewall is on; its mode is given back too.</summary>
        public int GetWindowsFirewallStatus(out int enableStatus, out int mode)
        {
            enableStatus = Use(s => int.Parse(s.DocumentElement.GetAttribute("firewall")));
            mode = enableStatus;
            return enableStatus;
        }

        public int EnableWindowsFirewall(int profile, int mode)
        {
            return Use(s => { s.DocumentElement.SetAttribute("firewall", "1"); return 0; }, true);
        }

        public int DisableWindowsFirewall()
        {
            return Use(s => { s.DocumentElement.SetAttribute("firewall", "0"); return 0; }, true);
        }

        /// <summary>The system's profiles window; the stand-in has none and records the request.</summary>
        public int OpenProfilesUI(int adapter)
        {
            return WriteLog("OpenProfilesUI(" + adapter + ")");
        }

        public int EnableLog(string file, int level)
        {
            logFile = file;
            return 0;
        }

        public int WriteLog(string entry)
        {
            if (logFile != null) File.AppendAllText(logFile, DateTime.Now.ToString("s") + "\t" + entry + Environment.NewLine);
            return 0;
        }

        public int FreeAllResources()
        {
            return 0;
        }
    }
}
