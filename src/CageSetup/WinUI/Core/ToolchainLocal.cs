namespace CageSetup.WinUI.Core;

/// <summary>
/// LINQ helpers for the toolchain flow - a case-insensitive variant of .Distinct().
/// </summary>
internal static class ToolchainLocal {
    /// <summary>
    /// Keeps the first occurrence in source order, ignoring case, and evaluates lazily.
    /// </summary>
    public static IEnumerable<string> DoNotRepeat(this IEnumerable<string> source)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in source) if (seen.Add(item)) yield return item;
    }
}
