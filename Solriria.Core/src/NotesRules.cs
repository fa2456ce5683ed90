using System.Globalization;

namespace Solriria.Core;

/// <summary>
/// The notes' rules with no disk and no clock: when a save is due, how the ring of earlier versions is named and
/// pruned, and how the to-do list is ordered, cleaned and counted.
/// </summary>
public static class NotesRules
{
    /// <summary>The quiet after the last key before the text is written.</summary>
    public static readonly TimeSpan SaveAfter = TimeSpan.FromSeconds(1);

    /// <summary>At most one version of the text every this long (an outside edit is always kept).</summary>
    static readonly TimeSpan VersionEvery = TimeSpan.FromMinutes(2);

    /// <summary>Done to-dos go this long after they were ticked.</summary>
    static readonly TimeSpan DoneKept = TimeSpan.FromDays(7);

    const int MaxTodo = 500;

    const string NameFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// What is still owed of the quiet after the last key, or null once it has passed. A clock set back (the key
    /// after now) waits one full quiet, never longer.
    /// </summary>
    public static TimeSpan? SaveDueIn(DateTimeOffset lastKey, DateTimeOffset now)
    {
        var since = now - lastKey;
        if (since < TimeSpan.Zero) return SaveAfter;
        return since >= SaveAfter ? null : SaveAfter - since;
    }

    /// <summary>A version's file name: when it was kept, in UTC, so the names sort as they were kept.</summary>
    public static string VersionName(DateTimeOffset at) =>
        at.UtcDateTime.ToString(NameFormat, CultureInfo.InvariantCulture) + ".txt";

    /// <summary>When a version was kept, read from its name; null for a file that isn't the ring's.</summary>
    public static DateTimeOffset? VersionTime(string name) =>
        name.EndsWith(".txt", StringComparison.Ordinal)
        && DateTime.TryParseExact(name[..^4], NameFormat, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;

    /// <summary>The name for a version kept at <paramref name="at"/>, a second on while it is taken.</summary>
    public static string NextVersionName(DateTimeOffset at, Func<string, bool> taken)
    {
        var name = VersionName(at);
        while (taken(name)) name = VersionName(at = at.AddSeconds(1));
        return name;
    }

    /// <summary>The ring's own files to delete so the newest <paramref name="keep"/> stay; other names never.</summary>
    public static List<string> Prune(IEnumerable<string> names, int keep)
    {
        var ring = names.Where(n => VersionTime(n) is not null).OrderBy(n => n, StringComparer.Ordinal).ToList();
        return ring.Take(Math.Max(0, ring.Count - keep)).ToList();
    }

    /// <summary>Whether the text on disk joins the ring now: none kept yet, 2 minutes since, or a clock set back.</summary>
    public static bool ShouldSnapshot(DateTimeOffset? lastVersion, DateTimeOffset now) =>
        lastVersion is not { } last || now < last || now - last >= VersionEvery;

    /// <summary>Open ones first, oldest first; the done ones under them, the latest done first.</summary>
    public static List<TodoItem> Sorted(IEnumerable<TodoItem> items)
    {
        var all = items.ToList();
        return all.Where(x => !x.Done).OrderBy(x => x.At)
            .Concat(all.Where(x => x.Done).OrderByDescending(x => x.DoneAt ?? DateTimeOffset.MinValue))
            .ToList();
    }

    /// <summary>All but the ones done 7 days ago or more.</summary>
    public static List<TodoItem> Pruned(IEnumerable<TodoItem> items, DateTimeOffset now) =>
        items.Where(x => !(x.Done && x.DoneAt is { } at && now - at >= DoneKept)).ToList();

    public static int Open(IEnumerable<TodoItem> items) => items.Count(x => !x.Done);

    /// <summary>
    /// A to-do as kept: one line, its blanks run together, 500 characters at most (never half a character);
    /// null when nothing is left.
    /// </summary>
    public static string? Clean(string? text)
    {
        if (text is null) return null;
        var line = DoneRules.Tidied(text);
        if (line.Length == 0) return null;
        if (line.Length <= MaxTodo) return line;
        var cut = char.IsHighSurrogate(line[MaxTodo - 1]) ? MaxTodo - 1 : MaxTodo;
        return line[..cut].TrimEnd();
    }

    /// <summary>The tile's line, “3 to do”; none when nothing is open.</summary>
    public static string? TileLine(int open) => open > 0 ? $"{open} to do" : null;
}
