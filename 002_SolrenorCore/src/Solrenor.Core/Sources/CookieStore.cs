using System.Net;

namespace Solrenor.Core.Sources;

/// <summary>사이트 로그인 쿠키. 수집용 HttpClient가 같은 통을 쓴다.</summary>
public sealed class CookieStore
{
    public CookieContainer Container { get; } = new();
}
