namespace Evtatec.Core.Events;

/// <summary>
/// The fixed set of event icon keys.
/// </summary>
public static class IconCatalog
{
    public const string Default = "party";

    public static IReadOnlyList<string> Keys { get; } =
    [
        "party", "cake", "ring", "graduation", "house", "baby",
        "airplane", "briefcase", "trophy", "heart", "sun", "music",
    ];

    /// <summary>
    /// Ordinal, so the match is case-sensitive: "Cake" is rejected, and null never passes.
    /// </summary>
    public static bool IsValid(string? key) => key is not null && Keys.Contains(key, StringComparer.Ordinal);
}
