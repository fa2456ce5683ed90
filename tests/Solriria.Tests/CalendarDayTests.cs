/*
 * Feeds CalendarDay.Days four meetings in shuffled order, with noon on the 13th in UTC as now, and
 * checks they fall into a Today and a Tomorrow group.
 */
using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

public class CalendarDayTests
{
    [Fact]
    public void TodayAndTomorrowListTheirMeetingsInOrderWithTheirSpans()
    {
        // Builds an instant at offset zero on a given day of one fixed month, so every meeting and
        // now share a calendar.
        DateTimeOffset At(int day, int h, int min = 0) => new(2026, 10, day, h, min, 0, TimeSpan.Zero);
        Meeting[] read =
        [
            new("Review", At(13, 15), At(13, 16), "Room 4", null, false),
            new("Notary", At(14, 10), At(14, 11, 30), "", null, false),
            new("Standup", At(13, 9, 30), At(13, 9, 45), "", null, false),
            new("Holiday", At(13, 0), At(14, 0), "", null, true),
        ];

        var days = CalendarDay.Days(read, At(13, 12), TimeZoneInfo.Utc);

        Assert.Equal(["Today", "Tomorrow"], days.Select(d => d.Name));
        // The all-day Holiday comes first and reads All day, then timed rows go by start, so
        // Standup at 09:30 precedes Review at 15:00 though it was read later.
        Assert.Equal(["Holiday All day", "Standup 09:30 – 09:45", "Review 15:00 – 16:00"],
            days[0].Rows.Select(r => $"{r.Meeting.Title} {r.When}"));
        Assert.Equal(["Notary 10:00 – 11:30"], days[1].Rows.Select(r => $"{r.Meeting.Title} {r.When}"));
    }
}
