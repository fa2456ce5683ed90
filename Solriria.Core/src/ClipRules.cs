namespace Solriria.Core;

/// <summary>A copy kept on the island's Clipboard tab.</summary>
/// <param name="Text">The text copied.</param>
/// <param name="At">When it was copied.</param>
/// <param name="App">The app it was copied from, as shown.</param>
public sealed record ClipItem(string Text, DateTimeOffset At, string App);

/// <summary>What a copy to the clipboard becomes: kept or left out, newest first, one line and an age.</summary>
public static class ClipRules
{
    // As many as Windows' own clipboard history holds.
    private const int Max = 25;

    /// <summary>The clipboard formats that ask viewers and histories to leave a copy alone.</summary>
    public static readonly IReadOnlySet<string> SkipFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        NumbersCopy.QuietMark, "ExcludeClipboardContentFromMonitorProcessing",
    };

    // Password managers, by process name (lower case, no spaces).
    private static readonly string[] Managers =
        ["1password", "keepass", "bitwarden", "lastpass", "dashlane", "enpass", "roboform", "keeper", "nordpass", "protonpass"];

    /// <summary>False for blank text, a copy marked with a skip format or kept out of the history
    /// (<paramref name="history"/> false), and a copy from a password manager.</summary>
    public static bool Keep(IEnumerable<string> formats, bool? history, string? app, string? text) =>
        !string.IsNullOrWhiteSpace(text) && history != false && !formats.Any(SkipFormats.Contains)
        && !(app is { } a && Managers.Any(a.Replace(" ", "").ToLowerInvariant().Contains));

    /// <summary>The clips with the new one on top; the same text copied again moves up instead of standing twice.</summary>
    public static List<ClipItem> Adding(ClipItem item, IEnumerable<ClipItem> clips) =>
        [item, .. clips.Where(c => c.Text != item.Text).Take(Max - 1)];

    /// <summary>The first non-blank line, its runs of spaces made one.</summary>
    public static string Line(string text) =>
        DoneRules.Tidied(text.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "");

    /// <summary>How long ago: "now", "5 min", "3 h", "2 d".</summary>
    public static string Age(DateTimeOffset at, DateTimeOffset now)
    {
        var d = now - at;
        return d.TotalMinutes < 1 ? "now" : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} min"
            : d.TotalDays < 1 ? $"{(int)d.TotalHours} h" : $"{(int)d.TotalDays} d";
    }
}
