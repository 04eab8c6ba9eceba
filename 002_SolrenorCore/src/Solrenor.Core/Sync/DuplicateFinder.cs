using System.Text.RegularExpressions;
using Solrenor.Core.Models;
using Solrenor.Contracts;

namespace Solrenor.Core.Sync;

/// <summary>
/// Finds the same post reposted under another ID. That covers three cases: a post whose source is
/// another post's page, copies that name one original as their source, and the same company
/// reposting one position.
///
/// A false merge hides a distinct post, which is the worse error. So NOTHING is merged on title
/// similarity alone. A shared title also needs a shared region, and either the same company or,
/// where a company is missing, a title long enough to be specific.
///
/// Within a cluster one post is shown. The order is: the bookmarked one, then the one with a draft,
/// then one not from the mirror platform, then the open one, then the newest. We never delete rows;
/// the result maps each hidden key to the key shown in its place.
/// </summary>
public static partial class DuplicateFinder
{
    // A sido written out in full must not defeat a merge ("강원" vs "강원도").
    private static readonly Dictionary<string, string> Sido = new()
    {
        ["서울특별시"] = "서울", ["서울시"] = "서울", ["부산광역시"] = "부산", ["부산시"] = "부산",
        ["인천광역시"] = "인천", ["대구광역시"] = "대구", ["대전광역시"] = "대전", ["광주광역시"] = "광주",
        ["울산광역시"] = "울산", ["세종특별자치시"] = "세종", ["경기도"] = "경기", ["강원도"] = "강원",
        ["강원특별자치도"] = "강원", ["제주특별자치도"] = "제주",
    };

    public static Dictionary<string, string> Find(IEnumerable<ProjectRecord> projects)
    {
        var items = projects.Select(p => new Item(p)).ToList();
        // Union-find over post keys, where each key starts as its own root. A key repeated in the
        // input makes ToDictionary throw.
        var parent = items.ToDictionary(i => i.P.Key, i => i.P.Key);

        string Find(string k)
        {
            while (parent[k] != k)
            {
                // Path halving: each step points k at its grandparent, which keeps later lookups
                // short.
                parent[k] = parent[parent[k]];
                k = parent[k];
            }
            return k;
        }
        void Union(string a, string b)
        {
            var ra = Find(a); var rb = Find(b);
            // Which root wins does not matter, because the shown post is chosen later by the
            // ordering and not by the root.
            if (ra != rb) parent[ra] = rb;
        }

        // A post whose source is another post's page is a copy of that post.
        var atUrl = items.Where(i => i.Url.Length > 0).GroupBy(i => i.Url)
            .ToDictionary(g => g.Key, g => g.First().P.Key);
        // atUrl keeps the first post for each URL, so a source shared by several posts links to
        // that one.
        foreach (var item in items)
            if (item.Source.Length > 0 && atUrl.TryGetValue(item.Source, out var original))
                Union(item.P.Key, original);

        // Two postings cloned from one original name the original as their source_url.
        foreach (var sameSource in items.Where(i => i.Source.Length > 0).GroupBy(i => i.Source))
            foreach (var copy in sameSource.Skip(1)) Union(sameSource.First().P.Key, copy.P.Key);

        // The long tail: the same company reposting one position. Title + company + a shared region;
        // a title becomes a candidate only when it is real.
        foreach (var group in items.Where(i => i.TitleKey.Length > 0).GroupBy(i => i.TitleKey))
        {
            // Every pair in a title group is compared, so the cost grows with the square of the
            // group size.
            var all = group.ToList();
            for (var a = 0; a < all.Count; ++a)
                for (var b = a + 1; b < all.Count; ++b)
                    if (SameRegion(all[a].Region, all[b].Region))
                    {
                        // When both posts have a company, different companies never merge, however
                        // long the shared title is.
                        if (all[a].Company is { } ca && all[b].Company is { } cb)
                        {
                            if (ca == cb) Union(all[a].P.Key, all[b].P.Key);
                        }
                        else if (all[a].TitleKey.Replace(" ", "").Length >= 12)
                            // Without a company on both sides, the title alone has to be specific
                            // enough to be a name.
                            Union(all[a].P.Key, all[b].P.Key);
                    }
        }

        var shadow = new Dictionary<string, string>();
        // Single-post clusters are skipped, so a post with no duplicate never appears in the
        // result.
        foreach (var cluster in items.GroupBy(i => Find(i.P.Key)).Where(g => g.Count() > 1))
        {
            // PostedMs falls back to FirstSeenMs. The final ordinal key comparison makes the
            // choice the same on every run.
            var shown = cluster.OrderByDescending(i => i.P.Bookmarked)
                .ThenByDescending(i => i.P.HasDraft)
                .ThenByDescending(i => i.P.PlatformId != PlatformId.RocketPunch)
                .ThenBy(i => i.P.IsClosed)
                .ThenByDescending(i => i.P.PostedMs ?? i.P.FirstSeenMs).ThenBy(i => i.P.Key, StringComparer.Ordinal).First();
            foreach (Item dup in cluster.Where(i => i != shown))
                shadow[dup.P.Key] = shown.P.Key;
        }
        return shadow;
    }

    // A description opens with its own company, in a pattern that is the site's and therefore
    // stable ("회사: …"). Only the Korean pattern is recognised.
    [GeneratedRegex(@"(?m)^회사:[ \t]*(.+?)[ \t]*\r?$")]
    private static partial Regex CompanyRegex();

    [GeneratedRegex(@"\(주\)|㈜|주식회사|\(유\)|유한회사|\(사\)")]
    private static partial Regex CompanyFormRegex();
    [GeneratedRegex(@"[^\p{L}\p{N}]+")] private static partial Regex NonWordRegex();

    /// A trailing parenthesis in a title, which may name a place.
    [GeneratedRegex(@"\s*\(([^()]*)\)\s*$")]
    private static partial Regex TrailingParenRegex();
    [GeneratedRegex(@"^\s*(서울|부산|대구|인천|광주|대전|울산|세종|경기|강원|충북|충남|전북|전남|경북|경남|제주)" +
                    @"|\S(시|군|구|동|읍|면|도)(\s|,|$)")]
    private static partial Regex PlaceRegex();

    /// A companion post for immediate hire ("/ 즉시입사 및 경력무관") is one listing with two options.
    [GeneratedRegex(@"/\s*즉시\S*")]
    private static partial Regex ImmediateRegex();

    [GeneratedRegex(@"(채용|모집)(합니다)?$")]
    private static partial Regex RecruitSuffixRegex();

    /// Filler words that many titles carry, dropped so that a shared title is a shared position.
    private static readonly HashSet<string> Filler = new()
    {
        "경력", "경력직", "신입", "신입경력", "시스템", "채용", "모집", "공고", "채용공고", "구인",
        "급구", "긴급", "초긴급", "정규직", "계약직", "합니다", "채용합니다", "모집합니다", "담당",
        "담당자", "인원", "충원", "상시", "수시",
    };

    private static string[] RegionOf(string? place)
    {
        // The sido and the next word ("서울 강남구"), not just the sido: postings in two 구 of one
        // city are two jobs.
        return string.IsNullOrWhiteSpace(place) ? [] : place.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Sido.GetValueOrDefault(w, w)).Take(2).ToArray();
    }

    private static bool SameRegion(string[] a, string[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        // Only the shorter prefix is compared, so [서울] matches [서울, 강남구]. A post with no region
        // matches nothing, so it never merges on title.
        return n > 0 && !Enumerable.Range(0, n).Any(k => a[k] != b[k]);
    }

    /// Normalizes a parsed `회사:` line to a comparison key. Company forms and punctuation are
    /// removed and the result is lower-cased; null when nothing is left.
    private static string? NormalizeCompany(string? company)
    {
        if (string.IsNullOrWhiteSpace(company)) return null;
        var normalized = NonWordRegex().Replace(CompanyFormRegex().Replace(company, ""), "").ToLowerInvariant();
        return normalized.Length > 0 ? normalized : null;
    }

    /// A posting's own words with its company, its trailing place and the recruiting boilerplate
    /// removed — if what is left is the same, the two posts are the same job.
    public static (string key, string? place) TitleKeyOf(string title, string? rawCompany)
    {
        var t = title.ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(rawCompany))
        {
            // Both the company as written and its bare form are replaced by a space, so the words
            // on either side do not fuse.
            t = t.Replace(rawCompany.ToLowerInvariant(), " ");
            var bare = CompanyFormRegex().Replace(rawCompany, "").Trim().ToLowerInvariant();
            if (bare.Length > 0) t = t.Replace(bare, " ");
        }

        string? place = null;
        var tail = TrailingParenRegex().Match(t);
        // A trailing parenthesis counts as a place only when it looks like one. Otherwise it stays
        // part of the title.
        if (tail.Success && PlaceRegex().IsMatch(tail.Groups[1].Value))
        {
            place = tail.Groups[1].Value.Trim();
            t = t[..tail.Index];
        }

        t = ImmediateRegex().Replace(t, " ");
        var words = NonWordRegex().Split(t)
            .Where(w => w.Length > 0)
            .Select(w =>
            {
                // A word that is only the suffix is kept whole so that Filler can drop it; "개발자채용"
                // becomes "개발자".
                var core = RecruitSuffixRegex().Replace(w, "");
                return core.Length > 0 ? core : w;
            })
            .Where(w => !Filler.Contains(w));
        // An empty key means the title held only filler or the company, and such posts are never
        // title candidates.
        var key = string.Join(' ', words);
        return (key, place);
    }

    private sealed class Item
    {
        public Item(ProjectRecord p)
        {
            P = p;
            var rawCompany = p.Description is { } d && CompanyRegex().Match(d) is { Success: true } m
                ? m.Groups[1].Value.Trim() : null;
            Company = NormalizeCompany(rawCompany);
            var (key, place) = TitleKeyOf(p.Title, rawCompany);
            TitleKey = key;
            // The posting's own location comes first; a place named in the title's trailing
            // parenthesis is used when there is none.
            Region = RegionOf(p.Location ?? place);
            // Trailing slashes are trimmed so that a source URL matches the page URL with or
            // without one.
            Url = p.Url.TrimEnd('/');
            Source = p.SourceUrl?.TrimEnd('/') ?? "";
        }

        public ProjectRecord P { get; }
        public string? Company { get; }
        public string TitleKey { get; }
        public string[] Region { get; }
        public string Url { get; }
        public string Source { get; }
    }
}
