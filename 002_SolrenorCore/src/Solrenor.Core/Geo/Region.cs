namespace Solrenor.Core.Geo;

/// <summary>
/// 좌표에서 행정구역을 찾은 결과.
/// </summary>
public sealed record Region(string Sido, string SidoShort, string City);
