using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Runs the built Setup.exe under Mono on the X display in DISPLAY, with its working folder, HOME,
// TMPDIR and MONO_REGISTRY_PATH in a scratch folder. Under Mono, Program Files, Common Files and
// the Start menu resolve to the working folder.
public class SetupTests : IDisposable
{
    const string SetupTitle = "^Elrenex AutoTune Setup$";
    static readonly string SetupExe = Path.Combine(AppContext.BaseDirectory, "Setup.exe");
    readonly string root = Directory.CreateTempSubdirectory("setup-test-").FullName;
    string Work => Path.Combine(root, "work");
    string Bundle => Path.Combine(Work, "VST3", "Elrenex AutoTune.vst3");
    string App => Path.Combine(Work, "Elrenex AutoTune");

    [Fact]
    public void InstallPlacesTheAppTheBundleAndTheUninstallerEachRun()
    {
        string exe = Path.Combine(root, "Setup.exe");
        File.Copy(SetupExe, exe);
        using var setup = Start(exe);
        string window = Windows(SetupTitle, 1)[0];
        // A second run finds the first one's files in place.
        for (int run = 1; run <= 2; run++)
        {
            Directory.CreateDirectory(Bundle);
            File.WriteAllText(Path.Combine(Bundle, "stale.txt"), "from an older bundle");
            Xdotool("mousemove", "--window", window, "375", "148", "click", "1");
            // The shortcut step needs Windows' WScript.Shell: under Mono, Install stops there with
            // its own box, after the files are copied.
            string box = Windows(SetupTitle, 2).Single(w => w != window);
            Assert.True(File.Exists(Path.Combine(App, "Elrenex AutoTune.exe")));
            Assert.True(File.Exists(Path.Combine(Bundle, "Contents", "x86_64-win", "Elrenex AutoTune.vst3")));
            Assert.True(File.Exists(Path.Combine(App, "Uninstall Elrenex AutoTune.exe")));
            Assert.False(File.Exists(Path.Combine(Bundle, "stale.txt")));
            Xdotool("key", "--window", box, "Return");
            Windows(SetupTitle, 1);
        }
    }

    [Fact]
    public void UninstallRemovesAllThatInstallPlaced()
    {
        string start = Path.Combine(Work, "ElrenexBeatz"), desktop = Path.Combine(root, "home", "Desktop");
        string key = Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "elrenexautotune");
        foreach (var folder in new[] { App, Bundle, start, desktop, key }) Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(App, "Elrenex AutoTune.exe"), "app");
        File.WriteAllText(Path.Combine(Bundle, "plugin.txt"), "plug-in");
        File.WriteAllText(Path.Combine(start, "Elrenex AutoTune.lnk"), "shortcut");
        File.WriteAllText(Path.Combine(desktop, "Elrenex AutoTune.lnk"), "shortcut");
        string uninstaller = Path.Combine(App, "Uninstall Elrenex AutoTune.exe");
        File.Copy(SetupExe, uninstaller);

        using (var first = Start(uninstaller, "/uninstall")) first.WaitForExit();
        string box = Windows("^Elrenex AutoTune$", 1)[0];
        Assert.Single(Directory.GetFiles(Path.Combine(root, "tmp"), "ElrenexAutoTune-Uninstall-*.exe"));
        Assert.False(Directory.Exists(App));
        Assert.False(Directory.Exists(Bundle));
        Assert.False(Directory.Exists(start));
        Assert.False(File.Exists(Path.Combine(desktop, "Elrenex AutoTune.lnk")));
        Assert.False(Directory.Exists(key));
        Xdotool("key", "--window", box, "Return");
    }

    [Fact]
    public void UninstallHelperWaitsForTheUninstallerToExit()
    {
        string exe = Path.Combine(root, "Setup.exe");
        File.Copy(SetupExe, exe);
        Directory.CreateDirectory(App);
        // Stands in for the /uninstall process, whose running file Windows keeps locked.
        using var uninstaller = Process.Start("sleep", "60");
        using var helper = Start(exe, "/uninstall-now", uninstaller.Id.ToString());
        Thread.Sleep(3000);
        Assert.True(Directory.Exists(App));
        uninstaller.Kill();
        Windows("^Elrenex AutoTune$", 1);
        Assert.False(Directory.Exists(App));
    }

    Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = Directory.CreateDirectory(Work).FullName };
        info.ArgumentList.Add(exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        return Process.Start(info);
    }

    // Waits until exactly count windows have a title that matches name, and returns them.
    static string[] Windows(string name, int count)
    {
        for (var deadline = DateTime.Now.AddSeconds(60); DateTime.Now < deadline; Thread.Sleep(200))
        {
            var found = Xdotool("search", "--name", name).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (found.Length == count) return found;
        }
        throw new TimeoutException($"{count} window(s) named {name} did not appear");
    }

    static string Xdotool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var xdotool = Process.Start(info);
        string output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    // Ends what a test left running: every process started from a file in the scratch folder.
    public void Dispose()
    {
        Process.Start("pkill", new[] { "-f", root }).WaitForExit();
        Directory.Delete(root, true);
    }
}
