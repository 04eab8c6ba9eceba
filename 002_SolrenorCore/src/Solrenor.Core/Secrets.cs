using System.Security.Cryptography;
using System.Text;
using Solrenor.Contracts;

namespace Solrenor.Core;

public static class Secrets
{
    /// <summary>원격 접속 토큰으로 쓰는 새 난수.</summary>
    public static string NewToken() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    public static string Sha256Hex(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>비교 시간으로 값이 새지 않게 비교한다.</summary>
    public static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
