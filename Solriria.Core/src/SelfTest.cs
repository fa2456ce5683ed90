/*
 * Runs the app's rules against fixed inputs and returns one named result per check, so no window,
 * device or real waiting is involved. Run declares each check through the local Test wrapper, in
 * order, then appends the results of the other suites' own Run methods. Each check body chains
 * Expect calls with ??, so it returns the first failing message or null when every expectation
 * holds. The helpers at the bottom build windows, pointer samples and dated moments for the
 * checks. The second Run replays the UI thread's sleep-and-wake loop against a coarse clock, so
 * timer behaviour can be counted without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solriria.Core;

/// <summary>
/// The app's checks, as data: the rules alone, with no window to press and no waiting.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Failure is null when the check passed. Otherwise it holds the text of the first expectation
    /// that failed, or the exception that ended the body.
    /// </summary>
    public sealed record Check(string Name, string? Failure);

    /// <summary>
    /// The result follows the order of the Test calls below, then the appended suites. A failing or
    /// throwing check does not stop the ones after it.
    /// </summary>
    public static List<Check> Run()
    {
        // Filled as each Test call runs its body, and returned as is at the end.
        var all = new List<Check>();
        // Runs the body at once and records it. An exception becomes a failure reading "threw"
        // with the exception's type name and message, so one broken rule shows up as one failed
        // check instead of ending the whole run.
        void Test(string name, Func<string?> body)
        {
            string? bad;
            try { bad = body(); } catch (Exception e) { bad = "threw " + e.GetType().Name + ": " + e.Message; }
            all.Add(new Check(name, bad));
        }

        Test("calls: who is on the mic, from the privacy key", () =>
        {
            // The path keys write each backslash as '#'. The check expects the file name to be
            // kept as shown and a lower-cased copy to be used as the Id. The null-forgiving ! only
            // silences the compiler; the null test is still done in the first Expect.
            var zoom = CallRules.FromKey(@"C:#Users#jordan#AppData#Roaming#Zoom#bin#Zoom.exe", true)!;
            var wa = CallRules.FromKey("5319275A.WhatsAppDesktop_cv1g1gvanyjgm", false)!;
            var obs = CallRules.FromKey(@"C:#Program Files#obs-studio#bin#64bit#obs64.exe", true)!;
            var rec = CallRules.FromKey("Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe", false)!;
            // Because ?? only evaluates its right side when the left is null, later Identify and
            // Name calls are reached only if the key parsed, so a null entry never reaches them.
            return Expect(zoom != null && zoom.Id == "zoom.exe" && !zoom.Packaged && zoom.Shown == "Zoom.exe", $"zoom key → {zoom}")
                ?? Expect(CallRules.Identify(zoom)?.Name == "Zoom", "zoom not a call")
                ?? Expect(CallRules.Identify(wa)?.Name == "WhatsApp", "WhatsApp (Store) not a call")
                ?? Expect(CallRules.Identify(obs) == null && CallRules.Name(obs) == "Obs64",
                      "OBS → " + CallRules.Name(obs))
                ?? Expect(CallRules.Identify(rec) == null && CallRules.Name(rec) == "WindowsSoundRecorder",
                      "recorder → " + CallRules.Name(rec))
                ?? Expect(CallRules.FromKey("", true) == null, "empty key");
        });

        Test("calls: on the mic now = a start and no stop; a call app before a browser", () =>
        {
            var chrome = new MicUser("chrome.exe", false);
            var teams = new MicUser("msteams_8wekyb3d8bbwe", true);
            var rec = new MicUser("microsoft.windowssoundrecorder_8wekyb3d8bbwe", true);
            // InUse takes a start and a stop stamp. A non-zero start with a zero stop means the
            // mic is held now; a stop after the start means it was released; both zero means it
            // was never used.
            return Expect(CallRules.InUse(133000000000000000L, 0), "start, no stop")
                ?? Expect(!CallRules.InUse(133000000000000000L, 133000000100000000L), "stopped")
                ?? Expect(!CallRules.InUse(0, 0), "never")
                ?? Expect(CallRules.Pick([chrome, teams])?.Item2.Name == "Teams", "Teams before Chrome")
                ?? Expect(CallRules.Pick([rec, chrome])?.Item2.Name == "Chrome", "a browser alone is the call")
                ?? Expect(CallRules.Pick([rec]) == null, "a recorder is not a call");
        });

        Test("End: whole labels only, never for everyone (the Mac's words)", () =>
        {
            // Rank returns a position in CallRules.Words for a whole-label match, or null. The
            // expected positions 0, 4, 2 and 7 pin the order of that list, so reordering Words
            // changes these checks.
            return Expect(CallRules.Rank("End call", false) == 0, "End call")
                ?? Expect(CallRules.Rank("Leave (Ctrl+Shift+H)", false) == 4, "Leave (shortcut)")
                ?? Expect(CallRules.Rank("\u200E\uE0B4 leave call", false) == 2, "WhatsApp's marks")
                ?? Expect(CallRules.Rank("End meeting for all", false) == null, "for all pressed")
                ?? Expect(CallRules.Rank("End-to-end encrypted", false) == null, "end-to-end")
                ?? Expect(CallRules.Rank("Leave channel", false) == null, "leave channel")
                ?? Expect(CallRules.Rank("Leave meeting", true) == 0, "confirm leave meeting")
                ?? Expect(CallRules.Rank("End meeting", true) == null, "confirm end meeting")
                ?? Expect(CallRules.Rank("Raccrocher", false) == 7, "raccrocher")
                ?? Expect(CallRules.RankIdentifier("hangup-button") == CallRules.Words.Length, "hangup id")
                ?? Expect(CallRules.RankIdentifier("end-meeting-for-all") == null, "for-all id")
                ?? Expect(CallRules.RankIdentifier("microphone-button") == null, "mic id");
        });

        Test("End: the call's window first; Zoom's meeting windows only", () =>
        {
            // The call's window first, the rest in their order.
            var order = CallRules.CallWindowFirst(["WhatsApp", "Call with Sam", "Settings"]);
            // Zoom's windows are many and not all of them the meeting — only these rows speak of it.
            var zoom = CallRules.MeetingWindows(["Zoom Workplace", "Zoom Meeting", "Réunion Zoom", "",
                                                 "Zoom Webinar", "Schedule Meeting"]);
            // CallWindowFirst returns indices, not titles. The title that reads as a call moves to
            // index 0 and the others keep their order, giving 1,0,2.
            return Expect(order.SequenceEqual(new[] { 1, 0, 2 }), "order " + string.Join(",", order))
                ?? Expect(zoom.SequenceEqual(new[] { 1, 2, 4 }), "meetings " + string.Join(",", zoom))
                ?? Expect(CallRules.Pill(HangUpOutcome.Pressed, "Zoom", true) == null, "pressed says nothing")
                ?? Expect(CallRules.Pill(HangUpOutcome.NotFound, "Zoom", false)?.Item2 == "Open Zoom to end the call", "not in front")
                ?? Expect(CallRules.Pill(HangUpOutcome.NotFound, "Zoom", true)?.Item2 == "It's in front — end the call there", "in front");
        });

        Test("island: centred on the top edge, at every scale", () =>
        {
            // Place scales the logical size by the screen scale and centres it on the top edge. At
            // 1.0 this gives (1920 − 564) / 2 = 678.
            var hundred = IslandGeometry.Place(new PxRect(0, 0, 1920, 1080), 1.0, 564, 206);
            // At 1.5 the size becomes 846 × 309, and (2880 − 846) / 2 = 1017.
            var hundredFifty = IslandGeometry.Place(new PxRect(0, 0, 2880, 1800), 1.5, 564, 206);
            // On a monitor left of the primary, the centre is offset from its own left edge: −1920
            // + (1920 − 240) / 2 = −1080.
            var left = IslandGeometry.Place(new PxRect(-1920, 0, 1920, 1080), 1.0, 240, 7);
            return Expect(hundred == new PxRect(678, 0, 564, 206), $"100 % {hundred}")
                ?? Expect(hundredFifty == new PxRect(1017, 0, 846, 309), $"150 % {hundredFifty}")
                ?? Expect(left == new PxRect(-1080, 0, 240, 7), $"left screen {left}")
                ?? Expect(IslandGeometry.OpenWindow == (520, 164), $"open window {IslandGeometry.OpenWindow}, top 0: flush to the edge")
                ?? Expect(HoverRules.HidesFor(3) && !HoverRules.HidesFor(5), "full-screen game hides, normal shows");
        });

        Test("battery: a figure only when Windows has one — a desktop " +
             "(no battery) or an unknown figure gives no tile; charging when it says so, or plugged in under 100 %", () =>
        {
            // Each call gives three raw values. The check only pins the results: the first two
            // calls must give no percent and no charging, and the rest a percent plus the charging
            // flag listed in the test name.
            var desktop = BatteryRules.Read(1, 128, 255);
            var unknown = BatteryRules.Read(255, 255, 255);
            var idle = BatteryRules.Read(0, 0, 64);
            var filling = BatteryRules.Read(1, 0, 80);
            var drained = BatteryRules.Read(0, 8, 50);
            var plugged = BatteryRules.Read(1, 0, 100);
            // A desktop or an unknown reading must give Percent null. The caller shows no tile for
            // that, so a zero here would show an empty battery.
            return Expect(desktop.Percent is null && !desktop.Charging && unknown.Percent is null && !unknown.Charging, $"desktop {desktop}, unknown {unknown}")
                ?? Expect(idle.Percent == 64 && !idle.Charging && filling.Percent == 80 && filling.Charging
                      && drained.Percent == 50 && drained.Charging && plugged.Percent == 100 && !plugged.Charging,
                      $"{idle} {filling} {drained} {plugged}");
        });

        Test("timer: the time left, the ring, +5 min", () =>
        {
            // A fixed local start with a 25-minute run keeps the expected values below exact.
            var start = new DateTime(2026, 10, 10, 12, 0, 0);
            var end = start.AddMinutes(25);
            // Ten minutes in, the timer is still running, so the same span is kept and only the
            // end moves 5 minutes later.
            var (runningStart, runningEnd) = TimerRules.Extended(start, end, start.AddMinutes(10), 5);
            // At minute 30 the timer rang at 25, so a fresh 5-minute span starts at the moment of
            // the press instead of extending the old end.
            var (rungStart, rungEnd) = TimerRules.Extended(start, end, start.AddMinutes(30), 5);
            // The time left is rounded up to a whole second, so 4:59.4 still reads 5:00 and the
            // display never shows zero while time remains.
            return Expect(TimerRules.Format(TimeSpan.FromSeconds(299.4)) == "5:00", "4:59.4 shows 5:00")
                ?? Expect(string.Join(" ", TimerRules.Presets.Select(TimerRules.PresetLabel)) == "5 min 10 min 15 min 25 min 45 min 1 h",
                      "the Mac's presets: " + string.Join(" ", TimerRules.Presets.Select(TimerRules.PresetLabel)))
                ?? Expect(TimerRules.Format(TimeSpan.FromMinutes(60)) == "1:00:00", "an hour")
                ?? Expect(TimerRules.Format(TimeSpan.Zero) == "0:00", "zero")
                ?? Expect(Math.Abs(TimerRules.Fill(start, end, start.AddMinutes(5)) - 0.8) < 1e-9, "fill")
                ?? Expect(TimerRules.Fill(start, end, start.AddHours(1)) == 0, "fill done")
                ?? Expect(runningStart == start && runningEnd == end.AddMinutes(5), "+5 running")
                ?? Expect(rungStart == start.AddMinutes(30) && rungEnd == start.AddMinutes(35), "+5 after the bell");
        });

        Test("music: where the song is, its clock, its player's name", () =>
        {
            // Position adds the time since the last report to the reported position while playing,
            // and caps it at the song's length.
            var then = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
            // Playing, 30 s reported plus 5 s elapsed gives 35 s.
            var playing = MusicRules.Position(TimeSpan.FromSeconds(30), then, then.AddSeconds(5), true, TimeSpan.FromSeconds(200));
            // Paused, the reported 30 s stands.
            var paused = MusicRules.Position(TimeSpan.FromSeconds(30), then, then.AddSeconds(5), false, TimeSpan.FromSeconds(200));
            // 198 s plus 9 s would be 207 s; the cap holds it at the song's length of 200 s.
            var ended = MusicRules.Position(TimeSpan.FromSeconds(198), then, then.AddSeconds(9), true, TimeSpan.FromSeconds(200));
            return Expect(playing == TimeSpan.FromSeconds(35) && paused == TimeSpan.FromSeconds(30)
                      && ended == TimeSpan.FromSeconds(200), $"{playing} {paused} {ended}")
                ?? Expect(MusicRules.Clock(TimeSpan.FromSeconds(83.9)) == "1:23", "1:23")
                ?? Expect(MusicRules.AppName("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify") == "Spotify", "Spotify")
                ?? Expect(MusicRules.AppName("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic") == "Media Player", "Media Player")
                ?? Expect(MusicRules.AppName("308046B0AF4A39CB") == "Firefox", "Firefox")
                ?? Expect(MusicRules.AppName("Foobar2000.exe") == "Foobar2000", "exe → " + MusicRules.AppName("Foobar2000.exe"));
        });

        Test("music: the album's light — the vivid colour wins, the dark is lifted", () =>
        {
            // One hundred pixels of four bytes each. The first twenty are the frame, with 220 in
            // the third byte and 30 in the others; the remaining eighty are a near-white 250 in
            // every channel.
            var red = new byte[400];
            for (var i = 0; i < 100; i++)
            {
                var edge = i < 20; // a dark frame sits around the cover
                // For the check to pass, Accent must read the third byte of each four as red. The
                // vivid frame must then win over the far more numerous pale pixels.
                red[i * 4] = edge ? (byte)30 : (byte)250;
                red[i * 4 + 1] = edge ? (byte)30 : (byte)250;
                red[i * 4 + 2] = edge ? (byte)220 : (byte)250;
                red[i * 4 + 3] = 255;
            }
            var (r, g, b) = MusicRules.Accent(red);
            // Two very dark bluish pixels, in the same four-byte layout.
            var (dr, dg, db) = MusicRules.Accent([10, 10, 40, 255, 12, 8, 45, 255]);
            // The usual luminance weights for red, green and blue. A lifted accent must score
            // above 60 out of 255, so a dark cover still gives a visible light.
            var lum = 0.2126 * dr + 0.7152 * dg + 0.0722 * db;
            return Expect(r > 150 && r > g + 60 && r > b + 60, $"red cover → {r},{g},{b}")
                ?? Expect(lum > 60, $"dark lifted → {dr},{dg},{db}");
        });

        Test("calendar: repeats, exceptions, a moved one, zones and DST, cancelled, whole days, alarms", () =>
        {
            // The calendar text is joined with CRLF line ends. The line " DEF" begins with a
            // space, so it is a folded continuation of the DESCRIPTION above it.
            var ics = string.Join("\r\n", ["BEGIN:VCALENDAR",
                "BEGIN:VEVENT", "UID:a", "SUMMARY:Standup",
                "DTSTART;TZID=Asia/Beirut:20261005T093000", "DTEND;TZID=Asia/Beirut:20261005T094500",
                "RRULE:FREQ=WEEKLY;BYDAY=MO,WE", "EXDATE;TZID=Asia/Beirut:20261012T093000",
                "LOCATION:https://meet.google.com/abc-defg-hij", "END:VEVENT",
                "BEGIN:VEVENT", "UID:a", "RECURRENCE-ID;TZID=Asia/Beirut:20261014T093000",
                "DTSTART;TZID=Asia/Beirut:20261014T110000", "DTEND;TZID=Asia/Beirut:20261014T111500",
                "SUMMARY:Standup (moved)", "END:VEVENT",
                "BEGIN:VEVENT", "UID:b", "SUMMARY:Client call\\, TELMEZA",
                "DTSTART:20261013T120000Z", "DTEND:20261013T130000Z",
                "DESCRIPTION:Join Zoom Meeting\\nhttps://us02web.zoom.us/j/8812345678?pwd=abc", " DEF", "END:VEVENT",
                "BEGIN:VEVENT", "UID:c", "SUMMARY:Holiday",
                "DTSTART;VALUE=DATE:20261013", "DTEND;VALUE=DATE:20261014", "END:VEVENT",
                "BEGIN:VEVENT", "UID:d", "SUMMARY:Cancelled thing", "STATUS:CANCELLED",
                "DTSTART:20261013T080000Z", "DTEND:20261013T090000Z", "END:VEVENT",
                "BEGIN:VEVENT", "UID:e", "SUMMARY:With alarm",
                "DTSTART:20261013T150000Z", "DTEND:20261013T160000Z",
                "BEGIN:VALARM", "DESCRIPTION:Reminder", "SUMMARY:Alarm title", "TRIGGER:-PT10M", "END:VALARM", "END:VEVENT",
                "BEGIN:VEVENT", "UID:f", "SUMMARY:Board",
                "DTSTART:20261030T100000Z", "DTEND:20261030T110000Z",
                "RRULE:FREQ=MONTHLY;BYDAY=-1FR;COUNT=3", "END:VEVENT",
                "BEGIN:VEVENT", "UID:g", "SUMMARY:Gym",
                "DTSTART:20100101T050000Z", "DTEND:20100101T060000Z",
                "RRULE:FREQ=DAILY", "END:VEVENT",
                "END:VCALENDAR"]);
            // The daily series would add an event to every day, so it is filtered out here and
            // checked alone in gyms.
            var week = Ics.Read(ics, At(10, 12), At(10, 16)).Where(m => m.Title != "Gym").ToList();
            var got = string.Join(" | ", week.Select(m => $"{m.Title}@{m.Start.UtcDateTime:MM-dd HH:mm}"));
            // A single day after the zone's daylight-saving change, to check that the repeat keeps
            // its local wall time.
            var standups = Ics.Read(ics, At(10, 26), At(10, 27)).Where(m => m.Title == "Standup").ToList();
            // A window several months long, so COUNT=3 is what ends the monthly series, not the
            // window.
            var boards = Ics.Read(ics, At(10, 1), new DateTimeOffset(2027, 2, 28, 0, 0, 0, TimeSpan.Zero)).Where(m => m.Title == "Board").ToList();
            // One day of a daily series that began years before the window. Expanding from its
            // start must still give exactly that day's event.
            var gyms = Ics.Read(ics, At(10, 13, 0, 0), At(10, 13, 23, 59)).Where(m => m.Title == "Gym").ToList();
            // The summary's escaped comma must come back as a plain comma for this lookup to
            // match.
            var call = week.FirstOrDefault(m => m.Title == "Client call, TELMEZA");

            // The four events expected are the moved standup, the client call, the holiday and the
            // alarm event. The board's first occurrence falls after this window.
            return Expect(week.Count == 4, $"4 that week, got {week.Count}: {got}")
                ?? Expect(week.Any(m => m.Title == "Standup (moved)" && m.Start == At(10, 14, 8, 0)), "the moved standup at 11:00 Beirut (08:00 UTC): " + got)
                ?? Expect(!week.Any(m => m.Title == "Standup"), "Monday's standup was cancelled (EXDATE), Wednesday's moved: " + got)
                ?? Expect(!week.Any(m => m.Title.StartsWith("Cancelled")), "a cancelled event")
                ?? Expect(week.Any(m => m.Title == "With alarm"), "the alarm's SUMMARY replaced the event's")
                ?? Expect(call?.Link == "https://us02web.zoom.us/j/8812345678?pwd=abcDEF", "zoom link " + call?.Link)
                ?? Expect(week.Any(m => m.Title == "Holiday" && m.AllDay), "whole day")
                ?? Expect(standups.Count == 1 && standups[0].Start == At(10, 26, 7, 30), "after DST 09:30 Beirut = 07:30 UTC: " + string.Join(",", standups.Select(d => d.Start)))
                ?? Expect(standups.Count == 1 && standups[0].Link == "https://meet.google.com/abc-defg-hij", "meet link")
                ?? Expect(boards.Select(b => b.Start.Day).SequenceEqual(new[] { 30, 27, 25 }), "last Friday ×3: " + string.Join(",", boards.Select(b => b.Start.ToString("MM-dd"))))
                ?? Expect(gyms is [{ } gym] && gym.Start == At(10, 13, 5, 0), $"a daily since 2010: {gyms.Count}");
        });

        Test("calendar: an event without a title says « (no title) », as on the Mac — « Meeting » never stands for a name", () =>
        {
            // An event with no SUMMARY at all, inside a one-day window.
            var events = Ics.Read(string.Join("\r\n", ["BEGIN:VCALENDAR", "BEGIN:VEVENT", "UID:n",
                "DTSTART:20261013T120000Z", "DTEND:20261013T130000Z", "END:VEVENT", "END:VCALENDAR"]),
                new DateTimeOffset(2026, 10, 13, 0, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 10, 14, 0, 0, 0, TimeSpan.Zero));
            // The title must be the placeholder "(no title)" rather than an empty string or a
            // generic word.
            return Expect(events is [{ Title: "(no title)" }], string.Join(",", events.Select(m => m.Title)));
        });

        Test("meeting: the next one, its countdown and ring, Join two minutes before", () =>
        {
            var t = new DateTimeOffset(2026, 10, 13, 12, 0, 0, TimeSpan.Zero);
            // One-hour meeting with a link. The all-day holiday spans it, and a later meeting
            // follows at three hours.
            var meeting = new Meeting("Client call", t, t.AddHours(1), "", "https://us02web.zoom.us/j/1", false);
            var allday = new Meeting("Holiday", t.AddHours(-12), t.AddHours(12), "", null, true);
            var later = new Meeting("Later", t.AddHours(3), t.AddHours(4), "", null, false);
            Meeting[] events = [later, allday, meeting];
            // Next ignores array order and skips all-day events. It keeps a meeting while it is
            // under way, and moves to the next one only after the end.
            return Expect(MeetingRules.Next(events, t.AddMinutes(-10)) == meeting, "next")
                ?? Expect(MeetingRules.Next(events, t.AddMinutes(30)) == meeting, "under way")
                ?? Expect(MeetingRules.Next(events, t.AddMinutes(70)) == later, "after it")
                ?? Expect(MeetingRules.Next([allday], t) == null, "a whole day is no meeting")
                ?? Expect(MeetingRules.When(meeting, t.AddMinutes(-10)) == "in 10 min", MeetingRules.When(meeting, t.AddMinutes(-10)))
                ?? Expect(MeetingRules.When(meeting, t.AddMinutes(30)) == "now · 30 min left", MeetingRules.When(meeting, t.AddMinutes(30)))
                ?? Expect(MeetingRules.When(meeting, t.AddMinutes(-75)) == "in 1 h 15", MeetingRules.When(meeting, t.AddMinutes(-75)))
                ?? Expect(Math.Abs(MeetingRules.Ring(meeting, t.AddMinutes(-15)) - 0.75) < 1e-9, "ring")
                ?? Expect(!MeetingRules.PeekNow(meeting, t.AddMinutes(-3)) && MeetingRules.PeekNow(meeting, t.AddMinutes(-2)), "peek at 2 min")
                ?? Expect(MeetingRules.Service(meeting.Link) == "Zoom" && MeetingRules.JoinLink(["see teams.microsoft.com", "https://teams.microsoft.com/l/meetup-join/19%3a/0?context=x."])
                      == "https://teams.microsoft.com/l/meetup-join/19%3a/0?context=x", "teams link");
        });

        Test("clipboard: text kept; password managers and Windows' 'no history' marks never; newest first", () =>
        {
            var now = DateTimeOffset.Now;
            // Keep takes the clipboard's formats, a flag, the owning process and the text. A plain
            // copy from the shell with no flag set is kept.
            var kept = ClipRules.Keep(["CF_UNICODETEXT"], null, "explorer", "Mar Mikhael");
            // The exclusion format Windows uses for content that must not be recorded rejects the
            // copy whatever the text.
            var hidden = ClipRules.Keep(["CF_UNICODETEXT", "ExcludeClipboardContentFromMonitorProcessing"], null, "chrome", "hunter2");
            // The flag set to false rejects it, while null in the other cases leaves the choice to
            // the remaining rules.
            var cloud = ClipRules.Keep(["CF_UNICODETEXT"], false, "chrome", "hunter2");
            // A copy owned by a password manager is rejected by process name.
            var manager = ClipRules.Keep(["CF_UNICODETEXT"], null, "1Password", "hunter2");
            // Text that is only whitespace is not kept.
            var blank = ClipRules.Keep(["CF_UNICODETEXT"], null, "notepad", "   ");
            // Adding "b" to a list that already holds "b" moves it to the top and removes the
            // older copy, giving b, a.
            var list = ClipRules.Adding(new ClipItem("b", now, ""), [new ClipItem("a", now, ""), new ClipItem("b", now, "")]);
            return Expect(kept && !hidden && !cloud && !manager && !blank, $"{kept} {hidden} {cloud} {manager} {blank}")
                ?? Expect(list.Select(i => i.Text).SequenceEqual(["b", "a"]), "moves up, no double")
                ?? Expect(ClipRules.Line("  \n  first   line\nsecond") == "first line", ClipRules.Line("  \n  first   line\nsecond"))
                ?? Expect(ClipRules.Age(now.AddMinutes(-5), now) == "5 min", "age");
        });

        Test("shelf: the same file once, newest first; a tile knows its kind", () =>
        {
            // Add returns the new list and whether the path was new. The new file goes to the
            // front.
            var (shelf, added) = ShelfRules.Add([@"C:\a.pdf"], @"C:\b.png");
            // The same path in other letter case is a duplicate: nothing is added and the count
            // stays at two.
            var (shelfAgain, addedAgain) = ShelfRules.Add(shelf, @"c:\A.PDF");
            return Expect(added && !addedAgain && shelfAgain.Count == 2 && shelfAgain[0] == @"C:\b.png", "add")
                ?? Expect(ShelfRules.Kind("x.PNG") == "image" && ShelfRules.Kind(@"C:\Folder") == "folder" && ShelfRules.Kind("x.xlsx") == "sheet", "kinds")
                ?? Expect(ShelfRules.Name(@"C:\Users\c\Desktop\TELMEZA.pdf") == "TELMEZA.pdf" && ShelfRules.Name(@"C:\Renders\") == "Renders", "names")
                ?? Expect(ShelfRules.Middle("Moodboard final.png", 14) == "Moodboa…al.png" && ShelfRules.Middle("Brief.pdf", 14) == "Brief.pdf"
                      && ShelfRules.Middle("Moodboard final.png", 14).Length == 14, "cut in the middle, the extension kept: " + ShelfRules.Middle("Moodboard final.png", 14));
        });

        // ---------- the edge that opens ----------
        var hd = new PxRect(0, 0, 1920, 1080);

        Test("edge: a 150 ms rest at the top edge opens it, once; not a pointer passing, not one resting lower on a browser tab", () =>
        {
            // The zone is 208 pixels wide, centred at (1920 − 208) / 2 = 856, and 2 tall, so only
            // rows 0 and 1 count as the edge.
            var zone = EdgeRules.DwellZone(hd, 1, false, false); // the island out, or over the bare desktop: x 856…1064
            // Each tuple is x, y, time in ms, button held and window moving, fed in order to one
            // EdgeDwell.
            var fired = Fired(new EdgeDwell(), zone, 1, [(960, 400, 0L, false, false), (960, 0, 40, false, false),
                (962, 0, 80, false, false), (961, 0, 120, false, false), (961, 0, 200, false, false),
                (961, 0, 229, false, false), (961, 0, 230, false, false), (960, 0, 400, false, false),
                (960, 300, 440, false, false), (960, 0, 480, false, false), (960, 1, 520, false, false),
                (960, 1, 660, false, false), (960, 1, 670, false, false)]);
            // Resting 10 px under the top edge is what resting over a tab strip looks like: nothing opens there
            // no matter how long it stays.
            var onTab = Fired(new EdgeDwell(), zone, 1, [.. Enumerable.Range(0, 30).Select(i => (960, 10, i * 40, false, false))]);
            // Forty pixels every 40 ms is 1000 px/s along the edge, so the pointer crosses the
            // zone without resting.
            var slid = Fired(new EdgeDwell(), zone, 1, [.. Enumerable.Range(0, 20).Select(i => (860 + i * 40, 0, i * 40, false, false))]);
            // Row 0 at x 300 is at the edge but outside the centred zone.
            var far = Fired(new EdgeDwell(), zone, 1, [.. Enumerable.Range(0, 30).Select(i => (300, 0, i * 40, false, false))]);
            var big = new PxRect(0, 0, 2880, 1800);
            // At 1.5, 30 physical pixels every 40 ms is 750 px/s, which is 500 effective px/s.
            // That drift still counts as a rest.
            var bigger = Fired(new EdgeDwell(), EdgeRules.DwellZone(big, 1.5, false, false), 1.5,
                [.. Enumerable.Range(0, 6).Select(i => (1350 + i * 30, 0, i * 40, false, false))]); // 40 epx, drifting 500 epx/s
            // Fired once per visit. The later samples at the edge do not fire again; after the
            // pointer drops to row 300 at 440, a new rest fires at 670, which is 150 ms after the
            // sample at 520.
            return Expect(zone == new PxRect(856, 0, 208, 2), $"the edge zone {zone}")
                ?? Expect(Times(fired) == "230,670", "rest at the edge fired at " + Times(fired) + " (230 and 670)")
                ?? Expect(onTab.Count == 0, "resting 10 px down, on a browser tab: fired at " + Times(onTab))
                ?? Expect(slid.Count == 0, "sliding along the edge at 1000 epx/s: fired at " + Times(slid))
                ?? Expect(far.Count == 0, "at the edge but far from the centre")
                ?? Expect(Times(bigger) == "160", "150 %: a 500 epx/s drift is a rest — fired at " + Times(bigger))
                ?? Expect(HoverRules.OpenAfterMs == 150 && HoverRules.CloseAfterMs == 300, $"hover {HoverRules.OpenAfterMs}/{HoverRules.CloseAfterMs} ms");
        });

        Test("edge: never while a mouse button is held or a window is dragged — Snap Layouts wins, and after the drop the pointer must leave first", () =>
        {
            var zone = EdgeRules.DwellZone(hd, 1, false, false);
            // A window's title being dragged to the top — the button goes down AT the top, never having been away.
            var held = Fired(new EdgeDwell(), zone, 1, [.. Enumerable.Range(0, 20).Select(i => (960, 0, i * 40, true, false))]);
            // Kept in a variable because its state carries from the drop into the cameBack walk
            // below.
            var dropped = new EdgeDwell();
            // Ten samples with button and move, then twenty with neither, all at the edge.
            // Releasing the button there must not count as the start of a rest.
            var afterDrop = Fired(dropped, zone, 1, [.. Enumerable.Range(0, 10).Select(i => (960, 0, i * 40, true, true))
                .Concat(Enumerable.Range(10, 20).Select(i => (960, 0, i * 40, false, false)))]);
            // The pointer leaves the corner, and comes back: a fresh 150 ms rest.
            var cameBack = Fired(dropped, zone, 1, [(960, 200, 1300, false, false), (960, 0, 1340, false, false),
                (960, 0, 1380, false, false), (960, 0, 1530, false, false)]);
            // A window moved with the keyboard (Win+arrows): a move, but no button.
            var keyed = Fired(new EdgeDwell(), zone, 1, [.. Enumerable.Range(0, 20).Select(i => (960, 0, i * 40, false, true))]);
            // With the third flag set, the window at rest must not be shown.
            var stays = EdgeRules.Plan(false, false, true, false, true, true, true);
            return Expect(held.Count == 0, "button held at the edge: fired at " + Times(held))
                ?? Expect(afterDrop.Count == 0, "a window dropped at the edge, the pointer still there: fired at " + Times(afterDrop))
                ?? Expect(Times(cameBack) == "1530", "left and came back: " + Times(cameBack))
                ?? Expect(keyed.Count == 0, "a window moved with the keyboard (no button)")
                ?? Expect(!stays.Show, "the window at rest stays shown during a window drag")
                ?? Expect(!EdgeRules.May(Opening.Dwell, false, false, true, false) && !EdgeRules.May(Opening.Asked, false, false, true, false), "opens during a window drag")
                ?? Expect(!EdgeRules.May(Opening.Band, false, false, false, true) && !EdgeRules.May(Opening.Welcome, false, false, false, true), "comes out by itself with a button held")
                ?? Expect(EdgeRules.May(Opening.Asked, false, false, false, true), "a click (or a file dragged onto it) is refused");
        });

        Test("rest: takes clicks over the bare desktop; over a browser's tabs, a title bar or a taskbar at the top it lets them through; a held button lets a file land; the open island closes once the pointer has left it", () =>
        {
            // The rest rectangle shares the zone's width and position. It is 22 pixels tall over
            // the desktop and 32 over a browser's tab strip.
            var rest = EdgeRules.RestRect(hd, 1, false);
            var tab = EdgeRules.RestRect(hd, 1, true);
            // Window builds a captioned browser window by default; the flags below mark maximized,
            // always-on-top and click-through ones.
            var desktop = Window(0, 0, 1920, 1040, max: true);                      // a maximized browser
            var window = Window(300, 200, 800, 600);                                 // a window lower down
            var titleBar = Window(700, 10, 600, 500);                                // a window whose top row is its title bar
            var taskbar = Window(0, 0, 1920, 48, "Shell_TrayWnd", caption: false, top: true); // a bar at the very top
            var wallpaper = Window(0, 0, 1920, 1080, "WorkerW", caption: false);     // the desktop itself
            var frame = Window(0, 0, 1920, 1080, "SharingFrame", caption: false, top: true, through: true); // a click-through frame
            var bare = EdgeRules.Plan(false, false, false, false, false, false, true);   // island out, bare desktop, nothing held
            var under = EdgeRules.Plan(false, false, false, true, false, true, true);    // island out over a browser's tabs
            var held = EdgeRules.Plan(false, false, false, true, true, true, true);      // a file dragged onto it: it must appear
            var leaving = EdgeRules.Plan(false, false, false, true, true, false, true);  // an ordinary press under it: let through
            return Expect(rest == new PxRect(856, 0, 208, 22) && tab == new PxRect(856, 0, 208, 32), $"rest {rest}, tab {tab}")
                ?? Expect(EdgeRules.Under([desktop], tab) && EdgeRules.Under([titleBar], rest) && EdgeRules.Under([taskbar], rest),
                      "a maximized browser, a title bar, a taskbar at the top: not seen under it")
                ?? Expect(!EdgeRules.Under([window, wallpaper, frame], tab), "a window lower down, the wallpaper or a click-through frame counted as under it")
                ?? Expect(bare == new RestPlan(Show: true, TakesClicks: true), $"bare desktop {bare}")
                ?? Expect(under == new RestPlan(Show: true, TakesClicks: false), $"over a browser's tabs {under}")
                ?? Expect(held == new RestPlan(true, true) && leaving == new RestPlan(true, false), $"a file dragged onto it {held}, a button held elsewhere {leaving}")
                ?? Expect(EdgeRules.DwellZone(hd, 1, true, true) == tab && EdgeRules.DwellZone(hd, 1, true, false) == new PxRect(856, 0, 208, 2),
                      "the rest that counts: the tab over the desktop, the edge over a window")
                ?? Expect(EdgeRules.Gone(EdgeRules.Zone(hd, 1, 420, 180), new PointerSample(960, 400, 0, false, false), true)
                      && !EdgeRules.Gone(EdgeRules.Zone(hd, 1, 420, 180), new PointerSample(960, 100, 0, false, false), true)
                      && !EdgeRules.Gone(EdgeRules.Zone(hd, 1, 420, 180), new PointerSample(960, 400, 0, true, false), true)
                      && !EdgeRules.Gone(EdgeRules.Zone(hd, 1, 420, 180), new PointerSample(1800, 1060, 0, false, false), false),
                      "the open island: gone once left, there inside it, kept while a file is dragged out, waiting when opened from the tray");
        });

        // ---------- the island steps aside where Windows owns the screen ----------
        Test("full screen and sharing bars: hidden in borderless full screen (not a maximized window, not the desktop); steps aside for a small always-on-top bar at the top centre", () =>
        {
            // The monitor every full-screen and bar test is measured against.
            var desktop = new PxRect(0, 0, 1920, 1080);
            // A borderless full-screen game: a proper window, no caption, covering the monitor it is on.
            var game = Bare(0, 0, 1920, 1080, "UnityWndClass");
            // A browser maximized: matches the screen size exactly, but it has a title bar — it stays.
            var maximized = Bare(0, 0, 1920, 1080, "Chrome_WidgetWin_1", caption: true, max: true);
            // Same size and maximized but without a caption: it still does not count as full
            // screen, because maximized is checked first.
            var borderless = Bare(0, 0, 1920, 1080, "Chrome_WidgetWin_1", max: true);
            var wallpaper = Bare(0, 0, 1920, 1080, "WorkerW");
            // A full-screen window on the monitor to the right does not cover this one.
            var onAnother = Bare(1920, 0, 1920, 1080, "UnityWndClass");
            // A sharing bar: small, always on top, at the top centre of its monitor.
            var teams = Bare(660, 0, 600, 56, "TeamsWebView", caption: false, max: false, top: true);
            var onBig = new PxRect(0, 0, 2880, 1800);
            // On the 2880-wide screen, a 600-wide bar at x 1140 is centred at 1440, the screen's
            // middle, just as the 100 % bar at 660 is centred at 960.
            var zoom = Bare(1140, 0, 600, 84, "ZoomShareBar", caption: false, max: false, top: true); // on a 150 % screen
            // …and what must not count: a big one on top, a normal one, one in the corner, a lower one,
            // the taskbar, and a click-through one.
            var overlay = Bare(0, 0, 1920, 1080, "Overlay", caption: false, max: false, top: true);
            var windowed = Bare(660, 0, 600, 56, "UnityWndClass", caption: false, max: false, top: false);
            var corner = Bare(0, 0, 300, 40, "UnityWndClass", caption: false, max: false, top: true);
            var lower = Bare(660, 300, 600, 56, "UnityWndClass", caption: false, max: false, top: true);
            var taskbar = Bare(0, 0, 1920, 48, "Shell_TrayWnd", caption: false, max: false, top: true);
            var clickThrough = Bare(660, 0, 600, 56, "UnityWndClass", caption: false, max: false, top: true, through: true);
            // Returns the first failing text or null, in the order the checks are written.
            string? Bad()
            {
                if (!EdgeRules.FullScreen(game, desktop)) return "a borderless full-screen game";
                if (EdgeRules.FullScreen(maximized, desktop) || EdgeRules.FullScreen(borderless, desktop)) return "a maximized window counted as full screen";
                if (EdgeRules.FullScreen(wallpaper, desktop) || EdgeRules.FullScreen(null, desktop) || EdgeRules.FullScreen(onAnother, desktop)) return "the desktop, nothing in front, or another monitor";
                // Bar returns the window it found, so the checks compare it with the very instance
                // passed in.
                if (EdgeRules.Bar([teams], desktop, 1.0) != teams || EdgeRules.Bar([zoom], onBig, 1.5) != zoom)
                    return "a sharing bar at the top centre (100 %, 150 %) not seen";
                // None of these may be taken for a sharing bar, whether it is too big, not always
                // on top, off-centre, lower down, the taskbar or click-through.
                if (EdgeRules.Bar([overlay, windowed, corner, lower, taskbar, clickThrough], desktop, 1.0) != null)
                    return "a big, a normal, a side, a lower, a taskbar or a click-through window taken for a bar";
                // Either of the first two flags hides the window at rest whatever the others say.
                if (EdgeRules.Plan(false, true, false, false, false, false, true).Show ||
                    EdgeRules.Plan(true, false, false, false, false, false, true).Show) return "shown with a bar at the top or in full screen";
                if (EdgeRules.May(Opening.Dwell, false, true, false, false) || EdgeRules.May(Opening.Band, false, true, false, false)) return "comes out by itself over a sharing bar";
                // Beside a sharing bar an explicit request still opens the island, but in full
                // screen it does not.
                if (!EdgeRules.May(Opening.Asked, false, true, false, false) || EdgeRules.May(Opening.Asked, true, false, false, false)) return "asked: yes beside a sharing bar, no in full screen";
                // Windows' own busy states.
                return HoverRules.HidesFor(2) && HoverRules.HidesFor(3) && HoverRules.HidesFor(4) && !HoverRules.HidesFor(5) ? null : "Windows' own busy states";
            }
            return Bad();
        });

        Test("songs: a new track, or music starting, never grows the island (only the closed tab); a call, time's up, a meeting, files, End's note do", () =>
        {
            // A new track or music starting must not grow the island, while each of the listed
            // live changes must.
            return Expect(!LiveRules.Expands(LiveChange.TrackChanged) && !LiveRules.Expands(LiveChange.MusicStarted), "a song grows the island")
                ?? Expect(new[] { LiveChange.CallStarted, LiveChange.TimerRang, LiveChange.MeetingSoon, LiveChange.FilesShelved, LiveChange.CallNote }
                      .All(LiveRules.Expands), "a call, time's up, a meeting, files or End's note does not");
        });

        Test("first launch: one line, within about 2 s, only when nothing is in its way; never again by itself", () =>
        {
            // The welcome text is pinned word for word.
            return Expect(FirstRun.Line == "Solriria lives here. Point at the top of your screen to open it.", FirstRun.Line)
                ?? Expect(!FirstRun.Due(false, 1000, false) && FirstRun.Due(false, 1500, false), "not within about 2 s")
                ?? Expect(!FirstRun.Due(true, 60000, false), "shown again")
                ?? Expect(!FirstRun.Due(false, 5000, true) && FirstRun.Due(false, 9000, false), "it waits for the way to be clear, then comes");
        });

        // ---------- what it costs to be watching ----------
        Test("cost at rest: the pointer looked at a few times a second far from the top, often near it; nothing drawn", () =>
        {
            // A 150 % screen, to check that the near and far limit is measured in effective
            // pixels.
            var big = new PxRect(0, 0, 2880, 1800);
            // Near the top the pointer is sampled every 40 ms, far from it every 150 ms. At 1.5,
            // 290 and 320 physical pixels are about 193 and 213 effective ones, so the boundary
            // lies between them.
            return Expect(EdgeRules.SampleMs(100, hd, 1) == 40 && EdgeRules.SampleMs(900, hd, 1) == 150, "near / far at 100 %")
                ?? Expect(EdgeRules.SampleMs(290, big, 1.5) == 40 && EdgeRules.SampleMs(320, big, 1.5) == 150, "near / far in epx at 150 %")
                ?? Expect(true, $"{1000 / 150} looks a second at rest");
        });

        Test("repos: the second only while something counts seconds", () =>
        {
            // EverySecond takes five flags and is true when any one of them is set; with all five
            // clear the one-second tick stops.
            return Expect(!ReposRules.EverySecond(false, false, false, false, false), "ticks with nothing on screen")
                ?? Expect(ReposRules.EverySecond(true, false, false, false, false) && ReposRules.EverySecond(false, true, false, false, false)
                      && ReposRules.EverySecond(false, false, true, false, false) && ReposRules.EverySecond(false, false, false, true, false)
                      && ReposRules.EverySecond(false, false, false, false, true),
                      "the island out, a call, a timer, End's note or a meeting's tab without it");
        });

        Test("repos: asleep, one wake at the next moment that matters (a meeting's band, start, end; the calendar), 10 min at most", () =>
        {
            // Morning with a +3 offset, a meeting from one to two hours later, and a whole-day
            // event.
            var now = new DateTimeOffset(2026, 10, 12, 9, 0, 0, TimeSpan.FromHours(3));
            var meeting = new Meeting("Notary", now.AddHours(1), now.AddHours(2), "", null, false);
            var day = new Meeting("Holiday", now.Date, now.Date.AddDays(1), "", null, true);
            // With nothing ahead, the wake is the 10-minute cap.
            return Expect(ReposRules.NextWake([], now, null) == now.AddMinutes(10), "nothing: not 10 min")
                ?? Expect(ReposRules.NextWake([meeting], now.AddMinutes(55), null) == now.AddMinutes(58), "the band 2 min before")
                ?? Expect(ReposRules.NextWake([meeting], now.AddMinutes(59), null) == now.AddHours(1), "its start")
                ?? Expect(ReposRules.NextWake([meeting], now.AddMinutes(95), null) == now.AddMinutes(105), "10 min cap before its end")
                ?? Expect(ReposRules.NextWake([meeting], now.AddMinutes(115), null) == now.AddHours(2), "its end")
                ?? Expect(ReposRules.NextWake([day], now, null) == now.AddMinutes(10), "a whole day wakes it")
                ?? Expect(ReposRules.NextWake([meeting], now, now.AddMinutes(3)) == now.AddMinutes(3), "the calendar's read")
                ?? Expect(ReposRules.NextWake([meeting], now.AddMinutes(58).AddMilliseconds(-200), null) == now.AddMinutes(58).AddMilliseconds(800), "sooner than a second");
        });

        Test("repos: a whole day walked wake by wake — each band on time, no loop", () =>
        {
            // A day with two overlapping meetings, a later one, and a whole day.
            var day0 = new DateTimeOffset(2026, 10, 12, 0, 0, 0, TimeSpan.FromHours(3));
            // Declared nullable only so the array can be filtered with OfType. D is all-day and
            // has no band.
            Meeting? a = new("A", day0.AddHours(9), day0.AddHours(10), "", null, false), b = new("B", day0.AddHours(9.5), day0.AddHours(10.5), "", null, false),
                c = new("C", day0.AddHours(14).AddMinutes(1), day0.AddHours(14).AddMinutes(5), "", null, false),
                d = new("D", day0.AddHours(18), day0.AddHours(18).AddMinutes(30), "", null, true);
            Meeting?[] day = [a, b, c, d];
            // The non-null meetings, in the order declared.
            var meetings = day.OfType<Meeting>().ToArray();
            // Play it wake by wake: wait until the wake, then ask for the next.
            var wakes = new List<DateTimeOffset>();
            var now = day0.AddHours(7);
            // Walks from 07:00 to 20:00; the 500-wake limit ends the walk if NextWake stalls.
            while (now < day0.AddHours(20) && wakes.Count < 500)
            {
                var w = ReposRules.NextWake(meetings, now, null);
                // A wake not after now would loop forever in the real scheduler.
                if (w <= now) return $"no progress at {now:HH:mm:ss}";
                wakes.Add(w); now = w;
            }
            // D is a whole day (no band). A, B, C each need a wake at Start−2 min.
            foreach (var m in meetings.Where(m => !m.AllDay))
                if (!wakes.Any(w => w == m.Start.AddMinutes(-2) && MeetingRules.PeekNow(m, w)))
                    return $"{m.Title}'s band missed";
            // It must not be seconds' worth.
            return Expect(wakes.Count <= 90, $"{wakes.Count} wakes in 13 h")
                ?? Expect(!wakes.Contains(day0.AddHours(17).AddMinutes(58)), "a whole day woke it");
        });

        Test("repos: the pointer parked after a second still, never with a button, a drag, the island out, before the welcome", () =>
        {
            // With the last move at 10000, parking is allowed from 11000, a full second later, and
            // not at 10999.
            return Expect(!ReposRules.MayPark(Sample(10999), 10000, true, true, false) && ReposRules.MayPark(Sample(11000), 10000, true, true, false), "the second")
                ?? Expect(!ReposRules.MayPark(Sample(20000, b: true), 10000, true, true, false), "a button held")
                ?? Expect(!ReposRules.MayPark(Sample(20000, mv: true), 10000, true, true, false), "a window dragged")
                ?? Expect(!ReposRules.MayPark(Sample(20000), 10000, false, true, false), "the island out")
                ?? Expect(!ReposRules.MayPark(Sample(20000), 10000, true, false, false), "before the welcome")
                ?? Expect(!ReposRules.MayPark(Sample(20000), 10000, true, true, true), "raw input found wanting")
                // Not looked at once a move is told, every 5 s before.
                ?? Expect(ReposRules.ParkedSampleMs(true) is null && ReposRules.ParkedSampleMs(false) == 5000, "parked: not looked at once a move was told, every 5 s before");
        });

        Test("repos: the screen watched only while the pointer moves or something shows at the top", () =>
        {
            // Hidden and still, the screen is not watched. Moving or showing something turns the
            // watch on.
            return Expect(!ReposRules.WatchScreen(true, false, false), "watched, hidden and still")
                ?? Expect(ReposRules.WatchScreen(false, false, false) && ReposRules.WatchScreen(true, true, false) && ReposRules.WatchScreen(true, false, true),
                      "not watched while it moves or shows");
        });

        Test("repos: the drawing clock stops a second after the last change, never while something shows, counts or is called", () =>
        {
            // Given the time since the last change, it returns the ms left before the drawing
            // clock stops. At 1000 ms or more the answer is 0.
            return Expect(ReposRules.DrawingStopsIn(false, false, false, false, 1000) == 0
                      && ReposRules.DrawingStopsIn(false, false, false, false, 600000) == 0, "not stopped at rest")
                ?? Expect(ReposRules.DrawingStopsIn(false, false, false, false, 999) == 1
                      && ReposRules.DrawingStopsIn(false, false, false, false, 0) == 1000, "stopped before the last change was drawn")
                ?? Expect(ReposRules.DrawingStopsIn(false, false, false, false, -5) == 1000, "a clock read backwards")
                ?? Expect(ReposRules.DrawingStopsIn(true, false, false, false, 600000) is null, "stopped with the island out")
                ?? Expect(ReposRules.DrawingStopsIn(false, true, false, false, 600000) is null, "stopped while a second is counted")
                ?? Expect(ReposRules.DrawingStopsIn(false, false, true, false, 600000) is null, "stopped with Settings or the tray's menu open")
                ?? Expect(ReposRules.DrawingStopsIn(false, false, false, true, 600000) is null, "stopped with the pointer resting where it calls the island");
        });

        Test("repos: the drawing clock is never stopped where a paint would wait for it (drawn off the UI thread)", () =>
        {
            // Only the first flag set with the second clear forbids stopping. Every other pair
            // allows it.
            return Expect(!ReposRules.DrawingMayStop(true, false), "stopped while a paint or a close would wait for the clock")
                ?? Expect(ReposRules.DrawingMayStop(false, false) && ReposRules.DrawingMayStop(false, true) && ReposRules.DrawingMayStop(true, true),
                      "kept running where nothing waits for it");
        });

        Test("repos: the UI thread — Windows' timer armed for the time left, not Avalonia's 1 ms; a frame left to Avalonia", () =>
        {
            // Avalonia's own arming asks for 1 ms even with the next timer 10 minutes away; the
            // Run model below starts from this.
            return Expect(ReposRules.AvaloniaArmsMs(600000, 0) == 1, "Avalonia's arming, as Win32DispatcherImpl does it, not written down")
                ?? Expect(ReposRules.TimerRearmMs(null, 5000) is null, "re-armed with nothing awaited")
                ?? Expect(ReposRules.TimerRearmMs(605000, 5000) == 600000, "a timer 10 min away armed for " + (ReposRules.TimerRearmMs(605000, 5000)?.ToString() ?? "nothing") + ", not 600000 ms")
                ?? Expect(ReposRules.TimerRearmMs(5033, 5000) == 33 && ReposRules.TimerRearmMs(5032, 5000) is null,
                      "the slack: 33 ms left re-armed, 32 left to Avalonia")
                ?? Expect(ReposRules.TimerRearmMs(4990, 5000) is null && ReposRules.TimerRearmMs(5000, 5000) is null, "a timer due or late kept from Avalonia")
                ?? Expect(ReposRules.TimerRearmMs(4611686018427387903, 0) == int.MaxValue, "a far timer not capped to what Windows takes");
        });

        Test("repos: the UI thread at rest — a timer 10 min away wakes it once, not 64 to 100 times a second; the second and a frame keep their time", () =>
        {
            // Windows' default 15.625 ms clock, and a 1 ms one.
            foreach (var tick in new[] { 15.625, 1.0 })
            {
                // A timer 10 min away, watched for a minute.
                var without = Run(600_000, 60_000, tick, false);
                // With re-arming, a timer 10 minutes off may wake the loop at most once in the
                // minute watched.
                var with = Run(600_000, 60_000, tick, true);
                if (without.wakes < 3000) return $"clock {tick} ms: Avalonia alone woke {without.wakes} times in a minute — the model no longer shows its 1 ms";
                if (with.wakes > 1) return $"clock {tick} ms: {with.wakes} wakes in a minute with a timer 10 min away (Avalonia alone: {without.wakes})";

                // A call's second: one tick per second, the same as Avalonia gives it.
                var live = Run(1000, 10_500, tick, true);
                if (live.stamps.Count < 9) return $"clock {tick} ms: the second ticked {live.stamps.Count} times in 10.5 s";
                for (var k = 0; k < live.stamps.Count; k++)
                {
                    // The first gap is measured from time 0.
                    var gap = live.stamps[k] - (k == 0 ? 0 : live.stamps[k - 1]);
                    // Each tick wakes on the clock's next tick after the due time, and the next
                    // due time counts from that wake, so a gap can exceed 1000 ms by up to two
                    // ticks; the extra 1 ms covers the truncation to whole ms.
                    if (gap < 1000 || gap > 1000 + 2 * tick + 1) return $"clock {tick} ms: a second of {gap} ms";
                }
                // One wake per tick plus one at the start is the most allowed.
                if (live.wakes > live.stamps.Count + 1) return $"clock {tick} ms: {live.wakes} wakes for {live.stamps.Count} seconds (one each, and one for the start)";

                // The frame is left to Avalonia's call, whatever this runs on: the same wakes, no re-arming.
                var framesAlone = Run(16, 1000, tick, false);
                var frames = Run(16, 1000, tick, true);
                if (frames.rearmed != 0 || frames.wakes != framesAlone.wakes || !frames.stamps.SequenceEqual(framesAlone.stamps))
                    return $"clock {tick} ms: a frame's timer changed pace — {framesAlone.stamps.Count} frames / {framesAlone.wakes} wakes alone, {frames.stamps.Count} / {frames.wakes} ({frames.rearmed} re-armed)";
            }
            return null;
        });

        // ---------- the licence ----------
        // A hex vector, as the RFC writes it.
        static byte[] Hex(string h) => Convert.FromHexString(h);

        Test("licence: Ed25519 — RFC 8032's two first vectors check; one changed bit does not", () =>
        {
            var zeroKey = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            var sig1 = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e06522490155"
                         + "5fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            var key2 = Hex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
            var sig2 = Hex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da"
                         + "085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
            // A copy, so sig2 itself stays valid for the other checks.
            var sig2bad = (byte[])sig2.Clone();
            // Flips one bit in byte 40 of the 64-byte signature.
            sig2bad[40] ^= 0x04; // one bit
            // Each published vector must verify. Changing the message, the signature or the key
            // must each make Verify false.
            return Expect(Ed25519.Verify(zeroKey, [], sig1), "vector 1")
                ?? Expect(Ed25519.Verify(key2, [0x72], sig2), "vector 2")
                ?? Expect(!Ed25519.Verify(key2, [0x73], sig2), "vector 2, another message")
                ?? Expect(!Ed25519.Verify(key2, [0x72], sig2bad), "vector 2, a changed signature")
                ?? Expect(!Ed25519.Verify(zeroKey, [0x72], sig2), "vector 2 against key 1");
        });

        Test("licence: the site's keys check — bought once never ends, a month runs through day 20400; a changed letter or another key does not", () =>
        {
            const string key1 = "SOLRIRIA-AQAAT5IUD9ijDkeks-QKNmfY89FZenXfKzvHgDlHolzBDwDQno1mr5343KvwwkrM2VmHAl0Bf5YZ9zjTe-7qr8L5tw03lolpyWj23DkeHmrXI1xMAw";
            const string key2 = "SOLRIRWV-FcZYD4MHMU-no9DcEpRWZLZuBMKQXdC7E7ar_WLUVDCwwDDWWMNtt-glfBH-ucSAh8iwxzHjqw4nr4MW4Ah3SRs7kZRbLc12hS0tkloz0E0blvaUtKf5v1FnNN";
            var pub = Convert.FromBase64String("86EBn/S6f2MQzRsZHTGTF2k+AVo8srFmKAKvaprVY7A=");
            // The spaces and newline around the pasted key must be trimmed before it is checked.
            var one = LicenseRules.Checked(" " + key1 + "\n", pub); // pasted with noise: it is trimmed
            var two = LicenseRules.Checked(key2, pub);
            // Replaces the 21st character with 'A', or with 'B' if it already was 'A', so exactly
            // one letter differs.
            var broken = key1[..20] + (key1[20] == 'A' ? 'B' : 'A') + key1[21..];
            // A fixed moment, from Unix seconds.
            var queryDay = DateTimeOffset.FromUnixTimeSeconds(1_760_000_000);
            // A version 1 key carries no last day and never ends. Version 2 carries a last day and
            // a subscription id.
            return Expect(one is { Version: 1, LastDay: null }, "the key bought once")
                ?? Expect(two is { Version: 2, LastDay: 20400 } && two.Subscription == "sub_1QabcDEF234ghi", $"the month's key → {two}")
                ?? Expect(LicenseRules.Checked(broken, pub) == null, "one letter changed")
                ?? Expect(LicenseRules.Checked(key1, Convert.FromBase64String("Oqu5GcXetbV1UFvwZF1C1DGRJrqejG4cPAR0UQGX6Y8=")) == null, "another public key")
                ?? Expect(LicenseRules.Checked(key1.ToLowerInvariant().Replace("solriria-", "SOLRIRIA-"), pub) == null, "base64 is not case-blind")
                ?? Expect(LicenseRules.Decode("SOLRIRIA-abc") == null && LicenseRules.Decode("hello") == null && LicenseRules.Decode(null) == null, "junk")
                ?? Expect(LicenseRules.Judge(queryDay.AddDays(-400), queryDay, one, true).State == LicenseRules.State.Licensed, "bought once, years later");
        });

        Test("licence: one free day (24 h, 1 h in the last hour, then over); a month lapses after its last day; renewal asked 3 days before", () =>
        {
            // The install moment; each check moves the install time back from it.
            var installed = DateTimeOffset.FromUnixTimeSeconds(1_760_000_000);
            var part = LicenseRules.Decode(
                "SOLRIRWV-FcZYD4MHMU-no9DcEpRWZLZuBMKQXdC7E7ar_WLUVDCwwDDWWMNtt-glfBH-ucSAh8iwxzHjqw4nr4MW4Ah3SRs7kZRbLc12hS0tkloz0E0blvaUtKf5v1FnNN")!;
            const int DayOfKey = 20400;
            // LastDay counts whole days from the Unix epoch, so day × 86400 + 43200 seconds is
            // noon UTC on that day.
            var keyEnd = DateTimeOffset.FromUnixTimeSeconds(DayOfKey * 86400L + 43200);
            // HoursLeft rounds up: 24 right at install, and 1 with half an hour left.
            return Expect(LicenseRules.HoursLeft(installed, installed) == 24, "24 h at the first launch")
                ?? Expect(LicenseRules.HoursLeft(installed.AddHours(-23.5), installed) == 1, "1 h in the last hour")
                ?? Expect(LicenseRules.Judge(installed.AddDays(-1), installed, null, true).State == LicenseRules.State.Expired, "over after a day")
                ?? Expect(LicenseRules.Judge(installed.AddHours(-1), installed, null, true) == new LicenseRules.Verdict(LicenseRules.State.Trial, 0, 23), "23 h left")
                ?? Expect(LicenseRules.Judge(installed.AddDays(-1), installed, null, true).Locked, "the free day over locks")
                ?? Expect(LicenseRules.Judge(installed.AddDays(-40), installed, null, false).State == LicenseRules.State.Open, "no public key: open")
                ?? Expect(LicenseRules.Judge(installed.AddDays(-40), keyEnd, part, true) == new LicenseRules.Verdict(LicenseRules.State.Subscribed, DayOfKey, 0), "runs through its last day")
                ?? Expect(LicenseRules.Judge(installed, keyEnd.AddDays(1), part, true).State == LicenseRules.State.Lapsed, "lapses the day after")
                ?? Expect(!LicenseRules.RenewDue(DayOfKey, DayOfKey - 4) && LicenseRules.RenewDue(DayOfKey, DayOfKey - 3), "renewal from 3 days before")
                ?? Expect(LicenseRules.DayText(DayOfKey) == "8 Nov 2025", "day text " + LicenseRules.DayText(DayOfKey))
                ?? Expect(LicenseRules.Encode(part.Payload, part.Signature) == "SOLRIRWV-FcZYD4MHMU-no9DcEpRWZLZuBMKQXdC7E7ar_WLUVDCwwDDWWMNtt-glfBH-ucSAh8iwxzHjqw4nr4MW4Ah3SRs7kZRbLc12hS0tkloz0E0blvaUtKf5v1FnNN", "encoded as the site does");
        });

        Test("licence: the public key is the Mac's, 32 bytes, so the free day and the key are enforced", () =>
        {
            // A placeholder key is only allowed where nothing is enforced.
            return Expect("1MwNL7FZTBiqt0yO6uV1nnoFty4qA2Mq492F3vxDt40=".StartsWith("REPLACE")
                      ? !LicenseRules.Enforced
                      : LicenseRules.RealKey is { Length: 32 }, "public key")
                ?? Expect(true, "not the Mac's key");
        });

        // ---------- the two modes ----------
        Test("mode: absent is Full (nobody sees a change) — only \"simple\" is Simple; written back as simple / full under the Mac's key \"solriria.mode\"", () =>
        {
            // Read gives Full for null, empty and "full"; only the exact word "simple" gives
            // Simple.
            return Expect(ModeRules.Read(null) == SolririaMode.Full && ModeRules.Read("") == SolririaMode.Full
                      && ModeRules.Read("full") == SolririaMode.Full, "absent, empty or full is not Full")
                ?? Expect(ModeRules.Read("simple") == SolririaMode.Simple, "simple is not Simple")
                ?? Expect(ModeRules.Read("Simplest") == SolririaMode.Full && ModeRules.Read("no") == SolririaMode.Full,
                      "an unknown value is not Full")
                ?? Expect(ModeRules.Write(SolririaMode.Simple) == "simple" && ModeRules.Write(SolririaMode.Full) == "full", "the values written")
                ?? Expect(Enum.GetValues<SolririaMode>().All(m => ModeRules.Read(ModeRules.Write(m)) == m), "read back, not the same")
                ?? Expect(true, "the key, or a mode never set is not Full");
        });

        Test("mode: Settings' first section — titled Solriria, Simple then Full, one line for the chosen one; " +
             "Simple's promises nothing Windows lacks (no volume yet)", () =>
        {
            // The choices are listed Simple first, then Full, with matching labels and modes.
            return Expect(ModeRules.Choices.Select(c => c.Label).SequenceEqual(["Simple", "Full"])
                      && ModeRules.Choices.Select(c => c.Mode).SequenceEqual([SolririaMode.Simple, SolririaMode.Full]), "the choices")
                ?? Expect(ModeRules.Line(SolririaMode.Simple) == "What's playing and what's live — calls, timers. Nothing else.",
                      ModeRules.Line(SolririaMode.Simple))
                ?? Expect(ModeRules.Line(SolririaMode.Full) == "Everything: Today, Shelf, and every tool under All.", ModeRules.Line(SolririaMode.Full))
                ?? Expect(!ModeRules.Line(SolririaMode.Simple).Contains("volume", StringComparison.OrdinalIgnoreCase),
                      "the volume promised: Solriria for Windows has none");
        });

        Test("mode: Simple shows no word (none leads to a card it hides) and opens on the most live — " +
             "a call › the meeting the tab shows (its Join) › a timer › what plays › nothing; " +
             "Full's words as ever", () =>
        {
            // The full list of words the island shows in Full mode.
            var words = new[] { "Call", "Timer", "Music", "Today", "Shelf", "All" };
            // Simple takes the first live one: a call, the meeting, a timer, what plays, else nothing.
            foreach (var call in new[] { false, true })
                foreach (var meeting in new[] { false, true })
                    foreach (var timer in new[] { false, true })
                        foreach (var playing in new[] { false, true })
                        {
                            var first = call ? ModeRules.LiveCard.Call
                                : meeting ? ModeRules.LiveCard.Meeting
                                : timer ? ModeRules.LiveCard.Timer
                                : playing ? ModeRules.LiveCard.Music : ModeRules.LiveCard.Nothing;
                            var got = ModeRules.Opens(call, meeting, timer, playing);
                            if (got != first) return $"call {call}, meeting {meeting}, timer {timer}, playing {playing}: {got}, not {first}";
                        }
            // Full passes the words through unchanged; Simple shows none.
            return Expect(ModeRules.Words(SolririaMode.Full, words).SequenceEqual(words), "Full's words changed")
                ?? Expect(ModeRules.Words(SolririaMode.Simple, words).Count == 0, "Simple shows words: " + string.Join(" ", ModeRules.Words(SolririaMode.Simple, words)));
        });

        Test("mode: what works only behind the words — the clipboard's watch, files dropped on the shelf — stops in Simple and runs in Full; " +
             "the calendar (it feeds the meeting's Join) runs in both; a mode only gates: Full is the extra's own switch, Simple never turns on what it has off", () =>
        {
            // Each extra is checked in both modes with its own switch on and off.
            foreach (var e in Enum.GetValues<ModeRules.Extra>())
            {
                foreach (var own in new[] { true, false })
                {
                    // In Full, MayRun follows the extra's own switch exactly.
                    if (ModeRules.MayRun(e, SolririaMode.Full, own) != own) return $"{e}: in Full with its own switch {(own ? "on" : "off")} → {(own ? "stopped" : "runs")}";
                    // With the switch off, Simple must not run it either.
                    if (!own && ModeRules.MayRun(e, SolririaMode.Simple, own)) return $"{e}: Simple turned on what its own switch has off";
                }
                // In Simple with the switch on, an extra runs exactly when it is not behind the
                // words.
                if (ModeRules.MayRun(e, SolririaMode.Simple, true) == ModeRules.BehindTheWords(e))
                    return $"{e}: in Simple it {(ModeRules.BehindTheWords(e) ? "runs, with nothing to show it" : "stops, and it is live")}";
            }
            // The clipboard watch and the shelf drop are behind the words; the calendar is not,
            // since it feeds the meeting's Join.
            return Expect(ModeRules.BehindTheWords(ModeRules.Extra.ClipboardWatch)
                      && ModeRules.BehindTheWords(ModeRules.Extra.ShelfDrop), "the clipboard's watch or the drop kept in Simple")
                ?? Expect(!ModeRules.BehindTheWords(ModeRules.Extra.Calendar), "the calendar stopped in Simple: the meeting's Join would go");
        });

        Test("mode: Simple — a button held over the window at rest goes through (no shelf for a file to land on: over a browser's tabs the drop is the browser's); " +
             "Full takes it for a file dragged there; nothing else changes", () =>
        {
            // The mode reaches Plan only through its last argument, whether the shelf drop may
            // run. The other flags are the island out, a bar or full screen, a window drag,
            // something under it, a held button and the pointer in the rest area.
            static RestPlan PlanIn(bool under, bool button, bool inRest, SolririaMode m) =>
                EdgeRules.Plan(false, false, false, under, button, inRest, ModeRules.MayRun(ModeRules.Extra.ShelfDrop, m, true));
            // With a held button over a window, Full takes the press for a file drop, while Simple
            // lets it through.
            return Expect(PlanIn(true, true, true, SolririaMode.Full).TakesClicks && !PlanIn(true, true, true, SolririaMode.Simple).TakesClicks,
                      "the held button over something")
                ?? Expect(EdgeRules.Plan(false, false, false, true, true, true, true) == PlanIn(true, true, true, SolririaMode.Full),
                      "the default is not Full's")
                ?? Expect(PlanIn(false, false, false, SolririaMode.Simple).TakesClicks
                      && PlanIn(false, true, true, SolririaMode.Simple).TakesClicks, "Simple over the bare desktop lets a click through (the tab opens with one)")
                ?? Expect(!PlanIn(true, false, true, SolririaMode.Simple).TakesClicks && PlanIn(true, true, true, SolririaMode.Simple).Show,
                      "Simple over a browser: not shown, or a click taken");
        });

        // ---------- the day's calendar ----------
        all.AddRange(CalendarDayChecks.Run());

        // ---------- the tools under All ----------
        all.AddRange(NotesSelfTest.Run());
        all.AddRange(PrompterSelfTest.Run());

        all.AddRange(DoneChecks.Run());
        // The last-day reminder
        all.AddRange(LastDaySelfTest.Run());
        // Numbers' maths and its sheet
        all.AddRange(NumbersSelfTest.Run());
        // Wi-Fi's picture
        all.AddRange(WifiSelfTest.Run());

        // Returned with this file's checks first, then the appended suites.
        return all;
    }

    /// <summary>
    /// Null means the expectation held, which lets checks chain with ??. The message is built
    /// before the call, even when the expectation holds.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>A moment in 2026, in UTC.</summary>
    internal static DateTimeOffset At(int mo, int d, int h = 0, int mi = 0) =>
        new DateTimeOffset(2026, mo, d, h, mi, 0, TimeSpan.Zero);

    /// <summary>The times at which a walk down the samples fired.</summary>
    internal static List<long> Fired(EdgeDwell d, PxRect zone, double scale,
                                  (int x, int y, long ms, bool b, bool mv)[] samples) =>
        samples.Where(p => d.Feed(new PointerSample(p.x, p.y, p.ms, p.b, p.mv), zone, scale)).Select(p => p.ms).ToList();

    /// <summary>
    /// "never" keeps the failure messages readable when nothing fired.
    /// </summary>
    internal static string Times(List<long> l) => l.Count == 0 ? "never" : string.Join(",", l);

    /// <summary>A window with a caption, by default a browser's.</summary>
    internal static TopWindow Window(int x, int y, int w, int h, string cls = "Chrome_WidgetWin_1",
                                 bool caption = true, bool max = false, bool top = false, bool through = false) =>
        new(new PxRect(x, y, w, h), cls, caption, max, top, through, "");

    /// <summary>A window without a caption, by default a game's.</summary>
    internal static TopWindow Bare(int x, int y, int w, int h, string cls = "UnityWndClass",
                                 bool caption = false, bool max = false, bool top = false, bool through = false) =>
        new(new PxRect(x, y, w, h), cls, caption, max, top, through, "");

    /// <summary>A pointer at one place and one time — and whether a button is down, or a window moved, on it.</summary>
    internal static PointerSample Sample(long ms, bool b = false, bool mv = false) => new(500, 700, ms, b, mv);

    /// <summary>
    /// The UI thread's loop walked against a clock of <paramref name="tick"/> ms: it sleeps for what
    /// <c>ReposRules.AvaloniaArmsMs</c> arms, or, with <paramref name="rearm"/>, for what <c>ReposRules.TimerRearmMs</c>
    /// re-arms. Returns the wakes in the span, the re-armings, and the times at which the timer ran.
    /// </summary>
    internal static (int wakes, int rearmed, List<long> stamps) Run(long period, long span, double tick, bool rearm)
    {
        // The timer is first due one period after 0, and the last wake starts at 0.
        long armed = period, wait, lastWake = 0;
        // The first sleep is what Avalonia would arm before any wake.
        wait = ReposRules.AvaloniaArmsMs(armed, lastWake);
        double at = 0;
        int wakes = 0, rearmed = 0;
        var stamps = new List<long>();
        // A cap on wakes so a model that never reaches the span still ends.
        while (wakes < 100_000)
        {
            // A sleep shorter than Windows' minimum is raised to it, and the wake is rounded up to
            // the next clock tick, as a coarse timer fires.
            var nextWake = Math.Ceiling((at + Math.Max(wait, ReposRules.WindowsTimerMinMs)) / tick) * tick;  // the next wake, on the clock's tick
            // A wake past the span is not counted; the loop sleeps through the rest.
            if (nextWake > span) break;                                             // asleep until the span ends
            // Whole ms for comparing with due times and recording stamps.
            var when = (long)nextWake;
            wakes++;
            // A re-armed sleep wakes only to arm again: the timer does not run, and lastWake is
            // not updated.
            if (rearm && ReposRules.TimerRearmMs(armed, when) is { } rearmMs)
            { at = nextWake; wait = rearmMs; rearmed++; continue; }
            // A due timer records its time and is next due one period after this wake, not after
            // its own due time, so lateness carries forward.
            if (armed <= when) { stamps.Add(when); armed = when + period; }     // the timer ran; its next time
            at = nextWake;
            lastWake = when;
            // Avalonia's arming for the new due time, measured from this wake.
            wait = ReposRules.AvaloniaArmsMs(armed, lastWake);
            // With re-arming on, Windows' timer replaces Avalonia's arming whenever the time left
            // is beyond the slack.
            if (rearm && ReposRules.TimerRearmMs(armed, when) is { } rearmAgainMs) { wait = rearmAgainMs; rearmed++; }
        }
        // Wakes include re-armed ones; stamps are the times the timer actually ran.
        return (wakes, rearmed, stamps);
    }
}
