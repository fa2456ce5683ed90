/*
 * Runs the notes window's checks against real files in a throwaway temp folder and reports each
 * outcome as a named Check whose failure text is null on success. Every check builds a NotesStore
 * and a NotesView that share one clock, a local variable the test advances by hand, so the
 * debounce timing needs no real waiting. The view is laid out at a fixed size, and its controls
 * are then found through the logical tree by style class or automation name. The test acts on them
 * through raised Enter keys and Click events, or by calling the view's timer and lifecycle methods
 * directly. Results are read back from the view's text, from the timer's state and from the bytes
 * on disk.
 */
using Solriria.Core;
using static Solriria.Core.SelfTest;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace Solriria.UI;

/// <summary>The notes window's checks: a to-do is added, ticked, removed, shown and kept
/// on disk; a key in the notes box is written a quiet second later and not before; a file
/// that cannot be read is shown as it is, said in coral, not typed over and not written;
/// and every word is in the brand font at 12 to 22 px and at least 4.5:1 on what sits under
/// it, nothing is cut, every button is named, ticks and × are at least 32 px, and no caret
/// blinks while the window rests.</summary>
public static class NotesViewSelfTest
{
    /// <summary>
    /// Runs all five checks when called, in order, and returns them as a filled list.
    /// </summary>
    public static IEnumerable<Check> Run()
    {
        var all = new List<Check>();
        // A fixed instant with a +3 h offset, so the times handed to the store are the same on
        // every run.
        var t0 = new DateTimeOffset(2026, 10, 13, 9, 30, 0, TimeSpan.FromHours(3));

        // Any exception in a body is turned into that check's failure text, so one broken check
        // does not stop the ones after it.
        void check(string name, Func<string?> body)
        {
            string? failure;
            try { failure = body(); } catch (Exception e) { failure = $"threw {e.GetType().Name}: {e.Message}"; }
            all.Add(new Check(name, failure));
        }

        check("notes window: Enter adds a to-do (a blank line does nothing), the open ones then Done; a tick moves one under Done and back, × removes it; the header says “2 to do”, as All's tile does", () => InTemp(dir =>
        {
            var now = t0;
            // The store's and the view's clock both read the local `now`, so moving `now` moves
            // time for both of them.
            var store = Fresh(dir, () => now);
            var view = Laid(new NotesView(store, () => now));
            var add = Box(view, "todo-add");
            var addButton = Find<Button>(view).Single(b => b.Classes.Contains("todo-add-button"));
            // Read before anything is typed, because the Add button is expected to be disabled
            // while the box is empty.
            var enabledEmpty = addButton.IsEnabled;

            // Each add moves the clock one minute on, which gives every to-do its own time. The
            // expected order is the order in which they were written.
            Enter(add, "Call the notary"); now = now.AddMinutes(1);       // a line in the order written
            Enter(add, "   ");             now = now.AddMinutes(1);       // a blank one adds nothing
            add.Text = "Pay the plumber";
            var enabledWords = addButton.IsEnabled;
            Click(addButton);                                              // → the list, box cleared
            now = now.AddMinutes(1);
            Enter(add, "Book the venue");  now = now.AddMinutes(1);       // Enter again

            var added = Rows(view, "todo-row");
            // Expected to read "3 to do" here, because the blank entry added nothing.
            var count = Count(view);
            var leftover = add.Text;

            Click(Button(view, "Mark as done: Pay the plumber"));         // the whole line
            var afterTick = Rows(view, "todo-row");
            var done      = Rows(view, "done-row");
            var countTicked = Count(view);
            var doneHead  = Find<TextBlock>(view).Any(x => x.Classes.Contains("done-head") && x.Text == "Done");

            Click(Button(view, "Remove: Book the venue"));                // the × of one to do
            Click(Button(view, "Mark as not done: Pay the plumber"));     // the check back
            var afterBack = Rows(view, "todo-row");
            var doneBack  = Rows(view, "done-row");
            var countBack = Count(view);

            // A second store loaded from the same folder proves the changes reached disk. Only two
            // to-dos are expected, because "Book the venue" was removed.
            var reOpened = Fresh(dir, () => now);                          // …and on disk

            // Each Expect returns null on success, so ?? yields the first failing message, or null
            // when all pass.
            return Expect(!enabledEmpty && enabledWords, $"Add enabled empty {enabledEmpty}, with words {enabledWords}")
                ?? Expect(Listed(added) == "Call the notary | Pay the plumber | Book the venue"
                      && count == "3 to do" && leftover == "",
                      $"three added: {Listed(added)}, “{count}”, box “{leftover}”")
                ?? Expect(Listed(afterTick) == "Call the notary | Book the venue"
                      && Listed(done) == "Pay the plumber" && countTicked == "2 to do" && doneHead,
                      $"ticked: {Listed(afterTick)} / done {Listed(done)}, “{countTicked}”, Done head {doneHead}")
                ?? Expect(Listed(afterBack) == "Call the notary | Pay the plumber"
                      && doneBack.Count == 0 && countBack == NotesRules.TileLine(store.OpenTodos),
                      $"back: {Listed(afterBack)} / done {Listed(doneBack)}, “{countBack}”")
                ?? Expect(string.Join(" | ", reOpened.Todos.Select(x => x.Text))
                      == "Call the notary | Pay the plumber",
                      $"on disk: {string.Join(" | ", reOpened.Todos.Select(x => x.Text))}");
        }));

        check("notes window: typing waits a second, then the file is written — nothing before, each key pushes it back, the timer stops once written; the window going behind or closing writes what is left; a text the window loads is no key", () => InTemp(dir =>
        {
            var now = t0;
            Directory.CreateDirectory(dir);
            // The file already holds "hello" before the view opens. Loading it must not count as a
            // key, so the timer is expected to be off afterwards.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "hello");          // an earlier version written down
            var store = Fresh(dir, () => now);
            var view = Laid(new NotesView(store, () => now));
            var box = Box(view, "notes-text");

            var loaded        = (shown: box.Text, timer: view.Debounce.IsEnabled);
            var onDisk        = store.NotesPath;
            box.Text = "Monday";                                                  // a key: the text changed
            // Right after a key, the timer runs with a one-second interval and the file still
            // holds "hello".
            var afterKey      = (timer: view.Debounce.IsEnabled, interval: view.Debounce.Interval, file: File.ReadAllText(onDisk));
            now = now.AddMilliseconds(600);
            box.Text = "Monday, 10";                                              // a second key at 0.6 s
            now = now.AddMilliseconds(600);
            // The last key came at 0.6 s, so at 1.2 s only 0.6 s of quiet has passed. Nothing is
            // written, and the timer is expected to be re-armed for the 1 s − 0.6 s = 400 ms that
            // remain.
            view.SaveTick();                                                     // the tick at 1.2 s, only 0.6 s after the last key
            var firstTick     = (timer: view.Debounce.IsEnabled, interval: view.Debounce.Interval, file: File.ReadAllText(onDisk));
            now = now.AddMilliseconds(400);                                       // 1.6 s, a quiet second after the last key
            view.SaveTick();                                                     // the re-armed tick writes
            // At 1.6 s a full second has passed since the last key. The file is expected to hold
            // "Monday, 10", the timer to stop, and the footer to start with "Saved at ".
            var settled       = (timer: view.Debounce.IsEnabled, file: File.ReadAllText(onDisk), status: Status(view));

            box.Text = "Monday, 10, notary";                                     // a key first, the one standing to be written
            // Flush is expected to return true when it writes the text still pending and to leave
            // the timer off.
            var flushed = view.Flush();                                           // going behind writes it, and says so

            return Expect(loaded.shown == "hello" && !loaded.timer,
                      $"loaded “{loaded.shown}”, timer {loaded.timer}")
                ?? Expect(afterKey is { timer: true, interval: var i1, file: "hello" } && i1 == TimeSpan.FromSeconds(1),
                      $"after a key: timer {afterKey.timer} {afterKey.interval}, file “{afterKey.file}”")
                ?? Expect(firstTick is { timer: true, interval: var i2, file: "hello" } && i2 == TimeSpan.FromMilliseconds(400),
                      $"at 1.2 s, the last key at 0.6 s: timer {firstTick.timer} {firstTick.interval}, file “{firstTick.file}”")
                ?? Expect(settled is { timer: false, file: "Monday, 10" } && settled.status.StartsWith("Saved at "),
                      $"at 1.6 s: timer {settled.timer}, file “{settled.file}”, “{settled.status}”")
                ?? Expect(flushed && !view.Debounce.IsEnabled && File.ReadAllText(onDisk) == "Monday, 10, notary",
                      "Flush did not write what was left");
        }));

        check("notes window: a file it can't read says so in coral with “Show the file”, the box takes no key and nothing is written; the to-do list's file too — no line to add, no tick; a close that can't write is refused once and said", () => InTemp(dir =>
        {
            Directory.CreateDirectory(dir);
            var kept = new byte[] { 0x43, 0x61, 0x66, 0xE9 };                    // “Café” in the windows-1252 an old file came in
            File.WriteAllBytes(Path.Combine(dir, "notes.txt"), kept);
            // Broken JSON, so the to-do file cannot be read.
            File.WriteAllText(Path.Combine(dir, "todo.json"), "{ half");
            var now = t0;
            var store = Fresh(dir, () => now);
            var shown = new List<string>();
            // Reveal is replaced by a list's Add, so clicking "Show the file" records the path
            // instead of opening anything. The expected order is the to-do path, then the notes
            // path.
            var view = Laid(new NotesView(store, () => now) { Reveal = shown.Add });
            var box = Box(view, "notes-text");

            var problems = Find<TextBlock>(view).Where(x => x.Classes.Contains("notes-problem") && x.IsEffectivelyVisible)
                                                .Select(x => x.Text ?? "").ToList();   // the alert line and the To-do list's own
            var reveals = Find<Button>(view).Where(b => b.Classes.Contains("notes-reveal") && b.IsEffectivelyVisible).ToList();
            foreach (var b in reveals) Click(b);
            // Flushing a read-only view must leave both files exactly as they were.
            view.Flush();                                                         // a key while read-only writes nothing either
            // Compares the raw bytes, so any re-encoding of the unreadable notes file would show
            // up.
            var untouched    = File.ReadAllBytes(store.NotesPath).SequenceEqual(kept)
                            && File.ReadAllText(store.TodoPath) == "{ half";
            // Every problem line, visible or not, must be a solid brush in Theme.Light.CoralDeep.
            var coral        = Find<TextBlock>(view).Where(x => x.Classes.Contains("notes-problem")).All(x => x.Foreground is ISolidColorBrush s && s.Color == Theme.Light.CoralDeep);

            // A close that can't write says so and is not written; the store re-read still shows the text, written once it can be.
            var second     = Path.Combine(dir, "other");
            var storeSecond = Fresh(second, () => now);
            var viewSecond  = Laid(new NotesView(storeSecond, () => now));
            Box(viewSecond, "notes-text").Text = "kept here";
            // The folder is deleted again further down. After that, the reopened view is expected
            // to write successfully.
            Directory.CreateDirectory(storeSecond.NotesPath + ".tmp");           // nothing on this box writes while that path is a folder
            var flushedClosing = viewSecond.Flush();
            // After the flush fails, the footer is expected to read "Not saved — close again".
            viewSecond.RefuseClose();
            var status         = Status(viewSecond);
            storeSecond.LoadNotes();                                             // "a restart" — the store re-reads
            // The reopened view is expected to show "kept here" and to have its timer already
            // running, since the text was never written.
            var viewReopened   = Laid(new NotesView(storeSecond, () => now));
            var boxReopened    = Box(viewReopened, "notes-text");
            var shownAgain     = boxReopened.Text == "kept here" && viewReopened.Debounce.IsEnabled;
            Directory.Delete(storeSecond.NotesPath + ".tmp");
            var writtenOnce    = viewReopened.Flush() && File.ReadAllText(storeSecond.NotesPath) == "kept here";

            return Expect(box.IsReadOnly && box.Text == "Café", $"the notes box: read-only {box.IsReadOnly}, “{box.Text}”")
                ?? Expect(problems.Count == 2 && problems.Any(p => p.Contains("notes.txt")) && problems.Any(p => p.Contains("todo.json")) && coral,
                      "said: " + Listed(problems))
                ?? Expect(reveals.Count == 2 && shown.SequenceEqual(new[] { store.TodoPath, store.NotesPath }), "shown: " + Listed(shown))
                ?? Expect(!Box(view, "todo-add").IsEnabled && !Find<Button>(view).Any(b =>
                          b.Classes.Contains("todo-tick") && b.IsEnabled), "a to-do can be added or ticked")
                ?? Expect(untouched, "a file it can't read was written over")
                ?? Expect(Status(view) == "Read-only: nothing is written.", "the footer: “" + Status(view) + "”")
                ?? Expect(!flushedClosing && status.StartsWith("Not saved — close again"),
                      $"a close that can't write: flushed {flushedClosing}, said “{status}”")
                ?? Expect(shownAgain & writtenOnce, $"opened again: the text shown and its second running {shownAgain}, written once it could be {writtenOnce}");
        }));

        check("notes window: light and calm — Outfit, 12 to 22 px, every word ≥ 4.5:1 on what is under it (the ivory, a white card), nothing cut; ticks and × at least 32 epx, each named for a reader with its to-do", () => InTemp(dir =>
        {
            var now = t0;
            var store = Fresh(dir, () => now);
            // Three to-dos, each a minute apart. The last one is ticked, and two lines of notes
            // are saved, so the view has open rows, a Done row and a filled notes box.
            foreach (var line in new[] { "Call the notary about F04-A3",
                                         "Pick up the keys of the Rail Heights show flat before Thursday's visit",
                                         "Book the photographer" }) { store.AddTodo(line); now = now.AddMinutes(1); }
            store.Toggle(store.Todos.Last().Id);                                 // one under Done
            store.Edit("Monday\n— Notary at 10");
            store.SaveNow();

            var unreadable = Path.Combine(dir, "ro"); Directory.CreateDirectory(unreadable);
            File.WriteAllBytes(Path.Combine(unreadable, "notes.txt"), new byte[] { 0xE9 }); // the windows-1252 an old file came in
            File.WriteAllText(Path.Combine(unreadable, "todo.json"), "?");
            // One view in normal use and one over unreadable files, so both the ordinary controls
            // and the read-only alert lines are measured.
            var views = new (string, NotesView)[]
            {
                ("in use",     Laid(new NotesView(store, () => now) { Reveal = _ => { } })),          // rows, the notes box, add button
                ("read-only",  Laid(new NotesView(Fresh(unreadable, () => now), () => now) { Reveal = _ => { } }))  // the read-only alerts
            };
            foreach (var (label, view) in views)
            {
                // The font is checked on the view as a whole and again on each text block below.
                if (view.GetValue(TextElement.FontFamilyProperty) != Theme.Brand) return label + ": the view is not in Outfit";
                // Only non-empty text whose whole logical ancestry is visible is measured.
                foreach (var t in Find<TextBlock>(view).Where(x => !string.IsNullOrEmpty(x.Text)
                                                                   && Up(x).OfType<Visual>().All(p => p.IsVisible)))
                {
                    // Text whose logical parent is a button skips the cut test further down.
                    var inButton = ((ILogical)t).LogicalParent is Avalonia.Controls.Button;
                    // The allowed font sizes run from 12 to 22 px, both ends included.
                    if (t.FontSize < 12 || t.FontSize > 22) return $"{label}: “{t.Text}” at {t.FontSize}";
                    if (t.FontFamily != Theme.Brand) return $"{label}: “{t.Text}” in {t.FontFamily}";

                    var chain = Up(t).ToList();                                  // own → window
                    if (chain.OfType<Visual>().Any(x => x.Opacity < 1)) continue; // exempt while retreated
                    if (chain.OfType<InputElement>().Any(x => !x.IsEffectivelyEnabled)) continue;   // exempt while disabled

                    var under = NotesView.Ivory;
                    // Composites backgrounds from the outermost ancestor inward, starting on the
                    // ivory. Index 0 is the text block itself and is skipped. An inner card
                    // therefore lands on top of the panels around it.
                    for (var i = chain.Count - 1; i >= 1; i--) if (Back(chain[i]) is ISolidColorBrush b) under = Over(b.Color, b.Opacity, under);
                    if (t.Foreground is not ISolidColorBrush f) return $"{label}: “{t.Text}” has no plain colour";
                    // The text's own colour is blended onto that background before the ratio is
                    // taken, so a translucent foreground counts at its real strength.
                    var ratio = Ratio(Over(f.Color, f.Opacity, under), under);
                    if (ratio < 4.5) return $"{label}: “{t.Text}” at {ratio:0.00}:1";
                    if (!inButton)
                    {
                        // A wrapping copy of the text is measured at the real block's width. If it
                        // needs more height than the block was given, with half a pixel allowed
                        // for rounding, the text is cut.
                        var fit = new TextBlock { Text = t.Text, FontSize = t.FontSize, FontWeight = t.FontWeight,
                                                  FontFamily = t.FontFamily, LineHeight = t.LineHeight, TextWrapping = TextWrapping.Wrap };
                        fit.Measure(new Size(t.Bounds.Width, double.PositiveInfinity));
                        if (fit.DesiredSize.Height > t.Bounds.Height + .5) return $"{label}: cut — “{t.Text}”";
                    }
                }
                // Every visible button needs an automation name. Ticks and × buttons must also be
                // at least 32 × 32.
                foreach (var b in Find<Button>(view).Where(x => x.IsEffectivelyVisible))
                {
                    var name = AutomationProperties.GetName(b);
                    if (string.IsNullOrWhiteSpace(name)) return $"{label}: a button with no name";
                    if ((b.Classes.Contains("todo-tick") || b.Classes.Contains("todo-remove"))
                        && (b.Bounds.Width < 32 || b.Bounds.Height < 32)) return $"{label}: “{name}” is {b.Bounds.Size}";
                }
            }
            // The names come from the normal-use view only, since that is the one with to-do rows.
            var names = Find<Button>(views[0].Item2).Select(AutomationProperties.GetName).ToList();
            return Expect(names.Contains("Mark as done: Call the notary about F04-A3")        // one tick per to-do, named for it
                      && names.Contains("Mark as not done: Book the photographer")
                      && names.Contains("Remove: Book the photographer")
                      && names.Contains("Earlier versions") && names.Contains("Add"),
                      "named: " + Listed(names));
        }));

        check("notes window: at rest — no timer once the text is written; behind another window the caret blinks no more (no timer at all), in front again it blinks as Windows' boxes do", () => InTemp(dir =>
        {
            var now = t0;
            // A fresh view with empty files. It is expected to hold two text boxes, the add box
            // and the notes box.
            var view = Laid(new NotesView(Fresh(dir, () => now), () => now));
            var boxes = Find<TextBox>(view).ToList();

            Box(view, "notes-text").Text = "x";
            now = now.AddSeconds(1);
            // One second after the key, the tick writes, and the timer is expected to stop.
            view.SaveTick();
            var stillSettled = !view.Debounce.IsEnabled;                         // written, the timer stops
            view.Rest();
            // Rest is expected to set every box's caret blink interval to zero.
            var rested = boxes.All(b => b.CaretBlinkInterval == TimeSpan.Zero);  // the same boxes, now with no blinking clock at all
            view.Wake();
            // After Wake, the property is expected to have no local value again. The platform
            // default then applies and must be positive.
            var back = boxes.All(b => !b.IsSet(TextBox.CaretBlinkIntervalProperty)
                                    && b.CaretBlinkInterval > TimeSpan.Zero);    // Windows' clock again, the one the platform draws by

            return Expect(boxes.Count == 2, $"{boxes.Count} text boxes")
                ?? Expect(stillSettled, "the one-second timer still runs after the save")
                ?? Expect(rested, "behind another window, a caret still blinks")
                ?? Expect(back, "in front again, a caret does not blink as Windows' do");
        }));

        return all;
    }

    /// <summary>
    /// Loads both the to-do file and the notes file straight away, with the given clock as the
    /// store's time source.
    /// </summary>
    static NotesStore Fresh(string dir, Func<DateTimeOffset> now)
    { var s = new NotesStore(dir) { Now = now }; s.LoadTodos(); s.LoadNotes(); return s; }

    /// <summary>
    /// Lays the view out at 440 × 680, so the measured Bounds used by the size and cut checks are
    /// real numbers.
    /// </summary>
    static NotesView Laid(NotesView v)
    {
        v.Measure(new Size(440, 680)); v.Arrange(new Rect(0, 0, 440, 680));
        // Content inside a ScrollViewer is measured at unlimited height and arranged at its full
        // desired height. Rows below the fold then get real bounds as well.
        foreach (var sv in Find<ScrollViewer>(v))                     // the scrolled content laid out at its full height
            if (sv.Content is Control c)
            { c.Measure(new Size(sv.Bounds.Width, double.PositiveInfinity));
              c.Arrange(new Rect(0, 0, sv.Bounds.Width, c.DesiredSize.Height)); }
        return v;
    }

    /// <summary>
    /// Single throws when a class matches no box or more than one. The check turns that into a
    /// failure.
    /// </summary>
    static TextBox Box(NotesView v, string role) =>
        Find<TextBox>(v).Single(b => b.Classes.Contains(role));

    static Button Button(NotesView v, string name) =>
        Find<Button>(v).Single(b => AutomationProperties.GetName(b) == name);

    /// <summary>The to-dos' lines of the rows of one kind, in the order the window draws
    /// them.</summary>
    static List<string> Rows(NotesView v, string kind) =>
        Find<Grid>(v).Where(g => g.Classes.Contains(kind))
                     .Select(g => Find<TextBlock>(g).First(x => x.Classes.Contains("todo-text")).Text!).ToList();

    /// <summary>
    /// Single throws unless exactly one text block carries this class.
    /// </summary>
    static string Count(NotesView v) =>
        Find<TextBlock>(v).Single(x => x.Classes.Contains("notes-count")).Text!;

    /// <summary>
    /// Returns "" when the footer text is null, so calls like StartsWith on the result do not
    /// throw.
    /// </summary>
    static string Status(NotesView v) =>
        Find<TextBlock>(v).Single(x => x.Classes.Contains("notes-status")).Text ?? "";

    /// <summary>One Enter in a box.</summary>
    static void Enter(TextBox box, string text)
    {
        box.Text = text;
        // The KeyDown event is raised directly on the box with the Enter key, after its text has
        // been set.
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = box });
    }

    /// <summary>
    /// Raises the button's Click routed event directly on it.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// A depth-first, pre-order walk of the logical tree that includes the root itself. Matches
    /// come out in tree order, which the Rows and reveal checks rely on.
    /// </summary>
    static IEnumerable<X> Find<X>(ILogical root) where X : class
    { if (root is X hit) yield return hit;
      foreach (var c in root.LogicalChildren) foreach (var h in Find<X>(c)) yield return h; }

    /// <summary>
    /// Yields the element first, then each logical parent up to the top, skipping anything that is
    /// not a StyledElement.
    /// </summary>
    static IEnumerable<StyledElement> Up(StyledElement e)
    { for (ILogical? p = e; p is not null; p = p.LogicalParent) if (p is StyledElement s) yield return s; }

    /// <summary>
    /// Only Border and Panel backgrounds count. Every other element is treated as transparent.
    /// </summary>
    static IBrush? Back(StyledElement e) => e switch { Border b => b.Background, Panel p => p.Background, _ => null };

    /// <summary>
    /// Alpha blending: the effective alpha is the colour's own alpha times the brush opacity. For
    /// example, opaque black at opacity 0.5 over white gives 0.5 × 0 + 0.5 × 255 = 127.5, which
    /// Math.Round takes to 128.
    /// </summary>
    static Color Over(Color c, double opacity, Color under)
    {
        double a = c.A / 255.0 * opacity;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }

    /// <summary>
    /// Contrast as (lighter + 0.05) / (darker + 0.05) of sRGB relative luminance. White against
    /// black gives 1.05 / 0.05 = 21.
    /// </summary>
    static double Ratio(Color x, Color y)
    {
        static double L(Color c) => .2126 * Ch(c.R) + .7152 * Ch(c.G) + .0722 * Ch(c.B);
        // Linearises one sRGB channel. Values at or below 0.04045 use the straight segment, and
        // higher values use the 2.4 power curve.
        static double Ch(byte v) { double n = v / 255.0; return n <= .04045 ? n / 12.92 : Math.Pow((n + .055) / 1.055, 2.4); }
        var (a, b) = (L(x), L(y));
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }

    static string? InTemp(Func<string, string?> body)
    {
        // A GUID in "N" form makes the folder unique for each call, so checks never see each
        // other's files.
        var dir = Path.Combine(Path.GetTempPath(), "solriria-notes-view-" + Guid.NewGuid().ToString("N"));
        // Cleanup failures are swallowed, so the body's result or exception is not replaced by a
        // delete error.
        try { return body(dir); } finally { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Returns null when the condition holds, which lets the checks chain calls with ?? to reach
    /// the first failure.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;
    internal static string Listed(IEnumerable<string> s) => string.Join(" | ", s);
}
