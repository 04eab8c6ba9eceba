namespace Solrenor.Core.Storage;

/// The filters and paging the companies tab offers, as one value.
public sealed record CompanyQuery
{
    public string Text { get; init; } = "";
    public CompanyShow Show { get; init; }
    public string? Sido { get; init; }
    public bool OpenOnly { get; init; } = true;
    public CompanySort Sort { get; init; }
    public int Offset { get; init; }
    /// <summary>
    /// By default a query lists only open companies, 300 from the start.
    /// </summary>
    public int Limit { get; init; } = 300;
}
