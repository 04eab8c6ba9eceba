namespace Solrenor.Core.Policies;

/// <summary>공고 출처.</summary>
public interface IPolicySource
{
    /// <summary>
    /// Goes into every record key through PolicyRecord.MakeKey, so two sources with the same
    /// external id never overwrite each other.
    /// </summary>
    PolicySource Source { get; }

    /// <summary>
    /// 진행 중·예정인 공고 전부.
    /// <paramref name="known"/>은 이미 본문·지역을 받아 둔 건이다 — 다시 받지 않는다.
    /// </summary>
    Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known, IProgress<string>? progress, CancellationToken ct);

    /// <summary>본문과 첨부.</summary>
    Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct);

    /// <summary>
    /// 갱신이 끝까지 돌았는가. 페이지를 다 읽지 못했는데도 목록에서 사라진 공고를 지워 버리면 안 된다.
    /// </summary>
    bool LastFetchComplete => true;

    /// <summary>
    /// 갱신 때 일부만 받고 나머지는 필요할 때 받는 출처인가.
    /// </summary>
    bool OnDemand => false;
}
