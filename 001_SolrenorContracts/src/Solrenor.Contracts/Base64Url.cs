namespace Solrenor.Contracts;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? TryDecode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var standard = text.Trim().Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: 22 characters get two '=' to make 24, and a multiple of
        // four gets none.
        standard = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(standard); }
        catch (FormatException) { return null; }
    }
}
