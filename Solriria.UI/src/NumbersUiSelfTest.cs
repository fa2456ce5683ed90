/*
 * Builds number windows from fixed states at a 420-wide layout, presses their buttons by raising
 * pointer and key events, and reads back what they show, what they open or copy, and how they
 * look. Each named check in Run goes through Do, so a failure or an exception becomes one Check
 * and the rest still run. Find walks the logical tree and finds every text block and button of a
 * class. Under, Over and Ratio composite backgrounds and compute the contrast of each word against
 * what is under it. Views must be laid out with Laid, or Relaid after a click, before bounds are
 * read.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Solriria.Core;
using static Solriria.Core.SelfTest;

namespace Solriria.UI;

/// <summary>
/// Pressed and walked: what the window says when it has found numbers, when it has found none,
/// that OCR is missing, that words are still being read, that a read failed; that WhatsApp and
/// Copy do what their names say and only then; that a long list scrolls; that everything keeps
/// the house's look — touch targets, nothing cut, words on what is under them.
/// </summary>
public static class NumbersUiSelfTest
{
    /// <summary>
    /// Both Laid and Relaid use this one layout width. Height is left unbounded, so the view takes
    /// its full desired height and nothing is clipped by the test itself.
    /// </summary>
    const double Width = 420;

    /// <summary>
    /// Shows the state first, then measures at the fixed width, then arranges to exactly the height
    /// asked for. Bounds used later come from this arrange.
    /// </summary>
    static NumbersView Laid(NumbersView v, NumbersState s)
    {
        v.Show(s);
        v.Measure(new Size(Width, double.PositiveInfinity));
        v.Arrange(new Rect(0, 0, Width, v.DesiredSize.Height));
        return v;
    }

    /// <summary>
    /// A click can change a caption, for example Copy becoming Copied. Every layoutable is
    /// invalidated so the changed text is measured again rather than left at its old size.
    /// </summary>
    static void Relaid(NumbersView v)
    {
        foreach (var c in Find<Layoutable>(v)) c.InvalidateMeasure();
        v.Measure(new Size(Width, double.PositiveInfinity));
        v.Arrange(new Rect(0, 0, Width, v.DesiredSize.Height));
    }

    /// <summary>The tappable buttons of one class, in order.</summary>
    static List<Border> Buttons(Control root, string cls)
        => Find<Border>(root).Where(b => b.Classes.Contains(cls)).ToList();

    /// <summary>The text of every text block of one class, in order.</summary>
    static string Texts(Control root, string cls)
        => string.Join(" ", Find<TextBlock>(root).Where(t => t.Classes.Contains(cls)).Select(t => t.Text));

    /// <summary>Of a button: its plain word — the first text block of its caption.</summary>
    static string? Word(Border pill)
        => Find<TextBlock>(pill).FirstOrDefault()?.Text;

    /// <summary>What a tap does: pressed and let go over the button.</summary>
    static void Click(Control c)
        => c.RaiseEvent(new PointerReleasedEventArgs(c,
            new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), c,
            new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), 0,
            new PointerPointProperties(default, PointerUpdateKind.LeftButtonReleased),
            default, MouseButton.Left));

    /// <summary>What the keyboard does: the key pressed while the button has keyboard focus.</summary>
    static void Press(Control c, Key key)
        => c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, Source = c });

    /// <summary>Everything of type X under this window, shown or not — a scrolled-off row still counts.</summary>
    static IEnumerable<X> Find<X>(ILogical root) where X : class
    {
        // The walk is depth-first with the root first, so results come in tree order. The checks
        // rely on that order, where index 0 is the first row.
        if (root is X hit) yield return hit;
        foreach (var child in root.LogicalChildren)
            foreach (var it in Find<X>(child)) yield return it;
    }

    /// <summary>
    /// The plain ground a word sits on — what any solid brush carries between it and the view's ivory.
    /// </summary>
    static Color Under(StyledElement e)
    {
        // Solid backgrounds are gathered from the element outward. Any with zero alpha are
        // skipped.
        var grounds = new List<ISolidColorBrush>();
        for (ILogical? c = e; c is not null; c = c.LogicalParent)
        {
            var background = (c as Border)?.Background ?? (c as Panel)?.Background;
            if (background is ISolidColorBrush s && s.Color.A > 0)
            {
                grounds.Add(s);
                // A fully opaque brush at full opacity hides everything farther out, so the walk
                // stops there.
                if (s.Color.A == 255 && s.Opacity >= 1) break;
            }
        }
        // Compositing starts from ivory and works inward from the outermost brush found. Example:
        // a 50% black panel on an opaque white card gives 128 grey, which is then the ground for
        // anything further in.
        var ground = NumbersView.Ivory;
        for (int i = grounds.Count - 1; i >= 0; i--)
            ground = Over(grounds[i].Color, grounds[i].Opacity, ground);
        return ground;
    }

    /// <summary>What a colour with a brush's opacity reads as, standing on another.</summary>
    static Color Over(Color c, double opacity, Color under)
    {
        // Effective alpha is the colour's own alpha times the brush opacity. Example: A=255 at
        // opacity 0.5 gives 0.5, so black over white mixes to Math.Round(127.5), which is 128.
        double a = c.A / 255.0 * opacity;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }

    /// <summary>Of two colours: the brighter's light over the darker's, what a screen reader works out.</summary>
    static double Ratio(Color x, Color y)
    {
        // This is the sRGB relative luminance with each channel linearised first. The result is
        // (lighter+0.05)/(darker+0.05), so white on black gives 1.05/0.05 = 21, and equal colours
        // give 1.
        double L(Color d) => 0.2126 * Ch(d.R) + 0.7152 * Ch(d.G) + 0.0722 * Ch(d.B);
        double Ch(byte v) { double u = v / 255.0; return u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4); }
        double lx = L(x), ly = L(y);
        return (Math.Max(lx, ly) + 0.05) / (Math.Min(lx, ly) + 0.05);
    }

    /// <summary>None, for a part that holds — so a pass is "".</summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>The numbers and the truth behind them, one line each.</summary>
    internal static string Listed<X>(IEnumerable<X> s) => string.Join(" | ", s);

    /// <summary>
    /// Every check runs eagerly into a list before it is returned, so enumerating the result does
    /// not run the checks again.
    /// </summary>
    public static IEnumerable<Check> Run()
    {
        var all = new List<Check>();
        // This one country line is given to most states and is also the text expected back from
        // the numbers-country blocks.
        var country = NumbersCopy.CountryLine("961", "Lebanon");
        string[] three = ["96171123456", "9613123456", "33612345678"];
        // A body returns null to pass or a reason to fail. A thrown exception is turned into its
        // type and message, so one broken check does not stop the later ones.
        void Do(string name, Func<string?> body)
        {
            string? fail;
            try { fail = body(); }
            catch (Exception ex) { fail = "threw " + ex.GetType().Name + ": " + ex.Message; }
            all.Add(new Check(name, fail));
        }

        Do("numbers window: what was read — one row per number, in order, each written the Mac's way with WhatsApp and Copy, named for a screen reader", () =>
        {
            // The clipboard callback always reports success and opened links are dropped. This
            // check only reads what is shown.
            var v = Laid(new NumbersView(t => true, _ => { }),
                NumbersState.Of(three, country));
            var numbers = Find<TextBlock>(v)
                .Where(t => t.Classes.Contains("numbers-number"))
                .Select(t => t.Text!).ToList();
            var whatsApp = Buttons(v, "numbers-whatsapp");
            var copy = Buttons(v, "numbers-copy");
            // Distinct collapses the automation control types of all six buttons, so the list
            // equals [Button] only when every one reads as a button.
            var roles = whatsApp.Concat(copy).Select(b => ControlAutomationPeer.CreatePeerForElement(b).GetAutomationControlType()).Distinct().ToList();

            // Each part is an Expect chained with ??, so only the first failing part is reported and
            // later parts are not evaluated.
            return Expect(numbers.SequenceEqual(["+961 71 123 456", "+961 3 123 456", "+33 612 345 678"]), "numbers: " + Listed(numbers))
                ?? Expect(whatsApp.Count == 3 && copy.Count == 3, $"{whatsApp.Count} WhatsApp, {copy.Count} Copy")
                ?? Expect(Listed(whatsApp.Select(AutomationProperties.GetName)) == "WhatsApp +961 71 123 456 | WhatsApp +961 3 123 456 | WhatsApp +33 612 345 678"
                    && Listed(copy.Select(AutomationProperties.GetName)) == "Copy +961 71 123 456 | Copy +961 3 123 456 | Copy +33 612 345 678",
                    "names: " + Listed(whatsApp.Concat(copy).Select(AutomationProperties.GetName)))
                ?? Expect(roles.SequenceEqual([AutomationControlType.Button]), "read as " + Listed(roles))
                ?? Expect(Texts(v, "numbers-title") == "Numbers on screen"
                    && Texts(v, "numbers-sub") == "Read once, on this PC. The picture of the screen was not kept."
                    && Texts(v, "numbers-country") == country,
                    $"title \"{Texts(v, "numbers-title")}\", line \"{Texts(v, "numbers-sub")}\", country \"{Texts(v, "numbers-country")}\"");
        });

        // Recorded lists capture, in call order, each text given to the clipboard callback and
        // each link given to the open callback.
        Do("numbers window: WhatsApp opens wa.me with that number (a chat, nothing sent); Copy copies it with its + and says Copied only when the clipboard took it, else Not copied; Enter presses a button", () =>
        {
            var opened = new List<string>();
            var copied = new List<string>();
            var v = Laid(new NumbersView(t => { copied.Add(t); return true; }, u => opened.Add(u)),
                NumbersState.Of(three, country));

            // Pressing the second WhatsApp button must open only that row's number. Pressing the
            // first Copy button must copy its number with a leading +.
            Click(Buttons(v, "numbers-whatsapp")[1]);
            Click(Buttons(v, "numbers-copy")[0]);
            // The caption is read straight after the click. The expectation is that only the
            // pressed button changes to Copied, while row two still says Copy.
            string said = Word(Buttons(v, "numbers-copy")[0])!;

            // Everything is laid out: ask again — now over the keyboard — and hear no.
            Press(Buttons(v, "numbers-whatsapp")[2], Key.Enter);
            var refused = new List<string>();
            // A separate view whose clipboard callback returns false. The third Copy button must
            // still pass its number, yet say Not copied.
            var refusing = Laid(new NumbersView(t => { refused.Add(t); return false; }, _ => { }),
                NumbersState.Of(three, country));
            Click(Buttons(refusing, "numbers-copy")[2]);
            string saidNot = Word(Buttons(refusing, "numbers-copy")[2])!;

            // Two opens are expected, from the click on row two and from Enter on row three. The
            // Copy click must not open anything.
            return Expect(opened.SequenceEqual(["https://wa.me/9613123456", "https://wa.me/33612345678"]), "opened: " + Listed(opened))
                ?? Expect(copied.SequenceEqual(["+96171123456"]), "copied: " + Listed(copied))
                ?? Expect(said == "Copied" && Word(Buttons(v, "numbers-copy")[1]) == "Copy", "after a copy the button says \"" + said + "\"")
                ?? Expect(refused.SequenceEqual(["+33612345678"]) && saidNot == "Not copied", "a copy the clipboard refused says \"" + saidNot + "\"");
        });

        Do("numbers window: nothing found said, no button; no text recognition — the exact sentence, and its one button opens Windows' language page; reading and a failure said, nothing to press", () =>
        {
            var openedSettings = new List<string>();
            var nothing = Laid(new NumbersView(_ => true, u => openedSettings.Add(u)),
                NumbersState.Of([], country));
            // With no OCR there must be exactly one button. It is clicked only when exactly one
            // exists, so a wrong count is reported by the check below instead of throwing on the
            // index.
            var noOcr = Laid(new NumbersView(_ => true, u => openedSettings.Add(u)), NumbersState.NoOcr());
            var oneButton = Buttons(noOcr, "numbers-button");
            if (oneButton.Count == 1) Click(oneButton[0]);
            var reading = Laid(new NumbersView(_ => true, u => openedSettings.Add(u)), NumbersState.Reading(country));
            var failed = Laid(new NumbersView(_ => true, u => openedSettings.Add(u)),
                NumbersState.Failed("Windows gave no picture of the screen.", country));

            // The empty state must still show the country line but offer no button.
            return Expect(Texts(nothing, "numbers-nothing") == "No phone number on this screen."
                    && Buttons(nothing, "numbers-button").Count == 0
                    && Texts(nothing, "numbers-country") == country, "nothing found")
                ?? Expect(Texts(noOcr, "numbers-no-ocr") == "Windows has no text recognition for your languages — Settings → Time & language → Language → add one with Optical character recognition.",
                    "no OCR: " + Texts(noOcr, "numbers-no-ocr"))
                ?? Expect(oneButton.Count == 1 && AutomationProperties.GetName(oneButton[0]) == "Open language settings"
                    && openedSettings.SequenceEqual(["ms-settings:regionlanguage"]), "the language button: " + Listed(openedSettings))
                ?? Expect(Texts(reading, "numbers-sub") == "Reading your screen…"
                    && Buttons(reading, "numbers-button").Count == 0, "reading")
                ?? Expect(Texts(failed, "numbers-failed") == "Solriria couldn't read the screen: Windows gave no picture of the screen."
                    && Buttons(failed, "numbers-button").Count == 0, "failed: " + Texts(failed, "numbers-failed"))
                ?? Expect(Texts(noOcr, "numbers-sub") == "" && Texts(failed, "numbers-sub") == "",
                    "a line says the picture was not kept where nothing was read");
        });

        Do("numbers window: a long list scrolls inside its card — eight rows at once, twenty at most, then how many more", () =>
        {
            // Builds 23 numbers, 96171701000 through 96171701022, so 20 rows are shown and 3 are
            // left over for the more line.
            var many = Enumerable.Range(0, 23).Select(i => "9617170" + (1000 + i)).ToList();
            var v = Laid(new NumbersView(_ => true, _ => { }), NumbersState.Of(many, country));
            // Rows are counted over the whole view and also inside the scroller. Both must be 20,
            // so no row sits outside the scroll.
            int rows = Find<TextBlock>(v).Count(t => t.Classes.Contains("numbers-number"));
            var scroll = Find<ScrollViewer>(v).FirstOrDefault(s => s.Classes.Contains("numbers-scroll"));
            int inIt = scroll == null ? 0 : Find<TextBlock>(scroll).Count(t => t.Classes.Contains("numbers-number"));

            // With three numbers there must be no scroll viewer at all and no more line.
            var few = Laid(new NumbersView(_ => true, _ => { }), NumbersState.Of(three, country));

            return Expect(rows == 20, $"{rows} rows")
                ?? Expect(scroll != null && inIt == 20 && scroll.MaxHeight == 424
                    && scroll.VerticalScrollBarVisibility == ScrollBarVisibility.Auto,
                    "the list: " + (scroll == null ? "no scroll" : $"{inIt} rows in it, at most {scroll.MaxHeight} high"))
                ?? Expect(Texts(v, "numbers-more") == "3 more not shown.", "more: " + Texts(v, "numbers-more"))
                ?? Expect(!Find<ScrollViewer>(few).Any() && Texts(few, "numbers-more") == "", "three numbers scroll, or say more");
        });

        Do("numbers window: the house rules — 40-epx targets, nothing cut, every word ≥ 4.5:1 on what is under it, Outfit at 12–16 px", () =>
        {
            // These numbers have different lengths, so rows of different widths are checked. The
            // views cover a second country, a refusing clipboard, no OCR, nothing found and a long
            // failure message.
            var three = new[] { "96171123456", "8613800138000", "442079460958" };
            var views = new[]
            {
                Laid(new NumbersView(_ => true, _ => { }), NumbersState.Of(three, NumbersCopy.CountryLine("44", "United Kingdom"))),
                Laid(new NumbersView(_ => false, _ => { }), NumbersState.Of(three, country)),
                Laid(new NumbersView(_ => true, _ => { }), NumbersState.NoOcr()),
                Laid(new NumbersView(_ => true, _ => { }), NumbersState.Of([], country)),
                Laid(new NumbersView(_ => true, _ => { }),
                    NumbersState.Failed("Windows gave no picture of the screen (a locked or secure desktop).", country)),
            };

            // It says what it does once it holds its words.
            Click(Buttons(views[0], "numbers-copy")[1]); Click(Buttons(views[1], "numbers-copy")[1]);
            // The two clicks change captions to Copied and Not copied. The views are laid out
            // again so those longer words are checked at their real size.
            foreach (var v in views) Relaid(v);

            var defects = new List<string>();
            foreach (var v in views)
            {
                foreach (var b in Buttons(v, "numbers-button"))
                    if (b.Bounds.Width < 40 || b.Bounds.Height < 40)
                        defects.Add($"{AutomationProperties.GetName(b)}: {b.Bounds.Width:0}×{b.Bounds.Height:0}");
                foreach (var t in Find<TextBlock>(v))
                {
                    if (string.IsNullOrEmpty(t.Text)) continue;
                    // A free-standing copy with the same font settings, measured with unlimited
                    // space, gives the text's natural width.
                    var probe = new TextBlock { Text = t.Text, FontSize = t.FontSize, FontWeight = t.FontWeight,
                        FontFamily = t.FontFamily, FontFeatures = t.FontFeatures };
                    probe.Measure(Size.Infinity);
                    // Only non-wrapping text can be cut. Half a unit is allowed for rounding
                    // between the probe and the laid-out bounds.
                    if (t.TextWrapping == TextWrapping.NoWrap && probe.DesiredSize.Width > t.Bounds.Width + 0.5)
                        defects.Add($"\"{t.Text}\" cut ({probe.DesiredSize.Width:0} in {t.Bounds.Width:0})");
                    if (t.FontSize is < 12 or > 16) defects.Add($"\"{t.Text}\" at {t.FontSize} px");
                    if (!Equals(t.FontFamily, Theme.Brand)) defects.Add($"\"{t.Text}\" in {t.FontFamily}");
                    // Without a solid brush there is no single colour to compare, so the contrast
                    // step is skipped for that text.
                    if (t.Foreground is not ISolidColorBrush brush) { defects.Add($"\"{t.Text}\" has no plain colour"); continue; }
                    var ground = Under(t);
                    // The foreground is composited onto its ground first, so a translucent word is
                    // judged by the colour it actually shows.
                    double got = Ratio(Over(brush.Color, brush.Opacity, ground), ground);
                    if (got < 4.5) defects.Add($"\"{t.Text}\" at {got:0.00}:1");
                }
            }
            // Distinct keeps a defect that repeats identically across views from being listed more
            // than once.
            return Expect(defects.Count == 0, Listed(defects.Distinct()));
        });

        return all;
    }
}
