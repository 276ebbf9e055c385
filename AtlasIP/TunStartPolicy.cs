/*
 * Polling loops used around tunnel start: WaitReady waits for the core and adapter to be usable,
 * and WaitReleased waits for a previous adapter to disappear.
 */
using System;
using System.Diagnostics;
using System.Threading;

internal static class TunStartPolicy
{
    private const int PollMs = 100;
    private const int RetryIntervalMs = 50;

    internal static bool WaitReady(Func<bool> alive, Func<bool> ready, Func<TunnelDeviceState> state,
        Action cancelled, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            cancelled();
            if (!alive()) return false;
            TunnelDeviceState current = state();
            // Success needs ready plus a known, present adapter with Problem 0, and cancelled and
            // alive are rechecked just before that test.
            if (ready()) { cancelled(); if (!alive()) return false; if (current.Known && current.Present && current.Problem == 0) return true; }
            int remaining = timeoutMs - (int)sw.ElapsedMilliseconds;
            if (remaining <= 0) return false;
            // With a 250 ms timeout and 230 ms elapsed, this sleeps only 20 ms before one last
            // round.
            Thread.Sleep(Math.Min(PollMs, remaining));
        }
    }

    internal static void WaitReleased(Func<TunnelDeviceState> state, Action cancelled, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            cancelled();
            TunnelDeviceState current = state();
            // An unknown state keeps the loop waiting; on timeout the thrown message carries the
            // last Summary.
            if (current.Known && !current.Present) return;
            if (sw.ElapsedMilliseconds >= timeoutMs)
                throw new Exception("旧虚拟网卡尚未释放，已停止重复启动；" + current.Summary);
            Thread.Sleep(RetryIntervalMs);
        }
    }
}
