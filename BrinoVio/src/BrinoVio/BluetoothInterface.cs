/*
 * Wraps the Bluetooth stack behind the CFBluetooth base class. Initialize checks the caller's init
 * key against one it assembles itself, then brings up StackManager and creates the phone, audio,
 * setup and general objects. After that it starts a thread that reports the initial profile
 * status. Close disposes those objects, shuts the stack down and clears the static event handlers.
 * ResetChip stops and restarts the native stack and reapplies the name and discoverability that
 * Initialize saved. A mutex guards the state flags so that overlapping Initialize and Close calls
 * return early instead of repeating work. Close and ResetChip rely on m_Mutex, m_RestartInfo and
 * Phone, which exist only after Initialize has run.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Security.Permissions;
namespace BrinoVio
{
    using valleza.Plugins.Bluetooth;

    using Stack;
    using Gap;
    using KeyParts;
    using Constants;
    using Profiles;
    using App.Bluetooth.Interop;

    public class BluetoothInterface : valleza.Plugins.Bluetooth.CFBluetooth
    {
        private bool m_isInitialized;
        /// <summary>
        /// Set while Initialize runs, so a second caller gets BTError.NONE without doing any work;
        /// every failure path in Initialize clears it again.
        /// </summary>
        private bool m_isInitializing;
        /// <summary>
        /// Set during Close teardown, so a nested or concurrent Close returns at once; Initialize
        /// also clears it when it starts.
        /// </summary>
        private bool m_ShuttingDown;
        /// <summary>
        /// Set for the whole of ResetChip, so Initialize and Close return BTError.NONE without
        /// acting while the chip is being restarted.
        /// </summary>
        private bool m_ResettingChip;
        /// <summary>
        /// Created on the first Initialize call and never replaced afterwards; Close and ResetChip
        /// wait on it without a null check.
        /// </summary>
        private System.Threading.Mutex m_Mutex;
        /// <summary>
        /// Holds the device name, the discoverable flag and the activation key from the last
        /// Initialize; ResetChip reads them to restore local settings. The init key is not kept.
        /// </summary>
        private valleza.Plugins.Bluetooth.InitParams m_RestartInfo;

        /// <summary>
        /// The Personal special folder followed by the Bluetooth\Inbox subpath.
        /// </summary>
        internal static string InboxFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\Bluetooth\\Inbox";

        public BluetoothInterface()
        {
        }

        /// <summary>
        /// string.Copy throws on a null name or key; the catch logs the error and turns it into
        /// INIT_FAILED. The parameters always ask for a discoverable, pairable device with an empty
        /// activation key.
        /// </summary>
        internal int StartStack(string initKey, string deviceName)
        {
            valleza.Plugins.Bluetooth.InitParams initParams = null;
            try
            {
                initParams = new valleza.Plugins.Bluetooth.InitParams();
                initParams.DevName = string.Copy(deviceName);
                initParams.DiscoverableAndPairable = true;
                initParams.ActivationKey = "";
                initParams.InitKey = string.Copy(initKey);
                return Initialize(initParams);
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return valleza.Plugins.Bluetooth.BTError.INIT_FAILED;
        }

        /// <summary>
        /// Same as StartStack, with a fixed device name.
        /// </summary>
        internal int StartStackDefault(string initKey)
        {
            return StartStack(initKey, "Valleza");
        }

        /// <summary>
        /// Return codes are BTError.NONE on success or when work is already under way, -1024 for a
        /// key mismatch, StackManager's own nonzero result, -111 if StackManager.Initialize throws,
        /// and -222 for any other exception.
        /// </summary>
        public override int Initialize(valleza.Plugins.Bluetooth.InitParams BtInitParams)
        {
            string initKey = null;
            System.IO.DirectoryInfo dataDirectory = null;
            System.Threading.Thread statusThread = null;
            int result = valleza.Plugins.Bluetooth.BTError.INIT_FAILED;
            try
            {
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Initialize()");
                if (m_Mutex == null)
                {
                    m_Mutex = new System.Threading.Mutex();
                }
                // The flags are checked and m_isInitializing is set within one hold of the lock,
                // so only one of several concurrent callers goes on.
                m_Mutex.WaitOne();
                m_ShuttingDown = false;
                if (m_isInitializing || m_isInitialized)
                {
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Initialize(): Initializing||BluetoothInitialized = true");
                    m_Mutex.ReleaseMutex();
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                if (m_ResettingChip)
                {
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Initialize(): ResettingChip = true");
                    m_Mutex.ReleaseMutex();
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                m_isInitializing = true;
                // The lock is released before the slow work below so other callers are not
                // blocked. As a result, every early return after this point has to reset
                // m_isInitializing, or all later calls would return NONE without initializing.
                m_Mutex.ReleaseMutex();
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Initialize(): Running Init");
                // A null DevName or ActivationKey makes string.Copy throw here; the outer catch
                // then returns -222.
                m_RestartInfo = new valleza.Plugins.Bluetooth.InitParams();
                m_RestartInfo.DevName = string.Copy(BtInitParams.DevName);
                m_RestartInfo.DiscoverableAndPairable = BtInitParams.DiscoverableAndPairable;
                m_RestartInfo.ActivationKey = string.Copy(BtInitParams.ActivationKey);
                // Only when the data folder is first created, a bluetooth.xml found in its parent
                // folder is moved into it.
                if (!System.IO.Directory.Exists(valleza.Plugins.Bluetooth.CFBluetooth.DataFolder))
                {
                    dataDirectory = new System.IO.DirectoryInfo(valleza.Plugins.Bluetooth.CFBluetooth.DataFolder);
                    dataDirectory.Create();
                    if (System.IO.File.Exists(valleza.Plugins.Bluetooth.CFBluetooth.DataFolder + "\\..\\bluetooth.xml"))
                    {
                        System.IO.File.Move(valleza.Plugins.Bluetooth.CFBluetooth.DataFolder + "\\..\\bluetooth.xml", valleza.Plugins.Bluetooth.CFBluetooth.DataFolder + "\\bluetooth.xml");
                    }
                }
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  Initialize(): Start Initialization - Caller: " + System.Threading.Thread.CurrentThread.Name);
                // The key is checked only while StackManager.IsActive is false. Once a match sets
                // it, later Initialize calls skip the check.
                if (!StackManager.IsActive)
                {
                    // The expected key is five parts joined by "-", in this order:
                    // KeyPartOne.Value, ModelCode.Code, ProfileInfo.Code,
                    // Configuration.DeviceSettings.Code and DeviceSettings.DefaultCode.
                    initKey = "";
                    initKey = initKey + new KeyPartOne().Value + "-";
                    initKey = initKey + new ModelCode().Code + "-";
                    initKey = initKey + new ProfileInfo().Code + "-";
                    initKey = initKey + new Configuration.DeviceSettings().Code + "-";
                    initKey = initKey + new global::DeviceSettings().DefaultCode;
                    if (string.Compare(BtInitParams.InitKey, initKey) != 0)
                    {
                        m_Mutex.WaitOne();
                        m_isInitializing = false;
                        m_Mutex.ReleaseMutex();
                        valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  Initialize():  Init Error");
                        return -1024;
                    }
                    StackManager.IsActive = true;
                }
                // StackManager.Initialize is skipped if the stack is already initialized, for
                // example after an earlier Close that did not reset it.
                if (!StackManager.IsInitialized)
                {
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  Initialize():  Initializing Core Bluetooth");
                    try
                    {
                        result = StackManager.Initialize(this, BtInitParams);
                        if (result != 0)
                        {
                            m_Mutex.WaitOne();
                            m_isInitializing = false;
                            m_Mutex.ReleaseMutex();
                            return result;
                        }
                    }
                    catch (System.Exception initException)
                    {
                        valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  BTPRIV::Init Exception: " + initException.Message);
                        m_Mutex.WaitOne();
                        m_isInitializing = false;
                        m_Mutex.ReleaseMutex();
                        return -111;
                    }
                }
                // Each object is created only when its reference is null, so an object left over
                // from an earlier run is reused; Close sets them all to null so the next
                // Initialize builds new ones. ObexSession.Initialize, by contrast, runs on every
                // successful pass.
                if (General == null)
                {
                    General = new GAPI();
                }
                if (ICFSetup == null)
                {
                    ICFSetup = new BTSetup(this);
                }
                if (Phone == null)
                {
                    Phone = new HandsfreeBluetoothPhone(this);
                }
                if (StreamingAudio == null)
                {
                    StreamingAudio = new AudioStreaming(this);
                }
                Obex.ObexSession.Initialize(this);
                result = valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
                m_Mutex.WaitOne();
                m_isInitializing = false;
                m_Mutex.ReleaseMutex();
                return -222;
            }
            try
            {
                // The two flags are switched together under the lock, so no caller sees the object
                // as both initializing and initialized.
                m_Mutex.WaitOne();
                m_isInitialized = true;
                m_isInitializing = false;
                m_Mutex.ReleaseMutex();
                // Status is reported on a separate thread so that Initialize returns without
                // waiting on event handlers. A failure to start that thread is only logged, and
                // NONE is still returned.
                statusThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ReportProfileStatus));
                statusThread.Start();
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Returns BTError.NONE on every path, including exceptions, which are logged.
        /// </summary>
        public override int Close()
        {
            try
            {
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  Close():  Shutting down Bluetooth");
                m_Mutex.WaitOne();
                if (m_ResettingChip)
                {
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Destroy(): ResettingChip = true");
                    m_Mutex.ReleaseMutex();
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                if (m_ShuttingDown)
                {
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Destroy(): ShuttingDown = true");
                    m_Mutex.ReleaseMutex();
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                // m_isInitialized is cleared before teardown starts, so IsInitialized already
                // reads false while the objects are being disposed.
                m_ShuttingDown = true;
                m_isInitialized = false;
                m_Mutex.ReleaseMutex();
                // Phone, StreamingAudio, General and ICFSetup are disposed in that order, each
                // only if it implements IDisposable. The stack itself is shut down after them.
                System.IDisposable setupDisposable, generalDisposable, audioDisposable, phoneDisposable;
                if (Phone != null)
                {
                    phoneDisposable = Phone as System.IDisposable;
                    if (phoneDisposable != null)
                    {
                        phoneDisposable.Dispose();
                    }
                }
                if (StreamingAudio != null)
                {
                    audioDisposable = StreamingAudio as System.IDisposable;
                    if (audioDisposable != null)
                    {
                        audioDisposable.Dispose();
                    }
                }
                if (General != null)
                {
                    generalDisposable = General as System.IDisposable;
                    if (generalDisposable != null)
                    {
                        generalDisposable.Dispose();
                    }
                }
                if (ICFSetup != null)
                {
                    setupDisposable = ICFSetup as System.IDisposable;
                    if (setupDisposable != null)
                    {
                        setupDisposable.Dispose();
                    }
                }
                StackManager.Shutdown(false);
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: Destroy(): Stack Shutdown Successfully");
                // The static PhoneEvent and PIMEvent handlers are cleared as well, so listeners
                // must register again after the next Initialize.
                Phone = null;
                StreamingAudio = null;
                General = null;
                ICFSetup = null;
                valleza.Plugins.Bluetooth.CFBluetooth.PhoneEvent = null;
                valleza.Plugins.Bluetooth.CFBluetooth.PIMEvent = null;
                m_ShuttingDown = false;
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return valleza.Plugins.Bluetooth.BTError.NONE;
        }

        public override int ResetChip()
        {
            valleza.Plugins.Bluetooth.PhoneEventInfo eventInfo = null;
            int retries;
            // Stays BTError.GENERIC if an exception occurs before the first native call; otherwise
            // the StartBluetooth result is returned.
            int result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                // Phone and the static PhoneEvent handler must both be set. If either is null, the
                // call below throws, the exception is logged and GENERIC is returned.
                m_ResettingChip = true;
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: ResetChip(): Starting Reset");
                eventInfo = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                eventInfo.hf_event = valleza.Plugins.Bluetooth.PhoneEvent.HF_INIT_COMPLETE;
                eventInfo.hf_state = Phone.State;
                // HF_INIT_COMPLETE is sent with int_data 1 before the stop and again with 0 once
                // the restart is done.
                eventInfo.int_data = 1UL;
                valleza.Plugins.Bluetooth.CFBluetooth.PhoneEvent(eventInfo);
                m_Mutex.WaitOne();
                m_isInitialized = false;
                m_Mutex.ReleaseMutex();
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  ResetChip(): Btsdk_StopBluetooth()");
                result = Module1.Btsdk_StopBluetooth();
                // Each phase waits 750 ms and then polls every 250 ms, at most 20 times, for the
                // ready state to change. That is at most 750 + 20 × 250 = 5750 ms per phase. A
                // timeout is not treated as an error, and the reset carries on.
                System.Threading.Thread.Sleep(750);
                retries = 0;
                while (Module1.Btsdk_IsBluetoothReady() != 0 && retries++ < 20)
                {
                    System.Threading.Thread.Sleep(250);
                }
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  ResetChip(): Btsdk_StartBluetooth()");
                // This overwrites the StopBluetooth result, so only the start result is returned.
                result = Module1.Btsdk_StartBluetooth();
                System.Threading.Thread.Sleep(750);
                retries = 0;
                while (Module1.Btsdk_IsBluetoothReady() == 0 && retries++ < 20)
                {
                    System.Threading.Thread.Sleep(250);
                }
                // The saved name is reapplied only if it is non-empty. The saved flag then sets
                // both discoverable and pairable.
                if (m_RestartInfo.DevName != null && string.Compare(m_RestartInfo.DevName, "") != 0)
                {
                    GapService.SetLocalDeviceName(m_RestartInfo.DevName);
                }
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  ResetChip(): Local BDADDR: " + BluetoothNative.FormatAddress(GapService.GetLocalBdAddr()));
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT:  ResetChip(): Local Name: " + m_RestartInfo.DevName);
                GapService.ApplyLocalSettings();
                GapService.SetDiscoverable(m_RestartInfo.DiscoverableAndPairable, m_RestartInfo.DiscoverableAndPairable);
                eventInfo.hf_event = valleza.Plugins.Bluetooth.PhoneEvent.HF_INIT_COMPLETE;
                eventInfo.hf_state = Phone.State;
                eventInfo.int_data = 0UL;
                valleza.Plugins.Bluetooth.CFBluetooth.PhoneEvent(eventInfo);
                m_Mutex.WaitOne();
                m_isInitialized = true;
                m_Mutex.ReleaseMutex();
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: ResetChip(): Done");
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            // Outside the try block, so a reset that throws still clears the flag and Initialize
            // and Close work again.
            m_ResettingChip = false;
            return result;
        }

        /// <summary>
        /// Reports status synchronously on the caller's thread. It returns BTError.GENERIC whether
        /// or not reporting succeeds, because result is never reassigned.
        /// </summary>
        public override int IssueProfileStatus()
        {
            int result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: IssueProfileStatus()");
                ReportProfileStatus();
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// An empty name is treated like null and passed as a null pointer with length 0. Names
        /// longer than 31 characters are cut to their first 31; for example, a 40-character name
        /// keeps only its first 31 characters.
        /// </summary>
        public override unsafe int SetRecordDevice(string devicename)
        {
            sbyte* nameBuffer;
            int result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            string resultText;
            int nameLength;
            try
            {
                nameBuffer = null;
                nameLength = 0;
                if (string.Compare(devicename, "") == 0)
                {
                    devicename = null;
                }
                if (devicename != null)
                {
                    if (devicename.Length > 31)
                    {
                        devicename = devicename.Substring(0, 31);
                    }
                    valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: SetRecordDevice(): " + devicename.Trim());
                    // The name is converted to an ANSI buffer, and its length is measured with
                    // strlen on that buffer. The buffer is freed right after the native call
                    // returns.
                    nameBuffer = BluetoothNative.AllocAnsiString(devicename);
                    if (nameBuffer != null)
                    {
                        nameLength = (int)Module1.strlen(nameBuffer);
                    }
                }
                result = Module1.Btsdk_HFAP_SetWaveInDevice((byte*)nameBuffer, (uint)nameLength);
                if (nameBuffer != null)
                {
                    BluetoothNative.FreeAnsiString(nameBuffer);
                }
                // The log shows TRUE only when the native call returns exactly 1; the raw code is
                // what the method returns.
                if (result == 1)
                {
                    resultText = "TRUE";
                }
                else
                {
                    resultText = "FALSE";
                }
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: SetRecordDevice(): rc = " + resultText);
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// True when BsSDK.dll is present in the system folder. The U1 attribute marshals the bool
        /// as a single byte.
        /// </summary>
        public override bool IsInstalled
        {
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
            get
            {
                bool installed = System.IO.File.Exists(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\BsSDK.dll");
                return installed;
            }
        }

        /// <summary>
        /// Reads the flag that Initialize sets on success and that Close and the first half of
        /// ResetChip clear.
        /// </summary>
        public override bool IsInitialized
        {
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
            get
            {
                bool initialized = m_isInitialized;
                return initialized;
            }
        }

        /// <summary>
        /// Runs on the thread started by Initialize or directly from IssueProfileStatus. The phone
        /// event carries the current Phone.State and is sent only if a handler is set. The audio
        /// event always reports STREAMING_STOP while StreamingAudio exists.
        /// </summary>
        private void ReportProfileStatus()
        {
            valleza.Plugins.Bluetooth.A2DPEventInfo audioEvent = null;
            valleza.Plugins.Bluetooth.PhoneEventInfo phoneEvent = null;
            try
            {
                if (Phone != null)
                {
                    phoneEvent = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                    phoneEvent.hf_event = valleza.Plugins.Bluetooth.PhoneEvent.HF_CONNSTATE_IND;
                    phoneEvent.hf_state = Phone.State;
                    if (valleza.Plugins.Bluetooth.CFBluetooth.PhoneEvent != null)
                    {
                        valleza.Plugins.Bluetooth.CFBluetooth.PhoneEvent(phoneEvent);
                    }
                }
                if (StreamingAudio != null)
                {
                    audioEvent = new valleza.Plugins.Bluetooth.A2DPEventInfo();
                    audioEvent.a2dp_event = valleza.Plugins.Bluetooth.A2DPEvent.A2DP_STATECHANGE;
                    audioEvent.a2dp_state = valleza.Plugins.Bluetooth.A2DPState.STREAMING_STOP;
                    if (valleza.Plugins.Bluetooth.CFBluetooth.A2DPEvent != null)
                    {
                        valleza.Plugins.Bluetooth.CFBluetooth.A2DPEvent(audioEvent);
                    }
                }
            }
            catch (System.Exception ex)
            {
                BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
            }
        }
    }
}
