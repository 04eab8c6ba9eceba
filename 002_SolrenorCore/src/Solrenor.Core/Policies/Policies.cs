using System.Text.RegularExpressions;
using Solrenor.Core.Geo;

namespace Solrenor.Core.Policies;

/// <summary>정책 출처. 새 소스는 여기에 추가한다.</summary>
public static class PolicySources
{
    /// <summary>화면에 보여 줄 기관 이름.</summary>
    public static string DisplayName(PolicySource source) => source switch
    {
        PolicySource.Bizinfo => "기업마당",
        PolicySource.KStartup => "K-Startup",
        PolicySource.Nipa => "NIPA",
        PolicySource.Kocca => "KOCCA",
        PolicySource.Kiria => "KIRIA",
        PolicySource.Snip => "SNIP",
        PolicySource.Egbiz => "경기기업비서",
        PolicySource.University => "대학 창업지원",
        _ => source.ToString(),
    };

    public static string DisplayName(string source) =>
        Enum.TryParse<PolicySource>(source, out var s) ? DisplayName(s) : source;

    public static IReadOnlyList<PolicySource> All { get; } =
    [
        PolicySource.Bizinfo, PolicySource.KStartup, PolicySource.Egbiz, PolicySource.University,
        PolicySource.Nipa, PolicySource.Kocca, PolicySource.Kiria, PolicySource.Snip,
    ];
}

/// <summary>DB에 저장된 공고 한 건.</summary>
public sealed class PolicyRecord
{
    /// <summary>"Bizinfo:…" 같은 합성키. 출처가 덮어씌워지지 않게 출처를 키에 넣는다.</summary>
    public string Key { get; set; } = "";
    public string Source { get; set; } = "";      // PolicySource 이름
    public string ExternalId { get; set; } = "";  // 출처 안에서의 식별자
    public string Title { get; set; } = "";
    public string? Category { get; set; }
    public string? Agency { get; set; }      // 시행 기관
    public string? Organizer { get; set; }   // 주관 기관
    public string? Region { get; set; }      // 지역
    public string? Period { get; set; }      // 화면에 보여 줄 원문 그대로
    public string? EndsOn { get; set; }           // 정렬·D-day용 정규화판. 시작일은 두지 않는다 — 접수 마감만 쓴다
    public string Url { get; set; } = "";
    public string? Description { get; set; }
    public long? PostedMs { get; set; }
    public long FetchedMs { get; set; }
    /// <summary>처음 본 시각. <see cref="FetchedMs"/>는 마지막으로 건드린 시각이라 갱신 때마다 바뀐다 — "신규" 판정에는 이쪽을 쓴다.</summary>
    public long FirstSeenMs { get; set; }
    /// <summary>마감된 것으로 보이는 공고.</summary>
    public bool IsClosed { get; set; }
    /// <summary>북마크.</summary>
    public bool Bookmarked { get; set; }
    /// <summary>숨김.</summary>
    public bool Hidden { get; set; }
    /// <summary>이 공고와 같은 사업으로 보이는 공고.</summary>
    public string? DuplicateOf { get; set; }

    /// <summary>첨부파일을 뽑은 시각. 비면 아직 한 번도 뽑지 않은 것이다.</summary>
    public long? FilesCheckedMs { get; set; }

    public PolicySource SourceId => Enum.Parse<PolicySource>(Source);
    public DateTimeOffset? PostedAt => PostedMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;

    public bool IsNationwide => Region == Nationwide;

    public const string Nationwide = "전국";

    /// <summary>DB의 합성키 = 출처 + 출처 안에서의 식별자.</summary>
    public static string MakeKey(PolicySource source, string externalId) => $"{source}:{externalId}";

    /// <summary>
    /// D-day. <see cref="EndsOn"/>은 KST 달력 날짜라서, 오늘도 KST로 맞춰서 잰다 —
    /// 서버가 UTC로 뜨면 아침마다 하루가 밀린다.
    /// </summary>
    public int? DaysLeft(DateTimeOffset? now = null)
    {
        if (EndsOn is null || !DateOnly.TryParseExact(EndsOn, "yyyy-MM-dd", out var end)) return null;
        var at = (now ?? DateTimeOffset.Now).ToOffset(PolicyText.Kst);
        var today = DateOnly.FromDateTime(at.DateTime);
        return end.DayNumber - today.DayNumber;
    }
}

/// <summary>
/// 공고 한 건의 첨부파일.
/// </summary>
public sealed class PolicyFile
{
    /// <summary>받아 둔 파일의 경로.</summary>
    public string? Path { get; set; }
    /// <summary>받은 바이트 수.</summary>
    public long? Size { get; set; }
    /// <summary>뽑아 낸 글.</summary>
    public string? Text { get; set; }
    public string? Error { get; set; }
    public string Url { get; set; } = "";
    public string Name { get; set; } = "";
    public long FetchedMs { get; set; }

    /// <summary>한글(HWP) 파일이다.</summary>
    public bool IsHangul => HwpText.IsHangul(Name);
    /// <summary>파일이 디스크에 있다.</summary>
    public bool IsDownloaded => Path is not null && File.Exists(Path);

    /// <summary>공고 키.</summary>
    public string PolicyKey { get; set; } = "";
}

/// <summary>
/// 공고에 딸린 지역을 채운다.
///
/// 공고명의 대괄호("[서울특별시]", "【경기】")를 먼저 보고, 없으면 소관을, 그다음 공고명 속 이름으로 시도와 시·군·구를 찾는다.
/// </summary>
public static partial class PolicyRegions
{
    /// <summary>
    /// 공고명과 소관, 주관 기관으로 지역을 추론한다. 판단할 수 없으면 null.
    /// </summary>
    public static string? Infer(string title, string? hint, string? organizer = null)
    {
        Region? sido = null;
        var ministry = false;

        // 대괄호: 시도로 판단한다.
        var bracket = BracketRegex().Match(title);
        if (bracket.Success) sido = Sido(bracket.Groups[1].Value.Trim());

        // 소관(hint): 공고명에 지역이 적히지 않아도 쓸 수 있는 표시. 첫 낱말만 본다.
        if (sido is null && !string.IsNullOrWhiteSpace(hint))
        {
            var word = hint.Split([',', '·', '/', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "";
            sido = Sido(word);
            // 시도가 아닌 소관이 부처·전국 기관이면 전국으로 본다.
            ministry = sido is null && (word == "전국" || MinistryRegex().IsMatch(word));
        }

        var tokens = TokenRegex().Matches(title).Select(m => m.Value).ToList();
        sido ??= tokens.Select(Sido).FirstOrDefault(r => r is not null);

        if (FindCity(tokens, sido) is { } city) return Format(city);

        // 공고명에서 시·군을 못 찾으면 주관 기관 이름의 앞머리에서 찾는다.
        if (organizer is not null && sido is not null && CityOfAgency(organizer, sido) is { } agencyCity)
            return Format(agencyCity);

        if (sido is not null) return sido.SidoShort;

        // "전국"은 소관이 전국 기관일 때만 준다 — 판단할 수 없으면 비워 둔다.
        return ministry ? PolicyRecord.Nationwide : null;
    }

    /// <summary>
    /// 시도를 편람에게 묻는다. 편람이 시도 수준으로 완전히 답한 것만 시도다.
    /// '광주'는 '전남광주'로 맞춘다.
    /// </summary>
    private static Region? Sido(string word)
    {
        if (word.Length < 2) return null;
        if (word == "광주") word = "전남광주";
        if (Gazetteer.Default.Resolve(word) is not { Complete: true, Point.Precision: "sido" } m) return null;
        return Gazetteer.Default.RegionOf(m.Point);
    }

    /// <summary>토큰 중 시도 아래의 시·군·구가 있으면 고른다.</summary>
    private static Region? FindCity(List<string> tokens, Region? sido)
    {
        foreach (var token in tokens)
        {
            var stem = SuffixRegex().Replace(token, "");
            var stripped = stem != token;
            if (stem.Length < 2 || NotPlaces.Contains(stem)) continue;

            // 시·군·구로 끝나거나(여수시, 순창군, 용산구) 지역 낱말을 떼어 낸 것만 편람과 대조한다.
            if (stem[^1] is not ('시' or '군' or '구') && !stripped) continue;

            var candidate = sido is null ? stem : $"{sido.Sido} {stem}";
            if (Gazetteer.Default.Resolve(candidate) is { Complete: true, Point.Precision: "city" or "gu" } m
                && Gazetteer.Default.RegionOf(m.Point) is { City.Length: > 0 } r
                // 시도가 안 맞으면 쓰지 않는다.
                && (sido is null || r.Sido == sido.Sido)
                // 같은 이름이 여러 시도에 있으면 시도 없이는 하나로 정해지지 않는다.
                && (sido is not null || Gazetteer.Default.SidoCount(r.City) == 1))
                return r;
        }

        return null;
    }

    /// <summary>
    /// 기관 이름 앞의 두세 글자를 시도 안의 시·군으로 읽는다. 이름이 시도로 시작하면 넘긴다.
    /// </summary>
    private static Region? CityOfAgency(string organizer, Region sido)
    {
        var name = organizer.Trim();
        foreach (var n in (int[])[3, 2])
        {
            if (name.Length <= n || !name[..n].All(c => c is >= '가' and <= '힣')) continue;
            var word = name[..n];

            // 시도가 이름을 앞서는 경우('전남테크노파크')는 시로 잇지 않는다.
            if (Sido(word) is not null) return null;

            foreach (var suffix in (string[])["시", "군"])
                if (Gazetteer.Default.Resolve($"{sido.Sido} {word}{suffix}") is { Complete: true, Point.Precision: "city" or "gu" } m
                    && Gazetteer.Default.RegionOf(m.Point) is { City.Length: > 0 } r && r.Sido == sido.Sido)
                    return r;
        }
        return null;
    }

    private static string Format(Region r) => r.City.Length > 0 ? $"{r.SidoShort} {r.City}" : r.SidoShort;

    /// <summary>
    /// 공고 하나가 지역 필터에서 어느 시도에 잡히는가. 전국이거나 없으면 null.
    /// </summary>
    public static string? SidoOf(string? region) =>
        region is null or PolicyRecord.Nationwide ? null : region.Split(' ', 2)[0];

    // 공고명 맨 앞의 대괄호 안 글자.
    [GeneratedRegex(@"^\s*[\[【(]\s*([^\]】)]{1,12}?)\s*[\]】)]")]
    private static partial Regex BracketRegex();

    // 두 글자 이상 이어진 한글.
    [GeneratedRegex("[가-힣]{2,}")]
    private static partial Regex TokenRegex();

    // 지명 뒤에 붙는 낱말: '소재'·'지역'·'관내'.
    [GeneratedRegex("(소재|지역|관내)$")]
    private static partial Regex SuffixRegex();

    [GeneratedRegex("(부|처|청|위원회|공단|진흥원|공사)$")]
    private static partial Regex MinistryRegex();

    // 시·군·구로 끝나지만 지역이 아닌 낱말.
    private static readonly HashSet<string> NotPlaces = ["도시", "광역시", "특별시", "자치시", "당시", "수시", "상시", "임시", "동시", "표시", "게시", "제시", "실시", "개시", "전시", "연구", "지구", "출구", "도구", "요구", "추구", "가구", "기구", "장군", "아군", "직군", "업군", "학군", "그룹군"];

    /// <summary>시도 이름.</summary>
    public static IReadOnlyList<string> SidoNames { get; } = ["서울", "부산", "대구", "인천", "전남광주", "대전", "울산", "세종", "경기", "강원", "충북", "충남", "전북", "경북", "경남", "제주"];
}
