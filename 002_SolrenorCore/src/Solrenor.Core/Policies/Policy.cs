using System.Text.RegularExpressions;

namespace Solrenor.Core.Policies;

/// <summary>첨부파일 한 건. URL은 출처가 돌려준 주소 그대로다.</summary>
public sealed record PolicyAttachment(string Name, string Url);

public sealed record PolicyDetail(string? Description, IReadOnlyList<PolicyAttachment>? Attachments)
{
    public static PolicyDetail Empty { get; } = new(null, []);
}

/// <summary>
/// 공고 글을 다듬고 기간 문자열에서 마감일을 뽑는다.
/// </summary>
internal static partial class PolicyText
{
    /// <summary>기간 문자열에서 마감일(YYYY-MM-DD)을 뽑는다. 날짜가 여럿이면 마지막 것이다. 없는 날짜면 null.</summary>
    public static string? EndOf(string? period)
    {
        if (period is null) return null;
        var all = DateRegex().Matches(period);
        if (all.Count == 0) return null;
        // 날짜가 하나뿐인데 '~'나 '까지'가 없으면 마감일로 보지 않는다.
        if (all.Count == 1 && !period.Contains('~') && !period.Contains("까지")) return null;

        // The last date is the deadline: "2026.03.02 ~ 2026.03.31" gives 2026-03-31.
        var m = all[^1];
        try
        {
            // The pattern accepts any one- or two-digit month and day, so "2026.02.30" throws here
            // and yields null.
            var d = new DateOnly(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            // Zero-padded yyyy-MM-dd keeps IsPast's ordinal string comparison in date order.
            return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// 마감된 공고: <see cref="PolicyRecord.EndsOn"/>이 기준 시각의 KST 날짜보다 앞선다.
    /// </summary>
    public static bool IsPast(string? endsOn, DateTimeOffset now) =>
        endsOn is not null
        && string.CompareOrdinal(endsOn, now.ToOffset(Kst).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) < 0;

    public static string Clean(string? text) => Solrenor.Core.Sources.TextUtil.Clean(System.Net.WebUtility.HtmlDecode(text ?? ""));

    /// <summary>한국 표준시 오프셋.</summary>
    public static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    /// <summary>"26.07.25"처럼 연도를 두 자리로 줄여 쓴 날짜에 "20"을 붙인다.</summary>
    public static string FullYears(string text) => ShortDateRegex().Replace(text, "20$1.$2.$3");

    /// <summary>
    /// The lookarounds keep it from matching the tail of a full year: "2026.07.25" is left as it
    /// is.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(\d{2})\.(\d{1,2})\.(\d{1,2})(?![\d])")]
    private static partial Regex ShortDateRegex();

    [GeneratedRegex(@"(20\d{2})\s*[.\-/]\s*(\d{1,2})\s*[.\-/]\s*(\d{1,2})")]
    private static partial Regex DateRegex();
}
