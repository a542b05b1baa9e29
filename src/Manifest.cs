/*
 * Describes an install as a list of files with SHA-256 hashes and sizes, and compares two such
 * lists. Parse deserializes JSON through the ManifestJson serializer context and returns only a
 * manifest that passes Validate. UpdatePlan.Make checks a remote manifest against the installed
 * one and on-disk sizes to choose downloads and deletions.
 */
namespace WarTd.Launcher;

public sealed record ManifestFile(string Path, string Sha256, long Size, bool Exec = false);

public sealed record Manifest(string Version, string Platform, string Entry, List<ManifestFile> Files)
{
    public static Manifest Parse(byte[] json)
    {
        var m = System.Text.Json.JsonSerializer.Deserialize(json, ManifestJson.Default.Manifest)
                ?? throw new InvalidDataException("Empty manifest");
        m.Validate();
        return m;
    }

    public byte[] ToJson() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, ManifestJson.Default.Manifest);

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version) || string.IsNullOrWhiteSpace(Entry) || Files is null)
            throw new InvalidDataException("Manifest is missing version, entry or files");
        if (!IsSafeRelative(Entry)) throw new InvalidDataException("Unsafe entry: " + Entry);
        // Comparison ignores case, so "Bin/a" and "bin/a" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!IsSafeRelative(f.Path)) throw new InvalidDataException("Unsafe path: " + f.Path);
            if (!seen.Add(f.Path)) throw new InvalidDataException("Duplicate path: " + f.Path);
            // The hash must be exactly 64 lowercase hex digits, so an uppercase "A" fails.
            if (f.Sha256 is not { Length: 64 } || !f.Sha256.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c)))
                throw new InvalidDataException("Bad hash for " + f.Path);
            if (f.Size < 0) throw new InvalidDataException("Bad size for " + f.Path);
        }
    }

    /// <summary>
    /// Rejects rooted paths, any colon, and empty, "." or ".." segments: "a//b" and "x/../y" fail,
    /// while "x/y" passes.
    /// </summary>
    internal static bool IsSafeRelative(string path)
        => path.Length > 0
           && !path.StartsWith('/') && !path.StartsWith('\\') && !path.Contains(':')
           && path.Split('/', '\\').All(part => part.Length > 0 && part != "." && part != "..");
}

/// <summary>What to do to an install to make it look like the remote manifest.</summary>
public sealed record UpdatePlan(List<ManifestFile> Download, List<string> Delete)
{
    public List<ManifestFile> Download { get; } = Download;
    public List<string> Delete { get; } = Delete;

    public bool IsEmpty => Download.Count == 0 && Delete.Count == 0;
    /// <summary>
    /// Files that share a hash are counted once, so two 10-byte entries with one hash give 10.
    /// </summary>
    public long DownloadBytes => Download.DistinctBy(f => f.Sha256).Sum(f => f.Size);

    /// <param name="localSize">Size of the on-disk file at a relative path, or null if absent.</param>
    public static UpdatePlan Make(Manifest remote, Manifest? installed, Func<string, long?> localSize)
    {
        // With no installed manifest, every remote file is downloaded. Duplicate installed paths
        // make ToDictionary throw.
        var had = installed?.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.Ordinal)
                  ?? new Dictionary<string, string>();
        var download = remote.Files
            .Where(f => !had.TryGetValue(f.Path, out var h) || h != f.Sha256
                        || localSize(f.Path) != f.Size)
            .ToList();
        var keep = remote.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        // Installed paths that are absent from the remote manifest are deleted.
        var delete = installed?.Files.Select(f => f.Path).Where(p => !keep.Contains(p)).ToList() ?? [];
        return new UpdatePlan(download, delete);
    }
}
