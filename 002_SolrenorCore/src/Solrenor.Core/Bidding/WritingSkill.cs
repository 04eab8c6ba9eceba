namespace Solrenor.Core.Bidding;

/// <summary>
/// 응찰서류 작성에 쓰는 기준 문서.
///
/// 프로그램 안에 박아 두지 않고 고칠 수 있게 둔다 — 기준이 바뀌었을 때
/// 프로그램을 다시 내지 않아도 되도록.
///
/// 고친 것이 없으면 프로그램에 들어 있는 기본본을 그대로 쓴다.
/// </summary>
public static class WritingSkill {
    public static string PathIn(string? dataDir = null)
        => Path.Combine(dataDir ?? AppPaths.DataDir, "skills", "application-writing.md");

    public static string FilePath => PathIn();

    /// <summary>지금 쓰이는 기준 문서. 고친 게 없으면 기본본.</summary>
    public static string Load(string? dataDir = null) {
        var p = PathIn(dataDir);
        // Any existing file wins over the default, even one edited outside Save.
        return File.Exists(p) ? File.ReadAllText(p) : Default;
    }

    public static bool IsCustomized(string? dataDir = null) => File.Exists(PathIn(dataDir));

    public static void Save(string text, string? dataDir = null) {
        // Blank text, or text equal to the built-in default apart from surrounding whitespace,
        // deletes the custom file instead of saving, so IsCustomized turns false again.
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == Default.Trim()) {
            Reset(dataDir);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PathIn(dataDir))!);
        File.WriteAllText(PathIn(dataDir), text);
    }

    public static void Reset(string? dataDir = null) {
        if (File.Exists(PathIn(dataDir))) File.Delete(PathIn(dataDir));
    }

    private static string ReadDefault() {
        using var s = System.Reflection.Assembly.GetExecutingAssembly()
                          .GetManifestResourceStream("Solrenor.Core.Bidding.application-writing.md")
                      ?? throw new InvalidOperationException("application-writing.md resource missing");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>프로그램에 들어 있는 기본 기준 문서. 저장하는 글이 이것과 같으면 고친 것을 지운다.</summary>
    public static string Default { get; } = ReadDefault();
}
