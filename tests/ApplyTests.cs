/*
 * These tests install builds through StubServer.InstallAsync into a fresh temporary data folder
 * and then read the game folder, installed.json and the server's request log. xUnit builds a new
 * instance for each test, so every test gets its own folder and server. Update tests first install
 * the stub build and then apply a changed copy over it. The failure tests compare Snapshot before
 * and after, so any partial change to the record or to the file set makes them fail.
 */
using System.Security.Cryptography;

namespace WarTd.Launcher.Tests;

public class ApplyTests : IDisposable
{
    readonly string data = StubServer.TempDir();
    readonly StubServer server = new();
    readonly Manifest build = StubServer.Build;

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Applies the stub build again as version "2" with the given file list, over whatever is
    /// already installed in data.
    /// </summary>
    Task UpdateAsync(List<ManifestFile> files) => server.InstallAsync(data, build with { Version = "2", Files = files });

    /// <summary>
    /// Joins the text of installed.json with the sorted list of every path under game, so one
    /// string comparison covers both the record and the file tree.
    /// </summary>
    string Snapshot()
        => File.ReadAllText(Path.Combine(data, "installed.json")) + "\n"
           + string.Join("\n", Directory.GetFileSystemEntries(Path.Combine(data, "game"), "*", SearchOption.AllDirectories).Order());

    [Fact]
    public async Task FreshInstall_PutsEveryPathInPlace_FetchesSharedContentOnce_AndRecordsIt()
    {
        // Starts the two values apart, so the equality check below fails unless the progress
        // callback ran and reported a final done equal to total.
        long done = -1, total = -2;
        await server.InstallAsync(data, build, (d, t) => (done, total) = (d, t));

        foreach (var f in build.Files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubServer.Root, "files", f.Sha256)),
                         File.ReadAllBytes(Path.Combine(data, "game", f.Path)));
        // Compares the distinct content hashes with the requests served, which proves that paths
        // sharing one hash caused a single download.
        Assert.Equal(build.Files.Select(f => "files/" + f.Sha256).Distinct().Order(), server.Served.Order());
        Assert.Equal(total, done);
        var updater = server.Updater(data);
        Assert.Equal(build.Version, updater.Installed().Version);
        Assert.False(Directory.Exists(Path.Combine(data, "staging")));
        Assert.True(updater.Plan(build).IsEmpty);
    }

    [Fact]
    public async Task Update_RemovesADroppedFileAndTheFolderItEmptied()
    {
        await server.InstallAsync(data, build);
        await UpdateAsync(build.Files.Where(f => f.Path != "docs/readme.txt").ToList());
        Assert.False(Directory.Exists(Path.Combine(data, "game", "docs")));
        Assert.True(File.Exists(Path.Combine(data, "game", "data", "readme.txt")));
    }

    [Fact]
    public async Task DamagedDownload_LeavesTheInstallAsItWas()
    {
        await server.InstallAsync(data, build);
        var before = Snapshot();
        // The entry claims the hash of "new", but the server answers with "bad", so the downloaded
        // bytes fail the hash check.
        var added = new ManifestFile("data/new.txt", Convert.ToHexStringLower(SHA256.HashData("new"u8)), 3);
        server.Override["files/" + added.Sha256] = "bad"u8.ToArray();

        var err = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync([.. build.Files, added]));
        Assert.Contains(added.Path, err.Message);
        Assert.Equal(before, Snapshot());
        // The check covers the whole data folder, so a leftover .part download anywhere fails it.
        Assert.Empty(Directory.GetFiles(data, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task MissingOnTheServer_FailsWithTheStatus_AndLeavesTheRecord()
    {
        await server.InstallAsync(data, build);
        var before = Snapshot();
        await Assert.ThrowsAsync<HttpRequestException>(
            () => UpdateAsync([.. build.Files, new ManifestFile("data/missing.txt", new string('0', 64), 1)]));
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public async Task LockedGameFile_LeavesNoRecordToStartTheMixedFilesAs()
    {
        await server.InstallAsync(data, build);
        // A template with an empty path; each file under data/ below takes it with its own path,
        // so all of them need replacing.
        var changed = new ManifestFile("", Convert.ToHexStringLower(SHA256.HashData("new"u8)), 3);
        server.Override["files/" + changed.Sha256] = "new"u8.ToArray();
        // Holding readme.txt open with no sharing makes replacing it fail partway through the
        // update.
        using (File.Open(Path.Combine(data, "game", "data", "readme.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => UpdateAsync(
                build.Files.Select(f => f.Path.StartsWith("data/") ? changed with { Path = f.Path } : f).ToList()));
        // After the failure some files are new and some old, so the record must be gone rather
        // than naming either version.
        Assert.Null(server.Updater(data).Installed());
    }
}
