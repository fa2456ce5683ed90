using System.Text.RegularExpressions;

namespace Solriria.Core;

/// <summary>The next meeting on the Today card: its countdown, its ring, its peek and its Join link.</summary>
public static class MeetingRules
{
    // The hosts of the known meeting services, matched at the end of a link's host.
    private static readonly (string Host, string Name)[] Services =
    [
        ("zoom.us", "Zoom"), ("zoomgov.com", "Zoom"), ("meet.google.com", "Meet"),
        ("teams.microsoft.com", "Teams"), ("teams.live.com", "Teams"), ("webex.com", "Webex"),
        ("whereby.com", "Whereby"), ("gotomeeting.com", "GoTo"), ("gotomeet.me", "GoTo"),
        ("chime.aws", "Chime"), ("meet.jit.si", "Jitsi"), ("slack.com", "Slack"),
    ];

    private static readonly Regex Https = new(@"https://[^\s<>""']+", RegexOptions.IgnoreCase);

    /// <summary>The first meeting (never a whole day) not yet over, by its start; null when there is none.</summary>
    public static Meeting? Next(IEnumerable<Meeting> meetings, DateTimeOffset now) =>
        meetings.Where(m => !m.AllDay && m.End > now).OrderBy(m => m.Start).FirstOrDefault();

    /// <summary>"in 10 min", "in 1 h 15" before it; "now · 30 min left" while it runs; "over" after.</summary>
    public static string When(Meeting m, DateTimeOffset now) =>
        now < m.Start ? "in " + Minutes(m.Start - now)
        : now < m.End ? "now · " + Minutes(m.End - now) + " left"
        : "over";

    // Whole minutes rounded up, so a countdown never says "0 min".
    private static string Minutes(TimeSpan d)
    {
        var m = (int)Math.Ceiling(d.TotalMinutes);
        return m < 60 ? $"{m} min" : m % 60 == 0 ? $"{m / 60} h" : $"{m / 60} h {m % 60:00}";
    }

    /// <summary>How full the countdown ring is: it fills over the last hour before the start (0.75 at 15 min), 1 from then on.</summary>
    public static double Ring(Meeting m, DateTimeOffset now) =>
        Math.Clamp(1 - (m.Start - now).TotalMinutes / 60, 0, 1);

    /// <summary>True in the two minutes before the start: the meeting peeks and its Join shows. Never a whole day.</summary>
    public static bool PeekNow(Meeting m, DateTimeOffset now) =>
        !m.AllDay && now >= m.Start - TimeSpan.FromMinutes(2) && now < m.Start;

    /// <summary>The service a join link opens, "Zoom", "Meet", "Teams"…; "the call" when it is not known.</summary>
    public static string Service(string? link) =>
        Uri.TryCreate(link, UriKind.Absolute, out var uri) && Services.FirstOrDefault(s => uri.Host.Equals(s.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + s.Host, StringComparison.OrdinalIgnoreCase)) is { Name: { } name }
            ? name : "the call";

    /// <summary>The join link among the texts (location, URL, description): the first https link of a known
    /// service, else the first https link; trailing punctuation is not part of it. Null when there is none.</summary>
    public static string? JoinLink(params string?[] texts)
    {
        var links = texts.SelectMany(t => Https.Matches(t ?? "")).Select(x => x.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}')).ToList();
        return links.FirstOrDefault(l => Service(l) != "the call") ?? links.FirstOrDefault();
    }
}
