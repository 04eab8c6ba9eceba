using System.Text.RegularExpressions;
using Solrenor.Core.Models;
using Solrenor.Core.Stacks;

namespace Solrenor.Core.Matching;

/// <summary>공고가 고른 스택 중 몇 개를 말하는지. 하나도 없으면 0.</summary>
public sealed record StackMatch(double Score, string[] Matched);

/// <summary>
/// 공고의 제목·기술·분류·요약·본문에서 고른 스택의 이름을 찾는다.
/// 영문 이름은 단어 경계로 감싸고('java'⊄'javascript'), 한글 이름은 목록의 더 긴 이름으로 이어지면 넘긴다('자바'⊄'자바스크립트').
/// </summary>
public sealed class StackMatcher
{
    private readonly List<(TechStack Stack, Regex Pattern)> _stacks;

    private StackMatcher(IEnumerable<TechStack> stacks) =>
        _stacks = stacks.Select(s => (s, new Regex(string.Join("|", s.Terms.Select(Term)),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))).ToList();

    public static StackMatcher For(IEnumerable<string> stackIds) => new(TechStackCatalog.Resolve(stackIds));

    public StackMatch Match(ProjectRecord project)
    {
        if (_stacks.Count == 0) return new StackMatch(0, []);
        var text = string.Join('\n', project.Title, string.Join(", ", project.Skills), project.Category, project.Summary, project.Description);
        var matched = _stacks.Where(s => s.Pattern.IsMatch(text)).Select(s => s.Stack.Name).ToArray();
        return new StackMatch((double)matched.Length / _stacks.Count, matched);
    }

    // 영문 경계와 띄어쓰기 처리는 주제 사전의 것을 그대로 쓰고, 한글 이름에만 더 긴 이름 제외를 붙인다.
    private static string Term(string term)
    {
        var body = WorkTopics.Term(term);
        if (term.All(c => c < 128)) return body;
        var longer = TechStackCatalog.All.SelectMany(s => s.Terms)
            .Where(t => t.Length > term.Length && t.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            .Select(t => Regex.Escape(t[term.Length..]).Replace(@"\ ", @"\s*"));
        return longer.Any() ? $"{body}(?!{string.Join("|", longer)})" : body;
    }
}
