namespace Solrenor.Core.Sources;

/// <summary>
/// 데스크톱 창에 들어 있는 브라우저. 페이지를 열어 스크립트를 돌리고 그 결과를 돌려준다.
/// 이 프로그램(원격 API 호스트)에는 창이 없어 구현이 없다 — 쓰는 쪽은 없을 때를 다룬다.
/// </summary>
public interface IBrowserScraper
{
    /// <param name="done">스크립트의 결과(JSON 글)가 답이 되었는지.</param>
    Task<T?> RunAsync<T>(string url, string script, Func<string, bool> done, BrowserMode mode, CancellationToken ct);
}

public enum BrowserMode
{
    Hidden,
}
