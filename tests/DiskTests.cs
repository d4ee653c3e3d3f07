/*
 * Checks the disk and mount wrappers against a scratch file: OpenDisk fills the temp file with
 * eight zero sectors, initializes vixDisk, connects with default parameters and opens the file,
 * and CloseDisk undoes this in reverse before deleting the file. xUnit builds a new instance for
 * each test, so every test gets its own temp path and handle fields. The tests cover a write and
 * read-back with the reported capacity, mounting the opened disk as a one-disk set, and the error
 * returned for a file that does not exist.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Managed;
using Xunit;

public class DiskTests
{
    private readonly string path = Path.GetTempFileName();
    private IntPtr connection = IntPtr.Zero;
    private IntPtr disk = IntPtr.Zero;
    private readonly VixDiskLibGenericLogFunc noLog = new VixDiskLibGenericLogFunc();

    private void OpenDisk()
    {
        // Path.GetTempFileName already created an empty file; this overwrites it with 8 sectors,
        // so the capacity check below expects 8.
        File.WriteAllBytes(path, new byte[8 * vixDisk.VIXDISKLIB_SECTOR_SIZE]);
        Assert.Equal(VixError.VIX_OK, vixDisk.Init(vixDisk.VIXDISKLIB_VERSION_MAJOR, vixDisk.VIXDISKLIB_VERSION_MINOR, noLog, noLog, noLog, null));
        vixDisk.VixDiskLibConnectParams connectParams = new vixDisk.VixDiskLibConnectParams();
        Assert.Equal(VixError.VIX_OK, vixDisk.Connect(ref connectParams, ref connection));
        Assert.Equal(VixError.VIX_OK, vixDisk.Open(connection, path, 0, ref disk));
    }

    private void CloseDisk()
    {
        Assert.Equal(VixError.VIX_OK, vixDisk.Close(disk));
        Assert.Equal(VixError.VIX_OK, vixDisk.Disconnect(connection));
        vixDisk.vixExit();
        File.Delete(path);
    }

    [Fact]
    public void DiskReadsBackWhatWasWritten()
    {
        OpenDisk();
        byte[] written = new byte[2 * vixDisk.VIXDISKLIB_SECTOR_SIZE];
        // The fixed seed gives the same bytes on every run; sectors 3 and 4 lie inside the
        // eight-sector file.
        new Random(1).NextBytes(written);
        Assert.Equal(VixError.VIX_OK, vixDisk.Write(disk, 3, 2, written));
        byte[] read = new byte[written.Length];
        Assert.Equal(VixError.VIX_OK, vixDisk.Read(disk, 3, 2, read));
        Assert.Equal(written, read);
        IntPtr info = IntPtr.Zero;
        Assert.Equal(VixError.VIX_OK, vixDisk.GetInfo(disk, ref info));
        Assert.Equal(8UL, Marshal.PtrToStructure<vixDisk.VixDiskLibInfo>(info).capacity);
        vixDisk.FreeInfo(info);
        CloseDisk();
    }

    [Fact]
    public void MountedVolumeShowsItsLink()
    {
        OpenDisk();
        Assert.Equal(VixError.VIX_OK, vixMount.Init(vixMount.VIXMNT_VERSION_MAJOR, vixMount.VIXMNT_VERSION_MINOR, noLog, noLog, noLog, null, null));
        IntPtr diskSet = IntPtr.Zero, setInfo = IntPtr.Zero, handles = IntPtr.Zero, info = IntPtr.Zero;
        // The open disk handle is passed as a one-element array, read-only; the set's mountPath
        // and later the volume's link are expected to equal the file path.
        Assert.Equal(VixError.VIX_OK, vixMount.OpenDiskSet(new IntPtr[] { disk }, 1, vixDisk.VIXDISKLIB_FLAG_OPEN_READ_ONLY, ref diskSet));
        Assert.Equal(VixError.VIX_OK, vixMount.GetDiskSetInfo(diskSet, ref setInfo));
        Assert.Equal(path, Marshal.PtrToStructure<vixMount.VixDiskSetInfo>(setInfo).mountPath);
        vixMount.FreeDiskSetInfo(setInfo);
        long count = 0;
        Assert.Equal(VixError.VIX_OK, vixMount.GetVolumeHandles(diskSet, ref count, ref handles));
        Assert.Equal(1, count);
        IntPtr volume = Marshal.ReadIntPtr(handles);
        Assert.Equal(VixError.VIX_OK, vixMount.MountVolume(volume, true));
        Assert.Equal(VixError.VIX_OK, vixMount.GetVolumeInfo(volume, ref info));
        vixMount.VixVolumeInfo volumeInfo = Marshal.PtrToStructure<vixMount.VixVolumeInfo>(info);
        Assert.True(volumeInfo.isMounted);
        Assert.Equal(path, volumeInfo.symbolicLink);
        vixMount.FreeVolumeInfo(info);
        Assert.Equal(VixError.VIX_OK, vixMount.DismountVolume(volume, false));
        // Querying again after the dismount shows isMounted switched back, with a fresh info block
        // that is freed in turn.
        Assert.Equal(VixError.VIX_OK, vixMount.GetVolumeInfo(volume, ref info));
        Assert.False(Marshal.PtrToStructure<vixMount.VixVolumeInfo>(info).isMounted);
        vixMount.FreeVolumeInfo(info);
        vixMount.FreeVolumeHandles(handles);
        Assert.Equal(VixError.VIX_OK, vixMount.CloseDiskSet(diskSet));
        vixMount.vixExit();
        CloseDisk();
    }

    [Fact]
    public void MissingDiskIsShownWithItsErrorText()
    {
        int noParams = 0;
        // No Init or OpenDisk here: the connection comes from ConnectEx1, and the file is deleted
        // at the end because CloseDisk is not called.
        Assert.Equal(VixError.VIX_OK, vixDisk.ConnectEx1(ref noParams, true, null, null, ref connection));
        VixError error = vixDisk.Open(connection, path + ".missing", 0, ref disk);
        Assert.Equal(VixError.VIX_E_FILE_NOT_FOUND, error);
        IntPtr text = vixDisk.GetErrorText((ulong)error, IntPtr.Zero);
        Assert.Contains("VIX_E_FILE_NOT_FOUND", Marshal.PtrToStringUTF8(text));
        vixDisk.FreeErrorText(text);
        Assert.Equal(1, vixDisk.MessageBox(IntPtr.Zero, "no disk", "vixDisk", 0));
        Assert.Equal(VixError.VIX_OK, vixDisk.Disconnect(connection));
        File.Delete(path);
    }
}
