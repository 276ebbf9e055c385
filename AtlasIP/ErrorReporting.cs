/*
 * Collects anonymous error events and uploads them in the background. Capture builds a sanitized
 * event through Create and queues it under gate. A timer started by Initialize calls Flush after 2
 * seconds and then every 30 seconds. Each Flush sends only the oldest event, trying the endpoints
 * in order until one answers 202. A preference file holding "off" turns reporting off, and
 * disabling also empties the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class ErrorReporting
{
    private static readonly object gate = new object();
    private static readonly Queue<Dictionary<string, object>> queue = new Queue<Dictionary<string, object>>();
    private static readonly HashSet<string> categories = new HashSet<string>(new[] {
        "tun_timeout", "driver_load", "core_exit", "cleanup_busy", "auth_network", "auth_rejected",
        "update_download", "update_integrity", "cache_io", "network_conflict", "slow_connect", "unknown" });
    private static readonly HashSet<string> stages = new HashSet<string>(new[] {
        "startup", "login", "register", "restore", "connect", "wait_adapter", "wait_cleanup", "launch_core",
        "verify_exit", "update", "repair", "logout", "shutdown", "runtime", "mobile", "cleanup",
        "request_config", "wait_device_release", "start_process", "verified", "unknown" });
    private static string version = "4.0.3", preferencePath = "";
    private static bool enabled = true;
    private static int running;
    /// <summary>
    /// nextSend holds the backoff after a failed upload; lastEvent is the time of the last accepted
    /// Capture.
    /// </summary>
    private static DateTime nextSend = DateTime.MinValue, lastEvent = DateTime.MinValue;
    private static System.Threading.Timer timer;

    public static bool Enabled { get { lock (gate) return enabled; } }
    public static void Initialize(string file)
    {
        lock (gate)
        {
            preferencePath = file;
            // A missing file means enabled, an unreadable one means disabled, and anything other
            // than off after trimming means enabled.
            try { enabled = !File.Exists(file) || File.ReadAllText(file).Trim() != "off"; }
            catch { enabled = false; }
            // The timer is created only once, so calling Initialize again only rereads the
            // preference.
            if (timer == null)
                timer = new System.Threading.Timer(delegate { Flush(); }, null, 2000, 30000);
        }
    }
    public static void SetEnabled(bool value)
    {
        lock (gate)
        {
            // Relies on Initialize having set the path; if the write throws, enabled keeps its old
            // value.
            Directory.CreateDirectory(Path.GetDirectoryName(preferencePath));
            File.WriteAllText(preferencePath, value ? "on" : "off");
            enabled = value;
            if (!value) queue.Clear();
        }
    }
    public static Dictionary<string, object> Create(string category, string stage, long elapsed, int attempt,
        bool core, bool adapter, int pnpCode = -1, long pnpStatus = -1)
    {
        // Unlisted category or stage names become unknown, and numbers are clamped: elapsed 700000
        // becomes 600000, attempt -3 becomes 0, and pnpCode 300 becomes 255.
        return new Dictionary<string, object> {
            { "schema", 1 }, { "eventId", Guid.NewGuid().ToString("N") }, { "version", version },
            { "category", categories.Contains(category) ? category : "unknown" },
            { "stage", stages.Contains(stage) ? stage : "unknown" },
            { "osBuild", Math.Max(0, Math.Min(1000000, Environment.OSVersion.Version.Build)) },
            { "elapsedMs", Math.Max(0L, Math.Min(600000L, elapsed)) },
            { "attempt", Math.Max(0, Math.Min(10, attempt)) }, { "coreAlive", core }, { "adapterAlive", adapter },
            { "pnpCode", Math.Max(-1, Math.Min(255, pnpCode)) },
            { "pnpStatus", Math.Max(-1L, Math.Min(uint.MaxValue, pnpStatus)) } };
    }
    public static string Classify(string text, string stage)
    {
        text = text ?? "";
        // Checks run in order and the first match wins. Text with both 设备错误 and 网卡 超时 is
        // driver_load, and an update-stage message that mentions 其他 VPN still becomes
        // update_download.
        if (text.Contains("设备错误") || text.Contains("Code31")) return "driver_load";
        if (text.Contains("网卡") && text.Contains("超时")) return "tun_timeout";
        if (text.Contains("未退出") || text.Contains("清理") || text.Contains("未释放")) return "cleanup_busy";
        if (text.Contains("组件") && (text.Contains("退出") || text.Contains("停止") || text.Contains("死亡"))) return "core_exit";
        if (text.Contains("校验") && stage == "update") return "update_integrity";
        if (stage == "update") return "update_download";
        if (text.Contains("其他 VPN") || text.Contains("网络冲突")) return "network_conflict";
        if (stage == "login" || stage == "register" || stage == "restore")
            return text.Contains("密码") || text.Contains("授权") ? "auth_rejected" : "auth_network";
        return "unknown";
    }
    public static void Capture(string category, string stage, long elapsed = 0, int attempt = 0,
        bool core = false, bool adapter = false, int pnpCode = -1, long pnpStatus = -1)
    {
        try
        {
            lock (gate)
            {
                // Events arriving within 3 seconds of the last accepted one are dropped without
                // moving lastEvent. A full queue of 50 loses its oldest entry.
                if (!enabled || DateTime.UtcNow - lastEvent < TimeSpan.FromSeconds(3)) return;
                lastEvent = DateTime.UtcNow;
                if (queue.Count >= 50) queue.Dequeue();
                Dictionary<string, object> evt = Create(category, stage, elapsed, attempt, core, adapter,
                    pnpCode, pnpStatus);
                // queuedAt lets Flush age events out and is stripped before sending.
                evt["queuedAt"] = DateTime.UtcNow.Ticks;
                queue.Enqueue(evt);
            }
        }
        catch { }
    }
    private static void Flush()
    {
        // Overlapping timer callbacks return here while an upload is still running.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return;
        try
        {
            Dictionary<string, object> row;
            byte[] body;
            lock (gate)
            {
                if (!enabled || DateTime.UtcNow < nextSend) return;
                // Events queued a day or more ago are discarded.
                while (queue.Count > 0 && DateTime.UtcNow.Ticks - (long)queue.Peek()["queuedAt"] >= TimeSpan.TicksPerDay)
                    queue.Dequeue();
                if (queue.Count == 0) return;
                row = new Dictionary<string, object>(queue.Peek());
                row.Remove("queuedAt");
            }
            // Serializing and sending happen outside the lock, so Capture is not held up by the
            // network.
            body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(row));
            bool ok = false;
            string[] urls = { "https://admin.ip.control.example", "https://admin.ip2.control.example",
                "https://atlas-control-1.example:2053",
                "https://atlas-control-2.example:2053" };
            foreach (string url in urls)
            {
                // Disabling reporting during an upload stops it before the next endpoint is tried.
                lock (gate) if (!enabled) return;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url + "/api/client/errors");
                    request.Method = "POST"; request.ContentType = "application/json";
                    request.ContentLength = body.Length; request.Timeout = 3000;
                    // Requests bypass any proxy and refuse redirects.
                    request.ReadWriteTimeout = 3000; request.Proxy = null; request.KeepAlive = false; request.AllowAutoRedirect = false;
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    // Only 202 Accepted counts as delivered; any error or other status falls
                    // through to the next endpoint.
                    using (var response = (HttpWebResponse)request.GetResponse())
                        ok = response.StatusCode == HttpStatusCode.Accepted;
                    if (ok) break;
                }
                catch { }
            }
            lock (gate)
            {
                // The head is removed only if it is still the sent event, since Capture may have
                // evicted it from a full queue in the meantime.
                if (ok && queue.Count > 0 && Convert.ToString(queue.Peek()["eventId"]) == Convert.ToString(row["eventId"])) queue.Dequeue();
                // Success allows the next event on the next tick; any failure waits five minutes.
                nextSend = DateTime.UtcNow.AddMinutes(ok ? 0 : 5);
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref running, 0); }
    }
}
