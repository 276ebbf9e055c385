/*
 * Tests for Reliability's file replacement, update-offer checks, prompt deferral, HTTP retry rule,
 * advice text and time-limited process runs. Parallel test runs are turned off for the whole
 * assembly, so tests that share environment folders and the collector file run one after another.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReliabilityTests
{
    [Fact]
    public void AtomicWriteCreatesThenReplacesWithoutLeavingTempFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string target = Path.Combine(folder, "sub", "settings.json");
        Reliability.AtomicWrite(target, Encoding.UTF8.GetBytes("first"));
        Assert.Equal("first", File.ReadAllText(target));
        Reliability.AtomicWrite(target, Encoding.UTF8.GetBytes("second"));
        Assert.Equal("second", File.ReadAllText(target));
        // A single file in the folder shows that the second write replaced the target and left no
        // temporary file behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ValidUpdateAcceptsOnlyWellFormedOffers()
    {
        // The hash is 64 hex characters in mixed case. One character fewer (271) or a non-hex
        // first character (272) is refused.
        string hash = new string('a', 32) + new string('F', 32);
        Assert.True(Reliability.ValidUpdate("4.0.3", "/download/AtlasIP-4.0.3.exe", hash));
        // A leading zero in a version part is refused.
        Assert.False(Reliability.ValidUpdate("4.0.03", "/download/a.exe", hash));
        Assert.False(Reliability.ValidUpdate("0.9.1", "/download/a.exe", hash));
        // The path must stay under /download/, with no ".." segment and no fragment.
        Assert.False(Reliability.ValidUpdate("4.0.3", "/other/a.exe", hash));
        Assert.False(Reliability.ValidUpdate("4.0.3", "/download/../a.exe", hash));
        Assert.False(Reliability.ValidUpdate("4.0.3", "/download/a.exe#x", hash));
        Assert.False(Reliability.ValidUpdate("4.0.3", "/download/a.exe", hash.Substring(1)));
        Assert.False(Reliability.ValidUpdate("4.0.3", "/download/a.exe", "g" + hash.Substring(1)));
    }

    [Fact]
    public void ShouldPromptSkipsOnlyAnOpenDeferralOfTheSameVersion()
    {
        DateTime now = new DateTime(2026, 12, 18), until = now.AddDays(1);
        // Only the same version, still before its deferral end and with both flags false, skips
        // the prompt. A newer version, a time equal to the end, or either flag set brings the
        // prompt back.
        Assert.False(Reliability.ShouldPrompt("4.0.3", "4.0.3", now, until, false, false));
        Assert.True(Reliability.ShouldPrompt("4.0.4", "4.0.3", now, until, false, false));
        Assert.True(Reliability.ShouldPrompt("4.0.3", "4.0.3", until, until, false, false));
        Assert.True(Reliability.ShouldPrompt("4.0.3", "4.0.3", now, until, true, false));
        Assert.True(Reliability.ShouldPrompt("4.0.3", "4.0.3", now, until, false, true));
    }

    [Fact]
    public void RetryHttpRetriesServerErrorsAndRequestTimeouts()
    {
        // 5xx codes and 408 are retried, while other 4xx codes and 2xx codes are not.
        Assert.True(Reliability.RetryHttp(503));
        Assert.True(Reliability.RetryHttp(408));
        Assert.False(Reliability.RetryHttp(404));
        Assert.False(Reliability.RetryHttp(200));
    }

    [Fact]
    public void ComponentAdviceMatchesTheMessage()
    {
        Assert.Contains("完整安装包", Reliability.ComponentAdvice("系统找不到指定文件。"));
        Assert.Contains("管理员授权", Reliability.ComponentAdvice("Win32Exception 1223"));
        Assert.Contains("恢复网络", Reliability.ComponentAdvice(null));
    }

    [Fact]
    public void RunBoundedReturnsOutputAndThrowsOnFailureOrTimeout()
    {
        // Only stdout is returned, so the "noise" on stderr is dropped. A nonzero exit raises
        // IOException with the code in its message, and running past 300 ms raises
        // TimeoutException.
        Assert.Equal("hello\n", Reliability.RunBounded("/bin/sh", "-c \"echo hello; echo noise >&2\"", 10000));
        var failed = Assert.Throws<IOException>(() => Reliability.RunBounded("/bin/sh", "-c \"exit 3\"", 10000));
        Assert.Contains("3", failed.Message);
        Assert.Throws<TimeoutException>(() => Reliability.RunBounded("/bin/sleep", "10", 300));
    }
}
