/*
 * Tests CESXiUtils against an in-memory VimService that each test fills; xUnit builds a new
 * instance per test, so no inventory carries over, while ServiceContent is left with null
 * references. The tests cover property lookup of one object, enumeration by type, task state
 * polling with success, failure and an unknown task, the unhandled-exception log file, and the
 * certificate callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Threading;
using Managed;
using Vim25Api;
using Xunit;

public class ESXiTests
{
    private readonly VimService service = new VimService();
    private readonly ServiceContent sc = new ServiceContent();

    /// <summary>
    /// Takes alternating name and value arguments; an odd count throws IndexOutOfRangeException at
    /// pairs[i + 1], and a non-string name fails the cast.
    /// </summary>
    private static Dictionary<string, object> Props(params object[] pairs)
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            props[(string)pairs[i]] = pairs[i + 1];
        }
        return props;
    }

    [Fact]
    public void GetPropertiesReturnsOnlySetProperties()
    {
        ManagedObjectReference vm = service.Add("VirtualMachine", "vm-1", Props("name", "web"));
        Dictionary<string, object> row = CESXiUtils.GetProperties(service, sc, vm, new[] { "name", "config.uuid" });
        Assert.Equal("web", row["name"]);
        // A requested property the object lacks is left out of the result rather than stored as
        // null.
        Assert.False(row.ContainsKey("config.uuid"));
    }

    [Fact]
    public void EnumObjectsWithPropertiesListsOnlyTheAskedType()
    {
        // Run before anything is added; the result must be an empty collection, as Assert.Empty
        // throws on null.
        Assert.Empty(CESXiUtils.EnumObjectsWithProperties(service, sc, "VirtualMachine", new[] { "name" }));
        ManagedObjectReference vm1 = service.Add("VirtualMachine", "vm-1", Props("name", "web"));
        ManagedObjectReference vm2 = service.Add("VirtualMachine", "vm-2", Props("name", "db"));
        service.Add("HostSystem", "host-1", Props("name", "esx"));
        var all = CESXiUtils.EnumObjectsWithProperties(service, sc, "VirtualMachine", new[] { "name" });
        Assert.Equal(2, all.Count);
        Assert.Equal("web", all[vm1]["name"]);
        Assert.Equal("db", all[vm2]["name"]);
    }

    [Fact]
    public void TaskStatesFollowTheTask()
    {
        TaskInfo info = new TaskInfo { state = TaskInfoState.running, progress = 10 };
        ManagedObjectReference task = service.Add("Task", "task-1", Props("info", info));
        // The thread sets progress and result before state, so once the wait sees success both are
        // already in place.
        Thread mover = new Thread(() => { Thread.Sleep(500); info.progress = 100; info.result = "done"; info.state = TaskInfoState.success; });
        mover.Start();
        object result = null;
        Assert.Equal(TaskInfoState.success, CESXiUtils.WaitForTaskCompletion(service, sc, task, ref result));
        Assert.Equal("done", result);
        int percent = 0;
        Assert.Equal(TaskInfoState.success, CESXiUtils.TaskState(service, sc, task, ref percent, ref result));
        Assert.Equal(100, percent);

        TaskInfo failed = new TaskInfo { state = TaskInfoState.error, error = new LocalizedMethodFault { localizedMessage = "disk full" } };
        ManagedObjectReference failedTask = service.Add("Task", "task-2", Props("info", failed));
        Assert.Equal(TaskInfoState.error, CESXiUtils.WaitForTaskCompletion(service, sc, failedTask, ref result));
        Assert.Equal("disk full", CESXiUtils.lastError);

        // lastError is static and still holds the previous message, so it is cleared for the next
        // assertion to show that the unknown task set it anew.
        CESXiUtils.lastError = null;
        ManagedObjectReference gone = new ManagedObjectReference { type = "Task", Value = "task-3" };
        // task-3 was never added, so the inventory lookup throws; the wait is expected to report
        // error and record a message instead of throwing.
        Assert.Equal(TaskInfoState.error, CESXiUtils.WaitForTaskCompletion(service, sc, gone, ref result));
        Assert.NotNull(CESXiUtils.lastError);
    }

    [Fact]
    public void UnhandledExceptionsHandlerLogsMessageThenStack()
    {
        Exception ex;
        try { throw new InvalidOperationException("boom"); } catch (Exception e) { ex = e; }
        CESXiUtils.UnhandledExceptionsHandler(null, new UnhandledExceptionEventArgs(ex, true));
        string log = File.ReadAllText("LastCLRFailureStack.log");
        Assert.StartsWith("boom\r\n\r\n", log);
        Assert.EndsWith(ex.StackTrace, log);
    }

    [Fact]
    public void CertPolicyAcceptsOnlyAnErrorFreeCertificate()
    {
        Assert.True(CertPolicy.ValidateRemoteCertificate(null, null, null, SslPolicyErrors.None));
        Assert.False(CertPolicy.ValidateRemoteCertificate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(CertPolicy.ValidateRemoteCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
    }
}
