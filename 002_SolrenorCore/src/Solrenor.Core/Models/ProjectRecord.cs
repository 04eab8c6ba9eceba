using System.Text.Json;
using Solrenor.Contracts;

namespace Solrenor.Core.Models;

/// <summary>공고 한 건.</summary>
public sealed class ProjectRecord
{
    public string Key { get; set; } = "";
    public string Platform { get; set; } = "";
    public string ExternalId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Summary { get; set; }
    /// <summary>공고 본문.</summary>
    public string? Description { get; set; }
    public string Url { get; set; } = "";
    public string? SourceUrl { get; set; }
    public string? Budget { get; set; }
    public long? BudgetValue { get; set; }
    public string? Duration { get; set; }
    public string? Deadline { get; set; }
    public string? Location { get; set; }
    public string? Category { get; set; }
    public string SkillsJson { get; set; } = "[]";
    /// <summary>게시 시각.</summary>
    public long? PostedMs { get; set; }
    public long FetchedMs { get; set; }
    /// <summary>이 공고를 처음 본 시각.</summary>
    public long FirstSeenMs { get; set; }
    public bool IsClosed { get; set; }
    public int? ApplicantCount { get; set; }
    public bool Bookmarked { get; set; }
    public bool Hidden { get; set; }
    public double MatchScore { get; set; }
    public string MatchedJson { get; set; } = "[]";
    public bool HasDraft { get; set; }
    /// <summary>채용 사이트의 회사 이름과, 그 사이트에서 회사 정보를 여는 값.</summary>
    public string? Company { get; set; }
    public string? CompanyRef { get; set; }

    /// <summary>
    /// Enum.Parse throws when Platform is not a PlatformId name, including the empty default, and
    /// ToDto goes through this.
    /// </summary>
    public PlatformId PlatformId => Enum.Parse<PlatformId>(Platform);
    public string[] Skills
    {
        // Malformed JSON or a stored null reads back as an empty array. Assigning null writes
        // "null", which also reads back as empty.
        get => Deserialize(SkillsJson);
        set => SkillsJson = JsonSerializer.Serialize(value);
    }
    public string[] Matched
    {
        get => Deserialize(MatchedJson);
        set => MatchedJson = JsonSerializer.Serialize(value);
    }
    public DateTimeOffset? PostedAt => PostedMs is null
        ? null : DateTimeOffset.FromUnixTimeMilliseconds(PostedMs.Value);
    /// <summary>
    /// A FetchedMs of 0 gives the Unix epoch.
    /// </summary>
    public DateTimeOffset FetchedAt => DateTimeOffset.FromUnixTimeMilliseconds(FetchedMs);

    /// <summary>
    /// Wanted with external id 123 gives "Wanted:123".
    /// </summary>
    public static string MakeKey(PlatformId platform, string externalId) => $"{platform}:{externalId}";

    /// <summary>
    /// The DTO carries no Description, BudgetValue, FirstSeenMs, Hidden, Company or CompanyRef.
    /// </summary>
    public ProjectDto ToDto() => new()
    {
        Key = Key, Platform = PlatformId, ExternalId = ExternalId, Title = Title,
        Summary = Summary, Url = Url, SourceUrl = SourceUrl, Budget = Budget, Duration = Duration, Deadline = Deadline,
        Location = Location, Category = Category, Skills = Skills, PostedAt = PostedAt,
        FetchedAt = FetchedAt, MatchScore = MatchScore, MatchedStacks = Matched,
        IsClosed = IsClosed, ApplicantCount = ApplicantCount, Bookmarked = Bookmarked,
        HasDraft = HasDraft,
    };

    private static string[] Deserialize(string json)
    {
        try { return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }
}
