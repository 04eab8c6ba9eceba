using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;

namespace Solrenor.Core.Sources;

/// <summary>소스 파서들이 공유하는 텍스트/숫자 변환.</summary>
public static partial class TextUtil
{
    /// <summary>
    /// Tag names are compared in the uppercase form AngleSharp reports for HTML elements.
    /// </summary>
    private static readonly HashSet<string> BlockTags = new()
    {
        "P", "DIV", "LI", "UL", "OL", "H1", "H2", "H3", "H4", "H5", "H6",
        "TR", "SECTION", "ARTICLE", "PRE", "BLOCKQUOTE",
    };

    /// <summary>DOM을 문단 보존형 평문으로. <c>innerText</c> 대용.</summary>
    public static string PlainText(INode node)
    {
        var sb = new StringBuilder();
        Walk(node, sb);
        return Normalize(sb.ToString());
    }

    private static void Walk(INode node, StringBuilder sb)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child is IText text)
            {
                sb.Append(text.Data);
                continue;
            }
            if (child is not IElement el) continue;
            switch (el.TagName)
            {
                case "BR":
                    sb.Append('\n');
                    continue;
                case "SCRIPT" or "STYLE" or "NOSCRIPT":
                    continue;
            }
            var block = BlockTags.Contains(el.TagName);
            // Newlines are added around block elements. Normalize later collapses runs of three or
            // more into a single blank line.
            if (block) sb.Append('\n');
            if (el.TagName == "LI") sb.Append("- ");
            Walk(el, sb);
            if (block) sb.Append('\n');
        }
    }

    /// <summary>공백·빈 줄을 다듬는다.</summary>
    public static string Normalize(string text)
    {
        // Entities are decoded before whitespace is collapsed, so &nbsp; turns into U+00A0 and
        // then into a plain space.
        text = System.Net.WebUtility.HtmlDecode(text).Replace("\r", "").Replace('\u00A0', ' ');
        text = SpacesRegex().Replace(text, " ");
        text = string.Join('\n', text.Split('\n').Select(l => l.Trim()));
        return BlankLinesRegex().Replace(text, "\n\n").Trim();
    }

    public static string Clean(string? text) =>
        text is null ? "" : SpacesRegex().Replace(text.Replace('\n', ' '), " ").Trim();

    /// <summary>최대 길이를 넘으면 잘라 말줄임표를 붙인다.</summary>
    public static string? Truncate(string? text, int max) =>
        text is not null && text.Length > max ? text.Substring(0, max).TrimEnd() + "…" : text;

    /// <summary>"2,000,000 원 · 6개월" 같은 문자열에서 금액(원 단위)을 뽑는다.</summary>
    public static long? ParseWon(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Commas and spaces are removed first, so "2,000,000 원" becomes "2000000원" and parses as
        // 2,000,000.
        var t = text.Replace(",", "").Replace(" ", "");
        var m = MoneyRegex().Match(t);
        if (!m.Success) return null;
        if (!decimal.TryParse(m.Groups["n"].Value,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var n)) return null;
        var unit = m.Groups["u"].Value;
        decimal mul = unit switch
        {
            "억" => 100_000_000m,
            "천만" => 10_000_000m,
            "백만" => 1_000_000m,
            "만" => 10_000m,
            "천" => 1_000m,
            _ => 1m,
        };
        // "1억5천만": 억 아래 금액이 바로 뒤에 붙어 온다.
        var rest = m.NextMatch();
        // "1억5천만" gives 1 × 100,000,000 + 5 × 10,000,000 = 150,000,000. Only a match directly
        // adjacent counts. Spaces were removed above, so "1억 5천만" also qualifies.
        if (unit == "억" && rest.Success && rest.Index == m.Index + m.Length) return (long)(n * mul) + (ParseWon(rest.Value) ?? 0);
        return (long)(n * mul);
    }

    /// <summary>
    /// For example, 200,000,000 gives "2억원", 150,000,000 gives "15,000만원", and 12,345 gives
    /// "12,345원".
    /// </summary>
    public static string FormatWon(long won) =>
        won >= 100_000_000 && won % 100_000_000 == 0 ? $"{won / 100_000_000}억원"
        : won >= 10_000 && won % 10_000 == 0 ? $"{won / 10_000:N0}만원"
        : $"{won:N0}원";

    public static int? FirstInt(string? text)
    {
        if (text is null) return null;
        var m = IntRegex().Match(text.Replace(",", ""));
        // A digit run beyond int range makes TryParse fail, giving null.
        return m.Success && int.TryParse(m.Value, out var d) ? d : null;
    }

    /// <summary>"2026.05.22" / "2026-05-22" → KST 자정 시각.</summary>
    public static DateTimeOffset? ParseKoreanDate(string? text)
    {
        if (text is null) return null;
        var m = DateRegex().Match(text);
        if (!m.Success) return null;
        try
        {
            // Impossible dates such as 2026.02.30 throw here and yield null.
            return new DateTimeOffset(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                int.Parse(m.Groups[3].Value), 0, 0, 0, TimeSpan.FromHours(9));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    [GeneratedRegex(@"[ \t\f\v]+")] private static partial Regex SpacesRegex();
    [GeneratedRegex(@"\n{3,}")] private static partial Regex BlankLinesRegex();
    /// <summary>
    /// 천만 is listed before 천 so that "5천만" is not read as 5천.
    /// </summary>
    [GeneratedRegex(@"(?<n>\d+(\.\d+)?)(?<u>억|천만|백만|만|천)?")] private static partial Regex MoneyRegex();
    [GeneratedRegex(@"\d+")] private static partial Regex IntRegex();
    [GeneratedRegex(@"(20\d{2})[.\-/]\s?(\d{1,2})[.\-/]\s?(\d{1,2})")] private static partial Regex DateRegex();
}
