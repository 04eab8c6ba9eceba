/*
 * Writes lines to standard error, each carrying a local timestamp and a level tag. Error appends
 * only the exception's type name and message, with no stack trace.
 */
namespace Solrenor.Core;

/// <summary>표준 오류로 내보내는 간단한 기록.</summary>
public static class Log
{
    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
}
