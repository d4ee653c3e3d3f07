/*
 * Declares the structs, enums, constants and P/Invoke entry points used to call the native
 * vixDiskLib.dll virtual disk library from managed code. The usual call order is Init or InitEx
 * once, then Connect or ConnectEx, then Open on a disk path, then Read, Write or GetInfo on the
 * returned handle. Afterwards come Close, Disconnect and finally vixExit. Every native call except
 * the free and exit functions returns a VixError that the caller must check. The struct layouts
 * must match the native definitions field for field, or the data read or written through them will
 * be wrong.
 */
using System;
using System.Runtime.InteropServices;

public struct ChangedAreaM
{
    public Int64 start;
    public Int64 size;
}

namespace Managed
{
    /// <summary>
    /// Sequential layout with changeId marshaled as a char*, so the struct can be passed by value
    /// to native code expecting an int, an int and a C string in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DiskIncrementationContext
    {
        public Int32 srcKey;
        public Int32 dstKey;
        [MarshalAs(UnmanagedType.LPStr)]
        public String changeId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IncrementationContext
    {
        public ReplicationTargets targets;
        public DiskIncrementationContext[] disksInfo;
    }


    [StructLayout(LayoutKind.Sequential)]
    public struct ReplicationTargets
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String srcVmId;
        [MarshalAs(UnmanagedType.LPStr)]
        public String dstVmId;
    }

    /// <summary>
    /// Only three 64-bit counters are declared, each pinned to a fixed byte offset; the bytes
    /// before offset 72 are not mapped to any field. These offsets must match the native structure
    /// exactly, since nothing checks them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct IOInfo
    {
        [FieldOffset(72)]
        public UInt64 ulReadBytes;
        [FieldOffset(80)]
        public UInt64 ulWrittenBytes;
        [FieldOffset(88)]
        public UInt64 ullTotalBytes;

    }

    /// <summary>
    /// Embeds two IOInfo blocks at fixed byte offsets. Changing either offset or the size of IOInfo
    /// would shift every counter read through this struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct PerformanceInfo
    {
        [FieldOffset(786)]
        public IOInfo SourceInfo;

        [FieldOffset(899)]
        public IOInfo TargetInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VixDiskLibGenericLogFunc
    {
        public IntPtr fmt;
        public IntPtr va_list;
    };

    /// <summary>
    /// CBT_On takes the next value after CBT_Off, so it equals 1, while CBT_Unknown is -1.
    /// </summary>
    public enum CBTState
    {
        CBT_Unknown = -1,
        CBT_Off = 0,
        CBT_On
    }

    public class vixDisk
    {
        public const uint VIXDISKLIB_VERSION_MAJOR = 1;
        public const uint VIXDISKLIB_VERSION_MINOR = 1;

        /// <summary>
        /// Distinct bit values that combine with bitwise OR into the flags argument of Open; for
        /// example, unbuffered plus read-only gives 1 | 4 = 5.
        /// </summary>
        public const int VIXDISKLIB_FLAG_OPEN_UNBUFFERED = 1;
        public const int VIXDISKLIB_FLAG_OPEN_SINGLE_LINK = 2;
        public const int VIXDISKLIB_FLAG_OPEN_READ_ONLY = 4;

        /// <summary>
        /// Read and Write count in sectors, so a buffer must hold numSectors times this many bytes;
        /// for example, reading 8 sectors needs a 4096-byte array.
        /// </summary>
        public const int VIXDISKLIB_SECTOR_SIZE = 512;

        public enum VixDiskLibAdapterType
        {
            VIXDISKLIB_ADAPTER_IDE = 1, /* harddisk.fromconfig expect this == 1; don't add fields before this */
            VIXDISKLIB_ADAPTER_SCSI_BUSLOGIC = 2,
            VIXDISKLIB_ADAPTER_SCSI_LSILOGIC = 3,
            VIXDISKLIB_ADAPTER_UNKNOWN = 256
        };

        public enum VixDiskLibCredType : uint
        {
            VIXDISKLIB_CRED_UID = 1,
            VIXDISKLIB_CRED_SESSIONID = 2,
            VIXDISKLIB_CRED_TICKETID = 3,
            VIXDISKLIB_CRED_SSPI = 4,
            VIXDISKLIB_CRED_UNKNOWN = 256
        };

        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct VixDiskLibUidPasswdCreds
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String userName;
            [MarshalAs(UnmanagedType.LPStr)]
            public String password;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct VixDiskLibSessionIdCreds
        {
            [MarshalAs(UnmanagedType.LPStr)]
            String cookie;
            [MarshalAs(UnmanagedType.LPStr)]
            String username;
            [MarshalAs(UnmanagedType.LPStr)]
            String key;
        };

        /// <summary>
        /// Both members start at offset 0, forming a C-style union. The native side decides which
        /// one to read from credType in VixDiskLibConnectParams, so fill only the member that
        /// matches it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct VixDiskLibCreds
        {
            [FieldOffset(0)]
            public VixDiskLibUidPasswdCreds uid;
            [FieldOffset(0)]
            public VixDiskLibSessionIdCreds sessionId;

        };

        /// <summary>
        /// Pack = 4 caps field alignment at 4 bytes, so credType, creds and port sit where the
        /// native structure expects them. Without it, the default packing could insert different
        /// padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct VixDiskLibConnectParams
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String vmxSpec;
            [MarshalAs(UnmanagedType.LPStr)]
            public String serverName;
            [MarshalAs(UnmanagedType.U4)]
            public uint credType;
            public VixDiskLibCreds creds;
            public UInt32 port;
        };

        public struct VixDiskLibGeometry
        {
            private UInt32 cylinders;
            private UInt32 heads;
            private UInt32 sectors;
        };

        /// <summary>
        /// capacity counts 512-byte sectors, so the disk size in bytes is capacity times
        /// VIXDISKLIB_SECTOR_SIZE; for example, 2097152 sectors is 1073741824 bytes.
        /// </summary>
        public struct VixDiskLibInfo
        {
            public VixDiskLibGeometry biosGeo;
            public VixDiskLibGeometry physGeo;

            /* Capacity in sectors of the virtual disk. */
            public UInt64 capacity;

            public VixDiskLibAdapterType adapterType;

            /* Optional */
            public int numLinks;
            public IntPtr parentFileNameHint;
        };

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(System.IntPtr hWnd, String text, String caption, uint type);

        /// <summary>
        /// The log, warn and panic callbacks are passed as structs by value. libDir is marshaled as
        /// an ANSI char*, because the import sets no CharSet.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Init", ExactSpelling = true)]
        public static extern VixError Init(uint majorVersion, uint minorVersion, VixDiskLibGenericLogFunc log, VixDiskLibGenericLogFunc warn,
        VixDiskLibGenericLogFunc panic, String libDir);

        /// <summary>
        /// The callbacks here are raw pointers, so passing IntPtr.Zero hands the library a null
        /// function pointer for that callback.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_InitEx", ExactSpelling = true)]
        public static extern VixError InitEx(uint majorVersion, uint minorVersion,
        IntPtr log, IntPtr warn, IntPtr panic,
        String libDir, String configFile);

        /// <summary>
        /// On success the connection handle is written back through the ref IntPtr; that handle is
        /// what Open and Disconnect take.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Connect", ExactSpelling = true)]
        public static extern VixError Connect(ref VixDiskLibConnectParams connectParams,
        ref IntPtr connection);

        /// <summary>
        /// ro is marshaled as a 4-byte Win32 BOOL by default. snapshotRef and transportModes go as
        /// ANSI strings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ConnectEx", ExactSpelling = true)]
        public static extern VixError ConnectEx(ref VixDiskLibConnectParams connectParams,
        bool ro, String snapshotRef, String transportModes, ref IntPtr connection);

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ConnectEx", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern VixError ConnectEx1([In, Out, Optional] ref System.Int32 connectParams, [In] bool ro, [In, Optional, MarshalAs(UnmanagedType.LPStr)] System.String snapshotRef, [In, Optional, MarshalAs(UnmanagedType.LPStr)] System.String transportModes, ref System.IntPtr connection);

        /// <summary>
        /// flags takes the VIXDISKLIB_FLAG_OPEN_ values above, and the disk handle is written back
        /// through the ref parameter for use with Read, Write, GetInfo and Close.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Open", ExactSpelling = true)]
        public static extern VixError Open(IntPtr connection, String path, uint flags, ref IntPtr diskHandle);

        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Close", ExactSpelling = true)]
        public static extern VixError Close(IntPtr diskHandle);

        /// <summary>
        /// The byte array is pinned and passed as a pointer for the duration of the call. It must
        /// be at least numSectors times VIXDISKLIB_SECTOR_SIZE bytes long, since the native side
        /// writes that many bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Read", ExactSpelling = true)]
        public static extern VixError Read(IntPtr diskHandle, UInt64 startSector, UInt64 numSectors, byte[] readBuffer);

        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Write", ExactSpelling = true)]
        public static extern VixError Write(IntPtr diskHandle, ulong startSector, ulong numSectors, byte[] writeBuffer);

        // Operations on a vixDiskLib handle.
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetInfo", ExactSpelling = true)]
        public static extern VixError GetInfo(IntPtr diskHandle, ref IntPtr info);

        /// <summary>
        /// Releases the native info block returned through GetInfo; the IntPtr must not be
        /// dereferenced afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_FreeInfo", ExactSpelling = true)]
        public static extern void FreeInfo(IntPtr info);

        /// <summary>
        /// Returns a pointer to a native string, which must be marshaled by the caller, for example
        /// with Marshal.PtrToStringAnsi.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ListTransportModes", ExactSpelling = true)]
        public static extern IntPtr ListTransportModes();

        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetTransportMode", ExactSpelling = true)]
        public static extern IntPtr GetTransportMode(IntPtr diskHandle);

        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Disconnect", ExactSpelling = true)]
        public static extern VixError Disconnect(IntPtr connection);

        /// <summary>
        /// numCleanedUp and numRemaining are passed by value, so any counts the native function
        /// reports are not seen by the caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Cleanup", ExactSpelling = true)]
        public static extern VixError Cleanup(ref VixDiskLibConnectParams connectParams,
        uint numCleanedUp, uint numRemaining);

        /// <summary>
        /// Shuts down the library initialized by Init or InitEx; it comes after all disks are
        /// closed and connections dropped.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Exit", ExactSpelling = true)]
        public static extern void vixExit();

        /// <summary>
        /// Returns a native message pointer for a VixError code; it is released with FreeErrorText
        /// once it has been copied into a managed string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetErrorText", ExactSpelling = true)]
        public static extern IntPtr GetErrorText(UInt64 vixErrorCode, IntPtr locale);

        [System.Runtime.InteropServices.DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_FreeErrorText", ExactSpelling = true)]
        public static extern void FreeErrorText(IntPtr vixErrorMsgPtr);

    }
}
