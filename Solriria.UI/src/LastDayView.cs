/*
 * Builds a read-only panel listing the last day's activity rows, grouped by date, with a two-step
 * clear. Set passes the rows to LastDayRules for grouping and then rebuilds the list: either an
 * empty-state card, or a heading and a card of rows for each group. Set also enables the Clear
 * button only when at least one group exists. The Clear button calls AskClear, which shows the
 * hidden confirmation group and focuses the view so Escape can reach CancelClear. Only
 * ConfirmClear, while that group is visible, hides it and invokes the clear callback given to the
 * constructor. The list is never rebuilt by the view itself after clearing; it changes only when
 * Set is called again.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;
using static Solriria.UI.Theme;

namespace Solriria.UI;

/// <summary>Last 24 hours' record of the island's own work. Read-only until
/// the user asks for the button's confirmation and confirms that, so a resting
/// hand can never wipe the record.</summary>
public sealed class LastDayView : Border
{
    public const double DefaultWidth = 480, DefaultHeight = 640;
    public const string HistoryIcon = "M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z";
    public const string WifiIcon = "M1 9l2 2c4.97-4.97 13.03-4.97 18 0l2-2C16.93 2.93 7.08 2.93 1 9zm8 8l3 3 3-3c-1.65-1.66-4.34-1.66-6 0zm-4-4l2 2c2.76-2.76 7.24-2.76 10 0l2-2C15.14 9.14 8.87 9.14 5 13z";
    /// <summary>
    /// The three literals are joined into one path string at compile time; the breaks only keep the
    /// lines short.
    /// </summary>
    public const string WifiOffIcon =
        "M22.99 9C19.15 5.16 13.8 3.76 8.84 4.78l2.52 2.52c3.47-.17 6.99 1.05 9.63 3.7l2-2zm" +
        "-4 4c-1.29-1.29-2.84-2.13-4.49-2.56l3.53 3.53.96-.97zM2 3.05L5.07 6.1C3.6 6.82 2.22 7.78 1 9l1.99 2c1.24-1.24 2.67-2.16 4.2-2.77l2.24 2.24C7.81 10.89 6.27 11.73 5 " +
        "13v.01L6.99 15c1.36-1.36 3.14-2.04 4.92-2.06L18.98 20l1.27-1.26L3.29 1.79 2 3.05zM9 17l3 3 3-3c-1.65-1.66-4.34-1.66-6 0z";
    public static readonly Avalonia.Media.Color Ivory = Avalonia.Media.Color.Parse("#F7F5F0");
    public static readonly Avalonia.Media.Color Soft = Avalonia.Media.Color.Parse("#6B655B");
    static readonly IBrush IvoryBrush = new SolidColorBrush(Ivory);
    static readonly IBrush Card = new SolidColorBrush(Avalonia.Media.Colors.White);
    /// <summary>
    /// The hairline, the well and the hover use the same dark tone at alphas 31, 16 and 13, so the
    /// hairline is the strongest and the hover the faintest.
    /// </summary>
    static readonly IBrush Hairline = new SolidColorBrush(Avalonia.Media.Color.FromArgb(31, 28, 26, 23));
    static readonly IBrush WellBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(16, 28, 26, 23));
    static readonly IBrush Hover = new SolidColorBrush(Avalonia.Media.Color.FromArgb(13, 28, 26, 23));
    static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    static readonly IBrush SoftBrush = new SolidColorBrush(Soft);
    static readonly IBrush DangerBrush = new SolidColorBrush(UI.Theme.Light.CoralDeep);
    static readonly IBrush OnDanger = new SolidColorBrush(Avalonia.Media.Colors.White);

    /// <summary>
    /// Picks the styling in Press: Danger gets a filled red face with white text and no border, and
    /// Plain gets a white face with a hairline border.
    /// </summary>
    enum Kind { Plain, Danger }

    /// <summary>
    /// NetworkDown draws the off icon; every kind not listed, including any added later, falls back to
    /// the plain Wi-Fi icon.
    /// </summary>
    public static string IconOf(LastDayKind k) => k switch
    {
        LastDayKind.CallStarted => "M20.01 15.38c-1.23 0-2.42-.2-3.53-.56a.977.977 0 0 0-1.01.24l-1.57 1.97c-2.83-1.35-5.48-3.9-6.89-6.83l1.95-1.66c.27-.28.35-.67.24-1.02-.37-1.11-.56-2.3-.56-3.53 0-.54-.45-.99-.99-.99H4.19C3.65 3 3 3.24 3 3.99 3 13.28 10.73 21 20.01 21c.71 0 .99-.63.99-1.18v-3.45c0-.54-.45-.99-.99-.99z",
        LastDayKind.CallEnded => "M12 9c-1.6 0-3.15.25-4.6.72v3.1c0 .39-.23.74-.56.9-.98.49-1.87 1.12-2.66 1.85-.18.18-.43.28-.7.28-.28 0-.53-.11-.71-.29L.29 13.08a.956.956 0 0 1-.29-.7c0-.28.11-.53.29-.71C3.34 8.78 7.46 7 12 7s8.66 1.78 11.71 4.67c.18.18.29.43.29.71 0 .28-.11.53-.29.71l-2.48 2.48c-.18.18-.43.29-.71.29-.27 0-.52-.11-.7-.28a11.27 11.27 0 0 0-2.67-1.85.996.996 0 0 1-.56-.9v-3.1C15.15 9.25 13.6 9 12 9z",
        LastDayKind.TimerRang => "M15 1H9v2h6V1zm-4 13h2V8h-2v6zm8.03-6.61 1.42-1.42c-.43-.51-.9-.99-1.41-1.41l-1.42 1.42A8.962 8.962 0 0 0 12 4c-4.97 0-9 4.03-9 9s4.02 9 9 9 9-4.03 9-9c0-2.12-.74-4.07-1.97-5.61zM12 20c-3.87 0-7-3.13-7-7s3.13-7 7-7 7 3.13 7 7-3.13 7-7 7z",
        LastDayKind.MeetingJoined => "M17 10.5V7c0-.55-.45-1-1-1H4c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h12c.55 0 1-.45 1-1v-3.5l4 4v-11l-4 4z",
        LastDayKind.FilesShelved => "M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z",
        LastDayKind.EndOutcome => "M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z",
        LastDayKind.Song => "M12 3v10.55A4 4 0 1 0 14 17V7h4V3h-6z",
        LastDayKind.NetworkDown => WifiOffIcon,
        _ => WifiIcon,
    };

    /// <summary>
    /// The owner's deletion callback, stored here and run only from ConfirmClear.
    /// </summary>
    readonly Action clear;
    readonly StackPanel list;
    readonly Border clearButton, ask;
    /// <summary>
    /// True when the last Set produced at least one group; it gates AskClear and the Clear button's
    /// enabled state.
    /// </summary>
    bool any;

    /// <summary>
    /// The ask group's visibility is the only record of whether the question is open, so there is
    /// no separate flag to keep in step.
    /// </summary>
    public bool Asking { get { return ask.IsVisible; } }

    public LastDayView(Action clear, bool scrolls = true)
    {
        // Inset from the right so the overlay thumb rests off the group's
        // corner instead of riding it.
        list = new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 14, 0) };
        this.clear = clear;
        Background = IvoryBrush;
        this[TextElement.FontFamilyProperty] = UI.Theme.Brand;
        // The view takes focus when the confirm opens so Escape can dismiss
        // it.
        Focusable = true;
        // Escape is taken only while the question is open; at other times it stays unhandled and
        // continues to ancestors.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && Asking) { e.Handled = true; CancelClear(); } };

        // Heading on the left; the clear button at the right of the heading
        // row so the window bottom stays empty.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new StackPanel { Spacing = 4 };
        title.Children.Add(Words("Last 24 hours", 22.0, Ink, FontWeight.SemiBold, "lastday-heading"));
        var sub = Words("What the island saw — calls, timers, meetings, the shelf, songs, the network.", 13.0, SoftBrush, FontWeight.Normal, "lastday-subtitle");
        sub.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        sub.TextTrimming = Avalonia.Media.TextTrimming.None;
        title.Children.Add(sub);
        top.Children.Add(title);
        // The button and heading share the top edge; the negative margins let
        // its touch padding overlap the window padding.
        clearButton = Press("Clear", Kind.Plain, AskClear, "lastday-clear");
        clearButton.VerticalAlignment = VerticalAlignment.Top;
        clearButton.Margin = new Thickness(12, -4, -4, 0);
        Grid.SetColumn(clearButton, 1);
        top.Children.Add(clearButton);

        // The question and its two answers. Cancel is the quiet one on the
        // left; the destructive one on the right, in danger red.
        var askLine = Words("Clear the last 24 hours? Everything listed here is deleted from this PC. This can't be undone.", 13.5, Ink, FontWeight.Normal, "lastday-ask-line");
        askLine.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        askLine.TextTrimming = Avalonia.Media.TextTrimming.None;
        // The -4 right and bottom margins cancel the 4-pixel transparent padding that Press puts
        // around each face, so the visible buttons line up with the panel's inner edge.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 6, -4, -4) };
        row.Children.Add(Press("Cancel", Kind.Plain, CancelClear, "lastday-cancel"));
        row.Children.Add(Press("Clear everything", Kind.Danger, ConfirmClear, "lastday-confirm"));
        var askPanel = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };
        askPanel.Children.Add(askLine);
        askPanel.Children.Add(row);
        ask = Group(askPanel);
        ask.Classes.Add("lastday-ask");
        ask.Margin = new Thickness(0, 14, 0, 0);
        // Starts hidden; a hidden control takes no layout space, so its Auto row collapses to zero
        // height until AskClear shows it.
        ask.IsVisible = false;

        // With scrolling the list sits in a ScrollViewer; otherwise the rows
        // sit flat and fully laid out.
        Control scroller;
        if (scrolls)
        {
            // Disabling horizontal scrolling bounds the list's width, so the long texts wrap or
            // trim with an ellipsis instead of widening the content.
            scroller = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        }
        else
        {
            scroller = new Border { Child = list };
        }
        scroller.Classes.Add("lastday-scroll");
        // The -14 right margin cancels the list's own 14 right margin, so the rows line up with
        // the heading while the scrollbar thumb sits in the inset.
        scroller.Margin = new Thickness(0, 6, -14, 0);

        var kept = Words("Kept on this PC for a day, sealed for your Windows account. Nothing is sent.", 12.0, SoftBrush, FontWeight.Normal, "lastday-kept");
        kept.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        kept.TextTrimming = Avalonia.Media.TextTrimming.None;
        kept.Margin = new Thickness(2, 12, 2, 0);

        // Rows, top to bottom: heading and Clear button, the confirmation, the list taking all
        // remaining height, then the footer note.
        var outer = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(24, 22, 24, 18) };
        Grid.SetRow(ask, 1);
        Grid.SetRow(scroller, 2);
        Grid.SetRow(kept, 3);
        outer.Children.Add(top);
        outer.Children.Add(ask);
        outer.Children.Add(scroller);
        outer.Children.Add(kept);
        Child = outer;

        // An initial empty render shows the empty state and a disabled Clear button before the
        // owner first calls Set.
        Set(System.Array.Empty<LastDayRow>(), System.DateTimeOffset.Now);
    }

    /// <summary>Renders the rows grouped by day, with their times on
    /// <paramref name="zone"/>'s clock (the local one when none is given).</summary>
    public void Set(System.Collections.Generic.IReadOnlyList<LastDayRow> rows, System.DateTimeOffset now, System.TimeZoneInfo? zone = null)
    {
        zone ??= System.TimeZoneInfo.Local;
        // Which rows fall inside the window, how they are grouped and the header text are all
        // decided by LastDayRules relative to now; this method only draws what it returns.
        var groups = LastDayRules.Groups(rows, now, zone);
        any = groups.Count > 0;
        // Every call rebuilds the list from scratch, so the result depends only on the latest
        // arguments.
        list.Children.Clear();
        if (!any)
        {
            // If the record empties while the question is open, the question is closed; otherwise
            // ConfirmClear could still run the callback for an empty record.
            if (Asking) ask.IsVisible = false;
            var medallion = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = WellBrush, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Child = UI.Theme.Icon(HistoryIcon, 20, SoftBrush) };
            var muted = Words("Nothing yet — what happens on the island shows here for a day.", 13.5, SoftBrush, FontWeight.Normal, "lastday-empty");
            muted.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            muted.TextTrimming = Avalonia.Media.TextTrimming.None;
            muted.TextAlignment = Avalonia.Media.TextAlignment.Center;
            var block = new StackPanel { Spacing = 10, Margin = new Thickness(24, 26) };
            block.Children.Add(medallion);
            block.Children.Add(muted);
            var rest = Group(block);
            rest.Margin = new Thickness(0, 12, 0, 0);
            list.Children.Add(rest);
        }
        var first = true;
        foreach (var g in groups)
        {
            // The gap above a date belongs to it, so more room separates days
            // than opens below a heading or under a date's last row.
            var head = Words(g.Header, 13.0, SoftBrush, FontWeight.SemiBold, "lastday-header");
            // The first header gets a 10 top gap and each later one gets 20, so days are spaced
            // further apart than a header is from its own card.
            head.Margin = new Thickness(4, first ? 10 : 20, 0, 7);
            first = false;
            list.Children.Add(head);
            var paper = new StackPanel();
            for (var i = 0; i < g.Rows.Count; i++)
            {
                // Separators go only between rows, never above the first. The 56 inset equals the
                // 14 row margin plus the 30 icon plus the 12 text margin, so each line starts
                // where the text starts.
                if (i > 0) paper.Children.Add(new Border { Height = 1, Background = Hairline, Margin = new Thickness(56, 0, 0, 0) });
                paper.Children.Add(Row(g.Rows[i], zone));
            }
            var card = Group(paper);
            card.Classes.Add("lastday-group");
            list.Children.Add(card);
        }
        // Runs after the rebuild, so the button always matches the rows just drawn.
        Enable(clearButton, any);
    }

    static Control Row(LastDayRow r, System.TimeZoneInfo zone)
    {
        // Three columns: the fixed icon, the title and line taking the rest of the width, and the
        // time sized to its text.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(14, 10), MinHeight = 32 };
        var icon = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = WellBrush, VerticalAlignment = VerticalAlignment.Center, Child = UI.Theme.Icon(IconOf(r.Kind), 15, SoftBrush) };
        icon.Classes.Add("lastday-icon");
        // The class carries the enum name, e.g. "kind-CallEnded", so styles can target one kind.
        icon.Classes.Add("kind-" + r.Kind);
        row.Children.Add(icon);
        var ink = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        ink.Children.Add(Words(r.Title, 14.0, Ink, FontWeight.Medium, "lastday-title"));
        // When Line is empty, the second text block is left out entirely rather than kept as a
        // blank line.
        if (r.Line.Length > 0) ink.Children.Add(Words(r.Line, 13.0, SoftBrush, FontWeight.Normal, "lastday-line"));
        Grid.SetColumn(ink, 1);
        row.Children.Add(ink);
        var time = Words(LastDayRules.Clock(r.At, zone), 13.0, SoftBrush, FontWeight.Normal, "lastday-time");
        // Tabular figures give every digit the same width, so the times in the right column line
        // up from row to row.
        time.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        time.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(time, 2);
        row.Children.Add(time);
        row.Classes.Add("lastday-row");
        // A screen reader hears the time, the title, then the line.
        Avalonia.Automation.AutomationProperties.SetName(row, time.Text + ", " + r.Title + (r.Line.Length > 0 ? ", " + r.Line : ""));
        return row;
    }

    static Border Group(Control child) => new()
    {
        Background = Card,
        BorderBrush = Hairline,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Child = child,
    };

    /// <summary>
    /// The role string becomes a style class, so styles can find each kind of text.
    /// </summary>
    static TextBlock Words(string s, double size, IBrush fg, FontWeight weight, string role)
    {
        var words = new TextBlock
        {
            Text = s,
            FontSize = size,
            Foreground = fg,
            FontWeight = weight,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,

            // A fixed line height, whatever the face's metrics are, so the
            // rows keep their rhythm.
            LineHeight = System.Math.Round(size * 1.4),
        };
        words.Classes.Add(role);
        return words;
    }

    /// <summary>
    /// Returns the outer hit border, not the face. Hover, focus and the enabled state are tracked
    /// on that border, while the visuals change on the inner face.
    /// </summary>
    static Border Press(string word, Kind kind, Action act, string role)
    {
        var danger = kind == Kind.Danger;
        var rest = danger ? DangerBrush : Card;
        var face = new Border
        {
            Height = 32,
            Padding = new Thickness(14, 0),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Background = rest,
            BorderBrush = danger ? null : Hairline,
            BorderThickness = new Thickness(danger ? 0 : 1),
            Child = new TextBlock { Text = word, FontSize = 13.5, FontWeight = FontWeight.SemiBold, Foreground = danger ? OnDanger : Ink, VerticalAlignment = VerticalAlignment.Center },
        };
        // A transparent padding around the visible face widens the touch
        // target.
        var hit = new Border { MinWidth = 40, Height = 40, Background = Avalonia.Media.Brushes.Transparent, Child = face, Focusable = true, Padding = new Thickness(4) };
        hit.Classes.Add("lastday-button");
        hit.Classes.Add(role);
        Avalonia.Automation.AutomationProperties.SetName(hit, word);
        Avalonia.Automation.AutomationProperties.SetControlTypeOverride(hit, Avalonia.Automation.Peers.AutomationControlType.Button);
        hit.Tag = act;
        hit.PointerEntered += (_, _) => { if (hit.IsEnabled) face.Background = danger ? DangerBrush : Hover; face.Opacity = danger ? 0.9 : 1.0; };
        // Leaving always restores the resting brush and full opacity, whatever the enabled state.
        hit.PointerExited += (_, _) => { face.Background = rest; face.Opacity = 1.0; };
        hit.PointerReleased += (_, e) =>
        {
            // A release counts only if the pointer is still inside the button's bounds, so
            // pressing and then dragging off the button cancels the action.
            var p = e.GetPosition(hit);
            if (hit.IsEnabled && e.InitialPressMouseButton == MouseButton.Left
                && p.X >= 0 && p.Y >= 0
                && p.X <= hit.Bounds.Width && p.Y <= hit.Bounds.Height)
            {
                e.Handled = true;
                act();
            }
        };
        // Enter and Space act the same as a click, but only while the border is enabled.
        hit.KeyDown += (_, e) =>
        {
            if (hit.IsEnabled && (e.Key == Key.Enter || e.Key == Key.Space))
            {
                e.Handled = true;
                act();
            }
        };
        // Focus shows a 1.5 ink border, which stays visible even on the red face. Losing focus
        // restores the kind's resting border, which is none for Danger.
        hit.GotFocus += (_, _) => { face.BorderBrush = Ink; face.BorderThickness = new Thickness(1.5); };
        hit.LostFocus += (_, _) => { face.BorderBrush = danger ? null : Hairline; face.BorderThickness = new Thickness(danger ? 0 : 1); };
        hit.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        return hit;
    }

    /// <summary>
    /// Disabling also removes the button from focus, dims it to 0.45, resets the cursor and adds a
    /// tooltip explaining why; enabling removes that tooltip.
    /// </summary>
    static void Enable(Border hit, bool on)
    {
        hit.IsEnabled = on;
        hit.Opacity = on ? 1.0 : 0.45;
        hit.Focusable = on;
        hit.Cursor = on ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
        ToolTip.SetTip(hit, on ? null : "Nothing to clear");
    }

    public void AskClear()
    {
        // Does nothing when the record is empty, which matches the disabled Clear button.
        if (!any) return;
        ask.IsVisible = true;
        // Focus moves to the view itself so that its Escape handler receives the key.
        Focus();
    }

    /// <summary>
    /// Only hides the question; no data changes.
    /// </summary>
    public void CancelClear() => ask.IsVisible = false;

    /// <summary>Runs the clear only while the question is open, so a resting
    /// hand can never wipe the record.</summary>
    public void ConfirmClear()
    {
        if (!Asking) return;
        // The question is hidden before the callback runs, so it is already closed if the callback
        // throws or calls Set.
        ask.IsVisible = false;
        clear();
    }
}
