using System.Text.RegularExpressions;

namespace Solrenor.Contracts.Parsing;

public static partial class LabeledAddressRegex
{
    /// <summary>
    /// Strong work-site labels are captured apart from generic weak ones; a hyphen separates only
    /// before a space or tab.
    /// </summary>
    [GeneratedRegex(@"(?m)^[ \t]*(?:[-*•·■□▶◆○●※>]+|\d+[.)]|[가-하][.)]|\[)?[ \t]*(?:(?<strong>근무지[ \t]?위치|근무[ \t]?지역|근무지|근무[ \t]?장소|근무[ \t]?위치|근무처|작업[ \t]?(?:장소|위치)|업무[ \t]?장소|상주[ \t]?(?:장소|위치|지역|근무지)|상주지|출근지|출근[ \t]?장소|(?:회사|사무실|기업|본사)[ \t]?(?:위치|주소|소재지)|기업주소|미팅[ \t]?장소|투입[ \t]?(?:장소|위치|지역)|프로젝트[ \t]?(?:장소|위치|지역))|(?<weak>주소|소재지|위치|장소|지역))\]?[ \t]*(?:(?:[:：]|-(?=[ \t]))[ \t]*(?<value>[^\n]*?)[ \t]*\r?$|\r?$)")]
    internal static partial Regex LabeledAddressGlobalRegex();

}

public static partial class WeakAddressRegex
{
    /// <summary>
    /// Strips only these four bullet marks, not the numbering or brackets accepted above.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*[-*•·]+[ \t]*")]
    internal static partial Regex LeadingBulletRegex();

}
