/*
 * Turns a PairingPayload into a link string and back. Encode serializes the payload to UTF-8 JSON
 * with the ContractsJson type info and writes those bytes as Base64Url, and Decode reverses both
 * steps.
 */
using System.Text;
using System.Text.Json;

namespace Solrenor.Contracts;

/// <summary>QR이나 코드로 휴대폰에 건네는 연결 정보.</summary>
public sealed record PairingPayload(string? BaseUrl, string Token, string? Key = null, string? RelayUrl = null, string? DeviceId = null);

/// <summary>연결 정보 ↔ 링크 문자열 — JSON을 Base64Url로 적는다.</summary>
public static class PairingLink
{
    public static string Encode(PairingPayload payload) =>
        Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(payload, ContractsJson.Default.PairingPayload));

    /// <exception cref="FormatException">연결 정보가 아닌 글.</exception>
    public static PairingPayload Decode(string text)
    {
        // A null from TryDecode becomes a FormatException.
        var bytes = Base64Url.TryDecode(text) ?? throw new FormatException("연결 정보를 읽지 못했습니다.");
        try
        {
            // A JSON literal null is rejected, and a JsonException is rewrapped, so callers only
            // need to catch FormatException.
            return JsonSerializer.Deserialize(bytes, ContractsJson.Default.PairingPayload)
                   ?? throw new FormatException("연결 정보가 비어 있습니다.");
        }
        catch (JsonException ex) { throw new FormatException("연결 정보를 읽지 못했습니다.", ex); }
    }
}
