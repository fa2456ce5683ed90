/*
 * Runs self-checks against the real prompter overlay and editor controls and returns one Check per
 * test, in the order they run. Each control is laid out off screen with Measure and Arrange, then
 * the test reads its sizes, positions, brushes and texts, or raises synthetic clicks, wheel turns
 * and key presses. Built sets up most panel tests: it fills a PrompterState, steps it forward,
 * wraps it in an overlay whose Edit and Close callbacks append to a list, and lays that overlay
 * out. After changing the state, the tests call Lay again before reading layout. The contrast
 * tests composite theme colours over their background and compute the WCAG ratio with Ratio.
 */
using Solriria.Core;
using static Solriria.Core.SelfTest;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using static Solriria.Core.PrompterRules;

namespace Solriria.UI;

/// <summary>
/// The prompter panel and its editor, asked of the real controls. For the panel: the line and the two
/// around it, in order, at 20 px on 28 (the next at 65 %), centred, one line a step with ‹ › and with
/// the wheel, and Edit and × doing what they say. The panel is black, 520 epx and flush to the edge,
/// and every line of a test speech fits the 480 epx inside it whole, a line of capitals fitted, not cut.
/// For the editor: its look, and saving.
/// </summary>
public static class PrompterUiSelfTest
{
    /// <summary>
    /// Every test runs inside this call, not lazily, because each Do adds to the list at once and
    /// the finished list is returned.
    /// </summary>
    public static IEnumerable<Check> Run()
    {
        // The text has one explicit line break, and the panel splits it further into state.Lines.
        // Several tests need at least three lines, since they expect positions up to 3.
        const string SpeechText = "Good morning everyone, and thank you for joining us today on such short notice. We have three things to cover: the numbers, the site in Mar Mikhael, and the keys for the first families.\nQuestions at the end, please — and thank you again for your patience with the permits this spring.";
        List<Check> all = [];

        // Built steps once before laying out, so the middle row holds Lines[1] and the rows above
        // and below both have text to compare.
        Do("prompter panel: black, 520 epx, flush to the edge (only its bottom corners rounded); three rows at 20 px on 28 — the line before, the current one in the middle (white, semibold), the next (65 %); centred", () =>
        {
            var (state, panel, _) = Built(SpeechText, 1);
            var above = Role(panel, "prompter-above");
            var current = Role(panel, "prompter-current");
            var below = Role(panel, "prompter-below");
            var rows = new[] { above, current, below };
            // A row counts as centred if its midpoint, its left edge plus half its width, lies
            // within 1.5 epx of this value.
            double mid = panel.Bounds.Width / 2;
            // The Expect calls are chained with ??, so the first failing reason is returned and
            // the later Expects are never evaluated.
            return Expect(panel.Background is ISolidColorBrush b && b.Color == Colors.Black, "not black")
                ?? Expect(panel.Bounds.Width == 520 && panel.CornerRadius == new CornerRadius(0, 0, 8, 8),
                          $"{panel.Bounds.Width} wide, corners {panel.CornerRadius}")
                ?? Expect(above.Text == state.Lines[0] && current.Text == state.Lines[1] && below.Text == state.Lines[2],
                          $"rows: {above.Text} | {current.Text} | {below.Text}")
                ?? Expect(rows.All(r => r.FontSize == 20 && r.LineHeight == 28), "not 20 on 28")
                ?? Expect(Same(current.Foreground, Theme.T1) && current.FontWeight == FontWeight.SemiBold, "the current line is not white and semibold")
                ?? Expect(Same(above.Foreground, Theme.T2) && Same(below.Foreground, Theme.T2) && above.FontWeight == FontWeight.Normal, "the others are not 65 %")
                ?? Expect(At(above, panel).Y < At(current, panel).Y && At(current, panel).Y < At(below, panel).Y, "not in order")
                ?? Expect(rows.All(r => Math.Abs(At(r, panel).X + r.Bounds.Width / 2 - mid) < 1.5), "a row not centred")
                ?? Expect(At(current, panel).Y >= 40, "a line in the top row (the island's tab sits there)");
        });

        Do("prompter panel: the current line stays in the middle row — on the first line nothing above it, on the last nothing below", () =>
        {
            var (state, panel, _) = Built(SpeechText);
            var first = (Above: Role(panel, "prompter-above").Text, Current: Role(panel, "prompter-current").Text);
            // The current row's top is recorded before stepping, so the test can check the row
            // stays put after twenty steps.
            double y = At(Role(panel, "prompter-current"), panel).Y;
            // Twenty steps are taken as enough to reach the last line. If the text split into more
            // than twenty-one lines, the "last" comparison below would fail.
            for (int i = 0; i < 20; i++) state.Step(+1);
            // Layout must run again after stepping, or the rows would still show the first line's
            // text and positions.
            Lay(panel);
            var last = (Current: Role(panel, "prompter-current").Text, Below: Role(panel, "prompter-below").Text);
            return Expect(first.Above == "" && first.Current == state.Lines[0], $"first: {first}")
                ?? Expect(last.Current == state.Lines[^1] && last.Below == "", $"last: {last}")
                ?? Expect(Math.Abs(At(Role(panel, "prompter-current"), panel).Y - y) < .5, "the current line moved row");
        });

        Do("prompter panel: ‹ and › move one line, each a 40-epx target; ‹ dimmed and doing nothing on the first line, › on the last; the counter follows", () =>
        {
            var (state, panel, _) = Built(SpeechText);
            var back = Btn(panel, "prompter-back");
            var forward = Btn(panel, "prompter-forward");
            var counter = Role(panel, "prompter-counter");
            // This captures the state on the first line before any click. The dimmed opacity is
            // compared exactly against .45.
            var begin = (Text: counter.Text, Back: back.Enabled, Dim: back.Opacity);
            Click(back);                            // on the first line: nothing
            int atFirst = state.Position;
            Click(forward); Click(forward);
            var were = (Position: state.Position, Counter: counter.Text, Back: back.Enabled, Opacity: back.Opacity);
            Click(back);
            int stepped = state.Position;
            while (state.Position < state.Lines.Count - 1) Click(forward);      // walk to the end
            // This is read once the loop has reached the last line, so it should show › disabled
            // and dimmed.
            var end = (After: forward.Enabled, Opacity: forward.Opacity);
            Click(forward);                                                     // and nothing past it
            return Expect(begin.Text == $"1 of {state.Lines.Count}" && !begin.Back && begin.Dim == .45, $"at first: {begin}")
                ?? Expect(atFirst == 0, "‹ moved on the first line")
                ?? Expect(were.Position == 2 && were.Counter == $"3 of {state.Lines.Count}" && were.Back && were.Opacity == 1, $"two ›: {were}")
                ?? Expect(stepped == 1, $"‹: {stepped}")
                ?? Expect(!end.After && end.Opacity == .45 && state.Position == state.Lines.Count - 1, $"at the end: {end}, {state.Position}")
                ?? Expect(new[] { back, forward }.All(x => x.Bounds.Width >= 40 && x.Bounds.Height >= 40), "a target under 40")
                ?? Expect(AutomationProperties.GetName(back) == "Previous line" && AutomationProperties.GetName(forward) == "Next line", "their names");
        });

        Do("prompter panel: the mouse wheel — a notch down moves a line forward, up back, anywhere on the panel; a touchpad's quarter notches add up", () =>
        {
            var (state, panel, _) = Built(SpeechText);
            var current = Role(panel, "prompter-current");
            // A negative vertical delta counts as forward. Expected trace: -1 gives 1, -2 gives 3,
            // +1 gives 2, then four -.25 give 3.
            Wheel(current, panel, -1);              // a notch of the wheel, down: the next line
            int down = state.Position;
            // This raises the wheel on the panel itself rather than on a row, to show the whole
            // panel takes the wheel. Two notches move two lines.
            Wheel(panel, panel, -2);                // on the panel itself, two notches on
            int downMore = state.Position;
            Wheel(current, panel, +1);              // and up
            int up = state.Position;
            // No single quarter is a full notch, so the position should change only once the
            // fourth quarter brings the sum to one notch.
            for (int i = 0; i < 4; i++) Wheel(current, panel, -.25);    // a touchpad: four quarters is one notch
            int touchpad = state.Position;
            return Expect(down == 1 && downMore == 3 && up == 2 && touchpad == 3,
                          $"{down} {downMore} {up} {touchpad}");
        });

        Do("prompter panel: Edit and × do what they say — 40-epx targets at the right of the top row; the row's middle (208 epx, the island's tab) left free", () =>
        {
            var (_, panel, did) = Built(SpeechText);
            var edit = Btn(panel, "prompter-edit");
            var close = Btn(panel, "prompter-close");
            Click(edit); Click(close);
            // For a 520-epx panel this rectangle runs from x 156 to 364 and y 0 to 40. No control
            // or the counter may overlap it.
            var tab = new Rect((panel.Bounds.Width - 208) / 2, 0, 208, 40);
            var controls = new[] { Btn(panel, "prompter-back"), Btn(panel, "prompter-forward"), edit, close };
            var counter = Role(panel, "prompter-counter");
            // The order matters: Edit was clicked before ×, so the callbacks must have fired in
            // that order.
            return Expect(did.SequenceEqual(["Edit", "Close"]), string.Join(" ", did))
                ?? Expect(new[] { edit, close }.All(x => x.Bounds.Width >= 40 && x.Bounds.Height >= 40), "a target under 40")
                ?? Expect(At(close, panel).X + close.Bounds.Width <= panel.Bounds.Width && At(close, panel).X > At(edit, panel).X
                          && At(edit, panel).X > panel.Bounds.Width / 2, "not at the right")
                ?? Expect(controls.Cast<Visual>().Append(counter).All(v => !Box(v, panel).Intersects(tab)), "something in the tab's place")
                ?? Expect(AutomationProperties.GetName(edit) == "Edit the text" && AutomationProperties.GetName(close) == "Close the prompter", "their names")
                ?? Expect(Texts(edit).Contains("Edit"), "the word Edit");
        });

        Do("prompter panel: no text — 'Write your text first' with Edit and ×; no ‹ ›, no counter, no rows; a file that couldn't be read says why", () =>
        {
            // Text that is only spaces, a newline and a tab is expected to count as no text.
            var (state, panel, did) = Built("  \n\t ");
            // The visible texts are collected before the second SetText, so they reflect the plain
            // empty state.
            var say = Visible(panel);
            Click(Btn(panel, "prompter-edit"));
            // The second argument of SetText carries the reason the file couldn't be read, which
            // the empty line is expected to show word for word. Built passes null here.
            state.SetText("", "Couldn't read your text: access denied");
            Lay(panel);
            var note = Role(panel, "prompter-empty-line").Text;
            // Only Edit was clicked, so the callback list must hold exactly "Edit".
            return Expect(say.Contains("Write your text first"), "says: " + string.Join(" | ", say))
                ?? Expect(!Btn(panel, "prompter-back").IsEffectivelyVisible && !Btn(panel, "prompter-forward").IsEffectivelyVisible
                          && !Role(panel, "prompter-counter").IsEffectivelyVisible, "‹ › or the counter shown")
                ?? Expect(!Role(panel, "prompter-current").IsEffectivelyVisible, "a row shown")
                ?? Expect(Btn(panel, "prompter-edit").IsEffectivelyVisible && Btn(panel, "prompter-close").IsEffectivelyVisible, "Edit or × missing")
                ?? Expect(did.SequenceEqual(["Edit"]), "Edit did " + string.Join(" ", did))
                ?? Expect(note == "Couldn't read your text: access denied", note ?? "");
        });

        Do("prompter panel: nothing cut — every line of a long speech shows whole at 20 px, and a line of capitals is drawn smaller to fit, never an ellipsis; every word at 4.5:1 or more on black", () =>
        {
            // 480 is the panel's 520-epx width less 20 epx on each side.
            const double viewer = 480;            // 520 - 2·20
            // The speech is appended three more times, so the loop walks many wrapped lines rather
            // than a short sample.
            var (state, panel, _) = Built(SpeechText + "\n"
                + string.Concat(Enumerable.Repeat("Good morning everyone, and thank you for joining us today on such short notice. We have three things to cover: the numbers, the site in Mar Mikhael, and the keys for the first families.\nQuestions at the end, please — and thank you again for your patience with the permits this spring. ", 3)));
            // The loop walks every line through the current row, checking trimming and measured
            // width, then stepping and laying out again before the next line.
            for (int i = 0; i < state.Lines.Count; i++)
            {
                var row = Role(panel, "prompter-current");
                if (row.TextTrimming != TextTrimming.None) return "a line can be trimmed";
                // DesiredSize is the width the text asked for at measure time, so a line wider
                // than the viewer would be clipped or shrunk.
                if (row.DesiredSize.Width > viewer) return $"line {i + 1} \"{row.Text}\" is {row.DesiredSize.Width:0} epx in {viewer}";
                state.Step(+1);
                Lay(panel);
            }
            // and the case the rule exists for: a line of capitals on ONE line, drawn smaller to fit
            var caps = Role(Built("WOMBAT MOMMA, WOMBAT MOMMA, WOMBAT MOMMA").Panel, "prompter-current");
            // The current row is expected to sit directly inside a Viewbox. If it doesn't, the
            // cast throws, and Do turns that into a failure.
            var viewbox = (Viewbox)caps.Parent!;
            // Each text colour is composited over black first, because translucent brushes are
            // seen blended. The lowest ratio among the three must still be 4.5:1.
            double worst = new IBrush[] { Theme.T1, Theme.T2, Theme.T3 }
                .Select(b => Ratio(Over(((ISolidColorBrush)b).Color, Colors.Black), Colors.Black)).Min();
            // The check that the text's natural width exceeds 480 keeps the test honest: only then
            // does the Viewbox have to shrink the line to fit.
            return Expect(caps.Text == "WOMBAT MOMMA, WOMBAT MOMMA, WOMBAT MOMMA", $"the capitals cut in lines: {caps.Text}")
                ?? Expect(caps.DesiredSize.Width > viewer, $"the capitals fit at 20 px ({caps.DesiredSize.Width:0} epx): nothing shrunk, nothing proved")
                ?? Expect(viewbox.Bounds.Width <= viewer + .5 && caps.TextTrimming == TextTrimming.None, $"capitals {viewbox.Bounds.Width:0} epx in {viewer}")
                ?? Expect(worst >= 4.5, $"a word at {worst:0.00}:1");
        });

        Do("prompter panel: out of screen sharing — no note when excluded; 'Shows as a black box…' or 'Seen when…' when not, and the panel grows a row for it", () =>
        {
            var (state, panel, _) = Built(SpeechText);
            // By default the note is expected to be hidden and the panel to have its shorter
            // height, the same as when excluded from sharing.
            var plain = (Height: panel.Height, Shown: Role(panel, "prompter-note").IsEffectivelyVisible);
            // Assigning Capture changes the panel's height and note, so layout runs again before
            // anything is read.
            state.Capture = Capture.Black; Lay(panel);
            var black = (Height: panel.Height, Text: Role(panel, "prompter-note").Text, Shown: Role(panel, "prompter-note").IsEffectivelyVisible);
            state.Capture = Capture.Seen; Lay(panel);
            string text = Role(panel, "prompter-note").Text;
            // The note's bottom edge must lie within the panel's arranged height, with .5 epx of
            // slack for rounding.
            double bottom = At(Role(panel, "prompter-note"), panel).Y + Role(panel, "prompter-note").Bounds.Height;
            return Expect(plain.Height == PrompterRules.Height(false) && !plain.Shown, $"excluded: {plain}")
                ?? Expect(black.Height == PrompterRules.Height(true) && black.Text == PrompterRules.Note(Capture.Black) && black.Shown, $"black: {black}")
                ?? Expect(text == PrompterRules.Note(Capture.Seen), text ?? "")
                ?? Expect(bottom <= panel.Bounds.Height + .5, $"the note out of the panel ({bottom:0} in {panel.Bounds.Height:0})");
        });

        Do("prompter panel: a change only when there is one — ‹ on the first line, › on the last, the same capture: nothing to redraw", () =>
        {
            // This state has no panel attached; only its Changed event is counted.
            var state = new PrompterState();
            state.SetText("one\ntwo");
            int changes = 0;
            // The test expects exactly two Changed events across the six calls below. Moves that
            // can't happen, assigning the capture already in effect, and a repeated Rewind must
            // raise none.
            state.Changed += () => changes++;
            state.Step(-1);             // on the first line
            state.Step(+1);             // changes
            state.Step(+1);             // on the last
            state.Capture = Capture.Excluded;
            state.Rewind();             // already there
            state.Rewind();
            return Expect(changes == 2, $"{changes} changes for 2 real ones");
        });

        Do("prompter editor: light — ivory, his text in a white card with a hairline, 15 px; the count of words and lines; ink and mute at 4.5:1 or more", () =>
        {
            // The save callback returns null to report success; the save test below returns a
            // string to refuse.
            var editor = new PrompterEditorView(SpeechText, t => null);
            // The editor has no size of its own here, so it is laid out at 560 by 520 epx.
            Lay(editor, 560, 520);
            var card = Find<Border>(editor).Single(b => b.Classes.Contains("prompter-card"));
            string count = Find<TextBlock>(editor).Single(t => t.Classes.Contains("prompter-count")).Text!;
            var ivory = PrompterEditorView.Ivory;
            // The pairs checked are ink on the white card, mute on both ivory and white, and the
            // error colour on ivory.
            double worst = new[] {
                Ratio(Theme.Light.Ink, Colors.White), Ratio(PrompterEditorView.MuteColor, ivory),
                Ratio(PrompterEditorView.MuteColor, Colors.White), Ratio(PrompterEditorView.ErrorColor, ivory),
            }.Min();
            return Expect(editor.Background is ISolidColorBrush w && w.Color == ivory, "not ivory")
                ?? Expect(card.Background is ISolidColorBrush c && c.Color == Colors.White
                          && card.BorderThickness == new Thickness(1) && card.CornerRadius.TopLeft >= 10, "the card")
                ?? Expect(editor.Box.Text == SpeechText && editor.Box.AcceptsReturn && editor.Box.TextWrapping == TextWrapping.Wrap
                          && editor.Box.FontSize == 15, "the field")
                ?? Expect(count == PrompterRules.Count(SpeechText), count ?? "")
                ?? Expect(card.Bounds.Height > 250 && editor.SaveButton.Bounds.Height >= 36, $"the card {card.Bounds.Height:0} high, Save {editor.SaveButton.Bounds.Height:0}")
                ?? Expect(worst >= 4.5, $"a word at {worst:0.00}:1");
        });

        Do("prompter editor: Save writes exactly what is typed and raises Saved; Ctrl+S too; 'Not saved yet' once changed; a refused save says why and keeps the text", () =>
        {
            List<string> wrote = [];
            string? refuse = null;
            // While refuse is null the callback records the text and succeeds. Once refuse is set,
            // it returns that reason and records nothing.
            var editor = new PrompterEditorView("Hello", text => { if (refuse != null) return refuse; wrote.Add(text); return null; });
            int saved = 0;
            editor.Saved += () => saved++;
            Lay(editor, 560, 520);
            var said = Find<TextBlock>(editor).Single(t => t.Classes.Contains("prompter-said"));
            // Right after construction nothing has changed yet, so the editor should not be dirty
            // and the saved note should be hidden.
            var begin = (Dirty: editor.Dirty, Said: said.IsVisible);
            editor.Box.Text = "Hello everyone\nSecond line";
            var typed = (Dirty: editor.Dirty, Note: said.Text);
            // Save is driven by raising Button.ClickEvent directly, with no pointer events.
            editor.SaveButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            var first = (Wrote: wrote.LastOrDefault(), Saved: saved, Dirty: editor.Dirty, Said: said.IsVisible);
            editor.Box.Text = "Third";                                                      // Ctrl+S
            // Ctrl+S is raised as a KeyDown on the text box, with the box as its source.
            editor.Box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.S, KeyModifiers = KeyModifiers.Control, Source = editor.Box });
            var typedCtrl = (Wrote: wrote.LastOrDefault(), Saved: saved);
            // From here on saves are refused, so the next attempt must keep the text, stay dirty
            // and show the reason.
            refuse = "the disk is full";
            editor.Box.Text = "Fourth";
            editor.SaveButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // The count should stay at 2, because the refused save must not reach the recorded
            // list.
            var refused = (Box: editor.Box.Text, Saved: saved, Dirty: editor.Dirty, Note: said.Text, Wrote: wrote.Count);
            return Expect(!begin.Dirty && !begin.Said, $"at first: {begin}")
                ?? Expect(typed.Dirty && typed.Note == "Not saved yet", $"typed: {typed}")
                ?? Expect(first is { Wrote: "Hello everyone\nSecond line", Saved: 1, Dirty: false, Said: false },
                          $"Save: {first}")
                ?? Expect(typedCtrl is { Wrote: "Third", Saved: 2 }, $"Ctrl+S: {typedCtrl}")
                ?? Expect(refused is { Box: "Fourth", Saved: 2, Dirty: true, Note: "Couldn't save: the disk is full", Wrote: 2 },
                          $"refused: {refused}")
                ?? Expect(editor.SaveButton.Content as string == "Save", "the button's word");
        });

        // Each Do has already run by this point, so the list holds every result in the order
        // written.
        return all;

        // This runs one test and stores a Check. A null reason means it passed. An exception
        // becomes a failure naming its type and message, so one broken test never stops the rest.
        void Do(string name, Func<string?> body)
        {
            string? why;
            try { why = body(); }
            catch (Exception e) { why = "threw " + e.GetType().Name + ": " + e.Message; }
            all.Add(new Check(name, why));
        }

        // Returns null when the condition holds, otherwise the reason text, so checks can be
        // chained with ??.
        static string? Expect(bool ok, string why) => ok ? null : why;

        // Builds a state, steps it forward the given number of times, wraps it in an overlay and
        // lays that out. The returned list records which callbacks fired, in order.
        static (PrompterState State, PrompterOverlay Panel, List<string> Did) Built(string text, int steps = 0)
        {
            List<string> did = [];
            var state = new PrompterState();
            state.SetText(text, null);
            // Stepping happens before the overlay exists, so the panel is first built already on
            // that line.
            for (int i = 0; i < steps; i++) state.Step(+1);
            // The two callbacks stand in for Edit and Close by appending their names, which is how
            // the tests tell which one fired.
            var panel = new PrompterOverlay(state, () => did.Add("Edit"), () => did.Add("Close"));
            Lay(panel);
            return (state, panel, did);
        }
    }

    // ---------------------------------------------------------------------------------------------

    private static void Lay(PrompterOverlay o)
    {
        // The overlay is measured and arranged at its own Width and Height. The capture test reads
        // Height to see the panel grow a row.
        o.Measure(new Size(o.Width, o.Height));
        o.Arrange(new Rect(0, 0, o.Width, o.Height));
    }

    private static void Lay(Control c, double w, double h)
    {
        // Any control can be laid out here at an explicit size, which the editor tests need.
        c.Measure(new Size(w, h));
        c.Arrange(new Rect(0, 0, w, h));
    }

    /// <summary>
    /// Single throws if no TextBlock, or more than one, carries the class, and Do records that as a
    /// failure.
    /// </summary>
    private static TextBlock Role(ILogical root, string role) =>
        Find<TextBlock>(root).Single(t => t.Classes.Contains(role));

    private static PrompterOverlay.Btn Btn(ILogical root, string role) =>
        Find<PrompterOverlay.Btn>(root).Single(b => b.Classes.Contains(role));

    /// <summary>
    /// Only texts that are effectively visible and not empty are kept, so hidden rows in the empty
    /// state don't count.
    /// </summary>
    private static List<string> Visible(Control root) =>
        Find<TextBlock>(root).Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text!).ToList();

    private static List<string> Texts(ILogical root) =>
        [.. Find<TextBlock>(root).Select(t => t.Text ?? "")];

    /// <summary>
    /// Walks the logical tree depth first, yielding the root itself before its children, so the
    /// search includes the starting control.
    /// </summary>
    private static IEnumerable<X> Find<X>(ILogical root) where X : class
    {
        if (root is X x) yield return x;
        foreach (var c in root.LogicalChildren)
            foreach (var f in Find<X>(c)) yield return f;
    }

    /// <summary>
    /// If the two visuals share no common tree, the result is NaN, and every comparison against it
    /// is false, so those Expects fail.
    /// </summary>
    private static Point At(Visual v, Visual root) =>
        v.TranslatePoint(new Point(0, 0), root) ?? new Point(double.NaN, double.NaN);

    /// <summary>
    /// This is the visual's own size placed at its offset inside the root, used for the overlap
    /// test against the tab.
    /// </summary>
    private static Rect Box(Visual v, Visual root) => new(At(v, root), v.Bounds.Size);

    /// <summary>
    /// Only solid brushes are compared, by colour alone. Any other brush type counts as different.
    /// </summary>
    private static bool Same(IBrush? a, IBrush b) =>
        a is ISolidColorBrush x && b is ISolidColorBrush y && x.Color == y.Color;

    /// <summary>
    /// This simulates a left-button release at the control's centre. No press is raised before it.
    /// </summary>
    private static void Click(Control c) =>
        c.RaiseEvent(new PointerReleasedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            c, new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
            KeyModifiers.None, MouseButton.Left));

    /// <summary>
    /// The wheel delta is purely vertical and the point is fixed at (10, 10), so only the sign and
    /// size of y affect the result.
    /// </summary>
    private static void Wheel(Control over, Visual root, double y) =>
        over.RaiseEvent(new PointerWheelEventArgs(over, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            root, new Point(10, 10), 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.Other),
            KeyModifiers.None, new Vector(0, y)));

    /// <summary>One translucent colour composited over another — what the eye sees, for the word ratios.</summary>
    private static Color Over(Color c, Color under)
    {
        // a is the colour's opacity as a fraction. For example, white at alpha 166 over black
        // mixes to Math.Round(166/255·255 + 0) = 166 per channel.
        double a = c.A / 255.0;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }

    /// <summary>WCAG 2.1 contrast ratio.</summary>
    private static double Ratio(Color x, Color y)
    {
        // The brighter luminance goes on top. White against black gives (1 + .05)/(0 + .05) = 21.
        double a = Luminance(x), b = Luminance(y);
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);

        static double Luminance(Color c) => .2126 * Ch(c.R) + .7152 * Ch(c.G) + .0722 * Ch(c.B);

        // This turns a gamma-encoded channel into linear light: 0 gives 0, 255 gives 1, and small
        // values use the straight-line segment.
        static double Ch(byte v) => v / 255.0 is var x && x <= .04045 ? x / 12.92 : Math.Pow((x + .055) / 1.055, 2.4);
    }
}
