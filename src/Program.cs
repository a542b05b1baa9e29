using System.Diagnostics;

namespace WarTd.Launcher;

// Stand To's front door. One tiny native binary that the player actually opens heals and updates
// "game/", then runs it and gets out of the way. It is deliberately self-contained: no NuGet
// packages, only the BCL.
//
// If anything in the heal/update path fails, we start whatever is already installed rather than
// leaving the player with nothing; a signed, verified game beats no game.

public static class Program
{
    public static readonly Uri BaseUrl = new(Environment.GetEnvironmentVariable("STANDTO_BASE_URL") ?? "http://203.0.113.10/war-td/");

    public static async Task<int> Main(string[] args)
    {
        var platform = "windows";
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandTo");
        Directory.CreateDirectory(data);

        // The log is overwritten on each run, so it holds only the latest session. AutoFlush keeps
        // every line on disk even if the launcher is killed.
        using var log = new StreamWriter(Path.Combine(data, "launcher.log"), append: false)
        { AutoFlush = true };

        void Say(string line) { Console.WriteLine(line); log.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"); }
        int Done(string message)
        {
            Say(message);
            // The pause is skipped when input is redirected, so a scripted run never blocks
            // waiting for Enter.
            if (!Console.IsInputRedirected) { Console.WriteLine("Press Enter to close."); Console.ReadLine(); }
            return 1;
        }

        // A second golden-brick window must not race the first over the same files.
        FileStream lockFile;
        // FileShare.None makes a second launcher's open throw IOException for as long as this
        // handle is held. The using block below keeps the lock until after the game process has
        // been started.
        try { lockFile = new FileStream(Path.Combine(data, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { Say("Stand To is already updating in another window."); return 1; }
        using (lockFile)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("StandTo-Launcher/1");
            var updater = new Updater(data, http, BaseUrl, platform, Say);

            var installed = updater.Installed();
            Say($"Stand To - installed build: {installed?.Version ?? "none"}");

            // The 15-second limit covers only the manifest check. Downloads run with
            // CancellationToken.None and are bounded only by the client's Timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var remote = await updater.FetchLatestAsync(timeout.Token);

            if (remote is not null)
            {
                var plan = updater.Plan(remote);
                if (plan.IsEmpty)
                {
                    Say($"Up to date ({remote.Version}).");
                }
                else
                {
                    Say($"Updating to build {remote.Version}: {plan.Download.Count} files, {Mb(plan.DownloadBytes)}.");
                    Notify($"Downloading update {remote.Version} ({Mb(plan.DownloadBytes)})…");
                    var lastShown = -1L;
                    try
                    {
                        await updater.ApplyAsync(remote, plan,
                            (done, total) =>
                            {
                                // For example, 5 MB done of 10 MB shows 50. A total of 0 shows 100
                                // rather than dividing by zero.
                                var percent = total == 0 ? 100 : done * 100 / total;
                                // The line is redrawn only when the whole percentage changes, so
                                // it is written at most about 101 times.
                                if (percent == lastShown) return;
                                lastShown = percent;
                                Console.Write($"\r  {percent,3}%  {Mb(done)} / {Mb(total)}   ");
                            }, CancellationToken.None);
                        Console.WriteLine();
                        Say("Installed build " + remote.Version + ".");
                        installed = remote;
                    }
                    catch (Exception err) when (
                        err is IOException || err is HttpRequestException ||
                        err is InvalidDataException || err is UnauthorizedAccessException ||
                        err is TaskCanceledException)
                    {
                        Console.WriteLine();
                        Say("The update failed: " + err.Message);
                        // This hint is given only for file-access failures, the kind that open
                        // game files would cause.
                        if (err is IOException or UnauthorizedAccessException)
                            Say("If the game is open, close it and start the launcher again.");
                        // The record is re-read rather than reused, because ApplyAsync drops
                        // installed.json before it puts files in place and rewrites it only near
                        // its end. Whatever the failure point, this reflects what is actually on disk.
                        installed = updater.Installed();
                        if (installed is null)
                            return Done("Stand To could not be installed. Check the connection and try again.");
                        Say("Starting the build already installed (" + installed.Version + ").");
                    }
                }
            }

            if (installed is null)
                return Done("Stand To is not installed yet and the update server can't be reached. Check the connection and try again.");

            var launch = Path.Combine(updater.GameDir, installed.Entry);
            Say("Starting " + installed.Entry);
            try
            {
                var start = new ProcessStartInfo(launch) { UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(launch) };
                // Arguments are passed as separate list entries, so no quoting is needed to
                // forward them.
                foreach (var a in args) start.ArgumentList.Add(a);
                Process.Start(start);
            }
            catch (Exception err) { return Done("The game could not be started: " + err.Message); }
            // The launcher does not wait for the game; it exits once the process has started.
            return 0;
        }
    }

    /// <summary>
    /// 1_048_576 is 2^20, so 3_145_728 bytes prints "3.0 MB".
    /// </summary>
    static string Mb(long bytes) => $"{bytes / 1_048_576.0:0.0} MB";

    static void Notify(string text)
    {
        // A heads-up for the player outside the window; the window's own progress bar is the truth.
        Osa("display notification \"" + Escape(text) + "\" with title \"Stand To\"");
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added for quotes are not doubled again:
    /// a"b\c becomes a\"b\\c.
    /// </summary>
    static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    static void Osa(string script, bool wait = false)
    {
        // Where osascript can't be started (Windows, Linux), the heads-up is simply not shown.
        try
        {
            using var osa = Process.Start(new ProcessStartInfo("osascript") { ArgumentList = { "-e", script } });
            if (wait) osa.WaitForExit();
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
