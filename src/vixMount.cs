/*
 * Declares managed mirrors of the native vixMntapi.dll types and wraps its functions for opening a
 * set of disk handles, listing the volumes on it and mounting or dismounting them. The usual order
 * is Init, then OpenDiskSet on handles from vixDiskLib, then GetVolumeHandles. Next come
 * MountVolume and GetVolumeInfo per volume, and then the matching Free calls, DismountVolume,
 * CloseDiskSet and finally vixExit. Each public wrapper takes a lock on the vixMount type object,
 * so calls made through the wrappers run one at a time within the process. The free and close
 * entry points are private and reachable only through those wrappers.
 */
using System;
using System.Runtime.InteropServices;

namespace Managed
{
    public class vixMount
    {
        /// <summary>
        /// Managed counterpart of the data behind the pointer returned by GetDiskSetInfo; the
        /// caller has to copy it out of native memory.
        /// </summary>
        public struct VixDiskSetInfo
        {
            public Int64 openFlags;
            public String mountPath;
        };

        public const uint VIXMNT_VERSION_MAJOR = 1;  /* API major version */
        public const uint VIXMNT_VERSION_MINOR = 0;  /* API minor version */

        /// <summary>
        /// Single-bit values that combine with bitwise OR; for example, a raw target path combined
        /// with removal of a definition is 0x1 | 0x2 = 3.
        /// </summary>
        public const Int64 DDD_RAW_TARGET_PATH = 0x00000001;
        public const Int64 DDD_REMOVE_DEFINITION = 0x00000002;
        public const Int64 DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        public const Int64 DDD_NO_BROADCAST_SYSTEM = 0x00000008;

        /// <summary>
        /// Managed counterpart of the block behind the pointer returned by GetVolumeInfo. That
        /// block is released with FreeVolumeInfo, not by the garbage collector.
        /// </summary>
        public struct VixVolumeInfo
        {
            public VixVolumeType type;
            public bool isMounted;
            public String symbolicLink;
            public int numGuestMountPoints;
            public String inGuestMountPoints;
        }

        public enum VixVolumeType
        {
            VIXMNTAPI_UNKNOWN_VOLTYPE = 0,
            VIXMNTAPI_BASIC_PARTITION = 1,
            VIXMNTAPI_GPT_PARTITION = 2,
            VIXMNTAPI_DYNAMIC_VOLUME = 3,
            VIXMNTAPI_LVM_VOLUME = 4
        }

        public enum VixOsFamily
        {
            VIXMNTAPI_NO_OS = 0,
            VIXMNTAPI_WINDOWS = 1,

            VIXMNTAPI_OTHER = 255
        };

        public struct VixOsInfo
        {
            public vixMount.VixOsFamily family;
            public UInt32 majorVersion;
            public UInt32 minorVersion;
            public bool osIs64Bit;

            public String vendor;
            public String edition;
            public String osFolder;
        }

        /// <summary>
        /// Must succeed before any other vixMntapi call. libDir and tmpDir are marshaled as ANSI
        /// strings, because the import sets no CharSet.
        /// </summary>
        [DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_Init", ExactSpelling = true)]
        public static extern VixError Init(uint majorVersion, uint minorVersion, VixDiskLibGenericLogFunc log, VixDiskLibGenericLogFunc warn, VixDiskLibGenericLogFunc panic, String libDir, String tmpDir);

        [DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_Exit", ExactSpelling = true)]
        public static extern void vixExit();

        /// <summary>
        /// Kept public, so it can be called directly without the lock that the OpenDiskSet wrapper
        /// takes. numberOfDisks tells native code how many entries of diskHandles to read.
        /// </summary>
        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_OpenDiskSet([In, Optional] IntPtr[] diskHandles, int numberOfDisks, UInt32 openMode, ref IntPtr diskset);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_GetDiskSetInfo([In] IntPtr diskSetHandle, ref IntPtr diskSetInfo);

        /// <summary>
        /// Private, so native info blocks are freed only through the locked FreeDiskSetInfo
        /// wrapper.
        /// </summary>
        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        private static extern void VixMntapi_FreeDiskSetInfo(IntPtr diskSetInfo);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_GetOsInfo([In] IntPtr diskSet, ref IntPtr info);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        private static extern void VixMntapi_FreeOsInfo(IntPtr osInfo);

        /// <summary>
        /// On success numberOfVolumes receives the count and volumeHandles a pointer to a native
        /// array of that many handles. That array is released with FreeVolumeHandles after the
        /// handles are no longer used.
        /// </summary>
        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_GetVolumeHandles([In] IntPtr diskSet, ref System.Int64 numberOfVolumes, ref IntPtr volumeHandles);

        /// <summary>
        /// ro is marshaled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_MountVolume(IntPtr volumeHandle, bool ro);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_DismountVolume(IntPtr volumeHandle, bool force);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        public static extern VixError VixMntapi_GetVolumeInfo([In] IntPtr volumeHandle, ref IntPtr info);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        private static extern void VixMntapi_FreeVolumeInfo(IntPtr volumeInfo);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        private static extern void VixMntapi_FreeVolumeHandles(IntPtr volumeHandles);

        [DllImport("vixMntapi.dll", ExactSpelling = true)]
        private static extern VixError VixMntapi_CloseDiskSet(IntPtr diskset);

        /// <summary>
        /// Locks on typeof(vixMount), which is shared by every other wrapper here and by any other
        /// code that locks the same Type object. A long-running mount therefore delays all other
        /// wrapped calls until it returns.
        /// </summary>
        public static VixError MountVolume(IntPtr volumeHandle, bool ro)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_MountVolume(volumeHandle, ro);
            }
        }

        public static VixError DismountVolume(IntPtr volumeHandle, bool force)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_DismountVolume(volumeHandle, force);
            }
        }

        public static VixError GetDiskSetInfo(IntPtr diskSetHandle, ref IntPtr diskSetInfo)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetDiskSetInfo(diskSetHandle, ref diskSetInfo);
            }
        }

        public static void FreeDiskSetInfo(IntPtr diskSetInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeDiskSetInfo(diskSetInfo);
            }
        }

        public static VixError GetVolumeInfo(IntPtr volumeHandle, ref IntPtr info)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetVolumeInfo(volumeHandle, ref info);
            }
        }

        public static void FreeVolumeInfo(IntPtr volumeInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeVolumeInfo(volumeInfo);
            }
        }

        public static void FreeVolumeHandles(IntPtr volumeHandles)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeVolumeHandles(volumeHandles);
            }
        }

        public static VixError GetOsInfo(IntPtr diskSet, ref IntPtr info)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetOsInfo(diskSet, ref info);
            }
        }

        public static void FreeOsInfo(IntPtr osInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeOsInfo(osInfo);
            }
        }

        /// <summary>
        /// Serialized like the other wrappers, so the count and array pointer are filled without
        /// another wrapped call running at the same time.
        /// </summary>
        public static VixError GetVolumeHandles(IntPtr diskSet, ref Int64 numberOfVolumes, ref IntPtr volumeHandles)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetVolumeHandles(diskSet, ref numberOfVolumes, ref volumeHandles);
            }
        }


        /// <summary>
        /// The diskset handle written back here is the input for GetVolumeHandles, GetOsInfo,
        /// GetDiskSetInfo and CloseDiskSet.
        /// </summary>
        public static VixError OpenDiskSet([In, Optional] IntPtr[] diskHandles, int numberOfDisks, UInt32 openMode, ref IntPtr diskset)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_OpenDiskSet(diskHandles, numberOfDisks, openMode, ref diskset);
            }
        }

        /// <summary>
        /// Closes the disk set opened by OpenDiskSet under the same lock as every other wrapper.
        /// </summary>
        public static VixError CloseDiskSet(IntPtr diskset)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_CloseDiskSet(diskset);
            }
        }

    }
 
}
