using System.Security.Cryptography;

namespace WarTd.Launcher;

// The launcher trusts exactly one key. Its public half is pinned here, in the launcher, because a
// manifest served by the same disk it updates cannot be its own anchor.
public static class ManifestSignature
{
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDIH+y8DMQlO7PbIADnBR2edibQOH\n" +
        "n+IC+UV76YVWaWXhxGr0Ky3dS+Kek1hkSYoMoqEoUIANUB8FfiYbfTfsCw==\n" +
        "-----END PUBLIC KEY-----";

    public static bool Verify(byte[] data, byte[] derSignature, string publicKeyPem = PublicKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature must be a DER-encoded ECDSA signature over SHA-256 of exactly these
            // bytes. Any other encoding or content fails.
            return ecdsa.VerifyData(data, derSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // A malformed key or signature surfaces as CryptographicException, so a garbled .sig
            // is rejected just like a wrong one.
            return false;
        }
    }
}
