/*
 * Declares native entry points into a Bluetooth SDK library (BsSDK.dll), the C runtime (msvcrt)
 * and kernel32, and supplies managed methods for pairing, authorization, OBEX and file-I/O events.
 * The event handlers log their entry, act, and catch exceptions into
 * BluetoothNative.WriteErrorLog, so a failure becomes a status byte or code instead of leaving the
 * method. The A2DP and handsfree forwarders are the exception: they have no try/catch.
 * OnPinCodeRequest sets the shared pairing state in bPairInProgress, bOrigPairInProgress and
 * GapService.PairHandle, and OnLinkKeyNotify or OnAuthFail clears it. The file helpers treat an
 * nuint as a C FILE pointer and do nothing with a zero handle, while UpdateFileProgress keeps
 * transfer counters in g_file_size and g_file_received.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Win32 Sleep suspends the calling thread for p0 milliseconds. On every import here,
    /// SetLastError = true lets Marshal.GetLastWin32Error read the error code after the call.
    /// SuppressUnmanagedCodeSecurity skips the per-call code access security check on .NET
    /// Framework.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    /// <summary>
    /// This is bound to an export named "new" in msvcrt. The @ prefix is needed only because new is
    /// a C# keyword.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "new", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint p0);

    /// <summary>
    /// The BsSDK imports all use Cdecl, so the caller removes the arguments from the stack. The
    /// kernel32 imports use StdCall, where the callee does that.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_IsSDKInitialized", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte Btsdk_IsSDKInitialized();

    /// <summary>
    /// The struct is passed by pointer, so it must be on the stack or pinned with fixed for the
    /// whole call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_AVRCP_PassThroughReq", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_AVRCP_PassThroughReq(AvrcpPassThroughRequest* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterA2DPSNKService", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_RegisterA2DPSNKService(ushort p0, byte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetPairedDevices", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_GetPairedDevices(uint* p0, uint p1);

    /// <summary>
    /// C strcpy copies p1, including its terminating null, into p0 and returns p0. p0 must hold
    /// strlen(p1) + 1 bytes, and the two buffers must not overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "strcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcpy(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_DeleteRemoteDeviceByHandle", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_DeleteRemoteDeviceByHandle(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_UnregisterA2DPSNKService", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_UnregisterA2DPSNKService();

    /// <summary>
    /// This counts the bytes before the first null. OnPinCodeRequest uses it to size the PIN reply,
    /// so the reply length leaves out the terminator.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint strlen(sbyte* p0);

    /// <summary>
    /// Returns null when the allocation fails. The block is outside the garbage collector and must
    /// be released with free.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint p0);

    /// <summary>
    /// Following the C standard, passing null to free does nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_ConnectEx", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_ConnectEx(uint p0, ushort p1, uint p2, uint* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_Disconnect", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_Disconnect(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_IsBluetoothReady", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte Btsdk_IsBluetoothReady();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_UnPairDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_UnPairDevice(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetRemoteDeviceClass", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetRemoteDeviceClass(uint p0, uint* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_StartBluetooth", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_StartBluetooth();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_SetWaveOutDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe byte Btsdk_HFAP_SetWaveOutDevice(byte* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_StopBluetooth", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_StopBluetooth();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_SetWaveInDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe byte Btsdk_HFAP_SetWaveInDevice(byte* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_ActivateEx", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_ActivateEx(sbyte* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_Done", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_Done();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_SetStatusInfoFlag", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_SetStatusInfoFlag(ushort p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_IsServerConnected", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte Btsdk_IsServerConnected();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_IsBluetoothHardwareExisted", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte Btsdk_IsBluetoothHardwareExisted();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetLocalLMPInfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetLocalLMPInfo(LocalLmpInfo* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_Init", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_Init();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_EndEnumConnection", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_EndEnumConnection(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_StartEnumConnection", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_StartEnumConnection();

    /// <summary>
    /// Fills p2 bytes at p0 with the low byte of p1 and returns p0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* p0, int p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetRemoteDeviceAddress", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetRemoteDeviceAddress(uint p0, byte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterCallback4ThirdParty", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_RegisterCallback4ThirdParty(CallbackRegistration* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_EnumConnection", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_EnumConnection(uint p0, ConnectionProperty* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetRemoteDeviceName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetRemoteDeviceName(uint p0, byte* p1, ushort* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_IsDevicePaired", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_IsDevicePaired(uint p0, byte* p1);

    /// <summary>
    /// Returns nonzero on success. It closes kernel object handles such as events from
    /// CreateEventA.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_StopDeviceDiscovery", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_StopDeviceDiscovery();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_SetDiscoveryMode", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_SetDiscoveryMode(ushort p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_SetLocalName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_SetLocalName(byte* p0, ushort p1);

    /// <summary>
    /// HandleThirdPartyAuth passes the device handle, the service handle and 1 or 0 as the third
    /// argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_AuthorizationResponse", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_AuthorizationResponse(uint p0, uint p1, ushort p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetLocalDeviceAddress", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetLocalDeviceAddress(byte* p0);

    /// <summary>
    /// The parameters are: p0, the security attributes (null for defaults); p1, the manual-reset
    /// flag; p2, the initial signaled state; and p3, an optional ANSI name. Returns null on
    /// failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "CreateEventA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateEventA(SecurityAttributes* p0, int p1, int p2, sbyte* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_StartDeviceDiscovery", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_StartDeviceDiscovery(uint p0, ushort p1, ushort p2);

    /// <summary>
    /// Puts the event into the signaled state, which releases threads blocked in
    /// WaitForSingleObject on it. HandleThirdPartyAuth calls it with g_auth_event.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetEvent(void* p0);

    /// <summary>
    /// p1 is a timeout in milliseconds, where 0xFFFFFFFF means wait forever. Returns 0 when the
    /// object was signaled and 0x102 when the timeout ran out.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint WaitForSingleObject(void* p0, uint p1);

    /// <summary>
    /// OnPinCodeRequest calls this with the device handle, the PIN bytes and their length without
    /// the terminator.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PinCodeReply", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PinCodeReply(uint p0, byte* p1, ushort p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetLocalDeviceClass", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetLocalDeviceClass(uint* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_SetLocalDeviceClass", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_SetLocalDeviceClass(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterCallbackEx", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_RegisterCallbackEx(CallbackRegistration* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_UpdateRemoteDeviceName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_UpdateRemoteDeviceName(uint p0, byte* p1, ushort* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetLocalName", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetLocalName(byte* p0, ushort* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PairDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_PairDevice(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFP_ExtendCmd", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_HFP_ExtendCmd(uint p0, void* p1, ushort p2, uint p3);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_CancelCall", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_CancelCall(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_AnswerCall", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_AnswerCall(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_AcceptHeldIncomingCall", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_AcceptHeldIncomingCall(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_Dial", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_HFAP_Dial(uint p0, void* p1, ushort p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_GetCurrentCalls", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_GetCurrentCalls(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_TxDTMF", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_TxDTMF(uint p0, byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_AudioConnTrans", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_AudioConnTrans(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterHFPService", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_RegisterHFPService(byte* p0, ushort p1, ushort p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_3WayCallingHandler", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_HFAP_3WayCallingHandler(uint p0, ushort p1, byte p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_UnregisterHFPService", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint Btsdk_UnregisterHFPService(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPPullCardList", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PBAPPullCardList(uint p0, byte* p1, PhonebookPullParameters* p2, uint p3);

    /// <summary>
    /// Appends p1 to the null-terminated string in p0. p0 needs room for both lengths plus one
    /// terminator.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "strcat", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcat(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetRemoteServiceAttributes", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetRemoteServiceAttributes(uint p0, RemoteServiceAttributes* p1);

    /// <summary>
    /// No DllImport is given here, so this declaration names no library or entry point. PreserveSig
    /// passes the native return value back unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* FindNextProperty(sbyte* p0, int* p1);

    /// <summary>
    /// Flushes and closes the stream, after which the pointer must not be used. CloseFileHandle
    /// skips the call for a zero handle.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "fclose", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fclose(CFile* p0);

    /// <summary>
    /// p2 is the C origin: 0 is the start, 1 the current position and 2 the end. Returns 0 on
    /// success. Because p1 is a 32-bit int, offsets are limited to the int range.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "fseek", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fseek(CFile* p0, int p1, int p2);

    /// <summary>
    /// Fills p1 with the next match of a search started by FindFirstFileA. Returns 0 when no files
    /// are left or on error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "FindNextFileA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindNextFileA(void* p0, FindData* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void FreevCardBuff(sbyte* p0);

    /// <summary>
    /// Returns the current offset, or -1 on error. GetFileSize depends on that -1, which becomes
    /// uint.MaxValue after its cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "ftell", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ftell(CFile* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPPullPhoneBook", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PBAPPullPhoneBook(uint p0, byte* p1, PhonebookPullParameters* p2, uint p3);

    /// <summary>
    /// Writes p2 items of p1 bytes each and returns the number of complete items written.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "fwrite", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fwrite(void* p0, uint p1, uint p2, CFile* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPSetPath", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PBAPSetPath(uint p0, byte* p1);

    /// <summary>
    /// Ends a search opened by FindFirstFileA. CloseFindHandle forwards to this.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindClose(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterPBAPService", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_RegisterPBAPService(byte* p0, PbapRepositories* p1, PbapFeatures* p2);

    /// <summary>
    /// When nothing matches, this returns INVALID_HANDLE_VALUE (all bits set), not null.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFileA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* FindFirstFileA(sbyte* p0, FindData* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void EndFindProperty(sbyte* p0);

    /// <summary>
    /// Returns zero when the strings are equal. Otherwise the sign follows the first differing
    /// byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "strcmp", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strcmp(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Reads up to p2 items of p1 bytes each and returns the count of complete items read. The
    /// count is lower at end of file or on error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "fread", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fread(void* p0, uint p1, uint p2, CFile* p3);

    /// <summary>
    /// p1 is a C mode string, for example "rb". Returns null if the file cannot be opened.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "fopen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CFile* fopen(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetConnectionProperty", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetConnectionProperty(uint p0, ConnectionProperty* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* GetProperty(sbyte* p0, sbyte* p1, int* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPRegisterFileIORoutines", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PBAPRegisterFileIORoutines(uint p0, PbapFileRoutines* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPPullCardEntry", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_PBAPPullCardEntry(uint p0, byte* p1, PhonebookPullParameters* p2, uint p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_FreeMemory", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void Btsdk_FreeMemory(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* FindFirstProperty(sbyte* p0, sbyte* p1, sbyte** p2, int* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_PBAPFilterComposer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void Btsdk_PBAPFilterComposer(byte* p0, byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void vCardClose(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* vCardParse(int p0);

    /// <summary>
    /// Creates a temporary file opened in "w+b" mode, which is deleted when it is closed or when
    /// the program ends normally. Returns null on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "tmpfile", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CFile* tmpfile();

    /// <summary>
    /// Copies p2 bytes from p1 to p0. The regions must not overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_BrowseRemoteServices", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_BrowseRemoteServices(uint p0, uint* p1, uint* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetRemoteServices", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Btsdk_GetRemoteServices(uint p0, uint* p1, uint* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_GetActivationInformation", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_GetActivationInformation(sbyte* p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_EnterUnlockCode", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint Btsdk_EnterUnlockCode(sbyte* p0);

    /// <summary>
    /// p1 is the capacity of p0 including the terminator, p2 is the format and p3 is a va_list of
    /// arguments. Returns the number of characters written, not counting the null.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", EntryPoint = "vsprintf_s", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int vsprintf_s(sbyte* p0, uint p1, sbyte* p2, sbyte* p3);

    /// <summary>
    /// The callback is passed as a raw function pointer. If a managed delegate is marshaled into
    /// it, that delegate must stay referenced for as long as native code may call it, or the
    /// collector can reclaim it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_RegisterGetStatusInfoCB4ThirdParty", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_RegisterGetStatusInfoCB4ThirdParty(nint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty(nint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("BsSDK.dll", EntryPoint = "Btsdk_HFAP_APPRegCbk4ThirdParty", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Btsdk_HFAP_APPRegCbk4ThirdParty(nint p0);

    /// <summary>
    /// Passes the event code and raw parameter pointer straight to AudioStreaming.OnAvrcpEvent. An
    /// exception thrown there leaves this method unhandled.
    /// </summary>
    internal static unsafe void ForwardA2dpEvent(ushort evt, byte* param)
    {
        global::BrinoVio.AudioStreaming.OnAvrcpEvent(evt, param);
    }

    /// <summary>
    /// Relays op_id and state_flag unchanged to AudioStreaming.OnPassthroughCommand.
    /// </summary>
    internal static void ForwardA2dpState(byte op_id, byte state_flag)
    {
        global::BrinoVio.AudioStreaming.OnPassthroughCommand(op_id, state_flag);
    }

    /// <summary>
    /// The result starts as BTError.GENERIC. If Close() throws, the exception is logged and GENERIC
    /// is returned. Otherwise Close()'s own code is returned, cast to uint.
    /// </summary>
    internal static uint CloseMmConnection(uint dev_hdl)
    {
        int result = global::valleza.Plugins.Bluetooth.BTError.GENERIC;
        try
        {
            result = global::Stack.StackManager.Bluetooth.Close();
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
        return (uint)result;
    }

    /// <summary>
    /// Starts the stack through StartStackDefault with an empty string argument. On an exception,
    /// the GENERIC default is logged and returned, as in CloseMmConnection.
    /// </summary>
    internal static uint OpenMmConnection(uint dev_hdl)
    {
        int result = global::valleza.Plugins.Bluetooth.BTError.GENERIC;
        try
        {
            result = global::Stack.StackManager.Bluetooth.StartStackDefault("");
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
        return (uint)result;
    }

    /// <summary>
    /// Runs GapRelay.RelayPairCheck on a new thread, so this method returns as soon as the thread
    /// has started. The thread object is not kept, and a failure to create or start it is only
    /// logged.
    /// </summary>
    internal static void StartInquiryCompleteThread()
    {
        global::System.Threading.Thread thread;
        thread = null;
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("GAP:  Inquiry_Complete_Cb()");
            thread = new global::System.Threading.Thread(new global::System.Threading.ThreadStart(global::Relay.GapRelay.RelayPairCheck));
            thread.Start();
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
    }

    /// <summary>
    /// Answers a PIN request with the PIN from GapService.GetUserPinCode and marks a pairing as in
    /// progress. Returns 1 once the reply has been sent, or 0 if any step throws.
    /// </summary>
    internal static unsafe byte OnPinCodeRequest(uint dev_hdl)
    {
        byte result;
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("GAP:  PinCode_Request_Cb()");
            // Setting the flag and then clearing it on a condition copies the previous
            // bPairInProgress. A previous false gives false and a previous true gives true. After
            // that, bPairInProgress is forced to true.
            bOrigPairInProgress = true;
            if (!bPairInProgress)
            {
                bOrigPairInProgress = false;
            }
            bPairInProgress = true;
            global::Gap.GapService.PairHandle = dev_hdl;
            // The PIN the frontend gives goes back to the stack.
            sbyte* pin = global::App.Bluetooth.Interop.BluetoothNative.AllocAnsiString(global::Gap.GapService.GetUserPinCode());
            // A null PIN is sent with length 0. Otherwise the length is strlen, so "1234" goes out
            // as 4 bytes without its null.
            Btsdk_PinCodeReply(dev_hdl, (byte*)pin, pin == null ? (ushort)0 : (ushort)strlen(pin));
            // The unmanaged PIN string is released only after Btsdk_PinCodeReply has returned.
            global::App.Bluetooth.Interop.BluetoothNative.FreeAnsiString(pin);
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("GAP:  PinCode_Request_Cb() Exiting");
            result = 1;
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Answers an authorization request. It copies both handles out of the request, signals
    /// g_auth_event, then sends 1 for a paired device and 0 otherwise. Returns 1 when the response
    /// has been sent; if something throws, it returns the value of BTError.NONE.
    /// </summary>
    internal static unsafe uint HandleThirdPartyAuth(global::AuthorizationRequest* stru)
    {
        uint result;
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("ThirdpartyAuthThread()");
            // The handles are read into locals before g_auth_event is signaled, so the response
            // does not read stru after the signal.
            uint deviceHandle = stru->device_handle;
            uint serviceHandle = stru->service_handle;
            SetEvent(g_auth_event);
            // Only a paired device is granted the service.
            Btsdk_AuthorizationResponse(deviceHandle, serviceHandle, (ushort)(global::Gap.GapService.IsDevicePaired(deviceHandle) ? 1 : 0));
            result = 1u;
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            result = (uint)global::valleza.Plugins.Bluetooth.BTError.NONE;
        }
        return result;
    }

    /// <summary>
    /// Marks a pairing as successful: it calls GapService.PairCallback with true when a callback is
    /// set, then clears both pairing flags and PairHandle.
    /// </summary>
    internal static unsafe void OnLinkKeyNotify(uint dev_hdl, byte* link_key)
    {
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("LinkKey_Notify_Cb()");
            // With no subscriber, the resets still run. If the callback throws, the resets after
            // it are skipped and only the log entry is written.
            if (global::Gap.GapService.PairCallback != null)
            {
                global::Gap.GapService.PairCallback(dev_hdl, true);
            }
            bPairInProgress = false;
            bOrigPairInProgress = false;
            global::Gap.GapService.PairHandle = 0u;
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
    }

    /// <summary>
    /// Reports a failed pairing through PairCallback with false and clears both flags. Unlike
    /// OnLinkKeyNotify, it leaves GapService.PairHandle with its current value.
    /// </summary>
    internal static void OnAuthFail(uint dev_hdl)
    {
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("Auth_Fail_Cb()");
            if (global::Gap.GapService.PairCallback != null)
            {
                global::Gap.GapService.PairCallback(dev_hdl, false);
            }
            bPairInProgress = false;
            bOrigPairInProgress = false;
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
    }

    /// <summary>
    /// Relays handsfree events unchanged to HandsfreeBluetoothPhone.HandleEvent, with no exception
    /// handling in between.
    /// </summary>
    internal static unsafe void ForwardHfEvent(uint hdl, ushort msgid, byte* pArg, uint dwArg)
    {
        global::BrinoVio.HandsfreeBluetoothPhone.HandleEvent(hdl, msgid, pArg, dwArg);
    }

    /// <summary>
    /// Only writes a log line. An exception from logging goes to the error log.
    /// </summary>
    internal static unsafe void OnObexStatusEvent(byte first, byte last, byte* filename, uint filesize, uint cursize)
    {
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("OPP:  OBEX_Status_Event()");
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
        }
    }

    /// <summary>
    /// Reacts only to one event code. In that case it reads the file name, and for a name
    /// containing ".vcf" it may copy the file from the inbox folder, waits 500 ms, then invokes
    /// PIMEvent with the inbox folder path. Returns 1 normally, or 0 when an exception escapes the
    /// outer try.
    /// </summary>
    internal static unsafe byte OnObexFileEvent(global::ObexFileInfo* pFileInfo)
    {
        string fileName = null;
        byte result;
        try
        {
            global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("OPP:  OBEX_File_Event()");
            if (pFileInfo->event_code == 1696)
            {
                fileName = new global::System.String(pFileInfo->file_name);
                global::valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("OPP:  OBEX_File_Event(): File Received " + fileName);
                // IndexOf finds ".vcf" anywhere in the name, so "a.vcf.bak" also qualifies. This
                // overload compares with the current culture.
                if (fileName.IndexOf(".vcf") != -1)
                {
                    try
                    {
                        string localName = global::System.IO.Path.GetFileName(fileName);
                        // GetFileName equals the whole name only when the name has no directory
                        // part: "card.vcf" is copied but "sub\card.vcf" is not. The destination is
                        // a relative path, so it lands in the process current directory, which
                        // SetCurrentDirectory can change.
                        if (!string.IsNullOrEmpty(localName) && localName == fileName)
                        {
                            // File.Copy without overwrite throws if the target already exists.
                            // That error, like any other copy error, is swallowed by the empty
                            // catch so PIMEvent is still raised.
                            global::System.IO.File.Copy(global::BrinoVio.BluetoothInterface.InboxFolder + "\\" + localName, localName);
                        }
                    }
                    catch (global::System.Exception) { }
                    // Blocks the calling thread for 500 ms before PIMEvent is raised.
                    global::System.Threading.Thread.Sleep(500);
                    if (global::valleza.Plugins.Bluetooth.CFBluetooth.PIMEvent != null)
                    {
                        global::valleza.Plugins.Bluetooth.CFBluetooth.PIMEvent(global::BrinoVio.BluetoothInterface.InboxFolder);
                    }
                }
            }
            result = 1;
        }
        catch (global::System.Exception exception)
        {
            global::App.Bluetooth.Interop.BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Treats the nuint as a search handle and closes it. The FindClose result is discarded.
    /// </summary>
    internal static unsafe void CloseFindHandle(nuint hdl)
    {
        FindClose((void*)hdl);
    }

    /// <summary>
    /// Makes the given path the process-wide current directory if it exists. Returns 0 on success
    /// and -1 when the directory is not found.
    /// </summary>
    internal static unsafe int SetCurrentDirectory(sbyte* path)
    {
        string directory = null;
        // new String(sbyte*) reads bytes up to the first null using the system ANSI code page. A
        // null pointer gives an empty string, for which Directory.Exists returns false, so the
        // result is -1.
        directory = new global::System.String(path);
        int result;
        if (global::System.IO.Directory.Exists(directory))
        {
            global::System.Environment.CurrentDirectory = directory;
            result = 0;
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Returns 0 only when it created the directory, and -1 when the path already existed, so -1
    /// here means "already there". CreateDirectory also creates missing parent folders. Its
    /// exceptions reach the caller because nothing here catches them.
    /// </summary>
    internal static unsafe int CreateDirectoryIfMissing(sbyte* path)
    {
        string directory = null;
        directory = new global::System.String(path);
        int result;
        if (!global::System.IO.Directory.Exists(directory))
        {
            global::System.IO.Directory.CreateDirectory(directory);
            result = 0;
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// A zero handle is ignored. Any other value is cast to a FILE pointer and closed.
    /// </summary>
    internal static unsafe void CloseFileHandle(nuint file_hdl)
    {
        if (file_hdl != 0u)
        {
            fclose((global::CFile*)file_hdl);
        }
    }

    /// <summary>
    /// With an item size of 1, fwrite's count equals the bytes written, so 300 returned for 512
    /// requested means a partial write. A zero handle writes nothing and returns 0.
    /// </summary>
    internal static unsafe uint WriteFileBytes(nuint file_hdl, byte* buf, uint bytes_to_write)
    {
        uint written;
        if (file_hdl != 0u)
        {
            written = fwrite((void*)buf, 1u, bytes_to_write, (global::CFile*)file_hdl);
        }
        else
        {
            written = 0u;
        }
        return written;
    }

    /// <summary>
    /// Returns the bytes read, which is fewer than len at end of file or on error, and 0 for a zero
    /// handle.
    /// </summary>
    internal static unsafe uint ReadFileBytes(nuint file_hdl, byte* buf, uint len)
    {
        uint read;
        if (file_hdl != 0u)
        {
            read = fread((void*)buf, 1u, len, (global::CFile*)file_hdl);
        }
        else
        {
            read = 0u;
        }
        return read;
    }

    /// <summary>
    /// Finds a stream's length without moving its position. It saves the offset with ftell, seeks
    /// to the end, reads that offset as the size, then seeks back. For a 1200-byte file read up to
    /// offset 300, it returns 1200 and leaves the position at 300.
    /// </summary>
    internal static unsafe uint GetFileSize(nuint file_hdl)
    {
        uint size = default, result;
        if (file_hdl != 0u)
        {
            global::CFile* file = (global::CFile*)file_hdl;
            uint position = (uint)ftell(file);
            // ftell's -1 error value becomes uint.MaxValue after the cast. In that case no seek
            // happens and size keeps its default of 0.
            if (position != uint.MaxValue)
            {
                // In the C runtime, origin 2 is SEEK_END and origin 0 is SEEK_SET.
                fseek(file, 0, 2);
                size = (uint)ftell(file);
                fseek(file, (int)position, 0);
            }
            // A failing ftell at the end also gives uint.MaxValue. It is mapped to 0 so callers
            // never receive it as a size.
            if (size == uint.MaxValue)
            {
                size = 0u;
            }
            result = size;
        }
        else
        {
            result = 0u;
        }
        return result;
    }

    /// <summary>
    /// Seeks to an absolute offset from the start and returns fseek's 0 on success, or -1 for a
    /// zero handle. Casting the uint offset to int turns values above int.MaxValue negative:
    /// 3000000000 becomes -1294967296.
    /// </summary>
    internal static unsafe int SeekFile(nuint file_hdl, uint offset)
    {
        int result;
        if (file_hdl != 0u)
        {
            result = fseek((global::CFile*)file_hdl, (int)offset, 0);
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Tracks a transfer using the first and last flags. A first, non-last call stores filesize and
    /// does not add cursize. Middle calls add cursize, and a last call resets both counters to 0.
    /// For example, a first call with filesize 5000 followed by two middle calls of 1000 each
    /// leaves g_file_size at 5000 and g_file_received at 2000 until the last call clears them.
    /// </summary>
    internal static unsafe void UpdateFileProgress(byte first, byte last, byte* filename, uint filesize, uint cursize)
    {
        if (last == 0)
        {
            if (first != 0)
            {
                g_file_size = filesize;
            }
            else
            {
                g_file_received = g_file_received + cursize;
            }
        }
        else
        {
            g_file_received = g_file_received + cursize;
            g_file_received = 0u;
            g_file_size = 0u;
        }
    }
}
