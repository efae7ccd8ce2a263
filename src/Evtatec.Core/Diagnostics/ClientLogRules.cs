using Evtatec.Core.Contracts;

namespace Evtatec.Core.Diagnostics;

/// <summary>What a client problem report may carry, and when two reports are the same problem.</summary>
public static class ClientLogRules
{
    /// <summary>
    /// Exception type and page are held to this same limit.
    /// </summary>
    public const int MaxCategoryLength = 200;
    public const int MaxMessageLength = 2_000;
    public const int MaxExceptionLength = 8_000;

    /// <summary>The entry with every text trimmed to its limit and a count of at least one.</summary>
    public static ClientLogEntry Clean(ClientLogEntry entry) => entry with
    {
        Category = Cut(entry.Category, MaxCategoryLength) ?? string.Empty,
        Message = Cut(entry.Message, MaxMessageLength) ?? string.Empty,
        ExceptionType = Cut(entry.ExceptionType, MaxCategoryLength),
        Exception = Cut(entry.Exception, MaxExceptionLength),
        Page = Cut(entry.Page, MaxCategoryLength),
        Count = Math.Max(1, entry.Count),
    };

    /// <summary>Repeats of one problem share level, category, exception type and message, wherever they happen.</summary>
    public static string Signature(ClientLogEntry entry) =>
        $"{entry.Level}|{entry.Category}|{entry.ExceptionType}|{entry.Message}";

    /// <summary>
    /// Trims before measuring, so surrounding whitespace never counts toward the limit, and null
    /// stays null. Example: "  hello " with max 3 gives "hel".
    /// </summary>
    private static string? Cut(string? text, int max)
    {
        var trimmed = text?.Trim();
        return trimmed is { Length: var length } && length > max ? trimmed[..max] : trimmed;
    }
}
