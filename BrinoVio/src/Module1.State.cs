/*
 * Holds the stack state that other code shares: flags, handles, registration and connection-event
 * codes, and cdecl delegate types that match the stack's function pointers. Any delegate handed to
 * the stack goes through ForStack. ForStack stores the delegate in a list before taking its
 * address, so the garbage collector cannot reclaim a function the stack may still call.
 * RegisterCallback and PullPhonebook both hand delegates over this way. PullPhonebook connects to
 * the phone's phone book service, gives the stack file routines and pulls one object into a file
 * under the resource folder. It then disconnects.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // Stack and profile state shared by the module's parts.
    internal static bool bStackReset;
    internal static bool bPortServInited;
    internal static bool bStatusCBIsInitialized;
    internal static bool bRegUIEvCBFlag;
    internal static bool bRegisterStateUICBForThirdPartyFlag;
    internal static bool bInquiryInProgress;
    internal static bool bPairInProgress;
    internal static bool bOrigPairInProgress;
    internal static bool bStopDiscoveryEvent;
    internal static uint guInquiryClass;
    internal static int iPagedrn;
    internal static uint g_a2dp_hdl;
    internal static uint g_avrcp_hdl;
    internal static uint g_remote_a2dp_addr;
    internal static unsafe byte* a2dp_sink_service_name;
    internal static unsafe sbyte* g_res_dir_path;

    /// <summary>The event set when a remote device's authorisation request is answered.</summary>
    internal static unsafe void* g_auth_event;

    /// <summary>The size of the file being received, and how much of it has come.</summary>
    internal static uint g_file_size;
    internal static uint g_file_received;

    // The events for which the module hands a function to the stack (the type of a registration).
    internal const ushort CB_INQUIRY_RESULT = 1;
    internal const ushort CB_INQUIRY_COMPLETE = 2;
    internal const ushort CB_PIN_CODE_REQUEST = 3;
    internal const ushort CB_LINK_KEY_NOTIFY = 4;
    internal const ushort CB_AUTH_FAIL = 5;
    internal const ushort CB_AUTHORIZATION = 6;
    internal const ushort CB_CONNECTION_EVENT = 7;
    internal const ushort CB_AVRCP_EVENT = 8;
    internal const ushort CB_AVRCP_PASSTHROUGH = 9;

    // The connection events the stack reports to a service class's callback.
    internal const ushort CONN_IND = 1;
    /// <summary>
    /// A hands-free link's callback treats the indication and confirmation codes the same: 1 or 7
    /// opens the link, 2 or 8 closes it.
    /// </summary>
    internal const ushort DISC_IND = 2;
    internal const ushort CONN_CFM = 7;
    internal const ushort DISC_CFM = 8;

    /// <summary>
    /// Each delegate type is marked cdecl, so the function pointers made from them follow the
    /// stack's calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DeviceHandler(uint dev_hdl);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void InquiryCompleteHandler();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate byte PinHandler(uint dev_hdl);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void LinkKeyHandler(uint dev_hdl, byte* link_key);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate uint AuthorizationHandler(AuthorizationRequest* stru);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void ConnectionHandler(uint conn_hdl, ushort evt, ConnectionProperty* prop);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void AvrcpHandler(ushort evt, byte* param);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void PassthroughHandler(byte op_id, byte state_flag);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StatusHandler(ushort status);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void HfHandler(uint hdl, ushort msgid, byte* pArg, uint dwArg);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate byte ObexFileHandler(ObexFileInfo* pFileInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void ObexStatusHandler(byte first, byte last, byte* filename, uint filesize, uint cursize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate nuint FileOpenHandler(sbyte* name, sbyte* mode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FileCloseHandler(nuint file_hdl);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate uint FileBytesHandler(nuint file_hdl, byte* buf, uint len);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint FileSizeHandler(nuint file_hdl);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FileSeekHandler(nuint file_hdl, uint offset);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int DirectoryHandler(sbyte* path);

    /// <summary>Every function handed to the stack, kept alive for as long as the stack may call it.</summary>
    private static readonly System.Collections.Generic.List<Delegate> handedToStack = new System.Collections.Generic.List<Delegate>();

    /// <summary>The address of a function for the stack to call.</summary>
    internal static nint ForStack(Delegate handler)
    {
        // The lock lets several threads register at once. The list only grows, so each delegate
        // stays reachable for the life of the process.
        lock (handedToStack) handedToStack.Add(handler);
        // The pointer stays valid only while the delegate is reachable, which the list ensures.
        return Marshal.GetFunctionPointerForDelegate(handler);
    }

    /// <summary>Hands the stack the function it calls for one kind of event.</summary>
    internal static unsafe int RegisterCallback(ushort type, Delegate handler)
    {
        CallbackRegistration registration = new CallbackRegistration();
        registration.type = type;
        registration.func = ForStack(handler);
        // The registration lives on the stack, and only its address is passed. The stack's return
        // code comes back unchanged.
        return Btsdk_RegisterCallback4ThirdParty(&registration);
    }

    internal static bool IsRadioOff
    {
        // A zero from the readiness call means that the radio is off.
        get { return Btsdk_IsBluetoothReady() == 0; }
    }

    internal static bool IsStackMissing
    {
        get { return Btsdk_IsServerConnected() == 0; }
    }

    internal static unsafe nuint OpenFileHandle(sbyte* name, sbyte* mode)
    {
        // The C runtime FILE pointer becomes an opaque handle that the file delegates pass back to
        // the other routines.
        return (nuint)fopen(name, mode);
    }

    /// <summary>
    /// Pulls a phone book object from the phone into the PIM data folder: 49 the phone book
    /// (pb.vcf), 50 the combined call history, 51 incoming, 52 outgoing and 55 missed calls (into
    /// Calls). Connects to the phone's phone book service for the pull and disconnects after.
    /// </summary>
    internal static unsafe int PullPhonebook(uint dev_hdl, byte code)
    {
        uint conn_hdl = 0;
        int result = global::valleza.Plugins.Bluetooth.BTError.GENERIC;
        try
        {
            string name;
            // The code byte is read as a character. For example, 49 becomes '1' and selects
            // pb.vcf, and 55 becomes '7' and selects Calls/mch.vcf. Any other code, such as 53,
            // returns GENERIC before anything connects.
            switch ((char)code)
            {
                case '1': name = "pb.vcf"; break;
                case '2': name = "Calls/cch.vcf"; break;
                case '3': name = "Calls/ich.vcf"; break;
                case '4': name = "Calls/och.vcf"; break;
                case '7': name = "Calls/mch.vcf"; break;
                default: return result;
            }
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("PBAP:  PullPhonebook(): " + name);
            // If the connection fails, its code is returned at once, and the later disconnect is
            // not reached.
            result = global::Connection.ConnectionManager.ConnectDevice(dev_hdl, 0x112F, &conn_hdl);
            if (result != 0)
            {
                return result;
            }
            PbapFileRoutines routines = new PbapFileRoutines();
            // Each pull hands over ten new delegates, and every one of them stays in
            // handedToStack.
            routines.open = ForStack(new FileOpenHandler(OpenFileHandle));
            routines.close = ForStack(new FileCloseHandler(CloseFileHandle));
            routines.read = ForStack(new FileBytesHandler(ReadFileBytes));
            routines.write = ForStack(new FileBytesHandler(WriteFileBytes));
            routines.get_size = ForStack(new FileSizeHandler(GetFileSize));
            routines.seek = ForStack(new FileSeekHandler(SeekFile));
            routines.create_dir = ForStack(new DirectoryHandler(CreateDirectoryIfMissing));
            routines.set_cur_dir = ForStack(new DirectoryHandler(SetCurrentDirectory));
            routines.find_close = ForStack(new FileCloseHandler(CloseFindHandle));
            routines.progress = ForStack(new ObexStatusHandler(UpdateFileProgress));
            Btsdk_PBAPRegisterFileIORoutines(conn_hdl, &routines);
            PhonebookPullParameters request = new PhonebookPullParameters();
            // A max_count of 0xFFFF (65535) asks for as many entries as possible. The other fields
            // stay zero from the new struct.
            request.max_count = 0xFFFF;
            // The file path is the resource folder, which must already be set, joined with the
            // object's name, such as Calls/ich.vcf.
            sbyte* path = global::App.Bluetooth.Interop.BluetoothNative.AllocAnsiString(System.IO.Path.Combine(new string(g_res_dir_path), name));
            // The pull's return code replaces the connection's code as the result.
            result = Btsdk_PBAPPullPhoneBook(conn_hdl, (byte*)path, &request, 0);
            global::App.Bluetooth.Interop.BluetoothNative.FreeAnsiString(path);
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("PBAP:  PullPhonebook(): rc = " + result);
        }
        catch (Exception ex)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(ex.Message, ex.StackTrace);
        }
        // A connection that was opened is closed even when the pull threw an exception.
        if (conn_hdl != 0)
        {
            global::Connection.ConnectionManager.Disconnect(conn_hdl);
        }
        return result;
    }
}
