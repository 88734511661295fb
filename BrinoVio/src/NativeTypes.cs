using System.Runtime.InteropServices;

// The stack's structures, as the module's calls pass them.

/// <summary>An AVRCP pass-through request.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AvrcpPassThroughRequest
{
    public byte op_id;
    public byte state_flag;
}

/// <summary>The local adapter's LMP information.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct LocalLmpInfo
{
    public byte lmp_version;
    public ushort manufacturer;
    public ushort lmp_subversion;
}

/// <summary>A callback registration: which event, and the function the stack calls for it.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CallbackRegistration
{
    public ushort type;
    public nint func;
}

/// <summary>Security attributes of a kernel object.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecurityAttributes
{
    public uint length;
    public nint descriptor;
    public int inherit;
}

/// <summary>A C runtime FILE, used only through pointers.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CFile
{
}

/// <summary>The parameters of a phone book pull.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PhonebookPullParameters
{
    public ulong filter;
    public byte format;
    public ushort max_count;
    public ushort start_offset;
}

/// <summary>A remote service's attributes: its service class and name.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct RemoteServiceAttributes
{
    public ushort service_class;
    public uint dev_hdl;
    public fixed byte svc_name[80];
}

/// <summary>A file found by a directory search.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FindData
{
    public uint attributes;
    public uint size;
    public fixed sbyte name[260];
}

/// <summary>The local phone book service's repositories.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PbapRepositories
{
    public byte repositories;
}

/// <summary>The local phone book service's features.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PbapFeatures
{
    public uint features;
}

/// <summary>The file routines the stack uses to store what a phone book pull brings.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PbapFileRoutines
{
    public nint open;
    public nint close;
    public nint read;
    public nint write;
    public nint get_size;
    public nint seek;
    public nint create_dir;
    public nint set_cur_dir;
    public nint find_close;
    public nint progress;
}

/// <summary>A connection's properties: its role, the remote device, the service and its class.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ConnectionProperty
{
    public uint role;
    public uint device_handle;
    public uint service_handle;
    public ushort service_class;
}

/// <summary>A remote device's request to use a local service.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AuthorizationRequest
{
    public uint device_handle;
    public uint service_handle;
}

/// <summary>A file pushed over object push: its size, the event (1696 when it is complete) and its name.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct ObexFileInfo
{
    public uint file_size;
    public ushort flags;
    public ushort event_code;
    public fixed sbyte file_name[260];
}
