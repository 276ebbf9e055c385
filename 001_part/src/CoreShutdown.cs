/*
 * Stops the core gracefully through a separate helper run and reports each result as a status
 * code. RequestGraceful starts the helper with "--stop-core", the core's process id and its UTC
 * start ticks, elevating through "runas" when asked, and returns the helper's exit code.
 * RunSignalHelper verifies the target, attaches to its console, sends Ctrl+Break and waits for the
 * target to exit. Helper results are 0 or 20–29, and launcher failures are 30–32.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class CoreShutdown
{
    private delegate bool ControlHandler(uint type);
    /// <summary>
    /// Held in a static field so the delegate passed to native code is not garbage-collected while
    /// registered; returning true keeps the helper alive when the break reaches it.
    /// </summary>
    private static readonly ControlHandler Ignore = delegate { return true; };
    private static ControlHandler registeredHandler;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint pid);
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetConsoleProcessList([Out] uint[] processes, uint count);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GenerateConsoleCtrlEvent(uint type, uint group);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleCtrlHandler(ControlHandler handler, bool add);

    internal static int RunSignalHelper(int pid, long startedUtcTicks)
    {
        string core = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
        // Id zero or below, or the helper's own id, is rejected with 20.
        if (pid <= 0 || pid == Process.GetCurrentProcess().Id) return 20;
        bool attached = false, ignoring = false;
        try
        {
            using (var p = Process.GetProcessById(pid))
            {
                // Matching the start time as well as the path rejects a reused process id.
                if (!ProcessIdentity.Matches(p, core) || p.StartTime.ToUniversalTime().Ticks != startedUtcTicks) return 21;
                // A process can attach to only one console, so the helper drops its own first.
                FreeConsole();
                if (!AttachConsole((uint)pid)) return 22;
                attached = true;
                uint[] ids = new uint[64];
                uint count = GetConsoleProcessList(ids, (uint)ids.Length);
                // A count above 64 means the buffer was too small.
                if (count == 0 || count > ids.Length) return 23;
                uint helper = (uint)Process.GetCurrentProcess().Id; bool target = false;
                // Group 0 signals every process on the console, so any process other than the
                // target and helper aborts with 24.
                for (int i = 0; i < count; i++)
                {
                    if (ids[i] == pid) target = true;
                    else if (ids[i] != helper) return 24;
                }
                if (!target || p.HasExited || !ProcessIdentity.Matches(p, core) || p.StartTime.ToUniversalTime().Ticks != startedUtcTicks) return 25;
                if (!SetConsoleCtrlHandler(Ignore, true)) return 26; ignoring = true;
                // Event type 1 is Ctrl+Break.
                if (!GenerateConsoleCtrlEvent(1, 0)) return 27;
                return p.WaitForExit(4000) ? 0 : 28;
            }
        }
        catch (ArgumentException) { return 0; }
        catch { return 29; }
        finally { if (attached) FreeConsole(); if (ignoring) SetConsoleCtrlHandler(Ignore, false); }
    }

    /// <summary>
    /// Its 5500 ms wait exceeds the helper's 4000 ms wait, so a timeout kills the helper and
    /// returns 31.
    /// </summary>
    internal static int RequestGraceful(Process core, string helper, bool elevate)
    {
        try
        {
            if (core.HasExited) return 0;
            var info = new ProcessStartInfo { FileName = helper, Arguments = "--stop-core " + core.Id + " " + core.StartTime.ToUniversalTime().Ticks, UseShellExecute = elevate, CreateNoWindow = !elevate, WindowStyle = ProcessWindowStyle.Hidden };
            if (elevate) info.Verb = "runas";
            using (var p = Process.Start(info))
            {
                if (p == null) return 30;
                if (!p.WaitForExit(5500)) { try { p.Kill(); } catch { } return 31; }
                return p.ExitCode;
            }
        }
        catch { return 32; }
    }
}
