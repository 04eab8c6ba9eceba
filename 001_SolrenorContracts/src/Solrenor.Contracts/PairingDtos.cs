namespace Solrenor.Contracts;

// Pair-code DTOs.

/// <summary>v1: redeem a pair code.</summary>
public sealed record PairCodeRedeemRequest(string Code);

/// <summary>v1: pairing link, or an error.</summary>
public sealed record PairCodeRedeemResponse(string? Link, string? Error);

/// <summary>v2: upload an encrypted payload under a lookup token.</summary>
public sealed record PairCodeV2Upload(string Lookup, string Iv, string Ciphertext);

/// <summary>v2: redeem by lookup token to get back (iv, ciphertext).</summary>
public sealed record PairCodeV2RedeemRequest(string Lookup);

/// <summary>v2: encrypted payload bundle.</summary>
public sealed record PairCodeV2Response(
    string? Iv,
    string? Ciphertext,
    string? Error,
    string? Code,
    DateTimeOffset? ExpiresAt);
