/*
 * These tests run the built launcher as a separate dotnet process, with XDG_DATA_HOME set to a
 * temporary folder and STANDTO_BASE_URL set to a server that is either live or unreachable. They
 * check the exit code and stdout text, and read files the launcher and the started entry leave
 * under StandTo. InstalledStub prepares an installed build in the same layout the launcher reads.
 */
using System.Diagnostics;

namespace WarTd.Launcher.Tests;

public class LauncherTests
{
    /// <summary>
    /// FreePort releases the port it finds, so nothing listens here and connections are refused.
    /// </summary>
    static readonly string Unreachable = $"http://127.0.0.1:{StubServer.FreePort()}/";

    // Runs the launcher's dll with its data under a fresh XDG_DATA_HOME and its input redirected.
    static (int Code, string Output) Run(string xdg, string baseUrl, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WarTd.Launcher.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_DATA_HOME"] = xdg;
        start.Environment["STANDTO_BASE_URL"] = baseUrl;
        using var launcher = Process.Start(start);
        // Reading stdout to the end before WaitForExit keeps a full output pipe from blocking the
        // child while the parent waits.
        var output = launcher.StandardOutput.ReadToEnd();
        launcher.WaitForExit();
        return (launcher.ExitCode, output);
    }

    static async Task<string> InstalledStub()
    {
        var xdg = StubServer.TempDir();
        using var server = new StubServer();
        // The install goes into the StandTo folder under the XDG root, which is where the launcher
        // looks.
        await server.InstallAsync(Path.Combine(xdg, "StandTo"), StubServer.Build);
        return xdg;
    }

    [Fact]
    public async Task Offline_StartsTheInstalledEntryWithTheArgumentsIntact()
    {
        var xdg = await InstalledStub();
        var (code, output) = Run(xdg, Unreachable, "--map", "two words");
        Assert.Equal(0, code);
        Assert.Contains("Could not check for updates", output);
        var recorded = Path.Combine(xdg, "StandTo", "game", "args.txt");
        // The started entry writes args.txt on its own schedule, possibly after the launcher
        // exits, so this polls up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(recorded); i++) await Task.Delay(100);
        Assert.Equal(["--map", "two words"], File.ReadAllLines(recorded));
    }

    [Fact]
    public async Task StandInServer_IsNotSigned_SoTheInstalledBuildStarts()
    {
        var xdg = await InstalledStub();
        using var server = new StubServer();
        // The stub server's manifest carries no valid signature, so the launcher skips the update
        // and starts what is installed.
        var (code, output) = Run(xdg, server.Url.ToString());
        Assert.Equal(0, code);
        Assert.Contains("not signed by us", output);
        Assert.Contains("Starting StandTo.sh", output);
    }

    [Fact]
    public void NothingInstalled_NoServer_SaysSoAndLogsOnlyThisRun()
    {
        var xdg = StubServer.TempDir();
        var log = Path.Combine(Directory.CreateDirectory(Path.Combine(xdg, "StandTo")).FullName, "launcher.log");
        // A line from an earlier run is written first, so the assertions below show that the log
        // is started fresh on each run.
        File.WriteAllText(log, "a line from an earlier run\n");
        var (code, output) = Run(xdg, Unreachable);
        Assert.Equal(1, code);
        Assert.Contains("not installed yet", output);
        Assert.Contains("not installed yet", File.ReadAllText(log));
        Assert.DoesNotContain("earlier run", File.ReadAllText(log));
    }

    [Fact]
    public void LockHeld_SaysAnotherWindowIsUpdating()
    {
        var xdg = StubServer.TempDir();
        var data = Directory.CreateDirectory(Path.Combine(xdg, "StandTo")).FullName;
        // Holding launcher.lock with FileShare.None makes the launcher's own open of it fail while
        // this stream lives.
        using var held = new FileStream(Path.Combine(data, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var (code, output) = Run(xdg, Unreachable);
        Assert.Equal(1, code);
        Assert.Contains("already updating in another window", output);
    }
}
