using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;
using static Solriria.Core.SelfTest;

namespace Solriria.UI;

/// <summary>
/// The calendar window, built offscreen at 460 epx (and a narrow 400) in the
/// "Asia/Beirut" zone at 14:00 on Tuesday 13 October 2026: "Today" (an all-day
/// Holiday, Standup, Design review, Client visit, Weekly with the architects) and
/// "Tomorrow" (Notary). Rows in time order, all-day first; a meeting that is over
/// is dimmed, the one under way reads "Now"; Join only where there is a link, a tap
/// joins that link, and at most one coral Join; no address offers Settings; the
/// status line follows the feed's state (reading → "Reading your calendar…", Read
/// now resting; not read → "Not read yet"; failed → the last list kept, the line in
/// coral deep; never read → no day cards, not a "Nothing today"); 44-epx targets,
/// Enter acts, nothing cut at the narrow width, and every word ≥ 4.5:1 on its card
/// or the ivory.
/// </summary>
public static partial class CalendarListChecks
{
    public static IEnumerable<Check> Run()
    {
        var all = new List<Check>();
        TimeZoneInfo zone;
        // The lookup throws if this machine's zone database lacks the id. In that case one failing
        // check is returned and no window is built.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Beirut"); }
        catch (Exception ex) { all.Add(new Check("calendar window: the checks' zone (Asia/Beirut)", ex.Message)); return all; }

        // Tuesday 13 Oct 2026, 14:00 at UTC+3 — the standup is over, the review is
        // under way, the rest of "Today" is ahead. "Tomorrow" is Wednesday 14 October.
        var beirutOffset = TimeSpan.FromHours(3);
        var now = At(13, 14);
        var meetings = new List<Meeting>
        {
            // out of order on purpose — the view puts the all-day one first and the
            // rest by their start
            new("Standup", At(13, 9, 30), At(13, 9, 45), "", "https://meet.google.com/abc-defg-hij", false),
            new("Holiday", At(13, 0), At(14, 0), "", null, true),
            new("Design review", At(13, 13, 50), At(13, 14, 30), "", "https://us02web.zoom.us/j/8812345678", false),
            new("Client visit", At(13, 16), At(13, 17), "Office, 4th floor\nMar Mikhael", null, false),
            new("Weekly with the architects", At(13, 18), At(13, 19), "", "https://teams.microsoft.com/l/meetup-join/19%3ameeting", false),
            // Tomorrow
            new("Notary", At(14, 10), At(14, 11), "Achrafieh", null, false),
        };
        var feed = new CalendarFeed(FeedState.Read, "Read at 13:58 · 6 meeting(s) in the next 2 days", meetings);

        // window 1: both days and their dates, every row's time, title, where, the
        // Joins — one per joined row, pointing there, a tap joining that link
        Test("calendar window: Today then Tomorrow under their dates; each row its time span, title and where; Join only where there is a link, and a tap joins THAT link",
           () =>
        {
            var (list, did) = Build(feed, now, zone);
            var days = list.Descendants<Border>().Where(b => b.Classes.Contains("cal-day")).ToList();
            var heads = list.Descendants<StackPanel>().Where(p => p.Classes.Contains("cal-day-head"))
                .Select(p => Listed(p.Texts())).ToList();
            var rows = Rows(days[0]).Select(r => r.Descendants<TextBlock>().First(t => t.Classes.Contains("cal-what")).Text).ToList();
            // tap the review's Join, then the standup's
            Click(Rows(days[0]).First(r => r.Texts().Contains("Design review")).Descendants<Border>().Where(b => b.Classes.Contains("join")).ToArray()[0]);
            Click(Rows(days[0]).First(r => r.Texts().Contains("Standup")).Descendants<Border>().Where(b => b.Classes.Contains("join")).ToArray()[0]);
            // Only the first failing Expect in this chain is reported.
            return Expect(days.Count == 2 && string.Join(" | ", days.Select(AutomationProperties.GetName)) == "Today | Tomorrow",
                    $"days: {string.Join(" | ", days.Select(AutomationProperties.GetName))}")
                ?? Expect(string.Join(" | ", heads) == "Today | Tuesday 13 October | Tomorrow | Wednesday 14 October",
                    $"heads: {string.Join(" | ", heads)}")
                ?? Expect(string.Join(" | ", rows) == "Holiday | Standup | Design review | Client visit | Weekly with the architects",
                    $"today: {string.Join(" | ", rows)}")
                ?? Row(Rows(days[0]), "Holiday", "All day", "", hasJoin: false)
                ?? Row(Rows(days[0]), "Standup", "09:30 – 09:45", "Meet", hasJoin: true)
                ?? Row(Rows(days[0]), "Client visit", "16:00 – 17:00", "Office, 4th floor", hasJoin: false)
                ?? Row(Rows(days[0]), "Weekly with the architects", "18:00 – 19:00", "Teams", hasJoin: true)
                ?? Row(Rows(days[1]), "Notary", "10:00 – 11:00", "Achrafieh", hasJoin: false)
                ?? Expect(did.SequenceEqual(new[] { "join https://us02web.zoom.us/j/8812345678", "join https://meet.google.com/abc-defg-hij" }),
                    $"the Joins did: {string.Join(" | ", did)}");
        });

        // window 2, at 14:00: the standup (09:30–09:45) is over — its row marked
        // past, its title in the second ink, regular; the review (13:50–14:30) is
        // under way — not past, in ink, semibold, "Now" on its row alone, and the one
        // coral Join is its own; at 20:00 nothing is coral
        Test("calendar window: over → dimmed (the second ink, regular weight), under way → “Now”; coral only on the Join of the meeting the island speaks of — one at most",
           () =>
        {
            var (list, _) = Build(feed, now, zone);
            var rows = Rows(list.Descendants<Border>().First(b => b.Classes.Contains("cal-day")));
            Grid RowOf(string title) => rows.First(r => r.Texts().Contains(title));
            var standup = Title(RowOf("Standup"));
            var review = Title(RowOf("Design review"));
            // Descendants includes the root, so a Join border that is coral itself also counts.
            var joined = list.Descendants<Border>().Where(b => b.Classes.Contains("join")
                && b.Descendants<Border>().Any(x => Coral(x))).ToList();
            // At 20:00 every meeting on Today has ended, the last one at 19:00, and Notary has not
            // begun. No Join should be coral at that time.
            var later = Build(feed, At(13, 20), zone).Item1;
            var hot = later.Descendants<Border>().Count(b => Coral(b));
            return Expect(RowOf("Standup").Classes.Contains("past") && Is(standup.Foreground, CalendarListView.Second) && standup.FontWeight == FontWeight.Normal,
                       "the standup (over) is not dimmed")
                ?? Expect(RowOf("Design review").Classes.Contains("past") == false && Is(review.Foreground, Theme.Light.Ink) && review.FontWeight == FontWeight.SemiBold,
                       "the review is dimmed")
                ?? Expect(RowOf("Design review").Texts().Contains("Now")
                    && !RowOf("Client visit").Texts().Contains("Now")
                    && !RowOf("Standup").Texts().Contains("Now"),
                       "“Now” on the wrong row")
                ?? Expect(joined.Count == 1 && rows
                        .First(r => r.Texts().Contains("Design review")).Descendants<Border>().Contains(joined[0]),
                       $"{joined.Count} coral Join(s), not the review's")
                ?? Expect(!list.Descendants<StyledElement>().Any(e => Coral(e) && !e.Ancestors().Any(p => p.Classes.Contains("join"))),
                       "coral off a Join")
                ?? Expect(hot == 0, $"at 20:00, {hot} coral thing(s)");
        });

        // window 3: no address — the sentence and a button that opens Settings,
        // nothing else under it
        Test("calendar window: no address — “No calendar yet” and Open Settings (a tap opens them); no day, no status line, no Read now",
           () =>
        {
            var (list, did) = Build(new CalendarFeed(FeedState.NoAddress, "", System.Array.Empty<Meeting>()), now, zone);
            var actions = list.Descendants<Border>().Where(b => b.Classes.Contains("cal-action")).ToList();
            var said = list.Texts();
            // A tap is made only when there is exactly one action. With any other count, did stays
            // empty and the "settings" check fails.
            if (actions.Count == 1) Click(actions[0]);
            return Expect(said.Contains("No calendar yet"), $"says: {string.Join(" | ", said)}")
                ?? Expect(string.Join(" | ", actions.Select(AutomationProperties.GetName)) == "Open Settings",
                    $"buttons: {string.Join(" | ", actions.Select(AutomationProperties.GetName))}")
                ?? Expect(did.SequenceEqual(new[] { "settings" }), $"did: {string.Join(" | ", did)}")
                ?? Expect(!list.Descendants<Border>().Any(b => b.Classes.Contains("cal-day") || b.Classes.Contains("cal-status")),
                       "a day or the status line without an address");
        });

        // window 4: the feed's status line and Read now in each state; a tap on
        // Read now reads unless a read is already running
        Test("calendar window: the feed's status line and Read now (a tap reads); reading → “Reading your calendar…”, Read now resting; not read and none running → “Not read yet”, Read now live; failed → the last list kept, the line in coral deep; never read → no day cards (no guessed “Nothing today”)",
           () =>
        {
            var (read, did) = Build(feed, now, zone);
            Click(Read(read));
            // The with-expression keeps the meetings from the last read. Two day cards must
            // therefore stay on screen while reading again.
            var (reading, readingDid) = Build(feed with { State = FeedState.Reading }, now, zone);
            // A tap during Reading must not log a second "read".
            Click(Read(reading)); // already reading → nothing
            var (failed, _) = Build(new CalendarFeed(FeedState.Failed, "Couldn't read it at 14:00: the calendar answered 404 Not Found", meetings), now, zone);
            // Single throws if a view builds no status line or more than one.
            var failedStatus = failed.Descendants<TextBlock>().Single(t => t.Classes.Contains("cal-status-line"));

            // This is Reading with no meetings, meaning the first read is still running. No day
            // cards may appear, since a "Nothing today" here would be a guess.
            var (never, _) = Build(new CalendarFeed(FeedState.Reading, "", System.Array.Empty<Meeting>()), now, zone);
            var (notRead, notReadDid) = Build(new CalendarFeed(FeedState.NotRead, "", System.Array.Empty<Meeting>()), now, zone);
            Click(Read(notRead));
            // This is a failed read that was never preceded by a successful one. There is still no
            // list to keep, so there should be no day cards.
            var (neverReadFailed, _) = Build(new CalendarFeed(FeedState.Failed, "Couldn't read it at 14:00: the calendar answered 404 Not Found", System.Array.Empty<Meeting>()), now, zone);
            // This is a read that found nothing. It is the one empty state that must say "Nothing
            // today" and "Nothing tomorrow".
            var (readEmpty, _) = Build(new CalendarFeed(FeedState.Read, "Read at 13:58 · 6 meeting(s) in the next 2 days", System.Array.Empty<Meeting>()), now, zone);
            return Expect(Status(read) == "Read at 13:58 · 6 meeting(s) in the next 2 days"
                        && did.SequenceEqual(new[] { "read" }),
                       $"read: “{Status(read)}”, did {string.Join(" | ", did)}")
                ?? Expect(Status(reading) == "Reading your calendar…" && readingDid.Count == 0
                        && Read(reading).Opacity < 1,
                       $"reading: “{Status(reading)}”, did {string.Join(" | ", readingDid)}")
                ?? Expect(Days(reading) == 2, "reading again: the list from the last read is gone")
                ?? Expect(Status(failed) == "Couldn't read it at 14:00: the calendar answered 404 Not Found"
                        && Is(failedStatus.Foreground, Theme.Light.CoralDeep) && Days(failed) == 2,
                       "failed: the line or the list")
                ?? Expect(Days(never) == 0 && Status(never) == "Reading your calendar…",
                       $"first read: {Days(never)} day card(s)")
                ?? Expect(Days(notRead) == 0 && Status(notRead) == "Not read yet" && notReadDid.SequenceEqual(new[] { "read" }),
                       $"not read, none running: {Days(notRead)} day card(s), “{Status(notRead)}”, did {string.Join(" | ", notReadDid)}")
                ?? Expect(Days(neverReadFailed) == 0 && Status(neverReadFailed) == "Couldn't read it at 14:00: the calendar answered 404 Not Found",
                       $"never read, failed: {Days(neverReadFailed)} day card(s)")
                ?? Expect(readEmpty.Texts().Contains("Nothing today") && readEmpty.Texts().Contains("Nothing tomorrow"),
                       $"read and empty: {string.Join(" | ", readEmpty.Texts())}");
        });

        // window 5: four states at 400 epx — targets, the type scale, nothing cut,
        // contrast; then Enter on a Join
        Test("calendar window: 44-epx targets, Enter acts, nothing cut at 400 epx, Outfit at 12–22 epx regular or semibold, sentence case, every word ≥ 4.5:1 on its card or the ivory (a resting Read now aside)",
           () =>
        {
            var views = new List<(string name, CalendarListView list, List<string> did)>();
            foreach (var (name, f) in new[]
                     {
                         ("read", feed),
                         ("no address", new CalendarFeed(FeedState.NoAddress, "", System.Array.Empty<Meeting>())),
                         ("reading", feed with { State = FeedState.Reading }),
                         ("failed", new CalendarFeed(FeedState.Failed, "Couldn't read it at 14:00: the calendar answered 404 Not Found", meetings)),
                     })
            {
                var (list, did) = Build(f, now, zone, width: 400);
                views.Add((name, list, did));
            }

            foreach (var (name, list, _) in views)
            {
                // at least 44x44
                foreach (var target in list.Descendants<Border>().Where(b => b.Classes.Contains("cal-action")))
                    if (target.Bounds.Width < 44 || target.Bounds.Height < 44)
                        return $"{name}: {AutomationProperties.GetName(target)} target {target.Bounds.Size}";
                // the type scale: the listed sizes, regular or semibold, the brand family
                foreach (var text in list.Descendants<TextBlock>().Where(t => !string.IsNullOrEmpty(t.Text)))
                {
                    // This is an exact double comparison, so a size must be one of the listed
                    // values, not merely close to one.
                    if (!CalendarListView.Sizes.Contains(text.FontSize))
                        return $"{name}: “{text.Text}” at {text.FontSize}";
                    if (text.FontWeight != FontWeight.Normal && text.FontWeight != FontWeight.SemiBold)
                        return $"{name}: “{text.Text}” {text.FontWeight}";
                    if (text.FontFamily != Theme.Brand)
                        return $"{name}: “{text.Text}” in {text.FontFamily}";
                    // no words set in capitals; times and numbers aside
                    if (text.Text.Length > 3 && text.Text == text.Text.ToUpperInvariant()
                        && text.Text.Any(char.IsLetter) && !text.Text.Any(char.IsDigit))
                        return $"{name}: “{text.Text}” in capitals";
                    var wrapped = new TextBlock { Text = text.Text, FontSize = text.FontSize, FontWeight = text.FontWeight,
                        FontFamily = text.FontFamily, LineHeight = text.LineHeight, TextWrapping = TextWrapping.Wrap };
                    // A fresh copy of the text is measured at the width the layout gave it, with
                    // unbounded height. If the copy needs more height than the real block got,
                    // some lines were clipped.
                    wrapped.Measure(new Size(text.Bounds.Width, double.PositiveInfinity));
                    // The 0.5 allows for layout rounding. A width under 1 means the block
                    // collapsed to nothing, which counts as cut too.
                    if (wrapped.DesiredSize.Height > text.Bounds.Height + .5 || text.Bounds.Width < 1)
                        return $"{name}: cut — “{text.Text}” ({text.Bounds.Size})";
                    var ancestry = text.Ancestors().ToList();
                    // Text under any ancestor with opacity below 1 is excluded from the contrast
                    // check, for example a resting Read now.
                    if (ancestry.OfType<Visual>().Any(v => v.Opacity < 1)) continue; // dimmed ones are left out
                    var surface = CalendarListView.Ivory;
                    // Ancestors yields the text itself first, so index 0 is skipped. The walk runs
                    // from the outermost element inward, so each card's own background is laid
                    // over the ones painted beneath it, starting from the ivory.
                    for (int i = ancestry.Count - 1; i >= 1; i--)
                        if (Back(ancestry[i]) is ISolidColorBrush sb) surface = Over(sb.Color, sb.Opacity, surface);
                    if (text.Foreground is not ISolidColorBrush fb)
                        return $"{name}: “{text.Text}” has no plain colour";
                    // The glyph colour is blended onto the surface it sits on, so a translucent
                    // foreground is judged by what actually shows.
                    var glyph = Over(fb.Color, fb.Opacity, surface);
                    var ratio = Ratio(glyph, surface);
                    if (ratio < 4.5) return $"{name}: “{text.Text}” at {ratio:0.00}:1";
                }
            }

            // Enter on a Join acts as a tap does
            var (_, full, taps) = views[0];
            var action = full.Descendants<Border>().First(b => b.Classes.Contains("join"));
            // The KeyDown event is raised straight on the Join. It must also be focusable for
            // Enter to count as reachable.
            action.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Key.Enter,
            });
            // Nothing else was tapped in this test's views, so exactly one logged entry means the
            // Enter did it.
            return Expect(action.Focusable && taps.Count == 1 && taps[0].StartsWith("join "),
                   $"Enter on Join did: {string.Join(" | ", taps)}");
        });
        return all;

        void Test(string name, Func<string?> body)
        {
            string? result;
            // An exception thrown inside a test is recorded as that test's failure, and the
            // remaining tests still run.
            try { result = body(); }
            catch (Exception ex) { result = "threw " + ex.GetType().Name + ": " + ex.Message; }
            all.Add(new Check(name, result));
        }

        // Every instant uses the fixed offset beirutOffset. For example, At(13, 9, 30) is 13 October 2026 at
        // 09:30 +03:00, while the zone passed to Build decides which day a meeting falls on.
        DateTimeOffset At(int day, int h, int min = 0) => new(2026, 10, day, h, min, 0, beirutOffset);
    }

    private static (CalendarListView list, List<string> did) Build(CalendarFeed feed, DateTimeOffset now,
        TimeZoneInfo zone, double width = 460)
    {
        var did = new List<string>();
        // Each callback appends to did: "join " plus the link, "settings" or "read". The tests
        // compare that log word for word.
        var list = new CalendarListView(l => did.Add("join " + l), () => did.Add("settings"), () => did.Add("read"));
        list.Set(feed, now, zone);
        // Unbounded height lets every row be laid out, so nothing is clipped by the test itself
        // before the fit check runs.
        list.Measure(new Size(width, double.PositiveInfinity));
        list.Arrange(new Rect(0, 0, width, list.DesiredSize.Height));
        return (list, did);
    }

    /// The rows of one day, in their stacked order.
    private static List<Grid> Rows(Control day) =>
        day.Descendants<Grid>().Where(g => g.Classes.Contains("cal-row")).ToList();

    /// The Join controls under a row.
    private static List<Border> Joins(Control row) =>
        row.Descendants<Border>().Where(b => b.Classes.Contains("join")).ToList();

    private static List<string> Texts(this Control c) =>
        c.Descendants<TextBlock>().Select(t => t.Text ?? "").Where(s => s.Length > 0).ToList();

    /// Everything under — and including — the root that fits a query, in tree order.
    private static IEnumerable<X> Descendants<X>(this Avalonia.LogicalTree.ILogical root) where X : class
    {
        // The root itself comes first if it matches, then its children depth first, in tree order.
        if (root is X x) yield return x;
        foreach (var child in root.LogicalChildren)
            foreach (var y in child.Descendants<X>()) yield return y;
    }

    /// Up the tree from a node, the node itself first.
    private static IEnumerable<StyledElement> Ancestors(this StyledElement e)
    {
        // The walk follows logical parents and skips any node that is not a StyledElement.
        for (var n = (Avalonia.LogicalTree.ILogical?)e; n is not null; n = n.LogicalParent)
            if (n is StyledElement s) yield return s;
    }

    /// A left-button release in the middle of a control.
    private static void Click(Control c) => c.RaiseEvent(new PointerReleasedEventArgs(c, new Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true), c, new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));

    /// The background a border or panel paints, if any.
    private static IBrush? Back(StyledElement e) => e switch
    {
        Border b => b.Background,
        Panel p => p.Background,
        _ => null,
    };

    /// <summary>
    /// Only solid brushes match, and only by colour. The brush opacity is ignored here.
    /// </summary>
    private static bool Is(IBrush? b, Color c) => b is ISolidColorBrush s && s.Color == c;

    /// A colour at an opacity laid over another.
    private static Color Over(Color c, double opacity, Color under)
    {
        // The effective alpha is the colour's own alpha times the brush opacity. For example,
        // alpha 255 at opacity 0.5 gives a = 0.5, so a channel of 200 laid over 100 comes out as
        // 150.
        var a = c.A / 255d * opacity;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }

    /// The contrast ratio of two colours, by their relative luminance.
    private static double Ratio(Color x, Color y)
    {
        double Ch(byte v)
        {
            var e = v / 255d;
            // This converts an sRGB channel to linear light. Values at or below 0.04045 follow the
            // straight segment, and everything above follows the 2.4 power curve.
            return e <= 0.04045 ? e / 12.92 : Math.Pow((e + 0.055) / 1.055, 2.4);
        }
        double L(Color d) => 0.2126 * Ch(d.R) + 0.7152 * Ch(d.G) + 0.0722 * Ch(d.B);
        double a = L(x), b = L(y);
        // Max and min make the result independent of argument order. It always falls between 1 and
        // 21, and black on white gives 1.05 / 0.05 = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// A passing check returns null. Each ?? chain therefore moves on to the next check and stops
    /// at the first failure message.
    /// </summary>
    private static string? Expect(bool ok, string why) => ok ? null : why;
    private static string Listed<X>(IEnumerable<X> s) => string.Join(" | ", s);

    /// One row by its title: its time, its where, and whether it has a Join — the
    /// exact words.
    private static string? Row(List<Grid> rows, string title, string when, string where, bool hasJoin)
    {
        var row = rows.FirstOrDefault(r => r.Descendants<TextBlock>()
            .Any(t => t.Classes.Contains("cal-what") && t.Text == title));
        if (row is null) return $"no row for {title}";
        var gotWhen = row.Descendants<TextBlock>().FirstOrDefault(t => t.Classes.Contains("cal-when"))?.Text;
        // A row without a where yields "", so such rows are checked against an empty string.
        var gotWhere = row.Descendants<TextBlock>().FirstOrDefault(t => t.Classes.Contains("cal-where"))?.Text ?? "";
        // A row with a link must have exactly one Join, not merely at least one.
        var joins = Joins(row).Count;
        return Expect(gotWhen == when && gotWhere == where && joins == (hasJoin ? 1 : 0),
               $"{title}: “{gotWhen}” “{gotWhere}” {joins} Join");
    }

    private static TextBlock Title(Grid r) =>
        r.Descendants<TextBlock>().First(t => t.Classes.Contains("cal-what"));

    /// A view's status line text.
    private static string Status(Control v) =>
        v.Descendants<TextBlock>().Single(t => t.Classes.Contains("cal-status-line")).Text ?? "";

    /// The one "Read now" control.
    private static Border Read(Control v) =>
        v.Descendants<Border>().Single(b => b.Classes.Contains("read"));

    /// The day cards built.
    private static int Days(Control v) => v.Descendants<Border>().Count(b => b.Classes.Contains("cal-day"));
}
