namespace Solrenor.Core.Companies;

/// <summary>채용 사이트의 기업 정보 페이지에서 읽은 것.</summary>
public sealed class CompanyInfo
{
    public string? Name { get; init; }
    public string? Kind { get; init; }
    public string? Industry { get; init; }
    public string? Ceo { get; init; }
    public string? Founded { get; init; }
    public string? Employees { get; init; }
    public string? Revenue { get; init; }
    public string? Address { get; init; }
    public string? Homepage { get; init; }
    public string? Intro { get; init; }
    public string? Details { get; init; }
    /// <summary>
    /// Url is left out of IsEmpty, so a record holding only the page address still counts as empty.
    /// </summary>
    public string? Url { get; init; }

    /// <summary>페이지 주소 말고는 읽은 항목이 하나도 없는가.</summary>
    public bool IsEmpty =>
        new[] { Name, Kind, Industry, Ceo, Founded, Employees, Revenue, Address, Homepage, Intro, Details }
            .All(string.IsNullOrWhiteSpace);
}
