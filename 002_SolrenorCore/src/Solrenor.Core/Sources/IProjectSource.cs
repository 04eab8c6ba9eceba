using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>공고를 모으는 사이트 하나.</summary>
public interface IProjectSource
{
    PlatformId Platform { get; }

    /// <summary>데스크톱 창의 브라우저로만 읽을 수 있는 사이트인가.</summary>
    bool RequiresBrowser { get; }

    bool SupportsKeyword { get; }

    /// <summary>적어도 이만큼은 목록을 넘겨 보라는 사이트의 요청.</summary>
    int? ListPages => null;

    /// <summary>목록이 진행 중인 공고를 빠짐없이 보여 주는가 — 그래야 안 보이는 공고를 마감으로 돌릴 수 있다.</summary>
    bool ListsAllOpen => false;

    /// <summary>마지막 수집에서 사용자에게 알릴 말.</summary>
    string? Notice => null;

    Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct);

    Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct);
}

public sealed record SourcePage(IReadOnlyList<ProjectRecord> Items, bool HasMore, int? Total = null);

/// <param name="Keyword">null이면 목록을 넘기고, 있으면 그 말로 검색한다.</param>
public sealed record SourceQuery(int Page, string? Keyword, bool ItOnly, bool ExcludeClosed);

/// <summary>로그인해야 읽을 수 있는 사이트.</summary>
public sealed class LoginRequiredException(PlatformId platform)
    : Exception($"{PlatformInfo.DisplayName(platform)}: 로그인이 필요합니다. 사이트에 로그인한 뒤 다시 수집하세요.");
