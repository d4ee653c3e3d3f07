/*
 * Runs the library's jobs in sequence: lists VirtualMachine objects and one VM's properties from
 * an in-memory VimService, waits on a task that a background thread completes, then opens the disk
 * named by args[0] to print its size, writes and reads back sector 0, and mounts, inspects and
 * dismounts its first volume. Status codes go through Check, which ends the process on the first
 * failure, so each disk step runs only after the previous ones succeeded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Managed;
using Vim25Api;

/// <summary>
/// Runs each job of the library once, as a backup program does, against the stand-ins in stubs/.
/// </summary>
class Program
{
    /// <summary>
    /// Reads the text into a managed string before FreeErrorText releases it, then exits with code
    /// 1, so Check never returns on failure.
    /// </summary>
    static void Check(VixError error)
    {
        if (error != VixError.VIX_OK)
        {
            IntPtr text = vixDisk.GetErrorText((ulong)error, IntPtr.Zero);
            vixDisk.MessageBox(IntPtr.Zero, Marshal.PtrToStringUTF8(text), "Managed example", 0);
            vixDisk.FreeErrorText(text);
            Environment.Exit(1);
        }
    }

    static void Main(string[] args)
    {
        // Registered first so that any later exception, such as a missing args[0], reaches the
        // handler.
        AppDomain.CurrentDomain.UnhandledException += CESXiUtils.UnhandledExceptionsHandler;

        VimService service = new VimService();
        ServiceContent sc = new ServiceContent();
        string[] properties = new string[] { "name", "runtime.powerState" };
        ManagedObjectReference web = service.Add("VirtualMachine", "vm-1", new Dictionary<string, object> { { "name", "web" }, { "runtime.powerState", "poweredOn" } });
        service.Add("VirtualMachine", "vm-2", new Dictionary<string, object> { { "name", "db" }, { "runtime.powerState", "poweredOff" } });
        foreach (KeyValuePair<ManagedObjectReference, Dictionary<string, object>> vm in CESXiUtils.EnumObjectsWithProperties(service, sc, "VirtualMachine", properties))
        {
            Console.WriteLine("VM " + vm.Key.Value + ": " + vm.Value["name"] + ", " + vm.Value["runtime.powerState"]);
        }
        foreach (KeyValuePair<string, object> property in CESXiUtils.GetProperties(service, sc, web, properties))
        {
            Console.WriteLine(web.Value + " " + property.Key + " = " + property.Value);
        }
        TaskInfo info = new TaskInfo { state = TaskInfoState.running };
        ManagedObjectReference task = service.Add("Task", "task-1", new Dictionary<string, object> { { "info", info } });
        // info is the object the inventory holds, so the thread's changes reach later queries;
        // result and progress are set before state so a reader that sees success also finds the
        // result.
        new Thread(() => { Thread.Sleep(2000); info.result = "snapshot-1"; info.progress = 100; info.state = TaskInfoState.success; }).Start();
        object result = null;
        Console.WriteLine("task " + task.Value + ": " + CESXiUtils.WaitForTaskCompletion(service, sc, task, ref result) + ", result " + result);

        // The same log callback serves every logging argument of both Init calls.
        VixDiskLibGenericLogFunc noLog = new VixDiskLibGenericLogFunc();
        vixDisk.VixDiskLibConnectParams connectParams = new vixDisk.VixDiskLibConnectParams();
        IntPtr connection = IntPtr.Zero, disk = IntPtr.Zero, diskInfo = IntPtr.Zero;
        Check(vixDisk.Init(vixDisk.VIXDISKLIB_VERSION_MAJOR, vixDisk.VIXDISKLIB_VERSION_MINOR, noLog, noLog, noLog, null));
        Check(vixDisk.Connect(ref connectParams, ref connection));
        Check(vixDisk.Open(connection, args[0], 0, ref disk));
        Check(vixDisk.GetInfo(disk, ref diskInfo));
        Console.WriteLine("disk: " + Marshal.PtrToStructure<vixDisk.VixDiskLibInfo>(diskInfo).capacity + " sectors, transport "
            + Marshal.PtrToStringUTF8(vixDisk.GetTransportMode(disk)));
        vixDisk.FreeInfo(diskInfo);
        byte[] sector = new byte[vixDisk.VIXDISKLIB_SECTOR_SIZE];
        Encoding.UTF8.GetBytes("written by the Managed example").CopyTo(sector, 0);
        Check(vixDisk.Write(disk, 0, 1, sector));
        // Cleared so the text printed below can only come from the read.
        Array.Clear(sector);
        Check(vixDisk.Read(disk, 0, 1, sector));
        Console.WriteLine("read back: " + Encoding.UTF8.GetString(sector).TrimEnd('\0'));

        IntPtr diskSet = IntPtr.Zero, volumes = IntPtr.Zero, volumeInfo = IntPtr.Zero;
        long volumeCount = 0;
        Check(vixMount.Init(vixMount.VIXMNT_VERSION_MAJOR, vixMount.VIXMNT_VERSION_MINOR, noLog, noLog, noLog, null, null));
        Check(vixMount.OpenDiskSet(new IntPtr[] { disk }, 1, 0, ref diskSet));
        Check(vixMount.GetVolumeHandles(diskSet, ref volumeCount, ref volumes));
        // Takes the first handle of the returned array; volumeCount is not read.
        IntPtr volume = Marshal.ReadIntPtr(volumes);
        Check(vixMount.MountVolume(volume, true));
        Check(vixMount.GetVolumeInfo(volume, ref volumeInfo));
        Console.WriteLine("volume mounted at " + Marshal.PtrToStructure<vixMount.VixVolumeInfo>(volumeInfo).symbolicLink);
        vixMount.FreeVolumeInfo(volumeInfo);
        // Teardown runs in reverse order of setup, closing the disk set and leaving vixMount
        // before the disk it was built on is closed.
        Check(vixMount.DismountVolume(volume, false));
        vixMount.FreeVolumeHandles(volumes);
        Check(vixMount.CloseDiskSet(diskSet));
        vixMount.vixExit();

        Check(vixDisk.Close(disk));
        Check(vixDisk.Disconnect(connection));
        vixDisk.vixExit();
    }
}
