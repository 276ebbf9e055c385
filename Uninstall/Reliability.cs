/*
 * Shared helpers that hold no common state. AtomicWrite stages bytes in a uniquely named sibling
 * file, forces them to disk and then swaps that file into place. ValidUpdate and ShouldPrompt
 * decide whether an advertised update is well formed and whether to offer it now. RetryHttp sorts
 * status codes, and ComponentAdvice turns error text into user guidance. RunBounded runs a console
 * tool with a deadline and turns timeouts or nonzero exits into exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

internal static class Reliability
{
    internal static void AtomicWrite(string target, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The random suffix keeps concurrent writers apart, and FileMode.CreateNew fails instead
        // of reusing an existing temp file.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes past the operating system cache before the temp
                // file becomes the target.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so the first write falls back to Move.
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        }
        finally
        {
            // The temp file is still here only when a step failed, so no stray .new file is left
            // behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    internal static bool ValidUpdate(string version, string path, string hash)
    {
        Version v;
        // The round-trip check rejects strings that parse but normalize differently: "1.2.03"
        // becomes "1.2.3" and fails, while "1.2.3" passes.
        if (!Version.TryParse(version, out v) || v.Major < 1 || version != v.ToString()) return false;
        if (string.IsNullOrEmpty(path) || !path.StartsWith("/download/", StringComparison.Ordinal) ||
            path.Contains("..") || path.Contains("\\") || path.Contains("\r") || path.Contains("\n") || path.Contains("#"))
            return false;
        // The hash must be exactly 64 hex digits, in either case.
        if (hash == null || hash.Length != 64) return false;
        foreach (char item in hash) if (!Uri.IsHexDigit(item)) return false;
        return true;
    }
    internal static bool ShouldPrompt(string latest, string deferred, DateTime now, DateTime until, bool manual, bool force)
    {
        // The prompt is skipped only when the same version was deferred and the deferral window is
        // still open.
        return manual || force || latest != deferred || now >= until;
    }
    internal static bool RetryHttp(int status)
    {
        // Server errors and request timeouts are retryable, and every other status is final.
        return status >= 500 || status == 408;
    }
    internal static string ComponentAdvice(string message)
    {
        string text = (message ?? "").ToLowerInvariant();
        if (text.Contains("组件缺失") || text.Contains("找不到指定文件"))
            return "安装组件缺失，请运行完整安装包进行覆盖修复，无需先卸载。";
        if (text.Contains("1223") || text.Contains("用户取消"))
            return "已取消管理员授权。请重新连接并允许凌境的授权提示，无需重装。";
        return "连接组件未就绪。请先点击“恢复网络”，再重试；若 Windows 提示需要重启，先重启电脑。仍失败请提供连接诊断，不要反复卸载重装。";
    }
    internal static string RunBounded(string file, string arguments, int timeoutMs)
    {
        using (var process = Process.Start(new ProcessStartInfo
        {
            FileName = file, Arguments = arguments, UseShellExecute = false,
            CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        }))
        {
            if (process == null) throw new IOException("无法启动维护工具");
            // Both pipes are drained asynchronously before waiting, so a tool that fills one pipe
            // cannot stall its own exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); process.WaitForExit(1000); } catch { }
                throw new TimeoutException("维护工具超时；未声明操作成功");
            }
            // The readers get a short grace period after the process exits.
            if (!Task.WaitAll(new Task[] { output, error }, 2000)) throw new TimeoutException("维护工具输出读取超时");
            if (process.ExitCode != 0) throw new IOException("维护工具返回错误码 " + process.ExitCode);
            return output.Result;
        }
    }
}
