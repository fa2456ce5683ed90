/*
 * Drives the pure rule classes the host relies on: Ics.Read with MeetingRules for the next meeting
 * and its join link, ClipRules for the clip history, and ShelfRules for shelved paths. Each rule
 * takes values in and hands back a result or a new list, with one fixed now at offset zero.
 */
using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

/// <summary>The next meeting from the calendar feed, the clips and the shelf, as the host drives them.</summary>
public class MeetingClipShelfTests
{
    /// <summary>
    /// Ten minutes before the 12:00 review, after breakfast has ended.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 10, 13, 11, 50, 0, TimeSpan.Zero);

    [Fact]
    public void CalendarTextGivesTheNextMeetingAndItsJoinLink()
    {
        // The feed holds a meeting that has ended, an all-day holiday and the review; only the
        // review comes back from Next. Its description ends the join link with a full stop and an
        // escaped line break, and a help link follows it.
        var ics = string.Join("\r\n", ["BEGIN:VCALENDAR",
            "BEGIN:VEVENT", "UID:1", "SUMMARY:Breakfast", "DTSTART:20261013T080000Z", "DTEND:20261013T090000Z", "END:VEVENT",
            "BEGIN:VEVENT", "UID:2", "SUMMARY:Holiday", "DTSTART;VALUE=DATE:20261013", "DTEND;VALUE=DATE:20261014", "END:VEVENT",
            "BEGIN:VEVENT", "UID:3", "SUMMARY:Design review", "DTSTART:20261013T120000Z", "DTEND:20261013T130000Z",
            "LOCATION:Room 2.03", "DESCRIPTION:Join: https://teams.microsoft.com/l/meetup-join/19%3ameeting_x/0.\\nHelp: https://aka.ms/JoinTeamsMeeting",
            "END:VEVENT", "END:VCALENDAR"]);
        // Events are read from twelve hours before now to two days after, so all three fall in the
        // window.
        var next = MeetingRules.Next(Ics.Read(ics, Now.AddHours(-12), Now.AddDays(2)), Now);
        Assert.Equal("Design review", next?.Title);
        // The trailing full stop is dropped from the link, and the later help link is not chosen.
        Assert.Equal("https://teams.microsoft.com/l/meetup-join/19%3ameeting_x/0", next?.Link);
        Assert.Equal("Teams", MeetingRules.Service(next?.Link));
    }

    [Fact]
    public void ClipsNewestFirstWithoutSecretsOrNoHistoryCopies()
    {
        (string[] Formats, bool? History, string App, string Text)[] copies =
        [
            (["CF_UNICODETEXT"], null, "OUTLOOK", "Mar Mikhael, Beirut"),
            (["CF_UNICODETEXT"], null, "KeePassXC", "s3cret"),
            (["CF_UNICODETEXT", "CanIncludeInClipboardHistory"], false, "msedge", "token"),
            (["CF_UNICODETEXT", NumbersCopy.QuietMark], null, "Solriria", "+96171700022"),
            (["CF_UNICODETEXT"], null, "explorer", "F02-A1"),
        ];
        var clips = new List<ClipItem>();
        // Each copy goes through Keep first, and only kept ones reach Adding, which puts the
        // newest in front. The second, third and fourth copies are refused, so only two clips
        // remain, the last copied first.
        foreach (var c in copies)
            if (ClipRules.Keep(c.Formats, c.History, c.App, c.Text)) clips = ClipRules.Adding(new ClipItem(c.Text, Now, c.App), clips);
        Assert.Equal(["F02-A1", "Mar Mikhael, Beirut"], clips.Select(c => c.Text));
    }

    [Fact]
    public void FilesGoOnTheShelfNewestFirstADuplicateRefused()
    {
        var shelf = new List<string>();
        var added = new List<bool>();
        // The third path differs from the first only in letter case and is refused, so paths are
        // compared without regard to case.
        foreach (var p in new[] { @"C:\Users\x\Desktop\Brief.pdf", @"C:\Renders\", @"c:\users\x\desktop\BRIEF.PDF" })
        {
            (shelf, var was) = ShelfRules.Add(shelf, p);
            added.Add(was);
        }
        Assert.Equal([true, true, false], added);
        Assert.Equal([@"C:\Renders\", @"C:\Users\x\Desktop\Brief.pdf"], shelf);
    }

    [Fact]
    public void AKnownServiceLinkWinsOverAnEarlierOtherLink()
    {
        // The service link wins though the other link comes first, and the parentheses around it
        // are not kept.
        Assert.Equal("https://us02web.zoom.us/j/881", MeetingRules.JoinLink("https://maps.example/office", "(https://us02web.zoom.us/j/881)"));
    }
}
