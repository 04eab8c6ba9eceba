using Solrenor.Contracts;
using QRCoder;

namespace Solrenor.Core.Remote;

/// <summary>페어링 payload ↔ 링크 문자열 변환과 QR PNG 생성.</summary>
public static class PairingCodec
{
    public static string Encode(PairingPayload payload) => PairingLink.Encode(payload);

    public static PairingPayload Decode(string text) => PairingLink.Decode(text);

    /// <summary>전체 링크를 인코드한 QR의 PNG.</summary>
    public static byte[] QrPng(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        // Level M recovers about 15% damaged data; raising it makes the same link need a denser
        // code.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
