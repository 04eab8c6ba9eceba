using System.Security.Cryptography;
using System.Text;

namespace Solrenor.Contracts;

public static class PairCodeV2
{
    /// <summary>No 0/O/1/I, which are easy to confuse.</summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int Length = 8;

    /// <summary>PBKDF2-SHA256 cost, paid once per pairing on both sides.</summary>
    public const int Iterations = 150_000;

    /// <summary>Separates tunnel pairings from any other use of the same code.</summary>
    private const string Aad = "solrenor-pair-v1";

    /// <summary>
    /// 32 symbols over 8 positions give 32^8 = 2^40 possible codes.
    /// </summary>
    public static string NewCode() => RandomNumberGenerator.GetString(Alphabet, Length);

    /// <summary>Uppercase ASCII letters and digits only. Null when the result does not have a code's length.</summary>
    public static string? Normalize(string? text)
    {
        // Lowercase, spaces and dashes are tolerated, so "abcd-efgh" becomes "ABCDEFGH". Anything
        // not 8 characters after stripping is rejected.
        var code = new string((text ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return code.Length == Length ? code : null;
    }

    /// <summary>
    /// The relay is only told that this code's handoff exists, never what the code is.
    /// The lookup uses a salt of its own, separate from the key's.
    /// </summary>
    public static string Lookup(string code) =>
        Convert.ToHexStringLower(Derive(code, "solrenor-pair-lookup-v1", 16));

    public static byte[] Key(string code) =>
        Derive(code, "solrenor-pair-key-v1", E2e.KeyBytes);

    /// <summary>
    /// Deterministic: the same code and salt always give the same bytes, so both sides reach the
    /// same key without sending it.
    /// </summary>
    private static byte[] Derive(string code, string salt, int bytes) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(salt),
            Iterations, HashAlgorithmName.SHA256, bytes);

    /// <summary>Returns the Base64Url iv and ciphertext (with the GCM tag appended).</summary>
    public static (string Iv, string Ciphertext) Seal(string code, string link) => Seal(Key(code), link);

    public static (string Iv, string Ciphertext) Seal(byte[] key, string link)
    {
        var sealed_ = E2e.Seal(key, Encoding.UTF8.GetBytes(link), Encoding.UTF8.GetBytes(Aad));
        // Splits E2e's layout into its first 12 bytes (the IV) and the rest (ciphertext plus the
        // 16-byte tag).
        return (Base64Url.Encode(sealed_.AsSpan(0, E2e.IvBytes)), Base64Url.Encode(sealed_.AsSpan(E2e.IvBytes)));
    }

    /// <summary>Null for a wrong code OR a tampered ciphertext — they are indistinguishable, which is the point.</summary>
    public static string? Open(byte[] key, string iv, string ciphertext)
    {
        var ivBytes = Base64Url.TryDecode(iv);
        var cipherBytes = Base64Url.TryDecode(ciphertext);
        // The IV must decode to exactly 12 bytes. Rejoining it with the ciphertext rebuilds the
        // layout E2e.Open expects.
        if (ivBytes is not { Length: E2e.IvBytes } || cipherBytes is null) return null;

        var joined = new byte[ivBytes.Length + cipherBytes.Length];
        ivBytes.CopyTo(joined, 0);
        cipherBytes.CopyTo(joined, ivBytes.Length);

        return E2e.Open(key, joined, Encoding.UTF8.GetBytes(Aad)) is { } plain
            ? Encoding.UTF8.GetString(plain)
            : null;
    }
}
