using System.Globalization;

namespace Solriria.Core;

/// <summary>One meeting as a day's list shows it.</summary>
/// <param name="Meeting">The meeting itself.</param>
/// <param name="When">Its time span on that day, e.g. "09:30 – 09:45" or "All day".</param>
/// <param name="Where">The service of its link, else the first line of its place; "" when neither.</param>
/// <param name="Past">Over by now (dimmed). A whole-day event never is.</param>
/// <param name="Ongoing">Under way now. A whole-day event never is.</param>
public sealed record DayRow(Meeting Meeting, string When, string Where, bool Past, bool Ongoing);

/// <summary>One day of the calendar window: its name, its date, the instants it runs between, its rows.</summary>
/// <param name="Name">"Today" or "Tomorrow".</param>
/// <param name="Date">e.g. "Tuesday 13 October".</param>
/// <param name="Start">The day's first instant: local midnight, or the first real instant when midnight is skipped.</param>
/// <param name="End">The next day's first instant, so a DST day lasts 23 or 25 hours.</param>
/// <param name="Rows">Whole-day events first, then by start.</param>
public sealed record DayList(string Name, string Date, DateTimeOffset Start, DateTimeOffset End, IReadOnlyList<DayRow> Rows);

/// <summary>
/// What the calendar window lists: today and tomorrow by the local date, each meeting's span and place, what is over
/// or under way, when the list next changes, and what the feed's state lets it say.
/// </summary>
public static class CalendarDay
{
    /// <summary>A place is cut to this many characters, the ellipsis included.</summary>
    const int MaxWhere = 80;

    /// <summary>Today and tomorrow in the zone, each with the meetings that touch it.</summary>
    public static List<DayList> Days(IEnumerable<Meeting> meetings, DateTimeOffset now, TimeZoneInfo zone)
    {
        var all = meetings.ToList();
        var date = TimeZoneInfo.ConvertTime(now, zone).Date;
        return [Day("Today", date, all, now, zone), Day("Tomorrow", date.AddDays(1), all, now, zone)];
    }

    static DayList Day(string name, DateTime date, List<Meeting> all, DateTimeOffset now, TimeZoneInfo zone)
    {
        var start = Start(date, zone);
        var end = Start(date.AddDays(1), zone);
        // A meeting of no length counts on the day it starts.
        var rows = all.Where(m => m.Start < end && (m.End > start || m.Start >= start))
            .OrderBy(m => !m.AllDay).ThenBy(m => m.Start)
            .Select(m => new DayRow(m, Span(m, start, end, zone), Where(m),
                !m.AllDay && m.End <= now, !m.AllDay && m.Start <= now && now < m.End))
            .ToList();
        return new DayList(name, date.ToString("dddd d MMMM", CultureInfo.InvariantCulture), start, end, rows);
    }

    /// <summary>The first instant of now's local date in the zone; when 00:00 is skipped, the first one that comes.</summary>
    public static DateTimeOffset Midnight(DateTimeOffset now, TimeZoneInfo zone) =>
        Start(TimeZoneInfo.ConvertTime(now, zone).Date, zone);

    static DateTimeOffset Start(DateTime date, TimeZoneInfo zone)
    {
        var wall = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(wall)) wall = wall.AddMinutes(1);
        // A repeated wall time is first reached at the larger (summer) offset.
        var offset = zone.IsAmbiguousTime(wall) ? zone.GetAmbiguousTimeOffsets(wall).Max() : zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset);
    }

    /// <summary>
    /// The meeting's time on the day from dayStart to dayEnd, in 24 h: "09:30 – 09:45", "08:00" when it has no
    /// length, "All day", "Until 01:00" when it began before the day, "23:00 – 01:00 next day", "From 22:00" when it
    /// ends after the next day.
    /// </summary>
    public static string Span(Meeting m, DateTimeOffset dayStart, DateTimeOffset dayEnd, TimeZoneInfo zone)
    {
        string Clock(DateTimeOffset t) => LastDayRules.Clock(t, zone);
        if (m.AllDay || m.Start <= dayStart && m.End >= dayEnd) return "All day";
        if (m.Start < dayStart) return "Until " + Clock(m.End);
        if (m.End > dayEnd)
            return m.End <= Start(TimeZoneInfo.ConvertTime(dayEnd, zone).Date.AddDays(1), zone)
                ? $"{Clock(m.Start)} – {Clock(m.End)} next day" : "From " + Clock(m.Start);
        return m.End == m.Start ? Clock(m.Start) : $"{Clock(m.Start)} – {Clock(m.End)}";
    }

    /// <summary>The service of its link, else the first line of its place (spaces tidied, cut to 80); "" when neither.</summary>
    public static string Where(Meeting m)
    {
        if (m.Link is { } link) return MeetingRules.Service(link);
        var line = (m.Location ?? "").Split('\n').Select(DoneRules.Tidied).FirstOrDefault(l => l.Length > 0) ?? "";
        return line.Length <= MaxWhere ? line : line[..(MaxWhere - 1)] + "…";
    }

    /// <summary>What an empty day says: "Nothing today", "Nothing tomorrow".</summary>
    public static string Empty(DayList day) => "Nothing " + day.Name.ToLowerInvariant();

    /// <summary>
    /// When the list next changes: the next start or end of a meeting, else the coming local midnight; never sooner
    /// than a second from now.
    /// </summary>
    public static DateTimeOffset NextChange(IEnumerable<Meeting> meetings, DateTimeOffset now, TimeZoneInfo zone)
    {
        var next = Start(TimeZoneInfo.ConvertTime(now, zone).Date.AddDays(1), zone);
        foreach (var m in meetings)
            foreach (var t in new[] { m.Start, m.End })
                if (t > now && t < next) next = t;
        return next < now.AddSeconds(1) ? now.AddSeconds(1) : next;
    }

    /// <summary>
    /// Where a read of the feed starts: this morning's midnight or 12 hours back, whichever is earlier — the
    /// midnight after noon, 12 hours back before.
    /// </summary>
    public static DateTimeOffset ReadFrom(DateTimeOffset now, TimeZoneInfo zone)
    {
        var midnight = Midnight(now, zone);
        var back = now.AddHours(-12);
        return midnight < back ? midnight : back;
    }

    /// <summary>The feed's state from WinCalendar: its address, whether a read runs, and its status line's words.</summary>
    public static FeedState Feed(bool hasAddress, bool reading, string status) =>
        !hasAddress ? FeedState.NoAddress
        : reading ? FeedState.Reading
        : status.Length == 0 ? FeedState.NotRead
        : status.StartsWith("Couldn't read", StringComparison.Ordinal) ? FeedState.Failed
        : FeedState.Read;

    /// <summary>Whether the days are shown: after a read, or while a list from an earlier read is kept.</summary>
    public static bool Listed(FeedState state, int count) =>
        state == FeedState.Read || state is FeedState.Reading or FeedState.Failed && count > 0;

    /// <summary>The status line: "Reading your calendar…" while a read runs, "Not read yet", else WinCalendar's words.</summary>
    public static string StatusLine(FeedState state, string status) => state switch
    {
        FeedState.Reading => "Reading your calendar…",
        FeedState.NotRead => "Not read yet",
        _ => status,
    };
}
