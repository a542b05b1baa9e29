/*
 * These unit tests call Manifest.Parse, ToJson, UpdatePlan.Make and ManifestSignature.Verify
 * directly, with no server or disk. F makes entries whose hash and size match their content, and M
 * wraps them in a version "1" windows manifest whose entry is a.txt. On-disk state is faked by a
 * size lookup where null means the file is missing.
 */
using System.Security.Cryptography;
using System.Text;

namespace WarTd.Launcher.Tests;

public class RulesTests
{
    static ManifestFile F(string path, string content)
        => new(path, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content))), content.Length);
    static readonly ManifestFile A = F("a.txt", "a"), B = F("dir/b.txt", "b");
    static Manifest M(params ManifestFile[] files) => new("1", "windows", "a.txt", [.. files]);

    [Fact]
    public void Parse_RejectsUnsafePathsRepeatsBadHashesSizesAndAMissingEntry()
    {
        // Each manifest breaks a single rule: a rooted, backslash or drive path, a dot segment, an
        // empty segment, a path repeated up to case, an uppercase or 63-character hash, a negative
        // size, or no entry.
        Manifest[] bad =
        [
            M(A with { Path = "/a" }), M(A with { Path = "\\a" }), M(A with { Path = "c:a" }),
            M(A with { Path = "x/../a" }), M(A with { Path = "x//a" }), M(A, A with { Path = "A.TXT" }),
            M(A with { Sha256 = A.Sha256.ToUpperInvariant() }), M(A with { Sha256 = A.Sha256[..63] }),
            M(A with { Size = -1 }), M(A) with { Entry = null },
        ];
        foreach (var m in bad) Assert.Throws<InvalidDataException>(() => Manifest.Parse(m.ToJson()));
    }

    [Fact]
    public void ToJson_ThenParse_GivesTheSameManifest()
    {
        var m = M(A with { Exec = true }, B);
        var back = Manifest.Parse(m.ToJson());
        Assert.Equal(m.Files, back.Files);
        // Record equality would compare the file lists by reference, so back's list is put in
        // first and only the other fields are compared.
        Assert.Equal(m with { Files = back.Files }, back);
    }

    [Fact]
    public void Make_DownloadsWhatChangedOrIsMissing_AndDeletesWhatIsNoLongerListed()
    {
        var installed = M(A, B);
        // Returns the listed size, so every file looks intact on disk unless a lambda below
        // overrides a path.
        long? OnDisk(string path) => installed.Files.Single(f => f.Path == path).Size;

        // With no installed manifest and nothing on disk, everything is downloaded and nothing is
        // deleted.
        var fresh = UpdatePlan.Make(installed, null, _ => null);
        Assert.Equal(installed.Files, fresh.Download);
        Assert.Empty(fresh.Delete);
        var changed = F(B.Path, "b2");
        Assert.Equal([changed], UpdatePlan.Make(M(A, changed), installed, OnDisk).Download);
        Assert.Equal([A], UpdatePlan.Make(installed, installed, p => p == A.Path ? null : OnDisk(p)).Download);
        // A on disk with size 5 against a listed size of 1 counts as changed and is downloaded
        // again.
        Assert.Equal([A], UpdatePlan.Make(installed, installed, p => p == A.Path ? 5 : OnDisk(p)).Download);
        var dropped = UpdatePlan.Make(M(A), installed, OnDisk);
        Assert.Empty(dropped.Download);
        Assert.Equal([B.Path], dropped.Delete);
        Assert.True(UpdatePlan.Make(installed, installed, OnDisk).IsEmpty);
    }

    [Fact]
    public void Verify_AcceptsOnlyTheKeysSignatureOfTheseBytes()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var data = M(A).ToJson();
        var signature = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Assert.True(ManifestSignature.Verify(data, signature, pem));
        // One appended byte breaks the signature, since it covers the exact bytes.
        Assert.False(ManifestSignature.Verify([.. data, (byte)' '], signature, pem));
        Assert.False(ManifestSignature.Verify(data, [1, 2, 3], pem));
        // Without a key argument, the signature made by this throwaway key is rejected.
        Assert.False(ManifestSignature.Verify(data, signature));
    }
}
