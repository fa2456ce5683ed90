/*
 * Builds a panel of phone numbers and rebuilds it from scratch on every call to Show, choosing one
 * of four layouts from the stage of the NumbersState it is given. Found numbers become rows in a
 * white card, each with the formatted number, a WhatsApp pill and a Copy pill; the other stages
 * show a single message card. The view does no clipboard or launching work itself: the host passes
 * a copy callback that reports success and an open callback that takes a link or settings URI, and
 * the pills call these. Pill builds every button, with its mouse, keyboard, focus and automation
 * handling, so the row buttons and the settings button behave alike.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// Numbers on screen: shows the phone numbers the assistant read from the screen,
/// each with a WhatsApp link and a copy button. The read happens once, on this PC,
/// and the picture of the screen is not kept.
/// </summary>
public sealed class NumbersView : Border
{
    public static readonly Color Ivory = Color.Parse("#F7F5F0");
    private static readonly IBrush IvoryBrush = new SolidColorBrush(Ivory);
    private static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    public static readonly Color QuietColor = Color.Parse("#6B655B");
    private static readonly IBrush Quiet = new SolidColorBrush(QuietColor);
    private static readonly IBrush Card = Brushes.White;
    private static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(26, 28, 26, 23));
    private static readonly IBrush Rule = new SolidColorBrush(Color.FromArgb(20, 28, 26, 23));
    /// <summary>
    /// Well, WellHover and WellPressed share one color and differ only in alpha, rising from 15 to
    /// 26 to 41, so a pill's face darkens when hovered and darkens further when pressed.
    /// </summary>
    private static readonly IBrush Well = new SolidColorBrush(Color.FromArgb(15, 28, 26, 23));
    private static readonly IBrush WellHover = new SolidColorBrush(Color.FromArgb(26, 28, 26, 23));
    private static readonly IBrush WellPressed = new SolidColorBrush(Color.FromArgb(41, 28, 26, 23));

    /// <summary>The tile's silhouette: a dial pad.</summary>
    public const string TileIcon =
        "M12 19c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zM6 1c-1.1 0-2 .9-2 2s.9 " +
        "2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 " +
        "6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm12-8c1.1 0 2-.9 2-2s-.9-2-2-" +
        "2-2 .9-2 2 .9 2 2 2zm-6 8c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm6 " +
        "0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0-6c-1.1 0-2 .9-2 2s.9 2 2 " +
        "2 2-.9 2-2-.9-2-2-2zm-6 0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0-6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z";

    /// <summary>One fixed height for every number and both pill columns, so the
    /// list is a column rather than pills that hug their words.</summary>
    public const double RowHeight = 52;

    /// <summary>Rows shown before the list starts to scroll.</summary>
    public const int VisibleRows = 8;

    /// <summary>
    /// The border's only child; Show empties and refills it, so nothing built for an earlier state
    /// survives.
    /// </summary>
    private readonly StackPanel page;
    /// <summary>
    /// A false result means the text did not reach the clipboard, and Row then shows "Not copied".
    /// </summary>
    private readonly Func<string, bool> copy;
    private readonly Action<string> open;

    /// <summary>
    /// Starts as a Reading state so the view has something to draw before the host supplies
    /// results.
    /// </summary>
    public NumbersState State { get; private set; } = NumbersState.Reading("");

    public NumbersView(Func<string, bool> copy, Action<string> open)
    {
        this.copy = copy;
        this.open = open;
        Background = IvoryBrush;
        Padding = new Thickness(20, 18, 20, 20);
        // Words in one font: one reader, one voice.
        SetValue(TextElement.FontFamilyProperty, UI.Theme.Brand);
        page = new StackPanel { Spacing = 12 };
        Child = page;
        // Draws the initial Reading state, so the subtitle reads "Reading your screen…" until the
        // host calls Show again.
        Show(State);
    }

    /// <summary>
    /// Records the state, then rebuilds the whole page in order: title and subtitle, the stage's
    /// body, then the country line.
    /// </summary>
    public void Show(NumbersState s)
    {
        State = s;
        page.Children.Clear();

        var frame = new StackPanel { Spacing = 2 };
        frame.Children.Add(Words("Numbers on screen", 16, Ink, FontWeight.SemiBold, "numbers-title"));
        // NoOcr and Failed fall to the default arm and get no subtitle, so their card alone says
        // what happened.
        string? sub = s.Stage switch
        {
            NumbersStage.Reading => "Reading your screen…",
            NumbersStage.Found or NumbersStage.Nothing =>
                "Read once, on this PC. The picture of the screen was not kept.",
            _ => null,
        };
        if (sub != null)
            frame.Children.Add(Words(sub, 13, Quiet, FontWeight.Normal, "numbers-sub"));
        page.Children.Add(frame);

        switch (s.Stage)
        {
            case NumbersStage.Found:
                var rows = new StackPanel();
                // Only the first NumbersCopy.Max numbers get rows, while the full count goes to
                // NumbersCopy.More below, whose text is added under the card only when it is not
                // empty.
                var visible = s.Numbers.Take(NumbersCopy.Max).ToList();
                // Hairlines belong inside the card, between its own rows.
                for (int i = 0; i < visible.Count; i++)
                {
                    // A rule goes before every row but the first, so n rows get n − 1 rules, each
                    // indented 16 px to line up with the number text.
                    if (i > 0) rows.Children.Add(new Border { Height = 1, Background = Rule, Margin = new Thickness(16, 0, 0, 0) });
                    rows.Children.Add(Row(visible[i]));
                }
                // Up to 8 rows are shown as they are. Past that, the list scrolls inside a box of
                // 8 × 53 = 424 px, each row with its 1 px rule.
                Control list = visible.Count <= VisibleRows ? rows
                    : new ScrollViewer { Content = rows, MaxHeight = VisibleRows * (RowHeight + 1),
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        Classes = { "numbers-scroll" } };
                page.Children.Add(Group(list));
                if (Solriria.Core.NumbersCopy.More(s.Numbers.Count) is { Length: > 0 } more)
                    page.Children.Add(Words(more, 13, Quiet, FontWeight.Normal, "numbers-more"));
                break;

            case NumbersStage.Nothing:
                page.Children.Add(Group(Pad(Words(
                    "No phone number on this screen.", 14, Ink, FontWeight.Normal, "numbers-nothing"))));
                break;

            case NumbersStage.NoOcr:
                var why = new StackPanel { Spacing = 10 };
                why.Children.Add(Words(
                    "Windows has no text recognition for your languages — Settings → Time & " +
                    "language → Language → add one with Optical character recognition.",
                    14, Ink, FontWeight.Normal, "numbers-no-ocr"));
                var go = Pill("Open language settings", "Open language settings",
                    "Opens Settings → Time & language → Language", OpenLanguageSettings, "numbers-language", out _);
                // Left alignment lets the hit box shrink to the pill instead of stretching across
                // the vertical StackPanel.
                go.HorizontalAlignment = HorizontalAlignment.Left;
                why.Children.Add(go);
                page.Children.Add(Group(Pad(why)));
                break;

            case NumbersStage.Failed:
                page.Children.Add(Group(Pad(Words(
                    Solriria.Core.NumbersCopy.Failed(s.Why ?? "no reason given"),
                    14, Ink, FontWeight.Normal, "numbers-failed"))));
                break;
        }

        // The country line appears only for the two stages where the screen was actually read, and
        // only when it has text.
        if ((s.Stage == NumbersStage.Found || s.Stage == NumbersStage.Nothing) && s.CountryLine.Length > 0)
            page.Children.Add(Words(s.CountryLine, 12, Quiet, FontWeight.Normal, "numbers-country"));
    }

    /// <summary>
    /// PhoneRules turns the same raw digits into the displayed text, the WhatsApp link and the
    /// copied text, so these three may differ from each other.
    /// </summary>
    private Control Row(string digits)
    {
        string pretty = PhoneRules.Pretty(digits);

        // Column 0 takes the remaining width, columns 1 and 3 hold the pills at their natural
        // width, and column 2 is a fixed 6 px gap.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,6,Auto"),
            MinHeight = RowHeight,
            Margin = new Thickness(16, 0, 8, 0),
        };

        var word = new SelectableTextBlock { Text = pretty, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center };
        // Tabular figures give every digit the same width, so numbers in different rows line up.
        word.FontFeatures = new Avalonia.Media.FontFeatureCollection { Avalonia.Media.FontFeature.Parse("tnum") };
        // Because the number sits in the star column, a long number is cut with an ellipsis
        // instead of pushing the pills out of the row.
        word.TextTrimming = TextTrimming.CharacterEllipsis;
        word.Classes.Add("numbers-number");   // selectable: you can copy by eye
        row.Children.Add(word);

        // When PhoneRules gives no link, the pill gets a null action, and Pill then shows it
        // dimmed and inert.
        string? link = PhoneRules.WhatsApp(digits);
        var whatsApp = Pill("WhatsApp", "WhatsApp " + pretty,
            Solriria.Core.NumbersCopy.WhatsAppTip(digits),
            link is null ? null : () => open(link), "numbers-whatsapp", out _);
        Grid.SetColumn(whatsApp, 1);
        row.Children.Add(whatsApp);

        // These are declared before the Pill call because the click lambda captures them;
        // copyLabel is filled through the out parameter and copyBtn by the return value, both
        // before any click can run the lambda.
        TextBlock? copyLabel = null;
        Border? copyBtn = null;
        IDisposable? resetLabel = null;

        copyBtn = Pill("Copy", "Copy " + pretty,
            Solriria.Core.NumbersCopy.CopyTip(digits),
            () =>
            {
                var ok = copy(PhoneRules.CopyText(digits));
                copyLabel!.Text = ok ? "Copied" : "Not copied";
                ToolTip.SetTip(copyBtn!, ok ? Solriria.Core.NumbersCopy.CopyTip(digits) : "Not copied: another app is using the clipboard — try again");
                // Disposing the pending timer restarts the 1.6 s countdown on each click, so an
                // earlier timer cannot reset the label while a newer result is showing.
                resetLabel?.Dispose();
                resetLabel = DispatcherTimer.RunOnce(() => copyLabel!.Text = "Copy", TimeSpan.FromSeconds(1.6));
            }, "numbers-copy", out copyLabel, minWidth: 92);
        Grid.SetColumn(copyBtn, 3);
        row.Children.Add(copyBtn);

        return row;
    }

    /// <summary>
    /// ClipToBounds keeps the rows, their rules and any scrolling inside the 12 px rounded corners.
    /// </summary>
    private static Border Group(Control content) => new()
    {
        Background = Card,
        BorderBrush = Hairline,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        ClipToBounds = true,
        Child = content,
        Classes = { "numbers-card" },
    };

    /// <summary>
    /// The margin is set on the control itself, replacing any margin it already had, and the same
    /// control is returned.
    /// </summary>
    private static Control Pad(Control c) { c.Margin = new Thickness(16, 14); return c; }

    /// <summary>
    /// LineHeight is 1.4 times the size, rounded: 13 gives 18.2 → 18, 14 gives 19.6 → 20, and 16
    /// gives 22.4 → 22.
    /// </summary>
    private static TextBlock Words(string s, double size, IBrush fg, FontWeight weight, string cls) => new()
    {
        Text = s,
        FontSize = size,
        Foreground = fg,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = Math.Round(size * 1.4),
        Classes = { cls },
    };

    /// <summary>
    /// A pill: a word on a well, inside a larger transparent box that takes the
    /// clicks. Without an action it is shown dimmed and does nothing.
    /// </summary>
    private static Border Pill(string label, string name, string tip, Action? act,
                               string cls, out TextBlock word, double minWidth = 0)
    {
        // The label is handed back through the out parameter so a caller can change it later, as
        // the Copy pill does.
        word = new TextBlock
        {
            Text = label,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var face = new Border
        {
            Height = 30,
            MinWidth = minWidth,
            Padding = new Thickness(14, 0),
            CornerRadius = new CornerRadius(15),
            Background = Well,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Child = word,
        };

        // A transparent background, unlike none, lets the whole 40 px box receive pointer input,
        // not just the 30 px face drawn inside it.
        var hit = new Border
        {
            MinWidth = 40,
            Height = 40,
            Background = Brushes.Transparent,
            Child = face,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "numbers-button", cls },
        };
        // The name carries the formatted number so screen readers can tell rows apart, and the
        // type override makes the Border announce itself as a button.
        AutomationProperties.SetName(hit, name);
        AutomationProperties.SetControlTypeOverride(hit, AutomationControlType.Button);
        ToolTip.SetTip(hit, tip);

        if (act == null)
        {
            // Returning before any handlers are attached leaves a dimmed pill unfocusable and deaf
            // to clicks and keys.
            hit.Opacity = 0.45;
            return hit;
        }

        hit.Focusable = true;
        hit.Cursor = new Cursor(StandardCursorType.Hand);
        hit.PointerEntered += (_, _) => face.Background = WellHover;
        hit.PointerExited += (_, _) => face.Background = Well;
        // Only a left press darkens the face; other buttons leave it as it is.
        hit.PointerPressed += (_, e) => { if (e.GetCurrentPoint(hit).Properties.IsLeftButtonPressed) face.Background = WellPressed; };
        hit.PointerReleased += (_, e) =>
        {
            // The face is restored on every release, before the checks below can return early.
            face.Background = hit.IsPointerOver ? WellHover : Well;
            var p = e.GetPosition(hit);
            // The action runs only if the press began with the left button and the pointer is
            // released inside the hit box, so pressing and then dragging off cancels the click.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            if (p.X < 0 || p.Y < 0 || p.X > hit.Bounds.Width || p.Y > hit.Bounds.Height) return;
            e.Handled = true;
            act();
        };
        hit.KeyDown += (_, e) =>
        {
            // Space and Enter activate the pill like a click while it has keyboard focus.
            if (e.Key is Key.Space or Key.Enter) { e.Handled = true; act(); }
        };
        // Focus shows as an ink ring on the face, because the hit box itself draws nothing.
        hit.GotFocus += (_, _) => face.BorderBrush = Ink;
        hit.LostFocus += (_, _) => face.BorderBrush = Brushes.Transparent;
        return hit;
    }

    /// <summary>
    /// The settings URI goes through the same open callback as the WhatsApp links.
    /// </summary>
    private void OpenLanguageSettings() { open("ms-settings:regionlanguage"); }
}
