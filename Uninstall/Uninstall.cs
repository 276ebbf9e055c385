/*
 * After a Yes answer and a check that it runs from the expected Program Files folder, Main removes
 * the product in a fixed order. It stops the watchdog and then the accelerator service, ends
 * matching processes, deletes the firewall rule group, deletes the services, removes the listed
 * files and shortcuts, and finally deletes the uninstall registry key. The first exception stops
 * all later steps and is reported instead of a success message. Files not in the list, such as
 * login data and diagnostics, stay in place.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

internal static class Uninstall
{
    [STAThread] static void Main()
    {
        Application.EnableVisualStyles();
        if (MessageBox.Show("卸载凌境程序和它自己的服务，保留本机登录信息及诊断，便于覆盖重装。不会重置系统网络、卸载公共驱动或删除其他软件。是否继续？", "凌境卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string install = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Atlas IP");
        // File deletions use the executable's own folder, so running from anywhere else would
        // target the wrong directory.
        if (!string.Equals(Path.GetFullPath(install), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("请从已安装的凌境目录运行卸载程序。"); return; }
        try {
            Stop("AtlasIPWatchdog"); Stop("AtlasIPAccelerator");
            // Only processes whose image sits in the install folder are touched. Each gets a close
            // request, then Kill after 4 s, and an exception if it is still alive 5 s later, so
            // locked files are never deleted.
            foreach (var name in new[] { "AtlasIP", "sing-box" }) foreach (var process in Process.GetProcessesByName(name)) using (process) { string actual = Path.GetFullPath(process.MainModule.FileName); if (!string.Equals(Path.GetDirectoryName(actual), expected, StringComparison.OrdinalIgnoreCase)) continue; process.CloseMainWindow(); if (!process.WaitForExit(4000)) { process.Kill(); if (!process.WaitForExit(5000)) throw new Exception("凌境组件仍被占用，未删除程序文件。"); } }
            string firewallCommand = "$ErrorActionPreference='Stop';Get-NetFirewallRule | Where-Object {$_.Group -eq 'Atlas IP IPv4 Leak Protection'} | Remove-NetFirewallRule";
            // The script goes in as UTF-16LE Base64 through -EncodedCommand, which avoids quoting.
            // With ErrorActionPreference set to Stop, a failing cmdlet gives a nonzero exit, and
            // RunBounded throws on that.
            Reliability.RunBounded(Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe"),"-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(firewallCommand)),30000);
            foreach (var name in new[]{"AtlasIPWatchdog","AtlasIPAccelerator"}) if (Exists(name)) Reliability.RunBounded(Path.Combine(Environment.SystemDirectory,"sc.exe"),"delete "+name,10000);
            // File.Delete does not throw for a missing file, so an interrupted uninstall can be
            // run again.
            foreach (var item in new[]{"AtlasIP.exe","AtlasIPWatchdog.exe","sing-box.exe","libcronet.dll","LingJing-3.5.8.ico","lingjing-logo.png","game-menghuan.png","game-delta.png","game-cs2.png","game-arena.png","game-steam.png","game-pubg.png","game-valorant.png","game-dahua.png","game-xiyou.jpg","lingjing-route-primary.json","lingjing-route-secondary.json","lingjing-route-compat.json"}) File.Delete(Path.Combine(install,item));
            foreach (var folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)}) File.Delete(Path.Combine(folder,"凌境游戏加速器.lnk"));
            // Passing false means a missing key is not an error, and the 64-bit view is used
            // whatever the process bitness.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) root.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AtlasIP",false);
            MessageBox.Show("凌境程序已卸载。本机登录信息、诊断、回滚目录和本卸载工具保留；无需因普通登录或更新失败重启/重装系统。","卸载完成");
        } catch (Exception exception) { MessageBox.Show("卸载未完成：" + exception.Message + "\n已停止继续删除，不会伪报成功。", "凌境卸载", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Enumerates every service and disposes each controller, so an unknown name gives false
    /// instead of throwing.
    /// </summary>
    static bool Exists(string name) { return ServiceController.GetServices().Count(s => { using (s) return s.ServiceName == name; }) > 0; }
    /// <summary>
    /// WaitForStatus throws once 30 s pass without reaching Stopped, and that aborts the uninstall
    /// before any deletion.
    /// </summary>
    static void Stop(string name) { if (!Exists(name)) return; using (var controller = new ServiceController(name)) { if (controller.Status == ServiceControllerStatus.Stopped) return; if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } }
}
