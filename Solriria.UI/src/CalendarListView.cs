/*
 * Builds the calendar surface from one CalendarFeed snapshot, and each Set call clears the body
 * stack and rebuilds it top to bottom. With no address it shows a single card that points to
 * Settings and stops there. Otherwise it adds a card for each day (when CalendarDay.Listed
 * allows), then a status card with Read now. Day adds a heading and a card of rows split by
 * hairlines, and Row lays out the time, title, place and an optional Join pill. Card, Words and
 * Pill are the shared builders, and the pills call the three actions given to the constructor.
 */
using Solriria.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Solriria.UI;

/// <summary>
/// The calendar on its own surface: the title, then today and tomorrow with
/// a Join on each meeting that has a link, then the status line with Read now.
/// Past meetings keep their row, dimmed, so what just ended does not leap
/// underneath the meeting that is coming up.
/// </summary>
public sealed class CalendarListView : Border
{
    /// <summary>
    /// Chooses a pill's text and face colors in Pill. Coral is used for the Join of the next
    /// meeting and Dark for Open Settings, and Quiet is the fallback for everything else.
    /// </summary>
    public enum Kind
    {
        Quiet,
        Coral,
        Dark,
    }

    public static readonly Color Ivory = Color.Parse("#F7F5F0");
    public static readonly Color Second = Color.Parse("#6B655C");
    private static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    private static readonly IBrush SecondBrush = new SolidColorBrush(Second);
    private static readonly IBrush CoralText = new SolidColorBrush(UI.Theme.Light.CoralDeep);
    private static readonly IBrush CardBrush = new SolidColorBrush(Colors.White);
    /// <summary>
    /// Alpha 31 of 255 gives roughly 12% opacity, and the same brush serves as the card border and
    /// the divider between rows.
    /// </summary>
    private static readonly IBrush Hairline =
        new SolidColorBrush(Color.FromArgb(31, 28, 26, 23));
    private static readonly IBrush Quiet = new SolidColorBrush(Color.Parse("#EFECE6"));
    private static readonly IBrush Clear = new SolidColorBrush(Colors.Transparent);

    public static readonly double[] Sizes = { 12, 13, 14, 22 };

    private readonly Action<string> join;
    private readonly Action openSettings;
    private readonly Action readNow;
    /// <summary>
    /// This is the only child of the view, and Set empties and refills it on every call.
    /// </summary>
    private readonly StackPanel body = new() { Margin = new Thickness(24, 20, 24, 24) };

    public CalendarListView(Action<string> join, Action openSettings, Action readNow)
    {
        this.join = join;
        this.openSettings = openSettings;
        this.readNow = readNow;
        Background = new SolidColorBrush(Ivory);
        TextElement.SetFontFamily(this, UI.Theme.Brand);
        Child = body;
    }

    public void Set(CalendarFeed feed, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Clearing first makes each Set a full replacement, so calling it again with the same feed
        // gives the same content instead of adding to it.
        body.Children.Clear();
        body.Children.Add(Words("Calendar", 22, Ink, FontWeight.SemiBold, cls: "cal-title"));

        // Without an address there is no status card and no Read now, only the prompt to open
        // Settings.
        if (feed.State == FeedState.NoAddress)
        {
            var stack = new StackPanel
            {
                Margin = new Thickness(16, 14, 12, 12),
                Spacing = 6,
            };
            stack.Children.Add(Words("No calendar yet", 14, Ink, FontWeight.SemiBold));
            stack.Children.Add(Words(
                "Paste your calendar's private iCal address in Settings. Solriria " +
                    "then lists today and tomorrow here, each meeting with its Join.",
                13,
                SecondBrush,
                wrap: true));
            var open = Pill("Open Settings", Kind.Dark, openSettings, "settings");
            open.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(open);
            body.Children.Add(Card(stack, "cal-empty", 18));
            return;
        }

        // When Listed is false no day cards are built, and the status card below then gets a top
        // margin of 18 instead of 24.
        var listed = CalendarDay.Listed(feed.State, feed.Meetings.Count);
        if (listed)
        {
            // The next meeting is worked out once across the whole feed, so the coral Join in Day
            // follows this one meeting whichever day it falls on.
            var next = MeetingRules.Next(feed.Meetings, now);
            foreach (var day in CalendarDay.Days(feed.Meetings, now, zone))
            {
                Day(day, next);
            }
        }

        // While a read is running, Read now gets a null action, so Pill shows it dimmed and
        // attaches no handlers, and a second read can't be started from here.
        var loading = feed.State == FeedState.Reading;
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bar.Margin = new Thickness(16, 6, 14, 6);
        var status = Words(
            CalendarDay.StatusLine(feed.State, feed.Status),
            13,
            feed.State == FeedState.Failed ? CoralText : SecondBrush,
            wrap: true,
            cls: "cal-status-line");
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(0, 6, 12, 6);
        bar.Children.Add(status);
        var read = Pill("Read now", Kind.Quiet, loading ? null : readNow, "read");
        Grid.SetColumn(read, 1);
        bar.Children.Add(read);
        body.Children.Add(Card(bar, "cal-status", listed ? 24 : 18));
    }

    /// <summary>
    /// Appends straight to body, so the order of calls in Set is the order of the days on screen.
    /// </summary>
    private void Day(DayList day, Meeting? next)
    {
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Margin = new Thickness(4, 22, 4, 8);
        heading.Classes.Add("cal-day-head");
        heading.Children.Add(Words(day.Name, 14, Ink, FontWeight.SemiBold));
        heading.Children.Add(Words(day.Date, 13, SecondBrush));
        body.Children.Add(heading);

        var rows = new StackPanel();
        // A day with no rows still gets its card, holding the CalendarDay.Empty text, and the loop
        // below then runs zero times.
        if (day.Rows.Count == 0)
        {
            rows.Children.Add(Words(
                CalendarDay.Empty(day),
                13,
                SecondBrush,
                margin: new Thickness(16, 14),
                cls: "cal-nothing"));
        }
        for (var i = 0; i < day.Rows.Count; i++)
        {
            // A divider goes before every row except the first, so three rows get two hairlines,
            // each inset 16 from the left.
            if (i > 0)
            {
                rows.Children.Add(new Border
                {
                    Height = 1,
                    Background = Hairline,
                    Margin = new Thickness(16, 0, 0, 0),
                });
            }
            // A row is coral only when it is the next meeting and not already past.
            rows.Children.Add(Row(day.Rows[i], day.Rows[i].Meeting == next && !day.Rows[i].Past));
        }
        var card = Card(rows, "cal-day", 0);
        // Naming the card after the day lets a screen reader announce which day a row belongs to.
        AutomationProperties.SetName(card, day.Name);
        body.Children.Add(card);
    }

    private Control Row(DayRow r, bool coral)
    {
        var past = r.Past;
        // The minimum height of 44 matches the minimum hit area of the pills, so a row with a Join
        // is no shorter than one without.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 44 };
        grid.Margin = new Thickness(16, 8, 14, 8);
        grid.Classes.Add("cal-row");
        // The past and now classes are switched on or off for each row, so styles can select on
        // them without any code changes.
        grid.Classes.Set("past", past);
        grid.Classes.Set("now", r.Ongoing);

        // The time column is fixed at 104 wide, so titles line up across rows and days whatever
        // the length of the times.
        var times = new Grid { ColumnDefinitions = new ColumnDefinitions("104,*") };
        times.VerticalAlignment = VerticalAlignment.Center;
        var when = new StackPanel { Spacing = 2 };
        when.VerticalAlignment = VerticalAlignment.Top;
        when.Margin = new Thickness(0, 1, 10, 0);
        when.Children.Add(Words(r.When, 13, past ? SecondBrush : Ink, wrap: true, figures: true, cls: "cal-when"));
        if (r.Ongoing)
        {
            when.Children.Add(Words("Now", 12, CoralText, FontWeight.SemiBold, cls: "cal-now"));
        }
        times.Children.Add(when);
        var what = new StackPanel { Spacing = 1 };
        what.VerticalAlignment = VerticalAlignment.Top;
        var title = Words(
            r.Meeting.Title,
            14,
            past ? SecondBrush : Ink,
            past ? FontWeight.Normal : FontWeight.SemiBold,
            wrap: true,
            cls: "cal-what");
        // Combined with the ellipsis trimming set in Words, a long title stops at two lines.
        title.MaxLines = 2;
        what.Children.Add(title);
        if (r.Where.Length > 0)
        {
            what.Children.Add(Words(r.Where, 13, SecondBrush, cls: "cal-where"));
        }
        Grid.SetColumn(what, 1);
        times.Children.Add(what);
        grid.Children.Add(times);

        // Only meetings with a link get a Join, and the lambda captures the link itself rather
        // than the row.
        if (r.Meeting.Link is { } link)
        {
            // This local shadows the field, which is why the callback is reached through
            // this.join.
            var join = Pill(
                "Join",
                coral ? Kind.Coral : Kind.Quiet,
                () => this.join(link),
                "join");
            ToolTip.SetTip(join, "Join on " + MeetingRules.Service(link));
            join.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(join, 1);
            grid.Children.Add(join);
        }
        // Builds the screen-reader name. For example, When "W", Title "T", an empty Where and an
        // ongoing meeting give "W, T, now". A past meeting gives ", over" instead, and past takes
        // priority over ongoing.
        AutomationProperties.SetName(
            grid,
            r.When + ", " + r.Meeting.Title +
                (r.Where.Length > 0 ? ", " + r.Where : "") +
                (past ? ", over" : r.Ongoing ? ", now" : ""));
        return grid;
    }

    /// <summary>
    /// Only the top margin is set, so callers control the gap above each card. ClipToBounds stops
    /// the rows from painting over the rounded corners.
    /// </summary>
    private static Border Card(Control content, string cls, double top)
    {
        var card = new Border
        {
            Background = CardBrush,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Child = content,
            ClipToBounds = true,
        };
        card.Margin = new Thickness(0, top, 0, 0);
        card.Classes.Add("cal-card");
        card.Classes.Add(cls);
        return card;
    }

    private static TextBlock Words(
        string s,
        double size,
        IBrush fg,
        FontWeight weight = FontWeight.Normal,
        bool wrap = false,
        bool figures = false,
        Thickness? margin = null,
        string? cls = null)
    {
        // Line height follows the font size: 12 gives 16, 13 gives 18, 14 gives 20, and any other
        // size, such as the 22 used for the title, gives 28.
        var t = new TextBlock
        {
            Text = s,
            FontSize = size,
            Foreground = fg,
            FontWeight = weight,
            FontFamily = UI.Theme.Brand,
            LineHeight = size == 12 ? 16 : size == 13 ? 18 : size == 14 ? 20 : 28,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (figures)
        {
            // Tabular figures make every digit the same width, so times in different rows stay
            // aligned.
            t.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        }
        if (margin is { } m)
        {
            t.Margin = m;
        }
        if (cls is not null)
        {
            t.Classes.Add(cls);
        }
        return t;
    }

    /// <summary>
    /// Builds the pill as two nested borders: a visible face 30 high, inside a transparent hit area
    /// at least 44 by 44 that takes the pointer, the keys and the focus.
    /// </summary>
    private static Border Pill(string label, Kind kind, Action? act, string role)
    {
        var fg = kind switch
        {
            Kind.Coral => UI.Theme.OnCoral,
            Kind.Dark => CardBrush,
            _ => Ink,
        };
        var face = new Border
        {
            Height = 30,
            Padding = new Thickness(14, 0),
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Center,
            Background = kind switch
            {
                Kind.Coral => UI.Theme.CoralBrush,
                Kind.Dark => Ink,
                _ => Quiet,
            },
            BorderThickness = new Thickness(2),
            BorderBrush = Clear,
            Child = Words(label, 13, fg, FontWeight.SemiBold),
        };
        ((TextBlock)face.Child!).VerticalAlignment = VerticalAlignment.Center;
        var hit = new Border
        {
            MinWidth = 44,
            MinHeight = 44,
            Background = Clear,
            Child = face,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hit.Classes.Add("cal-action");
        hit.Classes.Add(role);
        AutomationProperties.SetName(hit, label);
        // Screen readers are told the pill is a button, because a Border carries no control type
        // of its own.
        AutomationProperties.SetControlTypeOverride(hit, AutomationControlType.Button);
        // A pill with no action stays dimmed, is not focusable and has no handlers, so it can't be
        // triggered by pointer or key.
        if (act is null)
        {
            hit.Opacity = 0.45;
            return hit;
        }
        hit.Focusable = true;
        hit.Cursor = new Cursor(StandardCursorType.Hand);
        hit.PointerEntered += (_, _) => face.Opacity = 0.84;
        hit.PointerExited += (_, _) => face.Opacity = 1;
        // Only a left-button release that happens inside the hit area fires the action, so
        // pressing and then dragging off the pill cancels it.
        hit.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }
            var p = e.GetPosition(hit);
            if (p.X < 0 || p.Y < 0 || p.X > hit.Bounds.Width || p.Y > hit.Bounds.Height)
            {
                return;
            }
            e.Handled = true;
            act();
        };
        hit.KeyDown += (_, e) =>
        {
            // Enter and Space both activate the pill when it has keyboard focus, just as a click
            // would.
            if (e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                act();
            }
        };
        // The focus ring is coral on the Dark pill, where ink would not show against the ink face,
        // and ink on all other pills.
        hit.GotFocus += (_, _) => face.BorderBrush =
            kind == Kind.Dark ? UI.Theme.CoralBrush : Ink;
        hit.LostFocus += (_, _) => face.BorderBrush = Clear;
        return hit;
    }
}
