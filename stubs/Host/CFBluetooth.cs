// Stand-in for the frontend's Bluetooth interface (valleza.Plugins.Bluetooth), which is not here:
// the base classes a Bluetooth plug-in fills in, and the events it raises to the frontend.
using System.IO;

namespace valleza.Plugins.Bluetooth
{
    /// <summary>Result codes; the plug-in's own raw codes lie apart from these.</summary>
    public static class BTError
    {
        public const int NONE = 0;
        public const int GENERIC = -9001;
        public const int BS_NOT_INITIALIZED = -9002;
        public const int INIT_FAILED = -9003;
        public const int INCORRECT_STATE = -9004;
        public const int INVALID_PHONE_NUMBER = -9005;
    }

    /// <summary>A phone's state; later states compare greater.</summary>
    public enum PhoneState
    {
        PHONE_DISABLED,
        Disabled = PHONE_DISABLED,
        PHONE_DISCONNECTED,
        PHONE_CONNECTING,
        PHONE_SERIVCE_NOT_AVAILABLE,
        PHONE_STANDBY,
        PHONE_RINGING,
        PHONE_CALLING,
        PHONE_INCALL
    }

    public enum PhoneEvent
    {
        PHONE_EVENT_STATECHANGE,
        PHONE_EVENT_ERROR,
        PHONE_EVENT_SIGNAL,
        PHONE_EVENT_BATTERY,
        PHONE_EVENT_AUDIO,
        PHONE_EVENT_RING,
        PHONE_EVENT_PHONENUMBER,
        PHONE_EVENT_CALLWAITING,
        PHONE_EVENT_PINREQUEST,
        PHONE_EVENT_PAIRCOMPLETE,
        PHONE_EVENT_DEVICEFOUND,
        PHONE_EVENT_SEARCHCOMPLETE,
        HF_INIT_COMPLETE,
        HF_CONNSTATE_IND
    }

    public class PhoneEventInfo
    {
        public PhoneEvent hf_event;
        public PhoneState hf_state;
        public ulong int_data;
        public ulong int_exdata;
        public string str_data;
        public string str_exdata;
    }

    public enum A2DPState
    {
        Idle,
        Connected,
        Streaming,
        STREAMING_STOP
    }

    public enum A2DPEvent
    {
        A2DP_STATECHANGE,
        Connect,
        AVRCP,
        Button,
        Device,
        SearchDone,
        Pair
    }

    public class A2DPEventInfo
    {
        public A2DPEvent a2dp_event;
        public A2DPState a2dp_state;
        public ulong int_data;
        public ulong int_exdata;
        public string str_data;
        public string str_exdata;
    }

    public enum CallListType
    {
        ALL,
        Combined = ALL,
        INCOMING,
        IncomingCalls = INCOMING,
        OUTGOING,
        OutgoingCalls = OUTGOING,
        MISSED,
        MissedCalls = MISSED
    }

    public enum Profile
    {
        PROFILE_HF,
        ATRAC = PROFILE_HF,
        A2DP
    }

    /// <summary>A paired device.</summary>
    public class DeviceInfo
    {
        public ulong Handle;
        public string BdAddr;
        public string Name;
    }

    public class InitParams
    {
        public string DevName;
        public bool DiscoverableAndPairable;
        public string ActivationKey;
        public string InitKey;
    }

    public static class ContactParams
    {
        public const int MIN_PHONE_NUMBER_LEN = 3;
        public const int MAX_PHONE_NUMBER_LEN = 32;
    }

    public static class PIMHelper
    {
        /// <summary>The frontend's contacts and call lists: PIM under CFTools.AppDataPath, with its Calls folder.</summary>
        public static string DataFolder
        {
            get
            {
                string folder = Path.Combine(CFTools.AppDataPath, "PIM");
                Directory.CreateDirectory(Path.Combine(folder, "Calls"));
                return folder;
            }
        }
    }

    public delegate void PhoneEventHandler(PhoneEventInfo info);
    public delegate void A2DPEventHandler(A2DPEventInfo info);
    public delegate void PIMEventHandler(string folder);
    public delegate void CallListEventHandler(CallListType type);

    public abstract class CFBluetoothGenAccess
    {
        public abstract int SetLocalDevName(string strDevName);
        public abstract int SetConnectability(bool pairable, bool discoverable);
        public abstract string GetLocalDevAddress();
        public abstract string GetLocalDevName();
        public abstract void Dispose();
    }

    public abstract class CFBluetoothPhone
    {
        public abstract PhoneState State { get; }
        public abstract bool InBandRingTone { get; }
        public abstract DeviceInfo[] GetPhones();
        public abstract DeviceInfo GetDefaultPhone();
        public abstract int Connect(bool poll);
        public abstract void CancelPollConnect();
        public abstract int Disconnect(bool synchronous);
        public abstract int Dial(string strPhoneNumber);
        public abstract int TransmitDTMF(byte DTMFCode);
        public abstract int TransferAudio();
        public abstract int Pair(ulong hDevHdl);
        public abstract int Search(bool cancel);
        public abstract int GetPhonebook();
        public abstract int GetCallList(CallListType type);
        public abstract int SetDefaultPhone(ulong hDevHdl);
        public abstract int DeletePhone(ulong hDevHdl);
        public abstract void AtPollSignalBattery(bool on);
        public abstract void Dispose();
    }

    public abstract class CFStreamingAudio
    {
        public abstract int Disconnect();
        public abstract int Search(bool cancel);
        public abstract int Pair(ulong hDevHdl);
        public abstract int SetDefaultSource(ulong hDevHdl);
        public abstract int DeleteSource(ulong hDevHdl);
        public abstract DeviceInfo[] GetSources();
        public abstract void Dispose();
    }

    /// <summary>The frontend's Bluetooth: the plug-in's parts, and the events it raises.</summary>
    public abstract class CFBluetooth
    {
        public static PhoneEventHandler PhoneEvent;
        public static A2DPEventHandler A2DPEvent;
        public static PIMEventHandler PIMEvent;
        public static CallListEventHandler CallListEvent;

        public CFBluetoothPhone Phone { get; set; }
        public CFStreamingAudio StreamingAudio { get; set; }
        public CFBluetoothGenAccess General { get; set; }
        public ICFInterfaceSetup ICFSetup { get; set; }

        /// <summary>The Bluetooth folder under CFTools.AppDataPath.</summary>
        public static string DataFolder
        {
            get { return Path.Combine(CFTools.AppDataPath, "Bluetooth"); }
        }

        public static void WriteLog(string text)
        {
            CFTools.writeLog("BLUETOOTH", text);
        }

        public abstract int Initialize(InitParams BtInitParams);
        public abstract int Close();
        public abstract int ResetChip();
        public abstract int IssueProfileStatus();
        public abstract int SetRecordDevice(string devicename);
        public abstract bool IsInstalled { get; }
        public abstract bool IsInitialized { get; }
    }
}
