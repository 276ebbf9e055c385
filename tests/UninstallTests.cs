/*
 * End-to-end tests that lay out an install with stubs/install in a new temp folder, then run
 * Uninstall.exe under mono and answer its dialogs through xdotool. Afterwards they check the
 * product folder, the service files under SCM_SERVICES, the FIREWALL_RULES file, the uninstall key
 * in Mono's registry folders and the desktop shortcut. One test expects removal. The other runs a
 * copied uninstaller from another folder and expects everything to stay as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Runs Uninstall.exe as its user does, under Xvfb (DISPLAY) from a run folder that stubs/install lays out.
public class UninstallTests
{
    /// <summary>
    /// Four levels above the test assembly is the folder where stubs/install is run from.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(UninstallTests).Assembly.Location), "../../../.."));
    /// <summary>
    /// Mono stores LocalMachine registry keys as folders, so checking the key means checking for a
    /// directory.
    /// </summary>
    static readonly string Key = "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/atlasip";

    static Process Run(string file, string arguments, string folder = null)
    {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder ?? Root });
    }

    // Waits for a dialog with that button, then presses Return, as a user answering it.
    static void Answer(string button)
    {
        bool shown = false;
        // Searches for an exact window name every 200 ms, plus the search time, for about 30
        // seconds. Exit code 0 means a match was found.
        for (int waited = 0; waited < 30000 && !shown; waited += 200)
        {
            using (Process search = Run("xdotool", "search --name \"^" + button + "$\""))
            {
                search.WaitForExit();
                shown = search.ExitCode == 0;
            }
            Thread.Sleep(200);
        }
        Assert.True(shown);
        // Return goes to whichever window has focus, so this pause gives the new dialog time to
        // take it.
        Thread.Sleep(500);
        using (Process key = Run("xdotool", "key Return")) key.WaitForExit();
    }

    static string Install()
    {
        string run = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using (Process install = Run("/bin/sh", "stubs/install " + run)) install.WaitForExit();
        return run;
    }

    static string Services(string name) { return Path.Combine(Environment.GetEnvironmentVariable("SCM_SERVICES"), name); }

    [Fact]
    public void YesRemovesTheProductAndKeepsTheRest()
    {
        string run = Install(), product = Path.Combine(run, "Atlas IP");
        using (Process uninstall = Run("mono", "\"Atlas IP/Uninstall.exe\"", run))
        {
            Answer("Yes");
            Answer("OK");
            Assert.True(uninstall.WaitForExit(20000));
        }
        // Only Uninstall.exe remains in the product folder.
        Assert.Equal(new[] { "Uninstall.exe" }, Directory.GetFiles(product).Select(Path.GetFileName));
        Assert.False(File.Exists(Services("AtlasIPWatchdog")) || File.Exists(Services("AtlasIPAccelerator")));
        // Of the rules, only one line survives, and it carries "Core Networking" as its group
        // after a tab.
        Assert.Equal(new[] { "Core Networking - DNS (UDP-Out)\tCore Networking" }, File.ReadAllLines(Environment.GetEnvironmentVariable("FIREWALL_RULES")));
        Assert.False(Directory.Exists(Key));
        Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "凌境游戏加速器.lnk")));
        Directory.Delete(run, true);
    }

    [Fact]
    public void ARunFromAnotherFolderIsRefused()
    {
        string run = Install(), other = Path.Combine(run, "Other");
        Directory.CreateDirectory(other);
        // The copy sits beside an empty AtlasIP.exe in another folder. The dialogs are still
        // answered, but the files, the running watchdog, all three firewall rules and the key stay
        // as they were.
        File.Copy(Path.Combine(run, "Atlas IP", "Uninstall.exe"), Path.Combine(other, "Uninstall.exe"));
        File.WriteAllText(Path.Combine(other, "AtlasIP.exe"), "");
        using (Process uninstall = Run("mono", "Other/Uninstall.exe", run))
        {
            Answer("Yes");
            Answer("OK");
            Assert.True(uninstall.WaitForExit(20000));
        }
        Assert.True(File.Exists(Path.Combine(other, "AtlasIP.exe")) && File.Exists(Path.Combine(run, "Atlas IP", "sing-box.exe")));
        Assert.Equal("Running", File.ReadAllText(Services("AtlasIPWatchdog")).Trim());
        Assert.Equal(3, File.ReadAllLines(Environment.GetEnvironmentVariable("FIREWALL_RULES")).Length);
        Assert.True(Directory.Exists(Key));
        Directory.Delete(run, true);
    }
}
