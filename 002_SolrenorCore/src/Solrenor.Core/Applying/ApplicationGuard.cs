using System.Text.RegularExpressions;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Applying;

/// <summary>
/// 확인하고 제출의 안전 가드. 여기서 **BLOCK(빨강)** 을 도출한다.
/// 자동으로 채운 답안에 담긴 이메일·전화·URL·다른 프로젝트 제목, **다른 프로젝트에 쓴
/// 금액**, 그리고 본인 값에 없는 이메일을 잡아낸다.
///
/// 비교 대상은 본인 텍스트(프로필·이 프로젝트의 답안·응찰가)다 — 이 중 어느 하나와 겹치면
/// BLOCK이 아니다(내 금액 5,000,000과 안내문의 50,000,000이 겹치는 식의 오탐을 막는다).
/// </summary>
public static partial class ApplicationGuard
{
    /// <summary>
    /// Returns a short reason for the first blocking hit, or null when nothing blocks.
    /// </summary>
    public static string? Check(ApplicationRecord record, ProjectRecord project,
        IReadOnlyList<MemoryItemDto> memory, BidDraftDto? draft)
    {
        IEnumerable<string> own = memory.Where(m => m.Category == "profile").Select(m => m.Value)
            .Concat(draft?.Fields.Where(f => f.Source == FieldSource.Profile && f.Value is not null)
                .Select(f => f.Value!) ?? [])
            .Concat(record.Answers.Where(a => a.Source == AnswerSource.User && a.Value is not null)
                .Select(a => a.Value!));
        string ownText = string.Join("\n", own);
        // Values are compared as bare digit strings, so "010-1234-5678" and "01012345678" both
        // become "01012345678" and count as the same.
        var ownDigits = own.SelectMany(v => PhoneRegex().Matches(v).Concat(NumberRegex().Matches(v)))
            .Select(m => Digits(m.Value)).ToHashSet();
        // Numbers from the project budget count as the user's own, so quoting the budget never
        // blocks.
        ownDigits.UnionWith(NumberRegex().Matches(project.Budget ?? "").Select(m => Digits(m.Value)));
        string? bid = draft?.Fields.FirstOrDefault(f => f.Key == "bid_amount")?.Value;
        if (bid is not null)
        {
            ownDigits.UnionWith(NumberRegex().Matches(bid).Select(m => Digits(m.Value)));
        }

        // History keyed with this project's key plus "|" belongs to this project and is excluded.
        var otherMemory = memory
            .Where(m => m.Category == "history"
                        && !m.Key.StartsWith(project.Key + "|", StringComparison.Ordinal))
            .ToList();
        // 다른 이력·판단에 기록된 프로젝트 제목(“ · ” 또는 “ - ” 뒤는 출처 부가정보)
        List<string> otherTitles = otherMemory
            .Select(m =>
            {
                int dot = m.Label.LastIndexOf(" · ", StringComparison.Ordinal);
                int dash = m.Label.LastIndexOf(" - ", StringComparison.Ordinal);
                int cut = Math.Max(dot, dash);
                // A cut at 0 or no separator yields "", which the length filter below drops.
                return cut <= 0 ? "" : m.Label[..cut].Trim();
            })
            .Where(t => t.Length >= 8 && t != project.Title)
            .Distinct()
            .ToList();
        // Only 5+ digit amounts count, so "1,000" (4 digits) is ignored while "1,200,000" becomes
        // "1200000".
        HashSet<string> otherPrices = otherMemory
            .Where(m => m.Key.EndsWith("|bid_amount", StringComparison.Ordinal))
            .SelectMany(m => NumberRegex().Matches(m.Value))
            .Select(m => Digits(m.Value)).Where(d => d.Length >= 5).ToHashSet();

        // Only auto-filled answers are checked; the first finding returns, in the order email,
        // phone, link, title, price.
        foreach (ApplyAnswer a in record.Answers.Where(a => a.Source != AnswerSource.User && !a.IsEmpty))
        {
            string text = a.Value!;
            Match? email = EmailRegex().Matches(text).FirstOrDefault(m =>
                !ownText.Contains(m.Value, StringComparison.OrdinalIgnoreCase));
            if (email is not null)
            {
                return $"이메일 주소({email.Value})";
            }
            Match? phone = PhoneRegex().Matches(text).FirstOrDefault(m => !ownDigits.Contains(Digits(m.Value)));
            if (phone is not null)
            {
                return $"전화번호({phone.Value})";
            }
            Match? url = UrlRegex().Matches(text).FirstOrDefault(m =>
                !ownText.Contains(m.Value.TrimEnd('.', ',', '/'), StringComparison.OrdinalIgnoreCase));
            if (url is not null)
            {
                return $"프로필에 없는 링크({Short(url.Value)})";
            }
            string? title = otherTitles.FirstOrDefault(t => text.Contains(t, StringComparison.Ordinal));
            if (title is not null)
            {
                return $"다른 프로젝트 제목('{Short(title)}')";
            }
            Match? price = NumberRegex().Matches(text)
                .FirstOrDefault(m => otherPrices.Contains(Digits(m.Value)) && !ownDigits.Contains(Digits(m.Value)));
            if (price is not null)
            {
                return $"다른 프로젝트에 쓴 금액({price.Value})";
            }
        }
        return null;
    }

    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    private static string Short(string s) => s.Length <= 40 ? s : s[..40] + "…";

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"(?<!\d)(?:\+82[-.\s]?|0)(?:1[016789]|2|[3-6][1-5]|70)[-.\s)]?\d{3,4}[-.\s]?\d{4}(?!\d)")]
    private static partial Regex PhoneRegex();

    [GeneratedRegex(@"(?:https?://|www\.)[^\s<>""'()\[\]]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// Either comma-grouped digits or 5+ plain digits; the lookarounds stop a match from starting
    /// or ending inside a longer number.
    /// </summary>
    [GeneratedRegex(@"(?<![\d,])\d{1,3}(?:,\d{3})+(?![\d,])|(?<!\d)\d{5,}(?!\d)")]
    private static partial Regex NumberRegex();
}
