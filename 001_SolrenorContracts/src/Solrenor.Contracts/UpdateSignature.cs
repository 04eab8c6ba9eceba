using System.Security.Cryptography;

namespace Solrenor.Contracts;

/// <summary>
/// The PC updater trusts a release only with a signature produced by the key this runtime knows.
/// The signature is ECDSA over the installer's SHA-256, DER-encoded and sent as Base64.
/// </summary>
public static class UpdateSignature
{
    /// <summary>The release signing key's public half.</summary>
    public const string ReleasePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEK5bCQct4EVrbx+76a9r7p5ii8y/T\n" +
        "9UOxW1844deSsiZS1IEXx2qH2jCyitAYkZL4DFUdEmcpU6AtNVUve1U7WA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The key used when a caller names none. Starts as the release key.
    /// </summary>
    public static string PublicKeyPem
    {
        // Process-wide: setting this changes the key for every call that names none.
        get;
        set;
    } = ReleasePublicKeyPem;

    /// <summary>
    /// Streams the file so a multi-hundred-MB installer need not be resident.
    /// </summary>
    public static bool VerifyFile(string path, string signatureBase64, string? publicKeyPem = null)
    {
        // FileShare.Read lets others read the file but not write it while it is hashed. The buffer
        // is 1 MB.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024,
            FileOptions.SequentialScan);
        return Verify(stream, signatureBase64, publicKeyPem);
    }

    public static bool Verify(Stream data, string signatureBase64, string? publicKeyPem = null)
    {
        // The signature travels through JSON; surrounding whitespace must not make it invalid.
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        using var ecdsa = ECDsa.Create();
        // An explicitly passed key takes precedence over PublicKeyPem.
        ecdsa.ImportFromPem(publicKeyPem ?? PublicKeyPem);

        try
        {
            // VerifyData hashes the stream itself from its current position. The signature must be
            // DER, not the fixed 64-byte P1363 form.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // An unsupported hash or curve is a healthy environment saying no. Nothing
            // about that releases an unverified installer.
            return false;
        }
    }
}
