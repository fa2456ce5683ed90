/*
 * Runs a fixed set of checks against the last-24-hours log rules and returns one result per check.
 * Each check is a lambda handed to the local Test function, which records the check's name with a
 * null reason on success, or a failure text otherwise. Inside a check, Expect calls are chained
 * with ?? so the first failing expectation supplies the reason and the rest are not evaluated.
 * Every check measures against one fixed moment, 14:30 in a UTC+3 zone, and a UTC+5:30 zone serves
 * for comparison, so clock texts and hour groups come out the same on any machine.
 */
using System.Text;

namespace Solriria.Core;

public static class LastDaySelfTest
{
    /// <summary>
    /// Runs the checks eagerly and in order, then returns the whole list, so a caller sees every
    /// result even if some checks fail.
    /// </summary>
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();
        // Turns any exception from a check into a failure text naming the exception type, so one
        // throwing check does not stop the checks after it.
        void Test(string name, Func<string?> body)
        {
            string? why;
            try { why = body(); }
            catch (Exception ex) { why = $"threw {ex.GetType().Name}: {ex.Message}"; }
            all.Add(new SelfTest.Check(name, why));
        }

        // The shared "now". Every row, prune and group below is measured against it.
        var now = new DateTimeOffset(2026, 10, 13, 14, 30, 0, TimeSpan.FromHours(3));
        // Custom zones with a fixed offset and no daylight rules, so hour boundaries never shift
        // with the host machine's settings.
        var zone = TimeZoneInfo.CreateCustomTimeZone("Solriria+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
        var india = TimeZoneInfo.CreateCustomTimeZone("Solriria+5:30", new TimeSpan(5, 30, 0), "UTC+5:30", "UTC+5:30");

        Test("last 24 h: kept a day and 500 rows — the oldest go, a row from the future too; oldest first", () =>
        {
            // 600 rows two minutes apart, newest first: all within a day, but the
            // bound is 500 of them.
            var many = Enumerable.Range(0, 600)
                .Select(i => Of(now.AddMinutes(-2 * i), $"r{i}")).ToList();
            // Row r0 is at now and r499 is 998 minutes back, well inside a day. So the 500-row
            // bound, not the age, decides what is kept.
            var pruned = LastDayRules.Prune(many, now);
            if (pruned.Count != 500) return $"600 rows → {pruned.Count}";
            // The expected order is oldest first: r499 leads and r0, the newest, closes.
            if (pruned[0].Title != "r499" || pruned[^1].Title != "r0")
                return $"kept {pruned[0].Title} … {pruned[^1].Title}, not the newest 500 oldest first";
            // Probes the edges. A row exactly MaxAge old is kept and one a second older is not. A
            // row 4 min ahead is kept and one 6 min ahead is not.
            var odd = LastDayRules.Prune(new[]
            {
                Of(now - LastDayRules.MaxAge, "day"),
                Of(now - LastDayRules.MaxAge - TimeSpan.FromSeconds(1), "older"),
                Of(now.AddMinutes(4), "soon"),
                Of(now.AddMinutes(6), "future"),
                Of(now.AddMinutes(-1), "now"),
            }, now);
            // The expected "day now soon" also confirms oldest-first order after pruning.
            return Expect(Titles(odd) == "day now soon", $"24 h and the future: {Titles(odd)}");
        });

        Test("last 24 h: a song once — skipped within 20 s it is replaced, told again it is not twice (30 min), again after another song; calls never merged; the words one clean line", () =>
        {
            var t0 = now.AddHours(-1);
            // Builds a song row placed a given number of minutes after t0, one hour before now, so
            // no song is ever pruned for age.
            LastDayRow Song(string t, string a, double min) => LastDayRules.Song(t, a, "Spotify").At(t0.AddMinutes(min));

            var rows = new List<LastDayRow>();
            var added = LastDayRules.Adding(rows, Song("A", "Asmahan", 0), now);
            // B follows A by 0.1 min (6 s), so A is expected to be replaced and only B remains.
            added = LastDayRules.Adding(added, Song("B", "Fairuz", 0.1), now);
            var skipped = Titles(added);
            // The same song told again 3 minutes later is expected to add nothing.
            added = LastDayRules.Adding(added, Song("B", "Fairuz", 3.0), now);     // 3 min later
            added = LastDayRules.Adding(added, Song("C", "Ziad", 4.0), now);
            // B at 8 min follows C, so it counts as a new play. B at 40 min is 32 minutes after
            // the previous B, past the 30-minute window, so it is added too. The expected result
            // is "B C B B".
            added = LastDayRules.Adding(added, Song("B", "Fairuz", 8.0), now);
            added = LastDayRules.Adding(added, Song("B", "Fairuz", 40.0), now);    // half an hour later
            var played = Titles(added);

            // A song told first without an artist, then with one: a single row.
            var lonely = LastDayRules.Adding(new List<LastDayRow>(), Song("Slow", "", 0), now);
            // The same title 0.6 s later, now with an artist, is expected to fill in the first row
            // rather than add a second.
            lonely = LastDayRules.Adding(lonely, Song("Slow", "Maya", 0.01), now);

            // Two calls started at the same second: both rows told.
            var calls = new List<LastDayRow>();
            calls = LastDayRules.Adding(calls, LastDayRules.CallStarted("Zoom").At(now), now);
            // Identical call-start rows at the same instant must both stay, unlike songs.
            calls = LastDayRules.Adding(calls, LastDayRules.CallStarted("Zoom").At(now), now);

            // A title of only whitespace is expected to produce no row at all.
            var nothing = LastDayRules.Adding(new List<LastDayRow>(), Song(" \n ", "x", 0), now);
            // Cleaning is expected to fold the newline and tab into single spaces, trim the ends,
            // and drop the control character.
            var cleanedRow = LastDayRules.Adding(new List<LastDayRow>(),
                new LastDayRow(now, LastDayKind.CallStarted, "Line one\nline\ttwo  ", "\u0007 x "), now)[0];
            // 400 letters are expected to be cut to 160 characters, the last of which is an
            // ellipsis.
            var cleaned = LastDayRules.Clean(new string('é', 400));

            // Each Expect returns null on success, so ?? moves to the next one only while
            // everything has passed.
            return Expect(skipped == "B", "A was skipped within 6 s: " + skipped)
                ?? Expect(played == "B C B B", "songs: " + played)
                ?? Expect(lonely.Count == 1 && lonely[0].Line == "Maya",
                    "the artist after the title: " + string.Join(", ", lonely.Select(x => x.Title + "/" + x.Line)))
                ?? Expect(calls.Count == 2, $"two calls at the same second → {calls.Count} row(s)")
                ?? Expect(nothing.Count == 0, "a song with no title was kept")
                ?? Expect(cleanedRow.Title == "Line one line two" && cleanedRow.Line == "x",
                    $"cleaned: \"{cleanedRow.Title}\" / \"{cleanedRow.Line}\"")
                ?? Expect(cleaned.Length == 160 && cleaned.EndsWith('…'), $"400 letters → {cleaned.Length}");
        });

        Test("last 24 h: what each row says — a call and how long, the timer as set, the meeting joined, the files shelved, what End came to, a song, the network", () =>
        {
            // Three paths, one of them a folder ending in a separator. The expected title counts
            // all three, and the line lists two file names then "+1".
            var onDesktop = LastDayRules.Shelved(new[]
            {
                @"C:\Users\c\Desktop\Brief.pdf", "/home/c/Moodboard.png", @"C:\Users\c\Projects\",
            });
            var onePath = LastDayRules.Shelved(new[] { @"C:\Users\c\Desktop\Brief.pdf" });
            // A drop 3 min 5 s before now, expected to read as "Down 3 min".
            var droppedAt = now.AddMinutes(-3).AddSeconds(-5);
            // Worked cases: 0.4 s reads as "1 s", 65 min as "1 h 05", and 42.2 min as "42 min". A
            // timer with no duration has an empty line. A drop two hours before 14:30 reads as
            // "Down since 12:30" in the zone's clock.
            return Expect(LastDayRules.Span(TimeSpan.FromSeconds(0.4)) == "1 s" && LastDayRules.Span(TimeSpan.FromSeconds(45)) == "45 s", "seconds")
                ?? Expect(LastDayRules.Span(TimeSpan.FromMinutes(42)) == "42 min" && LastDayRules.Span(TimeSpan.FromMinutes(65)) == "1 h 05",
                    "minutes: " + LastDayRules.Span(TimeSpan.FromMinutes(65)))
                ?? Expect(LastDayRules.CallStarted("Zoom") == new LastDayText(LastDayKind.CallStarted, "Call started", "Zoom"), "call started")
                ?? Expect(LastDayRules.CallEnded("Microsoft Teams", TimeSpan.FromMinutes(42.2))
                        == new LastDayText(LastDayKind.CallEnded, "Call ended", "Microsoft Teams · 42 min"),
                    "call ended: " + LastDayRules.CallEnded("Microsoft Teams", TimeSpan.FromMinutes(42.2)).Line)
                ?? Expect(LastDayRules.TimerRang(TimeSpan.FromMinutes(25)).Line == "25 min timer"
                        && LastDayRules.TimerRang(TimeSpan.FromMinutes(60)).Line == "1 h timer"
                        && LastDayRules.TimerRang(TimeSpan.FromMinutes(90)).Line == "1 h 30 timer"
                        && LastDayRules.TimerRang(null).Line == "" && LastDayRules.TimerRang(null).Title == "Time's up",
                    "timer: " + LastDayRules.TimerRang(TimeSpan.FromMinutes(90)).Line)
                ?? Expect(LastDayRules.MeetingJoined("Design review", "Zoom") == new LastDayText(LastDayKind.MeetingJoined, "Design review", "Joined · Zoom")
                      && LastDayRules.MeetingJoined(null, "the call") == new LastDayText(LastDayKind.MeetingJoined, "A meeting", "Joined"), "meeting")
                ?? Expect(onDesktop == new LastDayText(LastDayKind.FilesShelved, "3 files shelved", "Brief.pdf, Moodboard.png +1")
                      && onePath.Title == "File shelved" && onePath.Line == "Brief.pdf",
                    "shelf: " + onDesktop.Title + " / " + onDesktop.Line)
                ?? Expect(LastDayRules.End(HangUpOutcome.Pressed, "Zoom") == new LastDayText(LastDayKind.EndOutcome, "Hung up from the island", "Zoom")
                      && LastDayRules.End(HangUpOutcome.NotFound, "WhatsApp").Title == "No hang-up button found in WhatsApp"
                      && LastDayRules.End(HangUpOutcome.Asks, "Teams").Line == "Solriria never ends a meeting for everyone", "End")
                ?? Expect(LastDayRules.Song("Slow Light", "Maya Rahme", "Spotify") == new LastDayText(LastDayKind.Song, "Slow Light", "Maya Rahme")
                      && LastDayRules.Song("Radio", "", "Firefox").Line == "Firefox", "song")
                ?? Expect(LastDayRules.NetworkBack(droppedAt, now, zone).Line == "Down 3 min"
                      && LastDayRules.NetworkBack(now.AddHours(-2), now, zone).Line == "Down since 12:30"
                      && LastDayRules.NetworkBack(null, now, zone).Line == ""
                      && LastDayRules.NetworkDropped(TimeSpan.FromSeconds(19)).Line == "Back after 19 s",
                    "network: " + LastDayRules.NetworkBack(now.AddHours(-2), now, zone).Line);
        });

        // Checks that rows are grouped by local hour, newest group first and newest row first
        // within a group.
        Test("last 24 h: newest first, one group per hour of the PC's clock — Today · 14:00, then … Yesterday · 23:00; a row's time HH:mm; another zone, other hours", () =>
        {
            // 14:30 now; rows from the earlier hours, today and the day before.
            DateTimeOffset Stamp(int h, int m, int dayBack) =>
                new DateTimeOffset(2026, 10, 13 - dayBack, h, m, 0, TimeSpan.FromHours(3));

            // "too old" is 24.5 hours before now and must fall out. The rest span today's 14:00
            // hour back to yesterday's 15:00 hour.
            var rows = new[]
            {
                Of(Stamp(14, 2, 0), "b"),
                Of(Stamp(14, 25, 0), "a"),
                Of(Stamp(13, 59, 0), "c"),
                Of(Stamp(0, 10, 0), "d"),
                Of(Stamp(23, 50, 1), "e"),
                Of(Stamp(15, 0, 1), "f"),
                Of(Stamp(14, 0, 1), "too old"),
            };
            // Groups are expected in this order: 14:00 (a at 14:25, then b at 14:02), then 13:00,
            // 00:00, yesterday 23:00, and yesterday 15:00.
            var groups = LastDayRules.Groups(rows, now, zone);
            var shown = string.Join(" | ", groups.Select(x => $"{x.Header}: {Titles(x.Rows)}"));
            // The same moments read in another clock give other hours.
            var other = LastDayRules.Groups(rows, now, india);
            // In UTC+5:30 the same rows shift by 2 h 30. a, b and c land in 16:00. Yesterday's
            // 23:50 becomes today's 02:20 and joins d in 02:00. Yesterday's 15:00 becomes 17:30.
            return Expect(shown == "Today · 14:00: a b | Today · 13:00: c | Today · 00:00: d | Yesterday · 23:00: e | Yesterday · 15:00: f",
                    shown)
                ?? Expect(LastDayRules.Clock(Stamp(14, 2, 0), zone) == "14:02" && LastDayRules.Clock(Stamp(14, 2, 0), india) == "16:32", "clock")
                ?? (string.Join(" | ", other.Select(x => $"{x.Header}: {Titles(x.Rows)}"))
                    == "Today · 16:00: a b c | Today · 02:00: d e | Yesterday · 17:00: f"
                    ? null
                    : "UTC+5:30: " + string.Join(" | ", other.Select(x => $"{x.Header}: {Titles(x.Rows)}")))
                ?? Expect(LastDayRules.Groups(System.Array.Empty<LastDayRow>(), now, zone).Count == 0, "no rows, no group");
        });

        // Checks which mix of interfaces counts as online.
        Test("last 24 h: the network counts as up only through an interface up, with a gateway, not the loopback or a tunnel — a virtual switch alone is down, a bridged one up", () =>
        {
            // Across these cases, online is expected only when some entry has its first flag true,
            // its second false and its third true.
            var wifi = new NetFacts(true, false, true);              // connected
            var down = new NetFacts(false, false, true);             // Wi-Fi down
            var hyperV = new NetFacts(true, false, false);           // virtual switch, no gateway
            var tunnel = new NetFacts(true, true, true);             // loopback or tunnel
            // The second case has one entry missing each condition, and it must read as offline.
            // An empty list is offline too.
            return Expect(LastDayRules.Online(new[] { wifi, hyperV, tunnel }), "Wi-Fi with a gateway")
                ?? Expect(!LastDayRules.Online(new[] { down, hyperV, tunnel }), "Wi-Fi down, a virtual switch and the loopback: online")
                ?? Expect(!LastDayRules.Online(System.Array.Empty<NetFacts>()), "no interface: online")
                ?? Expect(LastDayRules.Online(new[] { down, new NetFacts(true, false, true) }),
                    "an external (bridged) switch carries the gateway: offline");
        });

        Test("last 24 h: the network settled — a drop that stays is one row, its return another (how long); a flapping minute, one row; an address renewed, nothing; a window slept through, nothing claimed", () =>
        {
            // Each NetFlap below is separate state. Start seeds the initial up/down, Seen records
            // changes, and Settled yields at most one row once Due has passed.
            var t0 = now;
            var flap = new NetFlap();

            // A drop that stays: down 5 s on.
            flap.Start(true, t0);
            // The drop at 5 s sets Due to 15 s. The expectations below thus imply a 10-second
            // Settle.
            flap.Seen(false, t0.AddSeconds(5));
            // At 8 s the drop has held only 3 s, so no row is expected yet.
            var notYet = flap.Settled(t0.AddSeconds(8), zone);      // 3 s on: not settled yet
            var due = flap.Due;
            // At 15 s the drop is settled. The row is expected to be stamped at the drop itself,
            // t0 + 5 s.
            var dropped = flap.Settled(t0.AddSeconds(15), zone);

            // Back up three minutes later: its return, with how long it was down.
            flap.Seen(true, t0.AddMinutes(3));
            // Down from 5 s to 3 min is 2 min 55 s, expected to read as "Down 3 min", with the row
            // stamped when the line came back.
            var back = flap.Settled(t0.AddMinutes(3).Add(NetFlap.Settle), zone);

            // A flapping minute, up and down every few seconds: nothing is told until the
            // line holds for a while after the last change — a single row, its length counted
            // from the first going down.
            var flapping = new NetFlap();
            flapping.Start(true, t0);
            // Six changes between 1 s and 20 s. Each change pushes Due, so the final Due is 20 s
            // plus Settle.
            foreach (var (sec, up) in new[] { (1, false), (4, true), (8, false), (12, true), (16, false), (20, true) })
                flapping.Seen(up, t0.AddSeconds(sec));
            var flappingDue = flapping.Due;                                  // the last change and the settle
            // At 30 s one "Network dropped" row is expected, stamped at 20 s. It reads 19 s, from
            // the first drop at 1 s to the last return at 20 s.
            var flappingRow = flapping.Settled(t0.AddSeconds(30), zone);
            // A second Settled call must not repeat a row already given.
            var flappingAgain = flapping.Settled(t0.AddSeconds(31), zone);  // already told
            // An address renewed: the line stays up, told of as nothing.
            var renewed = new NetFlap();
            renewed.Start(true, t0);
            // Reports of up while already up are expected to settle into no row.
            renewed.Seen(true, t0.AddSeconds(1));
            renewed.Seen(true, t0.AddSeconds(2));
            var renewedRow = renewed.Settled(t0.AddSeconds(12), zone);

            // Down, then up again eight hours later: nothing is claimed, and the line
            // counts as stable.
            var slept = new NetFlap();
            slept.Start(true, t0);
            slept.Seen(false, t0.AddSeconds(1));
            // An eight-hour gap between down and up is expected to claim nothing, yet leave Stable
            // true.
            slept.Seen(true, t0.AddHours(8));
            var claimed = slept.Settled(t0.AddHours(8).Add(NetFlap.Settle), zone);

            // A settle that comes two hours after the drop claims nothing; the return
            // after it is told, without a length.
            var lateSleep = new NetFlap();
            lateSleep.Start(true, t0);
            lateSleep.Seen(false, t0.AddSeconds(1));
            // Settling two hours after the drop claims nothing.
            var lateClaim = lateSleep.Settled(t0.AddHours(2), zone);
            lateSleep.Seen(true, t0.AddHours(2).AddSeconds(5));
            // The return 10 s after its change is still told, as "Network back" with an empty
            // line, because the drop's length was never claimed.
            var lateBack = lateSleep.Settled(t0.AddHours(2).AddSeconds(15), zone);
            return Expect(notYet == null && due == t0.AddSeconds(15), "settled before it was due")
                ?? Expect(dropped is { Kind: LastDayKind.NetworkDown, Title: "Network down" } && dropped.At == t0.AddSeconds(5), $"a drop that stays, at the drop: {dropped}")
                ?? Expect(back is { Kind: LastDayKind.NetworkUp, Title: "Network back", Line: "Down 3 min" } && back.At == t0.AddMinutes(3), $"its return, when it came: {back}")
                ?? Expect(flappingDue == t0.AddSeconds(20) + NetFlap.Settle, $"each change pushes the settle: due {flappingDue}")
                ?? Expect(flappingRow is { Title: "Network dropped", Line: "Back after 19 s" } && flappingRow.At == t0.AddSeconds(20) && flappingAgain == null, $"the flapping minute: {flappingRow}, then {flappingAgain}")
                ?? Expect(renewedRow == null, $"an address renewed: {renewedRow}")
                ?? Expect(claimed == null && slept.Stable == true, $"slept through: {claimed}, stable {slept.Stable}")
                ?? Expect(lateClaim == null && lateBack is { Title: "Network back", Line: "" }, $"a late settle claims nothing: {lateClaim}; back {lateBack}");
        });

        Test("last 24 h: the book — one save armed per batch (written at most every 3 s), none without a change; the file's text read back the same; a newer kind or a broken file read as nothing; old rows pruned on load and written again; the expiry wake on the hour", () =>
        {
            // Checks the persisted book: save arming, the JSON round trip, loading, the expiry
            // wake, and clearing.
            var book = new LastDayBook();
            // A batch: several changes switch one save on, the rest ride along unsaved.
            var first = book.Add(LastDayRules.CallStarted("Zoom").At(now), now);
            var second = book.Add(LastDayRules.TimerRang(TimeSpan.FromMinutes(25)).At(now.AddSeconds(1)), now);
            // A song, then the same song again: the second changes nothing.
            var third = book.Add(LastDayRules.Song("X", "Y", "Spotify").At(now.AddSeconds(2)), now);
            // The repeated song is expected to return Change(false, false): nothing changed,
            // nothing armed.
            var told = book.Add(LastDayRules.Song("X", "Y", "Spotify").At(now.AddSeconds(30)), now);
            // TakeSave hands out bytes once per batch. The immediate second call is expected to
            // return null.
            var bytes = book.TakeSave(now);
            var none = book.TakeSave(now);   // unchanged since: no write
            // A new change after the save arms it again.
            var mid = book.Add(LastDayRules.CallEnded("Zoom", TimeSpan.FromMinutes(4)).At(now.AddSeconds(3)), now);
            // Falls back to no bytes so the text check can run even when TakeSave returned null.
            var text = Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>());
            // The saved bytes hold three rows: the call, the timer, and one song. They are
            // expected back oldest first.
            var back = LastDayRules.FromJson(bytes);
            // A timestamp with a 1234 ms offset checks that the round trip keeps milliseconds
            // exactly.
            var exact = new LastDayRow(now.AddMilliseconds(-1234), LastDayKind.CallEnded, "Zoom", "Zoom · 4 min");
            // The unknown kind and the null entry are expected to be dropped, while the timer row
            // survives.
            var round = LastDayRules.FromJson(LastDayRules.ToJson(new[] { exact }));
            // A row kind a later Solriria writes, rows that are not rows, a broken file:
            // each takes only what makes sense.
            var newer = LastDayRules.FromJson(Encoding.UTF8.GetBytes(
                $"{{\"v\":2,\"rows\":[{{\"at\":{now.ToUnixTimeMilliseconds()},\"kind\":\"hologram\",\"title\":\"?\"}},null,{{\"at\":{now.ToUnixTimeMilliseconds()},\"kind\":\"timer\",\"title\":\"Time's up\"}}]}}"));
            // A short byte array that is not valid JSON, expected to read as no rows.
            var broken = LastDayRules.FromJson(new byte[] { 1, 2, 123 });

            // The load prunes; the rows within the day are kept and written again.
            var loaded = new LastDayBook();
            // The 30-hour-old row is expected to be pruned on load. Load then reports true and
            // leaves the book Unsaved so the file is rewritten.
            var wrote = loaded.Load(LastDayRules.ToJson(new[]
            {
                Of(now.AddHours(-30), "old"),
                Of(now.AddHours(-1), "kept"),
            }), now);
            // Nothing old pruned, nothing to take away: no write on start.
            var idle = new LastDayBook();
            // Nothing to prune, so Load is expected to report false and leave nothing unsaved.
            var quiet = idle.Load(LastDayRules.ToJson(new[] { Of(now.AddHours(-1), "kept") }), now);

            // The wake is the hour the oldest row leaves; a row that has left already, a minute on.
            var wake = LastDayRules.ExpiryWake(new[] { Of(new DateTimeOffset(2026, 10, 13, 10, 20, 0, TimeSpan.Zero), "x") }, now);
            // A row at 10:20 UTC leaves at 10:20 the next day, and the wake is expected at the
            // next whole hour, 11:00. A row already past its age wakes one minute after now, and
            // no rows give no wake.
            var overdue = LastDayRules.ExpiryWake(new[] { Of(now.AddDays(-2), "x") }, now);

            // Cleared before the checks so the final expectation sees no rows and nothing unsaved.
            book.Clear();
            return Expect(first == new LastDayBook.Change(true, true) && second == new LastDayBook.Change(true, false) && !third.ArmSave,
                    $"the first change arms the save, the next ride along: {first} {second} {third}")
                ?? Expect(told == new LastDayBook.Change(false, false), $"the same song again: {told}")
                ?? Expect(bytes is not null && none is null && mid.ArmSave, "saved once, then a new change arms again")
                ?? Expect(text.Contains("\"kind\":\"timer\"") && back.Count == 3
                        && back[0].Title == "Call started" && back[2].Line == "Y",
                    "read back: " + string.Join(", ", back.Select(x => x.Title)))
                ?? Expect(round.SequenceEqual(new[] { exact }), "the file's text not the same once read back")
                ?? Expect(newer.Count == 1 && newer[0].Kind == LastDayKind.TimerRang, $"a newer kind: {newer.Count} row(s)")
                ?? Expect(broken.Count == 0 && LastDayRules.FromJson(null).Count == 0, "a broken file read as rows")
                ?? Expect(wrote && Titles(loaded.Rows) == "kept" && loaded.Unsaved && !quiet && !idle.Unsaved,
                    $"load: rewrite {wrote}, {Titles(loaded.Rows)}; nothing old {quiet}")
                ?? Expect(wake == new DateTimeOffset(2026, 10, 14, 11, 0, 0, TimeSpan.Zero)
                        && overdue == now.AddMinutes(1)
                        && LastDayRules.ExpiryWake(Array.Empty<LastDayRow>(), now) == null,
                    $"expiry wake {wake}, overdue {overdue}")
                ?? Expect(book.Rows.Count == 0 && !book.Unsaved, "cleared");
        });

        return all;
    }

    /// <summary>
    /// A null result means pass, matching the null reason that Test records for a check that
    /// passes.
    /// </summary>
    static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>
    /// Joins titles with single spaces, so expected strings like "B C B B" spell out both order and
    /// count.
    /// </summary>
    static string Titles(IEnumerable<LastDayRow> rows) => string.Join(" ", rows.Select(r => r.Title));

    /// <summary>
    /// Builds a test row whose kind defaults to a call start with an empty line. Only the time and
    /// title matter to most checks.
    /// </summary>
    static LastDayRow Of(DateTimeOffset at, string title, LastDayKind k = LastDayKind.CallStarted, string line = "") =>
        new(at, k, title, line);
}
