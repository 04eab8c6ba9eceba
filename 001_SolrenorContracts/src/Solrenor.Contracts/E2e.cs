using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrenor.Contracts;

/// <summary>
/// The end-to-end encryption wire format. The phone and the PC helper
/// must produce and accept exactly these bytes.
/// </summary>
public static class E2e
{
    /// <summary>Path of the encrypted-gateway route on the tunnel origin.</summary>
    public const string Path = "/api/e2e";
    public const int KeyBytes = 32;
    public const int IvBytes = 12;
    public const int TagBytes = 16;

    /// <summary>Upper bound for a sealed request envelope.</summary>
    public const int MaxRequestBytes = 2 * 1024 * 1024;

    /// <summary>Upper bound for a decrypted response body.</summary>
    public const int MaxResponseBodyBytes = 20 * 1024 * 1024;
    /// <summary>
    /// The two labels differ, so a sealed request can never be opened as a response or the other
    /// way round. Changing either breaks the other side.
    /// </summary>
    private const string RequestLabel = "solrenor-e2e-v1 req";
    private const string ResponseLabel = "solrenor-e2e-v1 res";

    /// <summary>
    /// How far either clock may be from the other. Tight enough that a captured
    /// request is not worth replaying; loose enough for a phone without NTP.
    /// </summary>
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Callers must check this before sealing or opening, because AesGcm does not work on every
    /// platform.
    /// </summary>
    public static bool IsSupported => AesGcm.IsSupported;

    public static string NewKey() =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(KeyBytes));

    /// <summary>
    /// Sixteen random bytes, which encode to 22 Base64Url characters.
    /// </summary>
    public static string NewNonce() =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(TagBytes));

    public static byte[]? ParseKey(string? text)
    {
        var bytes = Base64Url.TryDecode(text);
        // Only exactly 32 bytes pass, which is 43 Base64Url characters. A shorter or longer key is
        // rejected rather than padded or cut.
        return bytes is { Length: KeyBytes } ? bytes : null;
    }

    /// <summary>Associated data for a request: exactly the request label.</summary>
    public static byte[] RequestAad() => Encoding.UTF8.GetBytes(RequestLabel);

    /// <summary>
    /// The response is bound to the nonce the caller chose. Without this a
    /// man-in-the-middle could substitute any sealed response made with the key
    /// — including one from an old request — and the caller would trust it.
    /// </summary>
    public static byte[] ResponseAad(string nonce) => Encoding.UTF8.GetBytes(ResponseLabel + nonce);

    /// <summary>Encrypts with a fresh random IV. Reusing an IV under one key would be fatal.</summary>
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plain, ReadOnlySpan<byte> aad)
    {
        // Layout is IV, ciphertext, tag. GCM ciphertext is as long as the plaintext, so a 100-byte
        // body seals to 12 + 100 + 16 = 128 bytes.
        var sealed_ = new byte[IvBytes + plain.Length + TagBytes];
        // A fresh IV for every call. The key is long-lived, so the IV is what keeps each seal
        // unique.
        RandomNumberGenerator.Fill(sealed_.AsSpan(0, IvBytes));
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(
            sealed_.AsSpan(0, IvBytes), plain,
            sealed_.AsSpan(IvBytes, plain.Length), sealed_.AsSpan(IvBytes + plain.Length), aad);
        return sealed_;
    }

    /// <summary>Null means wrong key or tampered bytes — never an exception path, so callers can treat both alike.</summary>
    public static byte[]? Open(byte[] key, ReadOnlySpan<byte> sealedBytes, ReadOnlySpan<byte> aad)
    {
        // Anything shorter than 28 bytes cannot hold an IV and a tag. Exactly 28 bytes opens to an
        // empty plaintext.
        if (key.Length != KeyBytes || sealedBytes.Length < IvBytes + TagBytes) return null;
        var plainLength = sealedBytes.Length - IvBytes - TagBytes;
        var plain = new byte[plainLength];
        try
        {
            using var gcm = new AesGcm(key, TagBytes);
            // The tag is checked before any plaintext is returned. A wrong key, wrong AAD or a
            // flipped bit all throw here and become null.
            gcm.Decrypt(
                sealedBytes[..IvBytes], sealedBytes.Slice(IvBytes, plainLength), sealedBytes[^TagBytes..],
                plain, aad);
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    public static byte[] SealRequest(byte[] key, E2eRequest request) =>
        Seal(key, JsonSerializer.SerializeToUtf8Bytes(request, ContractsJson.Default.E2eRequest), RequestAad());

    public static E2eRequest? OpenRequest(byte[] key, ReadOnlySpan<byte> sealedBytes) =>
        Open(key, sealedBytes, RequestAad()) is { } plain
            ? JsonSerializer.Deserialize(plain, ContractsJson.Default.E2eRequest)
            : null;

    public static byte[] SealResponse(byte[] key, string nonce, E2eResponse response) =>
        Seal(key, JsonSerializer.SerializeToUtf8Bytes(response, ContractsJson.Default.E2eResponse),
            ResponseAad(nonce));

    public static E2eResponse? OpenResponse(byte[] key, string nonce, ReadOnlySpan<byte> sealedBytes)
    {
        // A failed decryption and undecodable JSON both give null, so callers see one failure
        // path.
        if (Open(key, sealedBytes, ResponseAad(nonce)) is not { } plain) return null;
        try
        {
            return JsonSerializer.Deserialize(plain, ContractsJson.Default.E2eResponse);
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>A request before sealing, and after opening on the PC.</summary>
public sealed record E2eRequest(
    [property: JsonPropertyName("m")] string Method,
    [property: JsonPropertyName("p")] string Path,
    [property: JsonPropertyName("h")] Dictionary<string, string> Headers,
    [property: JsonPropertyName("b")] byte[] Body,
    [property: JsonPropertyName("t")] long Time,
    [property: JsonPropertyName("n")] string Nonce);

/// <summary>A response before sealing. The status travels inside, where the relay cannot read it.</summary>
public sealed record E2eResponse(
    [property: JsonPropertyName("s")] int Status,
    [property: JsonPropertyName("h")] Dictionary<string, string> Headers,
    [property: JsonPropertyName("b")] byte[] Body);
