/*
 * Reads iCalendar text and returns the meeting occurrences that overlap a time window. Props
 * unfolds the text and splits each line into a name, parameters and a value. Parse groups those
 * lines into Event records, ignoring properties that sit inside components nested in an event.
 * Read expands each non-cancelled master through Repeat, which uses Rule, PeriodStart and Within,
 * and removes starts named by EXDATE or by an override's RECURRENCE-ID. It then places every
 * override on its own terms. Time resolves zones through Zone and converts wall times with At;
 * date-only values are pinned to local midnight.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Solriria.Core;

/// <summary>Minimal RFC 5545 reader: VEVENT occurrences in a window, expanded through RRULE + EXDATE.</summary>
public static class Ics
{
    /// <summary>All occurrences (masters expanded, overrides placed) whose time interval overlaps from..to.</summary>
    public static List<Meeting> Read(string ics, DateTimeOffset from, DateTimeOffset to)
    {
        var all = Parse(ics);
        // An override is any event carrying RECURRENCE-ID, whether or not a master with its UID is
        // present.
        var overrides = all.Where(e => e.RecurrenceId != null).ToList();
        var result = new List<Meeting>();

        foreach (var master in all.Where(e => e.RecurrenceId == null && e.Start != null))
        {
            if (master.Status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;
            // The end comes from DTEND, else from DTSTART plus DURATION, else one day for all-day
            // events, else zero length. That one length is reused for every repetition.
            var (mStart, allDay, zone) = Time(master.Start!);
            var mEnd = master.End != null ? Time(master.End).T
                     : master.Duration is { } d ? mStart + d
                     : allDay ? mStart.AddDays(1) : mStart;
            var len = mEnd - mStart;
            var mine = overrides.Where(o => o.Uid == master.Uid).ToList();
            // Matching is by instant, since DateTimeOffset equality compares UTC time. An EXDATE
            // written in another zone still removes the occurrence at the same moment.
            var skip = new HashSet<DateTimeOffset>(master.ExDates.SelectMany(Dates));
            foreach (var o in mine) skip.Add(Time(o.RecurrenceId!).T);

            // Expansion begins at from - len so that an occurrence already running when the window
            // opens is still produced. For example, a 9:30 one-hour meeting with from at 10:00 is
            // searched from 9:00 and kept, because it ends at 10:30.
            var starts = master.Rrule.Length > 0
                ? Repeat(mStart, zone, allDay, master.Rrule, from - len, to)
                : [mStart];
            foreach (var s in starts)
            {
                // Both ends are inclusive, so an occurrence ending exactly at from or starting
                // exactly at to is kept.
                if (skip.Contains(s) || s + len < from || s > to) continue;
                result.Add(Make(master, s, s + len, allDay));
            }
        }
        // Overrides are placed even when their master was cancelled or skipped, since the cancel
        // check above applies only to the master.
        foreach (var o in overrides)
        {
            if (o.Status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) || o.Start == null) continue;
            var (oStart, allDay, _) = Time(o.Start);
            // An override without DTEND or DURATION lasts a day when it is all-day, as a master
            // does, and has zero length otherwise.
            var oEnd = o.End != null ? Time(o.End).T
                   : o.Duration is { } d ? oStart + d
                   : allDay ? oStart.AddDays(1) : oStart;
            if (oEnd < from || oStart > to) continue;
            result.Add(Make(o, oStart, oEnd, allDay));
        }
        // OrderBy is stable, so occurrences with equal starts keep the order in which they were
        // added: masters first, then overrides.
        return result.OrderBy(m => m.Start).ToList();
    }

    /// <summary>
    /// An empty SUMMARY becomes "(no title)". The join link is picked by MeetingRules.JoinLink from
    /// the location, URL and description.
    /// </summary>
    private static Meeting Make(Event e, DateTimeOffset start, DateTimeOffset end, bool allDay) =>
        new(e.Title.Length > 0 ? e.Title : "(no title)", start, end, e.Location,
            MeetingRules.JoinLink(e.Location, e.Url, e.Description), allDay);

    // ---------- parsing ----------

    // A property line: NAME;PARAM=VALUE:value.
    private sealed class Prop
    {
        public string Name = "";
        public string Value = "";
        /// <summary>
        /// Parameter names match case-insensitively, so "tzid" and "TZID" are the same key.
        /// </summary>
        public Dictionary<string, string> Params = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Event
    {
        /// <summary>
        /// Empty-string defaults let callers such as the STATUS check call Equals without a null
        /// test.
        /// </summary>
        public string Uid = "", Title = "", Location = "", Description = "", Url = "", Status = "", Rrule = "";
        /// <summary>
        /// The whole Prop is kept so that Time can later read its TZID and VALUE parameters.
        /// </summary>
        public Prop? Start, End, RecurrenceId;
        public TimeSpan? Duration;
        public List<Prop> ExDates = [];
    }

    private static List<Event> Parse(string ics)
    {
        var events = new List<Event>();
        Event? cur = null;
        // depth counts only components opened after the current event began, so BEGIN:VCALENDAR
        // outside an event never raises it.
        var depth = 0;                                  // nesting of components (VALARM etc.) inside the current event
        foreach (var p in Props(ics))
        {
            if (p.Name == "BEGIN")
            {
                // A new BEGIN:VEVENT drops any event that was never closed and resets depth.
                if (p.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) { cur = new Event(); depth = 0; }
                else if (cur != null) depth++;
                continue;
            }
            if (p.Name == "END")
            {
                if (p.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) { if (cur != null) events.Add(cur); cur = null; }
                else if (cur != null && depth > 0) depth--;
                continue;
            }
            // This skips properties outside any event and those of nested components, so an
            // alarm's DESCRIPTION cannot overwrite the event's own.
            if (cur == null || depth > 0) continue;
            // A repeated property overwrites the earlier one, except EXDATE, which accumulates.
            switch (p.Name)
            {
                case "UID": cur.Uid = p.Value; break;
                case "SUMMARY": cur.Title = Unescape(p.Value); break;
                case "LOCATION": cur.Location = Unescape(p.Value); break;
                case "DESCRIPTION": cur.Description = Unescape(p.Value); break;
                case "URL": cur.Url = p.Value; break;
                case "STATUS": cur.Status = p.Value; break;
                case "RRULE": cur.Rrule = p.Value; break;
                case "DTSTART": cur.Start = p; break;
                case "DTEND": cur.End = p; break;
                // A DURATION that does not parse sets the field to null, so the end falls back to
                // the all-day or zero-length rule.
                case "DURATION": cur.Duration = Duration(p.Value); break;
                case "RECURRENCE-ID": cur.RecurrenceId = p; break;
                case "EXDATE": cur.ExDates.Add(p); break;
            }
        }
        return events;
    }

    // "NAME;P=V:value", unfolded first. Parameter values may be quoted and contain ':' or ';'.
    private static IEnumerable<Prop> Props(string ics)
    {
        var lines = new List<string>();
        // CRLF and lone CR are both turned into LF before splitting.
        foreach (var raw in ics.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A line beginning with a space or tab continues the previous line, minus that first
            // character. A continuation that has no earlier line is kept as a line of its own.
            if (raw.Length > 0 && raw[0] is ' ' or '\t' && lines.Count > 0) lines[^1] += raw[1..];
            else lines.Add(raw);
        }
        foreach (var line in lines)
        {
            if (line.Length == 0) continue;
            var colon = -1; var quoted = false;
            // The value starts after the first colon outside double quotes. In
            // DTSTART;TZID="A:B":20240101T090000 the split falls at the colon after the closing
            // quote.
            for (var i = 0; i < line.Length; i++)
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ':' && !quoted) { colon = i; break; }
            // A line with no unquoted colon is not a property and is dropped.
            if (colon < 0) continue;
            var parts = SplitOutsideQuotes(line[..colon], ';');
            var prop = new Prop { Value = line[(colon + 1)..] };
            prop.Name = parts[0].ToUpperInvariant();
            foreach (var kv in parts.Skip(1))
            {
                var eq = kv.IndexOf('=');
                // Pieces with no '=' or an empty name are dropped. Quotes are stripped from both
                // ends of the value, and a repeated parameter keeps its last value.
                if (eq > 0) prop.Params[kv[..eq]] = kv[(eq + 1)..].Trim('"');
            }
            yield return prop;
        }
    }

    /// <summary>
    /// Quote characters stay in the pieces, and empty pieces are kept. The result always has at
    /// least one element, so parts[0] is safe.
    /// </summary>
    private static List<string> SplitOutsideQuotes(string s, char sep)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        foreach (var ch in s)
        {
            if (ch == '"') quoted = !quoted;
            if (ch == sep && !quoted) { result.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        result.Add(cur.ToString());
        return result;
    }

    /// <summary>
    /// Only \\, \;, \, and \n or \N are unescaped; any other backslash is left as written. For
    /// example, "a\,b\nc" becomes "a,b", a newline, then "c".
    /// </summary>
    private static string Unescape(string v) =>
        Regex.Replace(v, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    /// <summary>
    /// The array order follows DayOfWeek numbering, Sunday = 0, so Days[(int)d.DayOfWeek] gives the
    /// iCalendar code for a date.
    /// </summary>
    private static readonly string[] Days = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    private static TimeSpan? Duration(string v)
    {
        var m = Regex.Match(v, @"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
        if (!m.Success) return null;
        int Number(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        // Weeks fold into days. For example, "P1W2DT3H" gives 9 days and 3 hours, and "-PT15M"
        // gives minus 15 minutes.
        var t = new TimeSpan(Number(2) * 7 + Number(3), Number(4), Number(5), Number(6));
        return m.Groups[1].Value == "-" ? -t : t;
    }

    // ---------- times ----------

    // Zone resolution: a TZID that is not a system id is matched by the place name in its display form,
    // otherwise the local zone is used. DST-missing wall times are pushed forward an hour.
    private static (DateTimeOffset T, bool AllDay, TimeZoneInfo Zone) Time(Prop p)
    {
        var v = p.Value.Trim();
        var zone = Zone(p.Params.TryGetValue("TZID", out var tz) ? tz : null);
        // A bare date, or VALUE=DATE, becomes local midnight and is flagged all-day; any TZID is
        // ignored for it. ParseExact throws on malformed text, and Dates and Rule catch that.
        if (v.Length == 8 || p.Params.TryGetValue("VALUE", out var vt) && vt.Equals("DATE", StringComparison.OrdinalIgnoreCase))
            return (At(DateTime.ParseExact(v[..8], "yyyyMMdd", CultureInfo.InvariantCulture), TimeZoneInfo.Local),
                    true, TimeZoneInfo.Local);
        var utc = v.EndsWith('Z');
        var wall = DateTime.ParseExact(v.TrimEnd('Z')[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        // For UTC times the returned zone is still the TZID zone when one was given, else UTC.
        // Repeat steps in that zone's wall clock.
        if (utc) return (new DateTimeOffset(DateTime.SpecifyKind(wall, DateTimeKind.Utc)), false, zone ?? TimeZoneInfo.Utc);
        var z = zone ?? TimeZoneInfo.Local;
        return (At(wall, z), false, z);
    }

    private static IEnumerable<DateTimeOffset> Dates(Prop p)
    {
        foreach (var piece in p.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each comma-separated EXDATE piece shares the parameters of the whole property. A
            // piece that fails to parse is skipped rather than failing the event.
            var one = new Prop { Name = p.Name, Value = piece, Params = p.Params };
            DateTimeOffset t;
            try { t = Time(one).T; } catch { continue; }
            yield return t;
        }
    }

    private static DateTimeOffset At(DateTime wall, TimeZoneInfo zone)
    {
        var w = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        // A wall time that falls in a spring-forward gap is moved one hour later. For example,
        // 02:30 on a day jumping from 02:00 to 03:00 becomes 03:30. For an ambiguous fall-back
        // time, GetUtcOffset gives the standard offset.
        if (zone.IsInvalidTime(w)) w = w.AddHours(1);
        return new DateTimeOffset(w, zone.GetUtcOffset(w));
    }

    // Returns null when no id was given or no zone matches it.
    private static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // An exact system id wins. Otherwise the text after the first ')' up to the first comma is
        // tried, and the first zone in system order whose display name or underscored id contains
        // it is returned.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        var display = Regex.Match(id, @"\)\s*([^,]+)").Groups[1].Value.Trim();   // Windows ids: "(UTC+03:00) Moscow, ..."
        if (display.Length > 0)
            foreach (var z in TimeZoneInfo.GetSystemTimeZones())
                if (z.DisplayName.Contains(display, StringComparison.OrdinalIgnoreCase)
                    || z.Id.Contains(display.Replace(' ', '_'), StringComparison.OrdinalIgnoreCase)) return z;
        return null;
    }

    // ---------- RRULE ----------

    private sealed class Recurrence
    {
        public string freq = "";
        public string[] byDay = [];
        public int[] byMonthDay = [];
        /// <summary>
        /// The time is converted into the recurrence zone, so BYDAY and month days follow that
        /// zone's calendar rather than UTC.
        /// </summary>
        public DateTime wall;       // DTSTART in its own zone, as a wall-clock day+time
        public int interval;
    }

    private static Recurrence Rule(DateTimeOffset first, TimeZoneInfo zone, string rule,
                                   out int? count, out DateTimeOffset? until)
    {
        var r = rule.Split(';').Select(x => x.Split('=')).Where(x => x.Length == 2)
            .ToDictionary(x => x[0].ToUpperInvariant(), x => x[1], StringComparer.OrdinalIgnoreCase);
        var freq = r.GetValueOrDefault("FREQ", "").ToUpperInvariant();
        // A missing, unparsable or non-positive INTERVAL becomes 1.
        var interval = int.TryParse(r.GetValueOrDefault("INTERVAL"), out var iv) && iv > 0 ? iv : 1;
        count = int.TryParse(r.GetValueOrDefault("COUNT"), out var c) ? c : null;
        until = null;
        if (r.TryGetValue("UNTIL", out var u))
            try
            {
                // UNTIL is read with no parameters, so a value without Z is taken as local time.
                // An UNTIL that does not parse is ignored.
                until = Time(new Prop { Value = u }).T;
                // A date-only UNTIL is stretched to the last tick of that local day, making the
                // day itself inclusive.
                if (u.Length == 8) until = until.Value.AddDays(1).AddTicks(-1);
            }
            catch { }
        var w = TimeZoneInfo.ConvertTime(first, zone);
        return new Recurrence
        {
            freq = freq,
            interval = interval,
            byDay = r.GetValueOrDefault("BYDAY", "").Split(',', StringSplitOptions.RemoveEmptyEntries),
            byMonthDay = r.GetValueOrDefault("BYMONTHDAY", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out var n) ? n : 0).Where(n => n != 0).ToArray(),
            wall = w.DateTime,
        };
    }

    // A "period": the set of candidate starts for one interval. +n always means one interval ahead.
    private static DateTime PeriodStart(Recurrence r, int n) => r.freq switch
    {
        "DAILY" => r.wall.Date.AddDays(n * r.interval),
        "WEEKLY" => r.wall.Date.AddDays(7 * n * r.interval),
        "MONTHLY" => new DateTime(r.wall.Year, r.wall.Month, 1).AddMonths(n * r.interval),
        "YEARLY" => new DateTime(r.wall.Year + n * r.interval, 1, 1),
        _ => DateTime.MaxValue,
    };

    // Candidates within one period, in ascending order, as unspecified-kind wall times.
    private static IEnumerable<DateTime> Within(Recurrence r, DateTime periodStart)
    {
        switch (r.freq)
        {
            case "DAILY":
                yield return periodStart; break;
            case "WEEKLY":
            {
                if (r.byDay.Length == 0) { yield return periodStart; break; }
                // (DayOfWeek + 6) % 7 is the number of days since Monday. For example, Wednesday
                // (3) gives 2, so the week is scanned from the Monday two days earlier.
                var monday = periodStart.AddDays(-(((int)periodStart.DayOfWeek + 6) % 7));
                foreach (var d in Enumerable.Range(0, 7).Select(i => monday.AddDays(i)))
                    if (r.byDay.Any(b => b.EndsWith(Days[(int)d.DayOfWeek], StringComparison.OrdinalIgnoreCase)))
                        yield return d;
                break;
            }
            case "MONTHLY":
            {
                var monthStart = new DateTime(periodStart.Year, periodStart.Month, 1);
                var daysInMonth = DateTime.DaysInMonth(monthStart.Year, monthStart.Month);
                if (r.byMonthDay.Length > 0)
                    foreach (var d in r.byMonthDay.Select(n => n > 0 ? n : daysInMonth + n + 1).Where(n => n >= 1 && n <= daysInMonth).OrderBy(n => n))
                        yield return monthStart.AddDays(d - 1);
                else if (r.byDay.Length > 0)
                {
                    var dates = new List<DateTime>();
                    foreach (var id in r.byDay)
                    {
                        var m = Regex.Match(id, @"^([+-]?\d+)?([A-Z]{2})$", RegexOptions.IgnoreCase);
                        if (!m.Success) continue;
                        var dow = Array.IndexOf(Days, m.Groups[2].Value.ToUpperInvariant());
                        var all = Enumerable.Range(0, daysInMonth).Select(i => monthStart.AddDays(i))
                            .Where(d => (int)d.DayOfWeek == dow).ToList();
                        if (!m.Groups[1].Success) dates.AddRange(all);
                        else { var k = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); var ix = k > 0 ? k - 1 : all.Count + k;
                               if (ix >= 0 && ix < all.Count) dates.Add(all[ix]); }
                    }
                    foreach (var d in dates.Distinct().OrderBy(x => x)) yield return d;
                }
                else if (r.wall.Day <= daysInMonth) yield return monthStart.AddDays(r.wall.Day - 1);
                break;
            }
            default:                                    // YEARLY
                // YEARLY ignores BYDAY and BYMONTHDAY and repeats DTSTART's month and day. Feb 29
                // is skipped in non-leap years.
                if (r.wall.Month == 2 && r.wall.Day == 29 && !DateTime.IsLeapYear(periodStart.Year)) yield break;
                yield return new DateTime(periodStart.Year, r.wall.Month, r.wall.Day);
                break;
        }
    }

    // Each candidate keeps DTSTART's time of day. An unknown FREQ yields only the first start.
    private static IEnumerable<DateTimeOffset> Repeat(DateTimeOffset first, TimeZoneInfo zone, bool allDay,
                                                      string rule, DateTimeOffset from, DateTimeOffset to)
    {
        var r = Rule(first, zone, rule, out var count, out var until);
        var time = r.wall.TimeOfDay;
        var seen = 0;
        var emitted = 0;
        // An unknown FREQ yields DTSTART whatever the window, and Read applies the window filter.
        if (r.freq is not ("DAILY" or "WEEKLY" or "MONTHLY" or "YEARLY")) { yield return first; yield break; }

        int startPeriod;
        // Without COUNT, expansion starts one period before the window's period, never below 0.
        // For example, DAILY with interval 2, DTSTART Jan 1 and from Jan 11 gives 10 / 2 - 1 = 4,
        // so expansion starts on Jan 9.
        if (count == null)
        {
            var fromWall = TimeZoneInfo.ConvertTime(from, zone).DateTime;
            var days = (fromWall.Date - r.wall.Date).TotalDays;
            var months = (fromWall.Year - r.wall.Year) * 12 + fromWall.Month - r.wall.Month;
            startPeriod = Math.Max(0, r.freq switch
            {
                "DAILY" => (int)(days / r.interval) - 1,
                "WEEKLY" => (int)(days / (7.0 * r.interval)) - 1,
                "MONTHLY" => months / r.interval - 1,
                _ => (fromWall.Year - r.wall.Year) / r.interval - 1,
            });
        }
        else startPeriod = 0;

        for (var n = startPeriod; emitted < 5000; n++)
        {
            var periodStart = PeriodStart(r, n);
            if (periodStart == DateTime.MaxValue) yield break;
            foreach (var c in Within(r, periodStart))
            {
                // The 5000 cap counts every candidate examined, including those skipped before
                // DTSTART or before the window, and it bounds rules with no UNTIL or COUNT.
                if (++emitted >= 5000) yield break;
                var wall = c.Date + time;
                // Candidates earlier than DTSTART, such as BYDAY days earlier in the first week,
                // are skipped and do not count toward COUNT.
                if (wall < r.wall) continue;
                var occ = allDay ? At(c.Date, TimeZoneInfo.Local) : At(wall, zone);
                if (until.HasValue && occ > until.Value) yield break;
                if (count != null && seen >= count.Value) yield break;
                // seen grows before the window test, so occurrences before from still use up
                // COUNT. Because candidates ascend, the first one past to ends the expansion.
                seen++;
                if (occ > to) yield break;
                if (occ >= from) yield return occ;
            }
        }
    }
}
