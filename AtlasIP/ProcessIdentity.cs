/*
 * Checks whether a running process is a given executable by comparing its full image path with the
 * expected path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class ProcessIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    internal static string ImagePath(int pid)
    {
        IntPtr h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // size goes in as the buffer capacity in characters and comes back as the path length;
            // a failed open or query yields null, and the handle is always closed.
            var sb = new StringBuilder(32768);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? Path.GetFullPath(sb.ToString()) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    internal static bool Matches(Process process, string expected)
    {
        // Both paths are normalized and compared ignoring case; an exited process or any exception
        // counts as no match.
        try { return !process.HasExited && string.Equals(ImagePath(process.Id), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
