namespace Solrenor.Contracts;

/// <summary>
/// 플랫폼별 표시 이름과 주소를 PlatformId로 한곳에 적어 둔다.
/// </summary>
public static class PlatformInfo
{
    /// <summary>
    /// Order follows the enum's numeric values. HomeUrl and LoginUrl return about:blank for ids
    /// they don't list, so iterating All never throws. Only four platforms have a login page, and
    /// PjtMarket's is its home address.
    /// </summary>
    public static IReadOnlyList<PlatformId> All { get; } = Enum.GetValues<PlatformId>();

    /// <summary>
    /// Platforms without a Korean name here fall back to the enum member name.
    /// </summary>
    public static string DisplayName(PlatformId id) => id switch
    {
        PlatformId.Wishket => "위시켓",
        PlatformId.Kmong => "크몽",
        PlatformId.Soomgo => "숨고",
        PlatformId.PjtMarket => "프로젝트마켓",
        _ => id.ToString(),
    };

    /// <summary>
    /// 공고 세션의 출입구다.
    /// </summary>
    public static string HomeUrl(PlatformId id) => id switch
    {
        PlatformId.Wishket => "https://www.wishket.com/",
        PlatformId.Kmong => "https://kmong.com/",
        PlatformId.Soomgo => "https://soomgo.com/",
        PlatformId.PjtMarket => "https://pjtmarket.com/apps/projects",
        PlatformId.Elancer => "https://www.elancer.co.kr/",
        PlatformId.Freemoa => "https://www.freemoa.net/",
        PlatformId.Saramin => "https://www.saramin.co.kr/",
        PlatformId.JobKorea => "https://www.jobkorea.co.kr/",
        PlatformId.Remember => "https://career.rememberapp.co.kr/",
        _ => "about:blank",
    };

    /// <summary>
    /// 로그인이 목적이라 열 때 가는 화면이다.
    /// </summary>
    public static string LoginUrl(PlatformId id) => id switch
    {
        PlatformId.Wishket => "https://auth.wishket.com/login?next=/project/",
        PlatformId.Kmong => "https://kmong.com/?openLogin=true",
        PlatformId.Soomgo => "https://soomgo.com/login",
        PlatformId.PjtMarket => "https://pjtmarket.com/apps/projects",
        _ => "about:blank",
    };
}
