using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solriria.Core;

/// <summary>
/// Last 24 hours — what happened on this PC in the last day, written down so the user can look back and know the
/// island did their work. Calls, timers, meetings, the file shelf, the song, the network. A diary summary, never a
/// recording: titles and short outcomes only — no window contents, no URLs.
/// </summary>
public readonly record struct LastDayText(LastDayKind Kind, string Title, string Line)
{
    public readonly LastDayRow At(DateTimeOffset at) => new(at, Kind, Title, Line);
}

public sealed record LastDayGroup(string Header, IReadOnlyList<LastDayRow> Rows);

public readonly record struct NetFacts(bool Up, bool LoopbackOrTunnel, bool HasGateway);

/// <summary>
/// The last-24-hours rules as pure functions — the diary is testable without a desktop, a network or a clock. It
/// records nothing itself; the desktop project watches the call, the clock, the shelf and the meeting, and hands the
/// result of what it saw here before drawing.
/// </summary>
public static class LastDayRules
{
    /// <summary>How long a row is kept.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    /// <summary>How far ahead of now a row's time may be, however small.</summary>
    public static readonly TimeSpan Future = TimeSpan.FromMinutes(5);
    /// <summary>How long a row may wait before the diary is written down.</summary>
    public static readonly TimeSpan SaveAfter = TimeSpan.FromSeconds(3);
    /// <summary>A song followed by another within this was only skipped — it is dropped from the diary.</summary>
    public static readonly TimeSpan SkippedWithin = TimeSpan.FromSeconds(20);
    /// <summary>The change back to the song already on top inside this is the island's own poll seeing the player again.</summary>
    public static readonly TimeSpan SameSongWithin = TimeSpan.FromMinutes(30);
    /// <summary>The most rows kept, whatever the pace.</summary>
    public const int MaxRows = 500;
    /// <summary>A title cut to.</summary>
    public const int MaxText = 160;
    /// <summary>The window's own name — its title bar, and where it sits in the Windows switcher.</summary>
    public const string WindowTitle = "Last 24 hours";
    /// <summary>The tile's name.</summary>
    public const string TileName = "Last 24 h";
    /// <summary>What the window says under its title — shown empty and full alike, so the window never changes shape on itself.</summary>
    public const string Subtitle = "What the island saw — calls, timers, meetings, the shelf, songs, the network.";
    /// <summary>So the empty window says something.</summary>
    public const string Empty = "Nothing yet — what happens on the island shows here for a day.";
    /// <summary>So the user can tell the diary never leaves the machine.</summary>
    public const string Kept = "Kept on this PC for a day, sealed for your Windows account. Nothing is sent.";
    public const string ClearWord = "Clear";
    public const string ClearAsk = "Clear the last 24 hours? Everything listed here is deleted from this PC. This can't be undone.";
    public const string ClearYes = "Clear everything";
    public const string ClearNo = "Cancel";

    /// <summary>
    /// Old ones gone, future ones too — a clock set back a day, a daylight change, a bad sample — and oldest-first,
    /// whatever shape it came in. The file isn't trusted: a hand-edited one with a wrong date doesn't boost itself.
    /// </summary>
    public static List<LastDayRow> Prune(IEnumerable<LastDayRow> rows, DateTimeOffset now)
    {
        // Keeps rows no more than a day old and no more than five minutes ahead, sorted oldest
        // first. A day-old row at exactly 24 h still stays.
        var kept = rows.Where(r => now - r.At <= MaxAge && r.At - now <= Future).OrderBy(r => r.At).ToList();
        // The list is sorted oldest first, so this drops the oldest. With 520 rows, the first 20
        // go and the newest 500 stay.
        if (kept.Count > MaxRows) kept.RemoveRange(0, kept.Count - MaxRows);
        return kept;
    }

    /// <summary>
    /// The caller's time order kept as given — the handler reads the clock right when the thing happens, a song row
    /// can carry the time the player put it on and so sit before rows already here, and oldest-first is what
    /// <see cref="Prune"/> guarantees on every read. Pruned before the anti-spam half, so the pair never plays
    /// against rows that aged out since the last write.
    /// </summary>
    public static List<LastDayRow> Adding(IReadOnlyList<LastDayRow> rows, LastDayRow row, DateTimeOffset now)
    {
        // Cleaned before any comparison, so the song match below sees the same text that gets
        // stored.
        var arriving = row with { Title = Clean(row.Title), Line = Clean(row.Line) };
        // Pruning here means the song checks never match a row that has aged out since the last
        // write.
        var all = Prune(rows, now);
        if (arriving.Kind == LastDayKind.Song)
        {
            // A song whose title cleans to nothing is never recorded.
            if (arriving.Title.Length == 0) return all;
            // The same song again soon after IS the song on top. Not a second one.
            var top = all.LastOrDefault(x => x.Kind == LastDayKind.Song);
            // The match is against the newest song row, even if other rows came after it. A song
            // stamped earlier than that row never counts as a repeat.
            if (top != null && top.Title == arriving.Title && top.Line == arriving.Line
                && arriving.At >= top.At && arriving.At - top.At < SameSongWithin) return all;
            // A song on top, this one seconds after: that song was skipped, not listened to.
            if (all.Count > 0 && all[^1] is { Kind: LastDayKind.Song } last
                && arriving.At >= last.At && arriving.At - last.At < SkippedWithin)
                all.RemoveAt(all.Count - 1);
        }
        all.Add(arriving);
        // Pruned again because the arriving row may be outside the window or earlier than rows
        // already here, and the cap may now be exceeded.
        return Prune(all, now);
    }

    /// <summary>The text shape: no control characters or runs of space on one line, cut to <see cref="MaxText"/>.</summary>
    public static string Clean(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new StringBuilder(Math.Min(s.Length, MaxText + 8));
        var pending = false;
        foreach (var c in s)
        {
            // Whitespace and control characters become one space, and only between visible
            // characters. Leading and trailing runs vanish because a pending space is only written
            // before the next character.
            if (char.IsControl(c) || char.IsWhiteSpace(c)) { pending = b.Length > 0; continue; }
            if (pending) { b.Append(' '); pending = false; }
            b.Append(c);
            // Stops at MaxText + 1 characters, just enough to know a cut is needed.
            if (b.Length > MaxText) break;
        }
        if (b.Length <= MaxText) return b.ToString();
        // 159 characters plus the ellipsis make exactly MaxText (160).
        var cut = MaxText - 1;
        // Drops a lone high surrogate so a surrogate pair is never split before the ellipsis.
        if (char.IsHighSurrogate(b[cut - 1])) cut--;
        return b.ToString(0, cut).TrimEnd() + "…";
    }

    /// <summary>
    /// The rows under dated headings, newest first — divided by day and hour in the island's zone, and by the zone's
    /// offset, so an afternoon meeting doesn't read as morning.
    /// </summary>
    public static IReadOnlyList<LastDayGroup> Groups(IEnumerable<LastDayRow> rows, DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var groups = new List<LastDayGroup>();
        List<LastDayRow>? group = null;
        (DateTime Date, int Hour, TimeSpan Offset)? key = null;
        var header = "";
        // Prune returns oldest first, so reversing gives newest first.
        foreach (var r in Prune(rows, now).AsEnumerable().Reverse())
        {
            var t = TimeZoneInfo.ConvertTime(r.At, zone);
            // The offset is part of the key, so when a clock falls back, the repeated hour forms
            // two groups rather than one.
            var k = (t.Date, t.Hour, t.Offset);
            // The first row always opens a group, because a null key never equals a tuple.
            if (key is not { } cur || cur != k)
            {
                if (group != null) groups.Add(new LastDayGroup(header, group));
                key = k;
                group = [];
                // Rows a few minutes ahead that fall past midnight still read as "Today". An older
                // date falls back to a form like "Mon 3 Jun".
                var day = t.Date >= today ? "Today"
                    : t.Date == today.AddDays(-1) ? "Yesterday"
                    : t.ToString("ddd d MMM", CultureInfo.InvariantCulture);
                header = $"{day} · {t.Hour:00}:00";
            }
            group.Add(r);
        }
        // Flushes the last open group. No rows gives no groups.
        if (group != null) groups.Add(new LastDayGroup(header, group));
        return groups;
    }

    /// <summary>The time of day in the island's zone.</summary>
    public static string Clock(DateTimeOffset t, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(t, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// How long, said small. Rounded first, so a bucket never names a unit its own figure isn't in: 90 s is "2 min", not "90 s".
    /// </summary>
    public static string Span(TimeSpan d)
    {
        // Negative lengths count as zero.
        var s = (long)Math.Round(Math.Max(0, d.TotalSeconds));
        // Zero still says "1 s", never "0 s".
        if (s < 60) return $"{Math.Max(1, s)} s";
        // 59.6 s rounds to 60 and reads "1 min". 90 s reads "2 min".
        var m = (long)Math.Round(s / 60.0, MidpointRounding.AwayFromZero);
        // 3725 s gives 62 min, which reads "1 h 02".
        return m < 60 ? $"{m} min" : $"{m / 60} h {m % 60:00}";
    }

    /// <summary>
    /// When to look again for the row that is about to age out — the next whole UTC hour after the oldest row's
    /// birthday plus <see cref="MaxAge"/>, never sooner than a minute from now. Null when there is nothing to wait
    /// for; the caller re-arms after every read, so a row added or a song skipped moves it.
    /// </summary>
    public static DateTimeOffset? ExpiryWake(IReadOnlyList<LastDayRow> rows, DateTimeOffset now)
    {
        if (rows.Count == 0) return null;
        // Min is used rather than the first row, so the input's order doesn't matter.
        var dies = (rows.Min(r => r.At) + MaxAge).ToUniversalTime();
        // The hour is always added, even on the hour. A row that dies at 09:20 UTC wakes at 10:00,
        // and one that dies at 09:00 also wakes at 10:00.
        var wake = new DateTimeOffset(dies.Year, dies.Month, dies.Day, dies.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
        // A wake that is already due is pushed a minute out, so the caller doesn't wake over and
        // over.
        var floor = now.AddMinutes(1);
        return wake < floor ? floor : wake;
    }

    // The rows themselves

    public static LastDayText CallStarted(string app) => new(LastDayKind.CallStarted, "Call started", app);

    public static LastDayText CallEnded(string app, TimeSpan length) =>
        new(LastDayKind.CallEnded, "Call ended", Join(app, Span(length)));

    /// <summary>
    /// The length, said to the minute — never "0 min": a timer under half a minute is said in seconds.
    /// </summary>
    public static LastDayText TimerRang(TimeSpan? length)
    {
        // A missing, zero or negative length gives a row with no line.
        if (length is not { } d || d <= TimeSpan.Zero) return new(LastDayKind.TimerRang, "Time's up", "");
        // 29 s rounds to 0 and is said as "29 s", while 30 s rounds to "1 min". 90 min reads "1 h
        // 30", and 120 min reads "2 h".
        var m = (long)Math.Round(d.TotalMinutes, MidpointRounding.AwayFromZero);
        var text = m < 1 ? Span(d) : m < 60 ? $"{m} min" : m % 60 == 0 ? $"{m / 60} h" : $"{m / 60} h {m % 60:00}";
        return new(LastDayKind.TimerRang, "Time's up", text + " timer");
    }

    public static LastDayText MeetingJoined(string title, string service) => new(
        LastDayKind.MeetingJoined,
        string.IsNullOrWhiteSpace(title) ? "A meeting" : title,
        service is "" or "the call" ? "Joined" : "Joined · " + service);

    public static LastDayText Shelved(IReadOnlyList<string> paths)
    {
        // Paths that give no name are left out, and they are not counted either.
        var names = paths.Select(FileName).Where(n => n.Length > 0).ToList();
        var count = names.Count;
        // With nothing named, the heading is "Files shelved" and there is no body.
        var heading = count switch { 1 => "File shelved", 0 => "Files shelved", _ => $"{count} files shelved" };
        // Five names read "a, b +3".
        var body = string.Join(", ", names.Take(2)) + (count > 2 ? $" +{count - 2}" : "");
        return new(LastDayKind.FilesShelved, heading, body);
    }

    public static string FileName(string path)
    {
        // Trailing separators are trimmed, so "C:\Docs\" gives "Docs". Both kinds of slash count.
        var p = path.TrimEnd('\\', '/');
        var i = p.LastIndexOfAny(['\\', '/']);
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>An honest hang-up row — never a claim the end button was found and pressed when it was not.</summary>
    public static LastDayText End(HangUpOutcome o, string app) => o switch
    {
        HangUpOutcome.Pressed => new(LastDayKind.EndOutcome, "Hung up from the island", app),
        HangUpOutcome.Asks => new(LastDayKind.EndOutcome, app + " asked how to leave", "Solriria never ends a meeting for everyone"),
        HangUpOutcome.NoMeeting => new(LastDayKind.EndOutcome, "No meeting open in " + app, "Nothing to hang up"),
        _ => new(LastDayKind.EndOutcome, "No hang-up button found in " + app, "End pressed nothing"),
    };

    /// <summary>A song row — the artist under the title, or the player when there is no artist.</summary>
    public static LastDayText Song(string title, string artist, string app) =>
        new(LastDayKind.Song, title, string.IsNullOrWhiteSpace(artist) ? app : artist);

    /// <summary>The outage, as it starts.</summary>
    public static LastDayText NetworkDown() => new(LastDayKind.NetworkDown, "Network down", "");

    /// <summary>
    /// The way back — a short outage says its length, a long one the clock time it began.
    /// <paramref name="downSince"/> is the confirmed moment, null when the island opened inside the outage — then no line.
    /// </summary>
    public static LastDayText NetworkBack(DateTimeOffset? downSince, DateTimeOffset back, TimeZoneInfo zone)
    {
        // A gap of exactly 15 minutes still gives its length.
        var line = downSince == null ? "" : back - downSince.Value <= TimeSpan.FromMinutes(15)
            ? "Down " + Span(back - downSince.Value)
            : "Down since " + Clock(downSince.Value, zone);
        return new(LastDayKind.NetworkUp, "Network back", line);
    }

    /// <summary>An outage too short to have been confirmed still happened — its length kept on the row.</summary>
    public static LastDayText NetworkDropped(TimeSpan gone) =>
        new(LastDayKind.NetworkUp, "Network dropped", "Back after " + Span(gone));

    /// <summary>
    /// What counts as a way out — a working link the island can send traffic over. Loopback and tunnel adapters
    /// don't, and a down adapter neither; the same rule the connection panel uses.
    /// </summary>
    public static bool Online(IEnumerable<NetFacts> nics) => nics.Any(n => n.Up && !n.LoopbackOrTunnel && n.HasGateway);

    /// <summary>
    /// The separator only appears when both sides have text.
    /// </summary>
    private static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + " · " + b;

    // ---- the file's tongue: stable, so a rename of a kind doesn't orphan old rows

    private static readonly (LastDayKind Kind, string Name)[] Names =
    {
        (LastDayKind.CallStarted, "call"), (LastDayKind.CallEnded, "call-end"), (LastDayKind.TimerRang, "timer"),
        (LastDayKind.MeetingJoined, "meeting"), (LastDayKind.FilesShelved, "shelf"), (LastDayKind.EndOutcome, "end"),
        (LastDayKind.Song, "song"), (LastDayKind.NetworkDown, "net-down"), (LastDayKind.NetworkUp, "net-up"),
    };

    /// <summary>
    /// Every kind that is written must be in Names, or First throws.
    /// </summary>
    public static string KindName(LastDayKind k) => Names.First(x => x.Kind == k).Name;
    /// <summary>
    /// With no match, FirstOrDefault returns a pair whose Name is null. A null or unknown name
    /// gives null.
    /// </summary>
    public static LastDayKind? KindOf(string? name) => Names.FirstOrDefault(x => x.Name == name) is { Name: not null } hit ? hit.Kind : null;

    /// <summary>
    /// The diary's file form — each time as Unix milliseconds, so it reads back as the same instant. Target-typed on
    /// the source-generated context: no reflection warnings, no reflection in the trim.
    /// </summary>
    public static byte[] ToJson(IEnumerable<LastDayRow> rows) => JsonSerializer.SerializeToUtf8Bytes(
        new LastDayFile { V = 1, Rows = rows.Select(r => new LastDayFileRow
        {
            At = r.At.ToUnixTimeMilliseconds(), Kind = KindName(r.Kind), Title = r.Title, Line = r.Line,
        }).ToList() },
        LastDayJson.Default.LastDayFile);

    /// <summary>
    /// Rows back — an unknown kind (a newer file, or a name this build doesn't have) dropped on its own rather than
    /// renamed to a kind it isn't, a time outside the range the instant converts over, and text through the write's
    /// shape. Never throws; bad bytes come back as empty.
    /// </summary>
    public static List<LastDayRow> FromJson(byte[]? json)
    {
        // Null or empty bytes give no rows, without ever parsing.
        if (json is not { Length: > 0 }) return [];
        try // because: a bad file means a fresh diary, not a launch that won't start
        {
            // A JSON null gives f as null, which reads as no rows.
            var f = JsonSerializer.Deserialize(json, LastDayJson.Default.LastDayFile);
            var rows = new List<LastDayRow>();
            foreach (var r in f?.Rows ?? [])
            {
                // Null entries and unknown kinds are skipped one by one, and the rest still load.
                if (r == null || KindOf(r.Kind) is not { } kind) continue;
                // The range FromUnixTimeMilliseconds accepts — anything past it would throw out of the read.
                if (r.At is < -62_135_596_800_000L or > 253_402_300_799_000L) continue;
                // Text is cleaned on the way in, so an edited file can't store longer or
                // multi-line text.
                rows.Add(new LastDayRow(DateTimeOffset.FromUnixTimeMilliseconds(r.At), kind, Clean(r.Title), Clean(r.Line)));
            }
            // The rows come back in file order. Prune is what sorts them.
            return rows;
        }
        catch (JsonException) { return []; }
    }
}

/// <summary>The diary's file form. Files written before a key existed read it as its default.</summary>
internal sealed class LastDayFile
{
    /// <summary>
    /// A file without V reads as version 1.
    /// </summary>
    public int V { get; set; } = 1;
    public List<LastDayFileRow> Rows { get; set; } = [];
}

/// <summary>Strings keep whatever their length is on disk — the read applies the shape.</summary>
internal sealed class LastDayFileRow
{
    public long At { get; set; }
    public string? Kind { get; set; }
    public string? Title { get; set; }
    public string? Line { get; set; }
}

/// <summary>
/// One thing that happened.
/// </summary>
public enum LastDayKind
{
    /// <summary>
    /// CallStarted is 0, TimerRang 2 and FilesShelved 4 here, but 2, 3 and 5 in LiveChange, so
    /// convert by name.
    /// </summary>
    CallStarted,
    CallEnded,
    TimerRang,
    MeetingJoined,
    FilesShelved,
    /// <summary>Watching for something ending. Which way it went is on the line.</summary>
    EndOutcome,
    Song,
    /// <summary>
    /// NetworkDown and NetworkUp have no LiveChange counterpart.
    /// </summary>
    NetworkDown,
    NetworkUp,
}

/// <summary>
/// How the island came to open or come out; <see cref="EdgeRules.May"/> decides whether it may now.
/// </summary>
public enum Opening
{
    /// <summary>
    /// Asked for: a click, a file dragged onto it, a second launch. Only full screen or a window
    /// being moved or sized keeps it in.
    /// </summary>
    Asked,
    /// <summary>The pointer rested at the top edge.</summary>
    Dwell,
    /// <summary>A live change brought it out by itself, in a band.</summary>
    Band,
    /// <summary>The first-launch welcome, out by itself.</summary>
    Welcome,
}
