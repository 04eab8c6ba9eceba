namespace Solrenor.Core;

/// <summary>앱 데이터가 놓이는 곳. SOLRENOR_DATA_DIR 환경 변수로 바꿀 수 있다.</summary>
public static class AppPaths
{
    public static string DataDir { get; } =
        Environment.GetEnvironmentVariable("SOLRENOR_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Solrenor");
}
