/*
 * xUnit tests for the HTTP client's timeout, the building and classifying of error events, adapter
 * instance ids, problem-status decoding and the tunnel start policy's polling loops. Most tests
 * call static methods with literal inputs and check the exact values returned. The two network
 * tests use the one-request loopback server from Serve. The policy tests feed TunStartPolicy
 * readings built by Device, so each outcome depends only on the lambdas passed in.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class ClientTests
{
    // A loopback server that answers each connection with the given bytes, or not at all when null.
    static int Serve(string reply)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
        // listening has started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            // Only one connection is accepted before the listener stops, so each server answers a
            // single request.
            using (TcpClient client = listener.AcceptTcpClient())
            {
                var buffer = new byte[4096];
                // One Read takes in the request without parsing it, so the reply does not depend
                // on what was asked.
                client.GetStream().Read(buffer, 0, buffer.Length);
                // Holding the connection silent for 5 seconds outlasts the 500 ms client limit in
                // the silent-server test.
                if (reply == null) Thread.Sleep(5000);
                else client.GetStream().Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
            }
            listener.Stop();
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void TimedWebClientDownloadsABody()
    {
        // Content-Length 5 matches "hello", and Connection: close ends the response once the body
        // is sent.
        int port = Serve("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello");
        using (var client = new TimedWebClient(5000))
            Assert.Equal("hello", client.DownloadString("http://127.0.0.1:" + port + "/"));
    }

    [Fact]
    public void TimedWebClientGivesUpOnASilentServer()
    {
        int port = Serve(null);
        using (var client = new TimedWebClient(500))
        {
            // The status must be Timeout, so the client's 500 ms limit has to fire before the
            // server ever replies.
            var error = Assert.Throws<WebException>(() => client.DownloadString("http://127.0.0.1:" + port + "/"));
            Assert.Equal(WebExceptionStatus.Timeout, error.Status);
        }
    }

    [Fact]
    public void CreateClampsNumbersAndUnlistedNames()
    {
        // Each value is clamped: elapsed 700000 becomes 600000, attempt -3 becomes 0, pnpCode 300
        // becomes 255 and pnpStatus 5000000000 becomes 4294967295. The unlisted category becomes
        // "unknown", while the listed stage is kept.
        var evt = ErrorReporting.Create("bogus", "connect", 700000, -3, true, false, 300, 5000000000L);
        Assert.Equal("unknown", evt["category"]);
        Assert.Equal("connect", evt["stage"]);
        Assert.Equal(600000L, evt["elapsedMs"]);
        Assert.Equal(0, evt["attempt"]);
        Assert.Equal(255, evt["pnpCode"]);
        Assert.Equal(4294967295L, evt["pnpStatus"]);
        // An unlisted stage also becomes "unknown", attempt 99 is capped at 10 and a negative
        // elapsed time becomes 0.
        evt = ErrorReporting.Create("core_exit", "nowhere", -5, 99, false, false, -9, -9);
        Assert.Equal("unknown", evt["stage"]);
        Assert.Equal(10, evt["attempt"]);
        Assert.Equal(0L, evt["elapsedMs"]);
    }

    [Fact]
    public void ClassifyTakesTheFirstMatchInOrder()
    {
        // The first message ends with the exact text of the second, yet it yields driver_load, so
        // that rule is checked before tun_timeout.
        Assert.Equal("driver_load", ErrorReporting.Classify("设备错误：网卡启动超时", "connect"));
        Assert.Equal("tun_timeout", ErrorReporting.Classify("网卡启动超时", "connect"));
        Assert.Equal("cleanup_busy", ErrorReporting.Classify("旧网卡未释放", "connect"));
        Assert.Equal("core_exit", ErrorReporting.Classify("组件意外退出", "connect"));
        Assert.Equal("update_integrity", ErrorReporting.Classify("校验失败", "update"));
        // The same text gives update_download in the update stage but network_conflict in connect,
        // so the stage takes part in choosing the category.
        Assert.Equal("update_download", ErrorReporting.Classify("检测到其他 VPN", "update"));
        Assert.Equal("network_conflict", ErrorReporting.Classify("检测到其他 VPN", "connect"));
        Assert.Equal("auth_rejected", ErrorReporting.Classify("密码错误", "login"));
        Assert.Equal("auth_network", ErrorReporting.Classify("连接失败", "restore"));
        // A null message gives "unknown" instead of throwing.
        Assert.Equal("unknown", ErrorReporting.Classify(null, "connect"));
    }

    [Fact]
    public void InstanceIdIsStablePerAdapterNameAndRefusesOtherNames()
    {
        // The id is a lowercase GUID in braces after SWD\WINTUN\. It comes out the same for the
        // same name and differs between names, while other names, even blank ones, throw.
        string id = NativeTunDevice.InstanceId("AtlasIP-Tun");
        Assert.Matches(@"^SWD\\WINTUN\\\{[0-9a-f-]{36}\}$", id);
        Assert.Equal(id, NativeTunDevice.InstanceId("AtlasIP-Tun"));
        Assert.NotEqual(id, NativeTunDevice.InstanceId("AtlasIP-Tun2"));
        Assert.Throws<InvalidOperationException>(() => NativeTunDevice.InstanceId("Wintun"));
        Assert.Throws<InvalidOperationException>(() => NativeTunDevice.InstanceId(" "));
    }

    [Fact]
    public void DecodeProblemStatusNeedsSuccessNtStatusTypeAndFourBytes()
    {
        // Only a zero result together with type 24 and size 4 returns the raw value. A different
        // result, type or size gives null.
        Assert.Equal(0xC0000490u, NativeTunDevice.DecodeProblemStatus(0, 24, 4, 0xC0000490u));
        Assert.Null(NativeTunDevice.DecodeProblemStatus(37, 24, 4, 1));
        Assert.Null(NativeTunDevice.DecodeProblemStatus(0, 7, 4, 1));
        Assert.Null(NativeTunDevice.DecodeProblemStatus(0, 24, 8, 1));
    }

    static TunnelDeviceState Device(bool known, bool present, uint problem)
    {
        // Every reading carries the same status, so the failure message at 235 has a fixed text to
        // match.
        return new TunnelDeviceState { Known = known, Present = present, Problem = problem, ProblemStatus = 0xC0000490u };
    }

    [Fact]
    public void WaitReadyNeedsAliveReadyAndAHealthyAdapter()
    {
        int cancels = 0;
        Action cancelled = () => cancels++;
        // True needs a live core, a ready signal and a known, present adapter with problem 0, all
        // within 1000 ms.
        Assert.True(TunStartPolicy.WaitReady(() => true, () => true, () => Device(true, true, 0), cancelled, 1000));
        Assert.False(TunStartPolicy.WaitReady(() => false, () => true, () => Device(true, true, 0), cancelled, 1000));
        // Problem 28 never counts as healthy, so the call runs out its 300 ms and returns false.
        Assert.False(TunStartPolicy.WaitReady(() => true, () => true, () => Device(true, true, 28), cancelled, 300));
        Assert.False(TunStartPolicy.WaitReady(() => true, () => false, () => Device(true, true, 0), cancelled, 300));
        // At least one of the calls above invoked the cancellation callback while waiting.
        Assert.True(cancels > 0);
        // An exception thrown by the callback escapes WaitReady instead of turning into false.
        Assert.Throws<OperationCanceledException>(() => TunStartPolicy.WaitReady(() => true, () => true,
            () => Device(true, true, 0), () => { throw new OperationCanceledException(); }, 1000));
    }

    [Fact]
    public void WaitReleasedWaitsThroughUnknownStatesAndReportsTheLastOne()
    {
        int reads = 0;
        // The first two readings are unknown and the third is known and absent, so the loop ends
        // after exactly three reads. Unknown readings therefore count as still waiting.
        TunStartPolicy.WaitReleased(() => ++reads < 3 ? Device(false, false, 0) : Device(true, false, 0), () => { }, 5000);
        Assert.Equal(3, reads);
        // Readings that stay unknown end in a plain Exception once 200 ms pass, and its message
        // includes the last reading's Summary.
        var error = Assert.Throws<Exception>(() => TunStartPolicy.WaitReleased(() => Device(false, false, 0), () => { }, 200));
        Assert.Contains("known=False present=False problem=0 status=0xC0000490", error.Message);
    }
}
