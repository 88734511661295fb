using System.Runtime.InteropServices;

// The stack's structures, under the names the module's code gives them.

namespace n
{
    /// <summary>An AVRCP pass-through request.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct bq
    {
        public byte op_id;
        public byte state_flag;
    }
}

namespace m
{
    /// <summary>The local adapter's LMP information.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct bt
    {
        public byte lmp_version;
        public ushort manufacturer;
        public ushort lmp_subversion;
    }
}

namespace nINxJ
{
    /// <summary>A callback registration: which event, and the function the stack calls for it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct bv
    {
        public ushort type;
        public nint func;
    }
}

namespace S1wJUWdUY
{
    /// <summary>Security attributes of a kernel object.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ag
    {
        public uint length;
        public nint descriptor;
        public int inherit;
    }
}

namespace SuccUAycJTwSPu3ZZ
{
    /// <summary>A C runtime FILE, used only through pointers.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct br
    {
    }
}

namespace qNC9lWcErlNPd
{
    /// <summary>The parameters of a phone book pull.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct da
    {
        public ulong filter;
        public byte format;
        public ushort max_count;
        public ushort start_offset;
    }
}

namespace d
{
    /// <summary>A remote service's attributes: its service class and name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct db
    {
        public ushort service_class;
        public uint dev_hdl;
        public fixed byte svc_name[80];
    }
}

namespace SKJp1ACMYDPrZ
{
    /// <summary>A file found by a directory search.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct dd
    {
        public uint attributes;
        public uint size;
        public fixed sbyte name[260];
    }
}

namespace njhIidnW
{
    /// <summary>The local phone book service's repositories.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct de
    {
        public byte repositories;
    }
}

namespace u
{
    /// <summary>The local phone book service's features.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct dc
    {
        public uint features;
    }
}

namespace l
{
    /// <summary>The file routines the stack uses to store what a phone book pull brings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct df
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
}

namespace h
{
    /// <summary>A connection's properties: its role, the remote device, the service and its class.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct bs
    {
        public uint role;
        public uint device_handle;
        public uint service_handle;
        public ushort service_class;
    }
}

namespace nwRv37rLNN
{
    /// <summary>A remote device's request to use a local service.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct bx
    {
        public uint device_handle;
        public uint service_handle;
    }
}

namespace SboWXNy19nkYGhVvflDeCu5Ns
{
    /// <summary>A file pushed over object push: its size, the event (1696 when it is complete) and its name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct cm
    {
        public uint file_size;
        public ushort flags;
        public ushort event_code;
        public fixed sbyte file_name[260];
    }
}
