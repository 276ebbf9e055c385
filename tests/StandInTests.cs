/*
 * Integration tests that drive NativeTunDevice, TunStartPolicy, CoreShutdown and ErrorReporting
 * through files and processes on Linux. An adapter is a file under CFGMGR32_DEVICES whose text
 * gives its problem code and an optional hex status; deleting the file removes the device. The
 * core is the sing-box.exe that sits beside the test assembly. Delivered error events appear as
 * lines in the file named by COLLECTOR_EVENTS. All of these paths come from the environment
 * exported by stubs/env.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The jobs that run through the stand-ins in stubs/: run with stubs/env sourced, as the README says.
public class StandInTests
{
    static string Node(string name)
    {
        // The node file is named after the instance id, with each backslash turned into '#'.
        return Path.Combine(Environment.GetEnvironmentVariable("CFGMGR32_DEVICES"), NativeTunDevice.InstanceId(name).Replace('\\', '#'));
    }

    [Fact]
    public void ReadReportsTheAdapterNode()
    {
        string node = Node("AtlasIP-Read");
        // With no node, the adapter is known but absent and the query result is 13.
        File.Delete(node);
        TunnelDeviceState state = NativeTunDevice.Read("AtlasIP-Read");
        Assert.True(state.Known);
        Assert.False(state.Present);
        Assert.Equal(13u, state.QueryResult);
        File.WriteAllText(node, "0");
        state = NativeTunDevice.Read("AtlasIP-Read");
        Assert.True(state.Known && state.Present);
        Assert.Equal(0u, state.Problem);
        Assert.Null(state.ProblemStatus);
        // A problem code followed by a hex status fills both fields.
        File.WriteAllText(node, "28 0xC0000490");
        state = NativeTunDevice.Read("AtlasIP-Read");
        Assert.Equal(28u, state.Problem);
        Assert.Equal(0xC0000490u, state.ProblemStatus);
        // A code without a status gives a status query result of 37 and no ProblemStatus, the same
        // rejection DecodeProblemStatus makes for a nonzero result at 204.
        File.WriteAllText(node, "31");
        state = NativeTunDevice.Read("AtlasIP-Read");
        Assert.Equal(31u, state.Problem);
        Assert.Equal(37u, state.StatusQueryResult);
        Assert.Null(state.ProblemStatus);
        File.Delete(node);
    }

    [Fact]
    public void TunStartPolicyFollowsTheAdapterNode()
    {
        string node = Node("AtlasIP-Tun");
        File.Delete(node);
        // The node only appears after 400 ms, so WaitReady has to keep polling through the absent
        // readings.
        new Thread(() => { Thread.Sleep(400); File.WriteAllText(node, "0"); }).Start();
        Assert.True(TunStartPolicy.WaitReady(() => true, () => true, () => NativeTunDevice.Read("AtlasIP-Tun"), () => { }, 5000));
        // While the node exists, WaitReleased times out after 300 ms, and its message shows the
        // present reading.
        var error = Assert.Throws<Exception>(() => TunStartPolicy.WaitReleased(() => NativeTunDevice.Read("AtlasIP-Tun"), () => { }, 300));
        Assert.Contains("known=True present=True problem=0", error.Message);
        // Deleting the node after 400 ms lets the next WaitReleased return normally.
        new Thread(() => { Thread.Sleep(400); File.Delete(node); }).Start();
        TunStartPolicy.WaitReleased(() => NativeTunDevice.Read("AtlasIP-Tun"), () => { }, 5000);
        Assert.False(File.Exists(node));
    }

    static string Folder { get { return Path.GetDirectoryName(typeof(CoreShutdown).Assembly.Location); } }

    // Mono keeps its own spawn time as the StartTime of a child it started, and works out every other
    // process's from /proc, as the helper does; so the core is started through a shell that leaves it.
    static Process Start(string file, string arguments = "")
    {
        // The shell starts the program in the background, prints its pid with echo $! and exits,
        // so the program is not Mono's child. Its output goes to /dev/null, so ReadToEnd finishes
        // when the shell exits instead of waiting on the background program's copy of the pipe.
        var shell = new ProcessStartInfo("/bin/sh", "-c \"'" + file + "' " + arguments + " >/dev/null 2>&1 & echo $!\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
        int pid;
        using (Process process = Process.Start(shell)) pid = int.Parse(process.StandardOutput.ReadToEnd().Trim());
        Thread.Sleep(300);
        return Process.GetProcessById(pid);
    }

    static bool Gone(Process process)
    {
        // Polls for up to 3 seconds in 50 ms steps.
        for (int waited = 0; waited < 3000 && !process.HasExited; waited += 50) Thread.Sleep(50);
        return process.HasExited;
    }

    [Fact]
    public void RequestGracefulStopsTheCoreThroughTheHelper()
    {
        using (Process core = Start(Path.Combine(Folder, "sing-box.exe")))
        {
            // The helper path is the built AtlasIP.exe. A return of 0 must be followed by the core
            // exiting within 3 seconds.
            Assert.Equal(0, CoreShutdown.RequestGraceful(core, Path.Combine(Folder, "AtlasIP.exe"), false));
            Assert.True(Gone(core));
        }
    }

    [Fact]
    public void SignalHelperRefusesWhatIsNotTheCore()
    {
        // Pid 0 is refused with 20.
        Assert.Equal(20, CoreShutdown.RunSignalHelper(0, 0));
        using (Process core = Start(Path.Combine(Folder, "sing-box.exe")))
        using (Process other = Start("/bin/sleep", "30"))
        {
            long ticks = core.StartTime.ToUniversalTime().Ticks;
            // A start time off by a single tick is refused with 21, so the helper needs the exact
            // start time.
            Assert.Equal(21, CoreShutdown.RunSignalHelper(core.Id, ticks + 1));
            // Another program with its own correct start time is also refused with 21, so matching
            // the start time alone is not enough.
            Assert.Equal(21, CoreShutdown.RunSignalHelper(other.Id, other.StartTime.ToUniversalTime().Ticks));
            Assert.False(core.HasExited);
            core.Kill();
            other.Kill();
            Assert.True(Gone(core));
            // Once the core has exited, the same pid and ticks return 0.
            Assert.Equal(0, CoreShutdown.RunSignalHelper(core.Id, ticks));
        }
    }
}

public class ErrorReportingTests
{
    static string[] Delivered()
    {
        string store = Environment.GetEnvironmentVariable("COLLECTOR_EVENTS");
        // With no collector file yet, nothing counts as delivered.
        return File.Exists(store) ? File.ReadAllLines(store) : new string[0];
    }

    static string[] WaitForDelivery(int before)
    {
        // Waits up to 6 seconds for any new line to arrive.
        for (int waited = 0; waited < 6000 && Delivered().Length == before; waited += 100) Thread.Sleep(100);
        return Delivered().Skip(before).ToArray();
    }

    static void Flush()
    {
        // Reflection calls the private static Flush so any queued events are sent before the
        // counts are checked.
        typeof(ErrorReporting).GetMethod("Flush", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
    }

    [Fact]
    public void CapturedEventsReachTheCollectorWhileEnabled()
    {
        string preference = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "reporting");
        ErrorReporting.Initialize(preference);
        Assert.True(ErrorReporting.Enabled);
        int before = Delivered().Length;
        // 700000 ms is clamped to 600000, and the status is written as the unsigned decimal
        // 3221226640.
        ErrorReporting.Capture("core_exit", "launch_core", 700000, 2, true, false, 28, 0xC0000490L);
        ErrorReporting.Capture("tun_timeout", "connect");
        string[] sent = WaitForDelivery(before);
        // One line arrives and Flush adds none, so the second capture, made right after the first,
        // is never delivered.
        Assert.Single(sent);
        Assert.Contains("\"category\": \"core_exit\"", sent[0]);
        Assert.Contains("\"stage\": \"launch_core\"", sent[0]);
        Assert.Contains("\"elapsedMs\": 600000", sent[0]);
        Assert.Contains("\"pnpStatus\": 3221226640", sent[0]);
        Assert.DoesNotContain("queuedAt", sent[0]);
        Flush();
        Assert.Equal(before + 1, Delivered().Length);

        Thread.Sleep(3100);
        ErrorReporting.SetEnabled(false);
        // SetEnabled stores the choice as "off" or "on" in the preference file.
        Assert.Equal("off", File.ReadAllText(preference));
        Assert.False(ErrorReporting.Enabled);
        ErrorReporting.Capture("tun_timeout", "connect");
        Flush();
        // A capture made while disabled is not delivered, even after Flush.
        Assert.Equal(before + 1, Delivered().Length);
        ErrorReporting.SetEnabled(true);
        Assert.Equal("on", File.ReadAllText(preference));
        // Initialize trims the file, so " off\n" still reads as disabled.
        File.WriteAllText(preference, " off\n");
        ErrorReporting.Initialize(preference);
        Assert.False(ErrorReporting.Enabled);
        ErrorReporting.Capture("tun_timeout", "connect");
        Flush();
        Assert.Equal(before + 1, Delivered().Length);
    }
}
