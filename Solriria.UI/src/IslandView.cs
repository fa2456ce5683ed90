using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// The open island, 520 × 164, flush to the top edge: the words that pick the card (Full) or
/// Settings (Simple) along the top, and one card under them. The clocks on it move on Tick.
/// </summary>
public sealed partial class IslandView : Border
{
    // Glyph paths on a 24px box, drawn filled.
    internal const string Play = "M8 5v14l11-7z";
    internal const string Pause = "M6 19h4V5H6v14zm8-14v14h4V5h-4z";
    internal const string Back = "M6 6h2v12H6zm3.5 6 8.5 6V6z";
    internal const string Skip = "M6 18l8.5-6L6 6v12zM16 6v12h2V6h-2z";
    internal const string Mic = "M12 14c1.66 0 2.99-1.34 2.99-3L15 5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm5.3-3c0 3-2.54 5.1-5.3 5.1S6.7 14 6.7 11H5c0 3.41 2.72 6.23 6 6.72V21h2v-3.28c3.28-.48 6-3.3 6-6.72h-1.7z";
    internal const string Note = "M12 3v10.55A4 4 0 1 0 14 17V7h4V3h-6z";
    internal const string Gear = "M19.14 12.94c.04-.3.06-.61.06-.94 0-.32-.02-.64-.07-.94l2.03-1.58a.49.49 0 0 0 .12-.61l-1.92-3.32a.49.49 0 0 0-.59-.22l-2.39.96c-.5-.38-1.03-.7-1.62-.94l-.36-2.54a.48.48 0 0 0-.48-.41h-3.84a.47.47 0 0 0-.47.41l-.36 2.54c-.59.24-1.13.57-1.62.94l-2.39-.96a.49.49 0 0 0-.59.22L2.74 8.87a.47.47 0 0 0 .12.61l2.03 1.58c-.05.3-.09.63-.09.94s.02.64.07.94l-2.03 1.58a.49.49 0 0 0-.12.61l1.92 3.32c.12.22.37.29.59.22l2.39-.96c.5.38 1.03.7 1.62.94l.36 2.54c.05.24.24.41.48.41h3.84c.24 0 .44-.17.47-.41l.36-2.54c.59-.24 1.13-.56 1.62-.94l2.39.96c.22.08.47 0 .59-.22l1.92-3.32a.47.47 0 0 0-.12-.61l-2.01-1.58zM12 15.6A3.6 3.6 0 1 1 12 8.4a3.6 3.6 0 0 1 0 7.2z";

    readonly IslandModel m;
    /// What moves each second; filled while a card is built.
    readonly List<Action> ticks = new();

    public IslandView(IslandModel model)
    {
        m = model;
        Width = IslandGeometry.OpenW;
        Height = IslandGeometry.OpenH;
        Background = UI.Theme.ShellBrush;
        CornerRadius = new CornerRadius(0, 0, IslandGeometry.OpenRadius, IslandGeometry.OpenRadius);
        VerticalAlignment = VerticalAlignment.Top;
        ClipToBounds = true;
        // Files dragged over the open island show the shelf and land on it, where the mode keeps one.
        Drag.Into(this, p => m.Actions?.AddFiles(p), ShowShelf, () => ModeRules.MayRun(ModeRules.Extra.ShelfDrop, m.Mode, true));
        Rebuild();
    }

    /// Draws the model again: the words, and the card they show (the licence's while it is locked).
    public void Rebuild()
    {
        ticks.Clear();
        var shown = m.Shown;
        var card = m.License.Locked ? Licence() : shown switch
        {
            Card.Call when m.Call is not null => CallCard(m.Call),
            Card.Timer => TimerCard(),
            Card.Today => TodayCard(),
            Card.Shelf => ShelfCard(),
            Card.All => AllCard(),
            _ => MusicCard(),
        };
        card.Margin = new Thickness(IslandGeometry.BoxSide, IslandGeometry.WordsH + IslandGeometry.BoxTop, IslandGeometry.BoxSide, 12);
        Control top = m.Mode == SolririaMode.Simple ? SettingsButton() : WordsRow(shown);
        Child = new Panel { Children = { top, card } };
        Tick();
    }

    /// Moves the clocks, the ring and the music's position.
    public void Tick()
    {
        foreach (var t in ticks) t();
    }

    void ShowShelf()
    {
        if (m.Shown == Card.Shelf && m.ShelfTab == ShelfTab.Shelf) return;
        m.Card = Card.Shelf;
        m.ShelfTab = ShelfTab.Shelf;
        m.Touch();
    }

    Control WordsRow(Card shown)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Height = IslandGeometry.WordsH };
        // Over the licence card no word is marked: none of them is what shows.
        foreach (var c in m.Words)
            row.Children.Add(Choice(IslandModel.WordOf(c), !m.License.Locked && c == shown, "word", () => m.Pick(c)));
        return row;
    }

    /// Simple's one way to Settings: a gear and its word at the top right.
    Control SettingsButton()
    {
        var face = new Border
        {
            Height = 28, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { UI.Theme.Icon(Gear, 14, UI.Theme.T2), Say("Settings", 14, UI.Theme.T2) } },
        };
        return new PrompterOverlay.Btn(face, "Settings", () => m.Actions?.Settings(), "settings")
        {
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
        };
    }

    // — the island's pieces, shared with the band and the rest tab —

    /// Words in the island's face, on the Windows ramp.
    internal static TextBlock Say(string text, double size, IBrush fg, FontWeight weight = FontWeight.Normal, bool wrap = false)
    {
        var t = PrompterOverlay.Line(text, size, fg, weight);
        t.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        t.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        return t;
    }

    /// A word on a capsule, white on 12 % when it is the one shown, 65 % otherwise: the words,
    /// the shelf's tabs and All's moments.
    internal static Border Choice(string word, bool on, string cls, Action act)
    {
        var pill = new Border
        {
            Height = 28, Padding = new Thickness(12, 0), CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center,
            Background = on ? UI.Theme.Pressed : null,
            Child = Say(word, 14, on ? UI.Theme.T1 : UI.Theme.T2),
        };
        var hit = new PrompterOverlay.Btn(pill, word, act, cls);
        hit.Classes.Set("shown", on);
        return hit;
    }

    /// A button that says what it does: the well (corners 10, a hairline), or the coral capsule
    /// for End and Join.
    internal static PrompterOverlay.Btn Act(string word, Action act, string? role = null)
    {
        var coral = role is "end" or "join";
        var pill = new Border
        {
            Height = 32, Padding = new Thickness(14, 0), VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(coral ? 16 : 10),
            Background = coral ? UI.Theme.CoralBrush : UI.Theme.Well,
            BorderBrush = coral ? null : UI.Theme.Hair,
            BorderThickness = new Thickness(coral ? 0 : 1),
            Child = Say(word, 14, coral ? UI.Theme.OnCoral : UI.Theme.T1, FontWeight.SemiBold),
        };
        ((TextBlock)pill.Child).HorizontalAlignment = HorizontalAlignment.Center;
        var hit = new PrompterOverlay.Btn(pill, word, act, "action");
        if (role is not null) hit.Classes.Add(role);
        return hit;
    }

    /// A row of buttons.
    internal static StackPanel Row(double spacing, params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        row.Children.AddRange(items);
        return row;
    }

    /// Lines of words, one under the other.
    internal static StackPanel Lines(params Control[] items)
    {
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        col.Children.AddRange(items);
        return col;
    }

    /// A lead, the words and something at the end: the band's line and the tab's.
    internal static Grid Strip(Control? lead, Control words, Control? end, Thickness margin, double gap)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = margin };
        if (lead is not null) row.Children.Add(lead);
        words.Margin = new Thickness(lead is null ? 0 : gap, 0, 8, 0);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        if (end is not null) { Grid.SetColumn(end, 2); row.Children.Add(end); }
        return row;
    }

    /// A left click released on the control runs act; one dragged off it does not.
    internal static T Tap<T>(T c, Action act) where T : Control
    {
        c.Cursor = new Cursor(StandardCursorType.Hand);
        c.PointerReleased += (_, e) =>
        {
            var p = e.GetPosition(c);
            if (e.InitialPressMouseButton != MouseButton.Left || p.X < 0 || p.Y < 0 || p.X > c.Bounds.Width || p.Y > c.Bounds.Height) return;
            e.Handled = true;
            act();
        };
        return c;
    }

    /// The album's cover, or a note on a well when the player gives none; the player is its tip.
    internal static Border Cover(TrackInfo t, double size, double radius)
    {
        var cover = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(radius), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
            Background = t.Art is { } art ? new ImageBrush(art) { Stretch = Stretch.UniformToFill } : UI.Theme.Well,
            Child = t.Art is null ? UI.Theme.Icon(Note, size / 2, UI.Theme.T2) : null,
        };
        if (t.App.Length > 0) ToolTip.SetTip(cover, t.App);
        return cover;
    }

    /// Three bars in the album's colour.
    internal static StackPanel Bars(Color accent)
    {
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Classes = { "bars" } };
        var ink = new SolidColorBrush(accent);
        foreach (var h in new[] { 8d, 14, 10 })
            bars.Children.Add(new Border { Width = 3, Height = h, CornerRadius = new CornerRadius(1.5), Background = ink, VerticalAlignment = VerticalAlignment.Bottom });
        return bars;
    }

    /// The timer's coral ring, the part still to run; a timer that rang shows it whole.
    internal static Grid Ring(IslandModel m, double size, double thickness, List<Action> ticks, Control? inside = null)
    {
        var arc = new Arc { StartAngle = -90, Stroke = UI.Theme.CoralBrush, StrokeThickness = thickness, StrokeLineCap = PenLineCap.Round };
        var ring = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Classes = { "timer" } };
        ring.Children.Add(new Ellipse { Stroke = UI.Theme.Hair, StrokeThickness = thickness });
        ring.Children.Add(arc);
        if (inside is not null) ring.Children.Add(inside);
        ticks.Add(() => arc.SweepAngle = 360 * (m.TimerRang ? 1 : m.TimerFill));
        return ring;
    }

    /// How long a call has been going, as the track clocks read.
    internal static string Since(IslandModel m, CallInfo c) => MusicRules.Clock(m.Now() - c.Since);
}
