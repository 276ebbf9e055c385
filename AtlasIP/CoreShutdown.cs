/*
 * Stops the sing-box core by sending it a console break from a separate helper process.
 * RequestGraceful launches the helper, elevated through runas when asked, and passes the core's
 * PID and UTC start ticks, which are the values RunSignalHelper verifies. The helper's exit code
 * becomes the caller's result. 0 means the core exited or was already gone, 20 to 29 come from
 * RunSignalHelper, and 30 to 32 come from launching the helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class CoreShutdown
{
    private const uint CtrlBreak = 1;
    private const int CoreGracePeriodMs = 4000;

    // The helper attaches only while the core process still matches both its
    // image path and UTC start time, then sends it a console break signal so
    // it can run its own exit path.
    internal static int RunSignalHelper(int pid, long startedUtcTicks)
    {
        string expected = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
        if (pid <= 0 || pid == Process.GetCurrentProcess().Id) return 20;
        bool attached = false, handlerSet = false;
        try
        {
            using (Process p = Process.GetProcessById(pid))
            {
                if (!ProcessIdentity.Matches(p, expected) || p.StartTime.ToUniversalTime().Ticks != startedUtcTicks)
                    return 21;
                // The helper drops its own console first, because a process can be attached to
                // only one console.
                FreeConsole();
                if (!AttachConsole((uint)pid)) return 22;
                attached = true;
                var list = new uint[64];
                uint count = GetConsoleProcessList(list, (uint)list.Length);
                // GetConsoleProcessList returns the needed size when the buffer is too small, so a
                // count above 64 means the list was cut off.
                if (count == 0 || count > list.Length) return 23;
                uint helper = (uint)Process.GetCurrentProcess().Id;
                bool containsCore = false;
                // Group 0 below reaches every process on this console, so the break is sent only
                // when the console holds the core and this helper alone.
                for (int i = 0; i < count; i++)
                {
                    if (list[i] == pid) containsCore = true;
                    else if (list[i] != helper) return 24;
                }
                // Identity is checked again after attaching, so a PID reused since the first check
                // is not signalled.
                if (!containsCore || p.HasExited || !ProcessIdentity.Matches(p, expected) || p.StartTime.ToUniversalTime().Ticks != startedUtcTicks)
                    return 25;
                // The ignoring handler keeps the helper itself alive when the break arrives.
                if (!SetConsoleCtrlHandler(Ignore, true)) return 26;
                handlerSet = true;
                if (!GenerateConsoleCtrlEvent(CtrlBreak, 0)) return 27;
                return p.WaitForExit(CoreGracePeriodMs) ? 0 : 28;
            }
        }
        catch (ArgumentException) { return 0; }
        catch { return 29; }
        finally
        {
            if (attached) FreeConsole();
            if (handlerSet) SetConsoleCtrlHandler(Ignore, false);
        }
    }

    internal static int RequestGraceful(Process core, string helper, bool elevate)
    {
        try
        {
            if (core.HasExited) return 0;
            var psi = new ProcessStartInfo
            {
                FileName = helper,
                Arguments = "--stop-core " + core.Id + " " + core.StartTime.ToUniversalTime().Ticks,
                UseShellExecute = elevate, CreateNoWindow = !elevate, WindowStyle = ProcessWindowStyle.Hidden
            };
            if (elevate) psi.Verb = "runas";
            using (Process h = Process.Start(psi))
            {
                if (h == null) return 30;
                // The extra 1500 ms over the core's 4000 ms grace period gives the helper time to
                // start and report. A helper that is still running after that is killed, and 31 is
                // returned.
                if (!h.WaitForExit(CoreGracePeriodMs + 1500))
                {
                    try { h.Kill(); } catch { }
                    return 31;
                }
                return h.ExitCode;
            }
        }
        catch { return 32; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint pid);

    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList([Out] uint[] processes, uint count);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint type, uint group);

    private delegate bool ControlHandler(uint type);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(ControlHandler handler, bool add);
    /// <summary>
    /// Held in a static field so the delegate handed to native code is not collected while it is
    /// registered.
    /// </summary>
    private static readonly ControlHandler Ignore = delegate { return true; };
}
