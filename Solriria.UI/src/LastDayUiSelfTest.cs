/*
 * Builds the last-24-hours window off-screen from a fixed set of rows and checks it the way a user
 * would meet it, by what is drawn, heard and clicked. Run returns four checks; each body returns
 * null when it passes, or the reason it fails. The helpers below find controls by their style
 * classes, click them with a synthesised left-button release, and work out the colour under each
 * text block so its contrast can be measured. Each check builds its own window, because clicks
 * change the window's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Solriria.Core;
using static Solriria.Core.SelfTest;

namespace Solriria.UI;

/// <summary>The last 24 hours' window, laid out without being shown. Its rows come newest first
/// under their hour, and it says so when there is nothing. Clear asks first and clears once. Every
/// word is at least 4.5:1 on what is under it, and every button is at least 40 epx wide and high.
/// No fixed word is cut.</summary>
public static class LastDayUiSelfTest
{
    public static IEnumerable<Check> Run()
    {
        var all = new List<Check>();

        // Test runs the body at once, and any exception becomes that check's failure reason, so
        // one throwing check is still recorded and the checks after it still run.
        void Test(string name, Func<string?> body)
        {
            string? bad;
            try { bad = body(); }
            catch (Exception e) { bad = "threw " + e.GetType().Name + ": " + e.Message; }
            all.Add(new Check(name, bad));
        }

        // A fixed clock and a custom UTC+3 zone keep the times and the Today/Yesterday split the
        // same on every machine: 15 h 40 min before 14:30 is 22:50 the day before, which is the
        // only Yesterday row.
        var now = new DateTimeOffset(2026, 10, 13, 14, 30, 0, TimeSpan.FromHours(3));
        var zone = TimeZoneInfo.CreateCustomTimeZone("Solriria+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
        // Each row is passed through LastDayRules.Adding with the same clock, so the list is what
        // the rules keep. Rows are added oldest first, which leaves the newest-first order to the
        // view; for example, 78 minutes before 14:30 gives 13:12.
        List<LastDayRow> Day()
        {
            var rows = new List<LastDayRow>();
            void Add(double minutesAgo, LastDayText t)
                => rows = LastDayRules.Adding(rows, t.At(now.AddMinutes(-minutesAgo)), now);
            Add(15 * 60 + 40, LastDayRules.NetworkDown());
            Add(78, LastDayRules.MeetingJoined("Design review", "Zoom"));
            Add(75, LastDayRules.CallStarted("Zoom"));
            Add(40, LastDayRules.CallEnded("Zoom", TimeSpan.FromMinutes(35)));
            Add(27, LastDayRules.Song("Slow Light", "Nora Vale", "Spotify"));
            Add(10, LastDayRules.Shelved(new[] { @"C:\Users\c\Desktop\Brief.pdf" }));
            Add(2, LastDayRules.TimerRang(TimeSpan.FromMinutes(25)));
            return rows;
        }
        // The window is laid out right after Set, so every Bounds and position read by the checks
        // is real; Clear defaults to doing nothing.
        LastDayView View(IReadOnlyList<LastDayRow> rows, Action? clear = null)
        {
            var window = new LastDayView(clear ?? (() => { }), false);
            window.Set(rows, now, zone);
            Lay(window, 480, 2400);
            return window;
        }

        // ───── the list, newest first under its hour ─────────────────────────────────────────
        Test("last 24 h (view): newest first under its hour — Today · 14:00, Today · 13:00, Yesterday · 22:00; each row its time, an icon by its kind, its title and its line", () =>
        {
            var window = View(Day());
            var headers = Find<TextBlock>(window).Where(t => t.Classes.Contains("lastday-header")).Select(t => t.Text!).ToList();
            var rows = Find<Grid>(window).Where(g => g.Classes.Contains("lastday-row")).ToList();
            var described = rows.Select(Describe).ToList();
            var expected = new[]
            {
                "14:28 TimerRang Time's up / 25 min timer",
                "14:20 FilesShelved File shelved / Brief.pdf",
                "14:03 Song Slow Light / Nora Vale",
                "13:50 CallEnded Call ended / Zoom · 35 min",
                "13:15 CallStarted Call started / Zoom",
                "13:12 MeetingJoined Design review / Joined · Zoom",
                "22:50 NetworkDown Network down / ",
            };
            // Every LastDayKind is mapped through IconOf, not only the kinds in Day, so any two
            // kinds sharing an icon fail the check.
            var every = Enum.GetValues<LastDayKind>().Select(LastDayView.IconOf).ToList();
            // The rows' Y positions within the window must rise strictly, which proves the drawn
            // order matches the logical order that Find returns.
            var tops = rows.Select(r => At(r, window).Y).ToList();
            // This second window, built with true and never laid out, is only used to check that
            // its rows sit in a single scroll viewer whose StackPanel holds as many rows as the
            // first window.
            var sameRows = new LastDayView(() => { }, true);
            sameRows.Set(Day(), now, zone);
            var viewers = Find<ScrollViewer>(sameRows).ToList();
            var inOneScroll = viewers.Count == 1 && viewers[0].Content is StackPanel panel
                && Find<Grid>(panel).Count(g => g.Classes.Contains("lastday-row")) == rows.Count;
            // Reason gives null on success, so the ?? chain yields the first failing reason, or
            // null when all pass.
            return
                Reason(string.Join(" | ", headers) == "Today · 14:00 | Today · 13:00 | Yesterday · 22:00", "headers: " + string.Join(" | ", headers)) ??
                Reason(expected.SequenceEqual(described), "rows: " + string.Join(" | ", described)) ??
                Reason(tops.Zip(tops.Skip(1)).All(p => p.Item2 > p.Item1), "the rows are not drawn in that order: " + string.Join(" ", tops.Select(y => y.ToString("0")))) ??
                Reason(inOneScroll, "the window's list is not the rows in one scroll viewer") ??
                Reason(every.Distinct().Count() == every.Count, "two kinds share an icon") ??
                Reason(rows.All(r => (AutomationProperties.GetName(r) ?? "").StartsWith(Find<TextBlock>(r).First(t => t.Classes.Contains("lastday-time")).Text + ", ")), "a row a reader cannot hear");
        });

        // ───── empty: says so, and Clear does nothing that cannot be undone ──────────────────
        Test("last 24 h (view): empty — one sentence, \"Nothing yet — what happens on the island shows here for a day.\"; no row; Clear cannot act", () =>
        {
            // Counts how many times the clear action is called, so a click that should do nothing
            // can be seen doing nothing.
            var cleared = 0;
            var window = View([], () => cleared++);
            var shown = Find<TextBlock>(window).Where(t => t.Classes.Contains("lastday-empty")).Select(t => t.Text!).ToList();
            var clear = Button(window, "lastday-clear");
            // Clicking the disabled Clear button must neither open the question nor call the
            // action.
            Click(clear);
            return Reason(shown.SequenceEqual(["Nothing yet — what happens on the island shows here for a day."]), "empty: " + string.Join(" / ", shown))
                ?? Reason(!Find<Grid>(window).Any(g => g.Classes.Contains("lastday-row")) &&
                      !Find<TextBlock>(window).Any(t => t.Classes.Contains("lastday-header")), "a row or a header with nothing kept")
                ?? Reason(!clear.IsEnabled && clear.Opacity < 0.5 && !window.Asking && cleared == 0, $"Clear with nothing to clear: enabled {clear.IsEnabled}, asking {window.Asking}")
                ?? Reason(Rendered(window).Any(t => t.Classes.Contains("lastday-empty")), "the sentence is not shown");
        });

        // ───── Clear asks first; Cancel keeps it; Clear everything asks again; one press ─────
        Test("last 24 h (view): Clear asks first — one press shows the question and clears nothing; Cancel or Escape keeps it all; \"Clear everything\" clears, once", () =>
        {
            var cleared = 0;
            var window = View(Day(), () => cleared++);
            // Single also asserts that there is exactly one question panel; it is looked up before
            // any click, so its visibility can be read after the first press.
            var panel = Find<Border>(window).Single(b => b.Classes.Contains("lastday-ask"));

            Click(Button(window, "lastday-clear"));
            // Asking and the count change with every click, so each step is snapshotted into a
            // tuple before the next one.
            var (asking, shown, clearedOnPress) = (window.Asking, panel.IsVisible, cleared);
            var line = Find<TextBlock>(panel).Single(t => t.Classes.Contains("lastday-ask-line")).Text!;
            Click(Button(window, "lastday-cancel"));
            var (askingAfterCancel, clearedAfterCancel) = (window.Asking, cleared);
            Click(Button(window, "lastday-clear"));
            // Escape is raised as a KeyDown on the window itself, with the question open.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape, Source = window });
            var (askingAfterEscape, clearedAfterEscape) = (window.Asking, cleared);
            Click(Button(window, "lastday-clear"));
            Click(Button(window, "lastday-confirm"));
            var (askingAfterConfirm, clearedAfterConfirm) = (window.Asking, cleared);
            // A second confirm after the question has closed must not clear again, so the count
            // has to stay at 1.
            Click(Button(window, "lastday-confirm"));
            return Reason(asking && shown && clearedOnPress == 0, $"one press: {(asking, shown, clearedOnPress)}")
                ?? Reason(line == "Clear the last 24 hours? Everything listed here is deleted from this PC. This can't be undone." && line.Contains("can't be undone"), "the question: " + line)
                ?? Reason(!askingAfterCancel && clearedAfterCancel == 0 && !askingAfterEscape && clearedAfterEscape == 0, $"Cancel {(askingAfterCancel, clearedAfterCancel)}, Escape {(askingAfterEscape, clearedAfterEscape)}")
                ?? Reason(!askingAfterConfirm && clearedAfterConfirm == 1 && cleared == 1, $"Clear everything: {(askingAfterConfirm, clearedAfterConfirm)}, then {cleared}")
                ?? Reason(Join(Find<Border>(window).Where(b => b.Classes.Contains("lastday-button")).Select(AutomationProperties.GetName)) == "Clear Cancel Clear everything", "the buttons' words");
        });

        // ───── reachable, no cut word, ≥ 4.5:1 on what is under them, the long title ends in … ─
        Test("last 24 h (view): legible and reachable — every word ≥ 4.5:1 on what is under it, each button a 40-epx target, no fixed word cut, a long song title ends in … inside its card with its time still there", () =>
        {
            var rows = Day();
            // The very long song is one minute old, so at 14:29 it is the newest row and the first
            // one Find returns.
            rows = LastDayRules.Adding(rows,
                LastDayRules.Song("Sinfonia concertante for violin, viola and orchestra in E-flat major, K. 364 — II. Andante (live at the Baalbeck festival)", "Orchestra", "Spotify").At(now.AddMinutes(-1)), now);
            var window = View(rows);
            // Opening the question makes its line and buttons part of what is measured; the second
            // Lay picks up that change in visibility.
            Click(Button(window, "lastday-clear"));
            Lay(window, 480, 2400);

            // Starts above any possible contrast ratio (the largest is 21:1), so the first
            // measured word replaces it.
            var worst = (ratio: 99.0, word: "");
            foreach (var word in Rendered(window))
            {
                // Text anywhere under a disabled Border is skipped.
                if (Up(word).Any(e => e is Border { IsEnabled: false })) continue; // nothing on a disabled button is asked of 4.5:1
                // The foreground is blended over the colour under the word, using its own alpha,
                // before the ratio is taken, so a translucent text colour is judged as drawn.
                var ratio = Ratio(Over(((ISolidColorBrush)word.Foreground!).Color, 1, Under(word)), Under(word));
                if (ratio < worst.ratio) worst = (ratio, word.Text ?? "");
            }
            var narrow = Find<Border>(window).Where(b => b.Classes.Contains("lastday-button")).Where(b => b.Bounds.Width < 40 || b.Bounds.Height < 40).Select(b => AutomationProperties.GetName(b) + $" {b.Bounds.Width:0}×{b.Bounds.Height:0}").ToList();
            // Only NoWrap text other than the title and line counts as fixed. Each block is
            // measured at infinite width to get the width it wants, which is then compared with
            // its arranged width, allowing half a pixel for rounding. InvalidateMeasure makes the
            // next layout redo that block.
            var cut = Rendered(window).Where(t => t.TextWrapping == TextWrapping.NoWrap && !t.Classes.Contains("lastday-title") && !t.Classes.Contains("lastday-line"))
                        .Where(t => { t.Measure(Size.Infinity); var want = t.DesiredSize.Width; t.InvalidateMeasure(); return want > t.Bounds.Width + .5; }).Select(t => t.Text!).ToList();

            // The measures at infinite width left stale sizes behind, so the window is laid out
            // again before positions are read.
            Lay(window, 480, 2400);
            var row = Find<Grid>(window).First(g => g.Classes.Contains("lastday-row"));
            var title = Find<TextBlock>(row).Single(t => t.Classes.Contains("lastday-title"));
            var time = Find<TextBlock>(row).Single(t => t.Classes.Contains("lastday-time"));
            var card = Up(row).OfType<Border>().First(b => b.Classes.Contains("lastday-group"));
            var cardRight = At(card, window).X + card.Bounds.Width;
            var titleRight = At(title, window).X + title.Bounds.Width;
            // The title must end before the time starts, and the time must end inside its card;
            // 14:29 proves the time shown is the long song's own.
            double timeLeft = At(time, window).X, timeRight = At(time, window).X + time.Bounds.Width;
            return Reason(worst.ratio >= 4.5, $"\"{worst.word}\" at {worst.ratio:0.00}:1")
                ?? Reason(narrow.Count == 0, "under 40 epx: " + string.Join(", ", narrow))
                ?? Reason(cut.Count == 0, "cut: " + string.Join(" / ", cut))
                ?? Reason(title.TextTrimming == TextTrimming.CharacterEllipsis && titleRight <= timeLeft && timeRight <= cardRight && time.Text == "14:29",
                    $"the long title ends at {titleRight:0}, the time {timeLeft:0}–{timeRight:0} ({time.Text}), the card at {cardRight:0}");
        });

        return all;
    }

    // ───── the rig: layout, the controls as a UI gesture makes them, colours ──────────────────
    private static string Join(IEnumerable<string> s) => string.Join(" ", s);

    /// <summary>
    /// Every layoutable descendant is invalidated first, so laying out again at the same size
    /// really redoes measure and arrange rather than being skipped.
    /// </summary>
    private static void Lay(Control c, double w, double h)
    {
        foreach (var y in c.GetSelfAndVisualDescendants().OfType<Layoutable>().ToList()) y.InvalidateMeasure();
        c.Measure(new Size(w, h));
        c.Arrange(new Rect(0, 0, w, h));
    }
    private static Border Button(Control root, string role) => Find<Border>(root).Single(b => b.Classes.Contains(role));
    /// <summary>
    /// The view's buttons are Borders, so a click is a released left press at the control's centre,
    /// raised on the control itself.
    /// </summary>
    private static void Click(Control c) => c.RaiseEvent(new PointerReleasedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), c, new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
    /// <summary>
    /// Walks the logical tree depth first, with the root before its children, so results come in
    /// document order, which is the order of the rows.
    /// </summary>
    private static IEnumerable<X> Find<X>(ILogical root) where X : class
    {
        if (root is X typed) yield return typed;
        foreach (var child in root.LogicalChildren) foreach (var hit in Find<X>(child)) yield return hit;
    }
    /// <summary>
    /// Counts only text that is effectively visible, has been given a width and has something to
    /// say.
    /// </summary>
    private static IEnumerable<TextBlock> Rendered(Control root) => Find<TextBlock>(root).Where(t => t.IsEffectivelyVisible && t.Bounds.Width > 0 && !string.IsNullOrEmpty(t.Text));
    /// <summary>
    /// Yields the visual itself, then each ancestor up to the root.
    /// </summary>
    private static IEnumerable<Visual> Up(Visual? v) { while (v is not null) { yield return v; v = v.GetVisualParent(); } }
    /// <summary>
    /// A visual that cannot be mapped to root gives NaN, which makes every position comparison
    /// false and so fails the check.
    /// </summary>
    private static Point At(Visual v, Visual root) => v.TranslatePoint(new Point(0, 0), root) ?? new Point(double.NaN, double.NaN);
    /// <summary>
    /// Walks up from the word, collecting solid Border or Panel backgrounds with their effective
    /// opacity. It stops at the first fully opaque one, since nothing behind it shows. The layers
    /// are then composited from the outermost down, starting from LastDayView.Ivory.
    /// </summary>
    private static Color Under(Visual v)
    {
        var stack = new List<(Color, double)>();
        foreach (var e in Up(v))
        {
            var brush = (e is Border b ? b.Background : e is Panel p ? p.Background : null) as ISolidColorBrush;
            if (brush is not null && brush.Color.A > 0)
            {
                stack.Add((brush.Color, brush.Opacity * e.Opacity));
                if (brush.Color.A == 255 && brush.Opacity * e.Opacity >= 1) break;
            }
        }
        var result = LastDayView.Ivory;
        for (var i = stack.Count - 1; i >= 0; i--) result = Over(stack[i].Item1, stack[i].Item2, result);
        return result;
    }
    private static Color Over(Color c, double opacity, Color under)
    {
        // The blend weight is the colour's alpha times the opacity; for example, opaque white at
        // 0.5 over black gives round(127.5) = 128 per channel.
        var a = c.A / 255.0 * opacity;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }
    private static double Ratio(Color x, Color y)
    {
        // Linearises each sRGB channel and weights it into relative luminance, then takes (lighter
        // + 0.05) / (darker + 0.05); black on white gives 1.05 / 0.05 = 21.
        double L(Color d) { double C(byte v) { var z = v / 255.0; return z <= .04045 ? z / 12.92 : Math.Pow((z + .055) / 1.055, 2.4); } return .2126 * C(d.R) + .7152 * C(d.G) + .0722 * C(d.B); }
        var (a, b) = (L(x), L(y));
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }

    /// <summary>Null, or the reason to fail.</summary>
    internal static string? Reason(bool ok, string why) => ok ? null : why;

    /// <summary>A row in words: its time, its icon's kind, its title, its line.</summary>
    internal static string Describe(Grid g)
    {
        var icons = Find<Border>(g).Where(b => b.Classes.Contains("lastday-icon")).ToList();
        // The kind comes from the icon's "kind-" class with the prefix cut off. A row that has no
        // icon, or more than one, shows its icon count instead, so a mismatch is visible in the
        // failure message.
        var kind = icons.Count == 1 ? icons[0].Classes.FirstOrDefault(c => c.StartsWith("kind-"))?[5..] : icons.Count + " icons";
        return $"{Words("lastday-time")} {kind} {Words("lastday-title")} / {Words("lastday-line")}";
        // Joins every text block with that role in the row, so an empty line reads as nothing
        // after the slash.
        string Words(string role) => string.Join("", Find<TextBlock>(g).Where(t => t.Classes.Contains(role)).Select(t => t.Text));
    }
}
