/*
 * Runs named checks of CalendarDay against a fixed clock and the Beirut zone, each ending as a
 * name with a null result when it holds, else a message. Run first looks up the zone, then builds
 * one feed of meetings that several checks share, along with a fixed now of 14:00 on 13 October.
 * Each check body chains Expect calls with ??, so the first failed condition's message becomes the
 * result and the rest are not evaluated. Check adds each result to the list in order, which Run
 * returns.
 */
namespace Solriria.Core;

/// <summary>
/// Self-checks of what the Calendar tab shows, worked out in Beirut's zone: which of today
/// and tomorrow each meeting is on, its time span and place, what is over or under way,
/// when the list next changes, and what the feed's state lets the tab say.
/// </summary>
public static class CalendarDayChecks
{
    /// <summary>Runs every check. One that throws is reported as failed, and the rest still run.</summary>
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();

        TimeZoneInfo beirut;
        // If the lookup throws, the exception's message is the only result, and no later check
        // runs.
        try { beirut = TimeZoneInfo.FindSystemTimeZoneById("Asia/Beirut"); }
        catch (Exception e) { all.Add(new SelfTest.Check("calendar window: the checks' zone (Asia/Beirut)", e.Message)); return all; }

        const string Meet = "https://meet.google.com/abc-defg-hij";
        const string Zoom = "https://us02web.zoom.us/j/8812345678";

        // At pins every time to +03:00. That matches Beirut's wall clock only between the spring
        // and autumn changes described in the DST check, and every date handed to At lies in that
        // span.
        var beirutOffset = TimeSpan.FromHours(3);
        DateTimeOffset At(int month, int day, int h, int min = 0) => new(2026, month, day, h, min, 0, beirutOffset);

        // At 14:00 the standup (09:30–09:45) is over, the review (13:50–14:30) is under way, and
        // the client visit (16:00) is still to come.
        DateTimeOffset now = At(10, 13, 14, 0);
        var standup = new Meeting("Standup", At(10, 13, 9, 30), At(10, 13, 9, 45), "", Meet, false);
        var review = new Meeting("Design review", At(10, 13, 13, 50), At(10, 13, 14, 30), "", Zoom, false);
        // The visit has no link and a two-line place, so Where falls back to its place's first
        // line.
        var client = new Meeting("Client visit", At(10, 13, 16, 0), At(10, 13, 17, 0), "Office, 4th floor\nMar Mikhael", null, false);
        // Out of order, so that the order shown is the sort's.
        Meeting[] feed =
        {
            new("Day after", At(10, 15, 10, 0), At(10, 15, 11, 0), "", null, false),       // neither day: left out
            // 21:30 UTC on the 13th is 00:30 on the 14th in Beirut.
            new("Late call",
                new DateTimeOffset(2026, 10, 13, 21, 30, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 10, 13, 22, 0, 0, TimeSpan.Zero), "", null, false),
            client,
            new("Night shift", At(10, 13, 23, 0), At(10, 14, 1, 0), "", null, false), // the 13th to the 14th
            review,
            new("Tomorrow standup", At(10, 14, 9, 30), At(10, 14, 9, 45), "", Meet, false),
            standup,
            new("Yesterday", At(10, 12, 16, 0), At(10, 12, 17, 0), "", null, false),       // left out
            new("Holiday", At(10, 13, 0, 0), At(10, 14, 0, 0), "", null, true),
        };

        // A null result means the check held. Catching here turns an exception into that check's
        // failure message.
        void Check(string name, Func<string?> body)
        {
            string? result;
            try { result = body(); }
            catch (Exception ex) { result = "threw " + ex.GetType().Name + ": " + ex.Message; }
            all.Add(new SelfTest.Check(name, result));
        }

        Check("calendar window: today and tomorrow by the LOCAL date (00:30 in Beirut is " +
            "tomorrow, though it is still today in UTC); the whole days first, then by start; " +
            "yesterday and the day after left out", () =>
        {
            // Tracing Day's filter, Start < dayEnd and End > dayStart: the Night shift
            // (23:00–01:00) lands on both days, Late call (00:30 local) lands only on the 14th,
            // Yesterday ends before today's start, and Day after starts at the 15th's 10:00, after
            // tomorrow's end at the 15th's 00:00. Holiday sorts first because OrderBy(!AllDay)
            // puts false first.
            var days = CalendarDay.Days(feed, now, beirut);
            var today = days[0].Rows.Select(r => r.Meeting.Title).ToList();
            var tomorrow = days[1].Rows.Select(r => r.Meeting.Title).ToList();
            return Expect(days.Count == 2 && days[0].Name == "Today" && days[1].Name == "Tomorrow",
                    Join(days.Select(d => d.Name)))
                ?? Expect(today.SequenceEqual(new[] { "Holiday", "Standup", "Design review",
                        "Client visit", "Night shift" }), "today: " + Join(today))
                ?? Expect(tomorrow.SequenceEqual(new[] { "Night shift", "Late call",
                        "Tomorrow standup" }), "tomorrow: " + Join(tomorrow))
                ?? Expect(days[0].Date == "Tuesday 13 October" && days[1].Date == "Wednesday 14 October",
                    days[0].Date + " · " + days[1].Date)
                ?? Expect(days[0].Start == At(10, 13, 0, 0) && days[0].End == At(10, 14, 0, 0)
                        && days[1].End == At(10, 15, 0, 0),
                    $"{days[0].Start:o} {days[0].End:o} {days[1].End:o}")
                ?? Expect(CalendarDay.Empty(days[1]) == "Nothing tomorrow", CalendarDay.Empty(days[1]));
        });

        Check("calendar window: Beirut's DST days — the spring day starts at 01:00 (00:00 " +
            "never comes), the autumn day lasts 25 hours (a meeting in the repeated hour is " +
            "still today)", () =>
        {
            // Beirut springs forward at midnight on the last Sunday of March and falls back at
            // midnight on the last Sunday of October, so 21:30 UTC on the 24th is the second 23:30.
            var springNow = At(3, 29, 10, 0);
            // The 29th's 00:00 is skipped, so Start steps a minute at a time from 00:00 until the
            // time is valid, reaching 01:00. At +03:00 that is 22:00 UTC on the 28th.
            var springMidnight = CalendarDay.Midnight(springNow, beirut);
            var autumnNow = At(10, 24, 10, 0);
            var lateReview = new Meeting("Late review", new DateTimeOffset(2026, 10, 24, 21, 30, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 10, 24, 21, 45, 0, TimeSpan.Zero), "", null, false);
            // The day runs from 00:00 on the 24th at +03:00 (21:00 UTC on the 23rd) to 00:00 on
            // the 25th, which the check expects at +02:00 (22:00 UTC). That gives 25 hours, and
            // 21:30 UTC falls before the end, so the meeting is today's only.
            var window = CalendarDay.Days(new[] { lateReview }, autumnNow, beirut);

            return Expect(springMidnight == new DateTimeOffset(2026, 3, 28, 22, 0, 0, TimeSpan.Zero)
                        && springMidnight.Offset == beirutOffset,
                    $"spring midnight {springMidnight:o}")
                ?? Expect(window[0].End - window[0].Start == TimeSpan.FromHours(25),
                    $"the 24th lasts {window[0].End - window[0].Start}")
                ?? Expect(window[0].Rows.Count == 1 && window[1].Rows.Count == 0,
                    $"23:30 the second time: today {window[0].Rows.Count}, tomorrow {window[1].Rows.Count}")
                ?? Expect(window[0].Rows[0].When == "23:30 – 23:45", window[0].Rows[0].When);
        });

        Check("calendar window: the time span in 24 h — 09:30 – 09:45, All day, " +
            "23:00 – 01:00 next day, Until 01:00, From 22:00, 08:00 alone", () =>
        {
            var days = CalendarDay.Days(feed, now, beirut);
            string span(int day, string title) => days[day].Rows.First(r => r.Meeting.Title == title).When;

            // Today's and tomorrow's bounds are taken from Days, so the direct Span calls below
            // use the same instants as the list.
            var today = days[0].Start; var todayEnd = days[0].End;
            var tomorrow = days[1].Start; var tomorrowEnd = days[1].End;
            // On the 13th, Span sees it end after the 15th's 00:00, so it shows "From 22:00". On
            // the 14th it starts before the day and ends after it, so it shows "All day".
            var threeDays = new Meeting("Conference", At(10, 13, 22, 0), At(10, 16, 10, 0), "", null, false);
            // With End == Start, Span shows the start time alone.
            var reminder = new Meeting("Reminder", At(10, 13, 8, 0), At(10, 13, 8, 0), "", null, false);

            // Night shift's "next day" holds because its 01:00 end is not after the 15th's first
            // instant, the bound Span uses for the day after.
            return Expect(span(0, "Standup") == "09:30 – 09:45", span(0, "Standup"))
                ?? Expect(CalendarDay.Span(new Meeting("Dinner", At(10, 13, 20, 5), At(10, 13, 21, 0),
                    "", null, false), today, todayEnd, beirut) == "20:05 – 21:00",
                    CalendarDay.Span(new Meeting("Dinner", At(10, 13, 20, 5), At(10, 13, 21, 0), "", null, false), today, todayEnd, beirut))
                ?? Expect(span(0, "Holiday") == "All day", span(0, "Holiday"))
                ?? Expect(span(0, "Night shift") == "23:00 – 01:00 next day", span(0, "Night shift"))
                ?? Expect(span(1, "Night shift") == "Until 01:00", span(1, "Night shift"))
                ?? Expect(span(1, "Late call") == "00:30 – 01:00", span(1, "Late call"))
                ?? Expect(CalendarDay.Span(threeDays, today, todayEnd, beirut) == "From 22:00"
                     && CalendarDay.Span(threeDays, tomorrow, tomorrowEnd, beirut) == "All day",
                    "a three-day trip")
                ?? Expect(CalendarDay.Span(reminder, today, todayEnd, beirut) == "08:00",
                    CalendarDay.Span(reminder, today, todayEnd, beirut));
        });

        Check("calendar window: where — the service of its link, else the first line of " +
            "its place (spaces tidied, 80 characters at most); nothing when neither", () =>
        {
            // It has both a link and a place; the link wins, so the place is never read.
            var zoom = new Meeting("x", now, now, "Room 4", Zoom, false);
            // The blank-padded first line is expected to come back tidied to single spaces, and
            // the second line is dropped.
            var multiline = new Meeting("x", now, now, "  Café   Em   Nazih \n Gemmayzeh", null, false);
            // A 120-character place is cut to 79 characters plus the ellipsis, 80 in all.
            var longName = new Meeting("x", now, now, new string('a', 120), null, false);
            var none = new Meeting("x", now, now, "", null, false);
            return Expect(CalendarDay.Where(zoom) == "Zoom", CalendarDay.Where(zoom))
                ?? Expect(CalendarDay.Where(review) == "Zoom" && CalendarDay.Where(standup) == "Meet",
                    CalendarDay.Where(review) + " " + CalendarDay.Where(standup))
                ?? Expect(CalendarDay.Where(client) == "Office, 4th floor", CalendarDay.Where(client))
                ?? Expect(CalendarDay.Where(multiline) == "Café Em Nazih", CalendarDay.Where(multiline))
                ?? Expect(CalendarDay.Where(longName).Length == 80 && CalendarDay.Where(longName).EndsWith('…'),
                    CalendarDay.Where(longName))
                ?? Expect(CalendarDay.Where(none) == "", CalendarDay.Where(none));
        });

        Check("calendar window: over (dimmed) and under way; the next change — a meeting's " +
            "start or end, else local midnight, never sooner than a second", () =>
        {
            // ToDictionary needs each title to appear only once today. A duplicate would throw,
            // and Check would report that throw.
            var todayRows = CalendarDay.Days(feed, now, beirut)[0].Rows.ToDictionary(r => r.Meeting.Title);
            // It ends 200 ms after now, before midnight, so NextChange picks it, then raises it to
            // one second after now.
            var ending = new Meeting("Ending", now.AddHours(-1), now.AddMilliseconds(200), "", null, false);
            // From 14:00 the candidates are 14:30 (the review's end), 16:00, and 23:00. Late
            // call's 00:30 is not before the coming midnight, so 14:30 wins. With no meetings, the
            // coming midnight is returned.
            return Expect(todayRows["Standup"].Past && !todayRows["Standup"].Ongoing, "the standup is over")
                ?? Expect(todayRows["Design review"].Ongoing && !todayRows["Design review"].Past, "the review is under way")
                ?? Expect(!todayRows["Holiday"].Past && !todayRows["Holiday"].Ongoing, "a whole day: neither over nor under way")
                ?? Expect(!todayRows["Client visit"].Past && !todayRows["Client visit"].Ongoing, "the visit is to come")
                ?? Expect(CalendarDay.NextChange(feed, now, beirut) == At(10, 13, 14, 30),
                    $"next: {CalendarDay.NextChange(feed, now, beirut):o}")
                ?? Expect(CalendarDay.NextChange(Array.Empty<Meeting>(), now, beirut) == At(10, 14, 0, 0),
                    $"nothing: {CalendarDay.NextChange(Array.Empty<Meeting>(), now, beirut):o}")
                ?? Expect(CalendarDay.NextChange(new[] { ending }, now, beirut) == now.AddSeconds(1),
                    "a wake 200 ms away comes a second later");
        });

        Check("calendar feed: read from this morning's midnight after noon, from 12 hours " +
            "back before — this morning's meetings are listed at 18:00", () =>
        {
            // ReadFrom at 18:00 compares midnight 00:00 with 06:00, 12 hours back, and takes
            // midnight. At 05:00 it compares 00:00 with 17:00 the day before and takes 17:00.
            var evening = At(10, 13, 18, 0);
            var dawn = At(10, 13, 5, 0);
            // The feed holds one event at 06:00–06:30 UTC, read from ReadFrom(evening) to two days
            // on. At +03:00 that shows as 09:00 – 09:30.
            var morning = Ics.Read("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:m\r\nSUMMARY:Morning call\r\nDTSTART:20261013T060000Z\r\nDTEND:20261013T063000Z\r\nEND:VEVENT\r\nEND:VCALENDAR",
                CalendarDay.ReadFrom(evening, beirut), evening.AddDays(2));
            var shown = CalendarDay.Days(morning, evening, beirut)[0].Rows.Select(r => $"{r.Meeting.Title} {r.When}").ToList();

            return Expect(CalendarDay.ReadFrom(evening, beirut) == At(10, 13, 0, 0), $"18:00 → {CalendarDay.ReadFrom(evening, beirut):o}")
                ?? Expect(CalendarDay.ReadFrom(dawn, beirut) == At(10, 12, 17, 0), $"05:00 → {CalendarDay.ReadFrom(dawn, beirut):o}")
                ?? Expect(shown.SequenceEqual(new[] { "Morning call 09:00 – 09:30" }), "at 18:00: " + Join(shown));
        });

        Check("calendar feed: no address, reading, not read yet (none running), read, failed " +
            "(WinCalendar's own words) — only a read list may say “Nothing today”; the status " +
            "line says “Reading your calendar…” only while a read runs", () =>
        {
            // Feed tests in order: a missing address beats a running read, a running read beats
            // any status, an empty status is NotRead, and a status starting "Couldn't read" is
            // Failed. Listed shows Read even with no meetings, Reading and Failed only with a kept
            // list, and never NoAddress.
            return Expect(CalendarDay.Feed(false, false, "Read at 14:02 · 3 meeting(s) in the next 2 days") == FeedState.NoAddress, "no address")
                ?? Expect(CalendarDay.Feed(true, true, "Read at 14:02 · 3 meeting(s) in the next 2 days") == FeedState.Reading
                        && CalendarDay.Feed(true, true, "") == FeedState.Reading, "reading")
                ?? Expect(CalendarDay.Feed(true, false, "") == FeedState.NotRead, $"no read yet, none running: {CalendarDay.Feed(true, false, "")}")
                ?? Expect(CalendarDay.Feed(true, false, "Read at 14:02 · 3 meeting(s) in the next 2 days") == FeedState.Read, "read")
                ?? Expect(CalendarDay.Feed(true, false, "Couldn't read it at 14:02: the calendar answered 404 Not Found") == FeedState.Failed, "failed")
                ?? Expect(CalendarDay.Listed(FeedState.Read, 0) && CalendarDay.Listed(FeedState.Reading, 3) && CalendarDay.Listed(FeedState.Failed, 2), "a list to show")
                ?? Expect(!CalendarDay.Listed(FeedState.Reading, 0) && !CalendarDay.Listed(FeedState.NotRead, 0) && !CalendarDay.Listed(FeedState.Failed, 0)
                    && !CalendarDay.Listed(FeedState.NoAddress, 5), "nothing read: no “Nothing today”")
                ?? Expect(CalendarDay.StatusLine(FeedState.Reading, "Read at 14:02 · 3 meeting(s) in the next 2 days") == "Reading your calendar…"
                    && CalendarDay.StatusLine(FeedState.NotRead, "") == "Not read yet"
                    && CalendarDay.StatusLine(FeedState.Read, "Read at 14:02 · 3 meeting(s) in the next 2 days")
                       == "Read at 14:02 · 3 meeting(s) in the next 2 days"
                    && CalendarDay.StatusLine(FeedState.Failed, "Couldn't read it at 14:02: the calendar answered 404 Not Found")
                       == "Couldn't read it at 14:02: the calendar answered 404 Not Found",
                    "the status line");
        });

        return all;
    }

    /// <summary>Nothing when the check holds, else why it failed.</summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>
    /// Joins items with " | " for failure messages, such as the titles found on a day.
    /// </summary>
    internal static string Join<T>(IEnumerable<T> items) => string.Join(" | ", items);
}
