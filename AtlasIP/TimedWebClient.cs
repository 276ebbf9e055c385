/*
 * Subclasses WebClient so every request it builds gets one time limit, in milliseconds, for the
 * response and for stream reads and writes.
 */
using System;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

/// <summary>
/// 带超时控制的 WebClient，防止证书/网络问题导致永久挂死
/// </summary>
public sealed class TimedWebClient : WebClient
{
    private readonly int timeout;
    public TimedWebClient(int timeoutMs) { timeout = timeoutMs; }
    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest req = base.GetWebRequest(address);
        // Timeout covers only waiting for the response, so a stalled body read would otherwise
        // hang.
        req.Timeout = timeout;
        HttpWebRequest hwr = req as HttpWebRequest;
        // Only HTTP(S) requests get the read/write limit, closed connections and no proxy; other
        // schemes keep just Timeout.
        if (hwr != null) { hwr.ReadWriteTimeout = timeout; hwr.KeepAlive = false; hwr.Proxy = null; }
        return req;
    }
}
