/*
 * Builds the island's cards from the model m: the playing track, a call, a timer, the next
 * meeting, the shelf and clipboard, the grid of tools, and the lock shown when the licence has run
 * out. Each card method returns a fresh control tree assembled from small helpers such as Say,
 * Lines, Row, Act and Beside. Values that move with time are not written once. Instead, each card
 * adds a closure to ticks that reads m.Clock() or the model again, so running ticks refreshes the
 * text without building the card again. Buttons either call the host through Do or change the
 * model and call m.Touch(), and Touch is what has the host draw the island again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;

namespace Solriria.UI;

/// The island's cards. Each button asks the host through IIslandActions, or changes the model,
/// whose Touch has the host draw it again.
public sealed partial class IslandView
{
    /// <summary>
    /// Do reads m.Actions again on every access, and the button lambdas call Do?.X() only when they
    /// are clicked. A host attached after the card was built is still reached, and with no host
    /// attached a click does nothing.
    /// </summary>
    IIslandActions? Do => m.Actions;

    Control MusicCard()
    {
        // The card falls back to "Nothing playing" when there is no track or when the title and
        // artist are both empty. For example, a title of "" and an artist of "" give 0 + 0 = 0.
        if (m.Track is not { } t || t.Title.Length + t.Artist.Length == 0)
            return Say("Nothing playing", 14, UI.Theme.T2).Also(x => x.VerticalAlignment = VerticalAlignment.Center);
        // The round face shows Pause while the track plays and Play otherwise, so its icon always
        // names what a click will do.
        var lens = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = UI.Theme.T1,
            Child = UI.Theme.Icon(t.Playing ? Pause : Play, 16, UI.Theme.OnCoral),
        };
        // Enabled is read from the track once, when the card is built. It changes only when the
        // model is touched and the card is built again.
        var back = new PrompterOverlay.Btn(UI.Theme.Icon(Back, 20, UI.Theme.T1), "Previous", () => Do?.Previous(), "previous") { Enabled = t.CanPrevious };
        var next = new PrompterOverlay.Btn(UI.Theme.Icon(Skip, 20, UI.Theme.T1), "Next", () => Do?.Next(), "next") { Enabled = t.CanNext };
        var head = new DockPanel();
        // The button row is docked right and added before the titles. A DockPanel docks its
        // children in order and lets the last child fill what is left, so the title and artist
        // take the remaining width.
        head.Children.Add(Row(0, back, new PrompterOverlay.Btn(lens, t.Playing ? "Pause" : "Play", () => Do?.PlayPause(), "lens"), next).Also(r => DockPanel.SetDock(r, Dock.Right)));
        head.Children.Add(Lines(Say(t.Title, 14, UI.Theme.T1, FontWeight.SemiBold), Say(t.Artist, 14, UI.Theme.T2)));

        // The time: the album's colour along a well, the time gone and the time left under it.
        var bar = new Grid { Height = 4, Margin = new Thickness(0, 10, 0, 6), Background = UI.Theme.Well, ColumnDefinitions = new ColumnDefinitions("0*,1*") };
        // This border sits in column 0 by default, so its drawn width is exactly the played share
        // that the tick writes into that column.
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(t.Accent) });
        TextBlock gone = Say("", 12, UI.Theme.T2), left = Say("", 12, UI.Theme.T2).Also(x => x.HorizontalAlignment = HorizontalAlignment.Right);
        var times = new Grid { Children = { gone, left } };
        // Each run recomputes the position from t.At, t.AtWhen and the current clock. The bar and
        // both time labels are then rewritten from that one value, so they never disagree.
        ticks.Add(() =>
        {
            var at = MusicRules.Position(t.At, t.AtWhen, m.Clock(), t.Playing, t.Length);
            // TimeSpan divided by TimeSpan gives a double. For example, 1:00 into a 4:00 track
            // gives 0.25, so the columns become 0.25* and 0.75*, and the left label reads "−"
            // followed by the clock text for 3:00. When the length is zero, the guard sets the
            // share to 0 instead of dividing by zero.
            var part = t.Length > TimeSpan.Zero ? at / t.Length : 0;
            bar.ColumnDefinitions[0].Width = new GridLength(part, GridUnitType.Star);
            bar.ColumnDefinitions[1].Width = new GridLength(1 - part, GridUnitType.Star);
            gone.Text = MusicRules.Clock(at);
            left.Text = "−" + MusicRules.Clock(t.Length - at);
        });
        var column = Lines(head);
        // The bar and the time labels are added only when the length is known. The tick still
        // updates them when the length is zero, but they are not shown.
        if (t.Length > TimeSpan.Zero) column.Children.AddRange([bar, times]);
        column.Margin = new Thickness(16, 0, 0, 0);
        return Beside(Cover(t, 80, 10), column);
    }

    Control CallCard(CallInfo c)
    {
        var elapsed = Say("", 14, UI.Theme.T2);
        // The elapsed text is filled only by this tick, so it stays empty until ticks run.
        ticks.Add(() => elapsed.Text = Since(m, c));
        var about = Lines(Row(8, UI.Theme.Icon(Mic, 16, UI.Theme.T1), Say(c.App, 14, UI.Theme.T1, FontWeight.SemiBold), elapsed));
        // What a hang-up that could not end the call found, and where to finish it.
        if (m.Note is { } note) about.Children.AddRange([Say(note.Text, 14, UI.Theme.T1, wrap: true), Say(note.To, 12, UI.Theme.T2, wrap: true)]);
        var end = Act("End", () => Do?.HangUp(), "end");
        // End is disabled while m.HangingUp is set, so a second hang-up cannot be sent while one
        // is still in flight.
        end.Enabled = !m.HangingUp;
        // Muted is compared with true, so a null state counts as unmuted and shows "Mute". The
        // value true for apart pushes the buttons to the far end.
        return Beside(about, Row(8, Act(c.Muted == true ? "Unmute" : "Mute", () => Do?.ToggleMute()), end), true);
    }

    Control TimerCard()
    {
        // The preset grid is shown only when no timer is running and none has rung. A running,
        // paused or rung timer gets the clock face below instead.
        if (!m.TimerOn && !m.TimerRang)
        {
            // No timer yet: its lengths, one click each.
            var presets = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Center };
            // Each loop pass gets its own p, so every button starts the length it is labelled
            // with.
            foreach (var p in TimerRules.Presets) presets.Children.Add(Act(TimerRules.PresetLabel(p), () => m.StartTimer(p)));
            return presets;
        }
        var time = Say("", 20, UI.Theme.T1, FontWeight.SemiBold);
        time.HorizontalAlignment = HorizontalAlignment.Center;
        ticks.Add(() => time.Text = TimerRules.Format(m.TimerLeft));
        // The caption is chosen in this order: rung, then paused, then the set length. The length
        // is worked out from start and end rounded to whole minutes, so an end 25 minutes after
        // the start gives PresetLabel(25) + " timer". If either time is missing, the caption is
        // empty.
        var said = m.TimerRang ? "Time's up" : m.TimerPaused ? "Paused"
            : m.TimerStart is { } s && m.TimerEnd is { } e ? TimerRules.PresetLabel((int)Math.Round((e - s).TotalMinutes)) + " timer" : "";
        var buttons = Row(8);
        // Once the timer has rung, Pause and Resume are left out and only Stop and extend remain.
        if (!m.TimerRang) buttons.Children.Add(Act(m.TimerPaused ? "Resume" : "Pause", m.PauseTimer));
        // The extend button is labelled the same way as the 5 preset, but it calls m.ExtendTimer
        // and does not start a new timer.
        buttons.Children.AddRange([Act("Stop", m.StopTimer), Act(TimerRules.PresetLabel(5), m.ExtendTimer)]);
        var side = Lines(Say(said, 14, UI.Theme.T2), buttons);
        side.Margin = new Thickness(20, 0, 0, 0);
        // The ring is given the shared ticks list and the time text, so both are refreshed
        // together.
        return Beside(Ring(m, 96, 5, ticks, time), side);
    }

    Control TodayCard()
    {
        // With no upcoming meeting, CalendarSet tells an empty calendar apart from one never set
        // up. Only the second case offers the Settings button.
        if (m.Meeting is not { } next)
            return m.CalendarSet ? Lines(Say("Nothing more on your calendar", 14, UI.Theme.T2))
                : Beside(Lines(Say("No calendar yet", 14, UI.Theme.T1, FontWeight.SemiBold), Say("Paste its iCal address in Settings.", 14, UI.Theme.T2)),
                    Act("Settings", () => Do?.Settings()), true);
        var when = Say("", 14, UI.Theme.T2);
        ticks.Add(() => when.Text = MeetingRules.When(next, m.Clock()));
        var about = Lines(Say(next.Title, 20, UI.Theme.T1, FontWeight.SemiBold), when);
        // Join is offered only when the meeting carries a link.
        return next.Link is { } link ? Beside(about, Act("Join", () => Do?.Join(link), "join"), true) : about;
    }

    Control ShelfCard()
    {
        var clips = m.ShelfTab == ShelfTab.Clips;
        // Tab returns early when that tab is already chosen, so clicking the current tab neither
        // writes to the model nor has the host redraw.
        void Tab(ShelfTab tab) { if (m.ShelfTab == tab) return; m.ShelfTab = tab; m.Touch(); }
        var tabs = Row(0, Choice("Files", !clips, "segment-item", () => Tab(ShelfTab.Shelf)), Choice("Clipboard", clips, "segment-item", () => Tab(ShelfTab.Clips)));
        // The negative left margin lines the tab row up with the card edge.
        tabs.Margin = new Thickness(-12, 0, 0, 0);
        var items = Row(8);
        if (clips)
            foreach (var clip in m.Clips)
                items.Children.Add(Tap(Tile(Say(ClipRules.Line(clip.Text), 14, UI.Theme.T1), Say(ClipRules.Age(clip.At, m.Clock()) + " · " + clip.App, 12, UI.Theme.T2)),
                    () => Do?.CopyClip(clip)));
        else
            foreach (var path in m.Shelf)
            {
                // The full path stays in path for actions and the tooltip. Only the shown text is
                // shortened.
                var name = ShelfRules.Name(path);
                // The accessible label names the file so that each remove button can be told
                // apart.
                var remove = new PrompterOverlay.Btn(UI.Theme.Icon(PrompterOverlay.Cross, 12, UI.Theme.T2), "Take " + name + " off the shelf", () => Do?.RemoveFromShelf(path), "remove");
                var tile = Tile(Say(ShelfRules.Middle(name, 14), 14, UI.Theme.T1), Say(ShelfRules.Kind(path), 12, UI.Theme.T2), remove);
                // The tile shows a name shortened by Middle to 14, so the tooltip carries the full
                // path.
                ToolTip.SetTip(tile, path);
                // The tile, its path and an open action are handed to Drag.Out, which wires
                // dragging the file out and opening it.
                Drag.Out(tile, path, () => Do?.OpenFile(path));
                items.Children.Add(tile);
            }
        // A scroller appears only when there is at least one tile. Otherwise a hint for the chosen
        // tab takes its place.
        Control list = items.Children.Count > 0
            ? new ScrollViewer { Content = items, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }
            : Say(clips ? "What you copy shows here" : "Drop files here to keep them at hand", 14, UI.Theme.T2);
        var card = new DockPanel();
        card.Children.Add(tabs.Also(x => DockPanel.SetDock(x, Dock.Top)));
        card.Children.Add(list);
        return card;
    }

    /// A shelf tile: a name and a line under it, and a button at its end.
    static Border Tile(TextBlock name, TextBlock under, Control? end = null)
    {
        var words = Lines(name, under);
        // Room is kept for the end button: the text is 120 wide with a button and 148 without. The
        // right padding drops to 0 so the button reaches the edge.
        words.Width = end is null ? 148 : 120;
        return new Border
        {
            Height = 56, Padding = new Thickness(12, 0, end is null ? 12 : 0, 0), CornerRadius = new CornerRadius(10), Background = UI.Theme.Well,
            Child = end is null ? words : Row(0, words, end),
        };
    }

    /// The moments All groups its tools under, with what each holds.
    static readonly (Moment Moment, string Name)[] Moments = [(Moment.Day, "Your day"), (Moment.Call, "On a call"), (Moment.Screen, "Screen"), (Moment.Around, "Around you")];

    /// <summary>
    /// The tools are yielded lazily for one moment, each as a name, an optional second line, a lit
    /// flag and a click action. Anything not named Day, Call or Screen falls to the default branch,
    /// which holds the Around tools.
    /// </summary>
    IEnumerable<(string Name, string? Line, bool Lit, Action Act)> Tools(Moment moment)
    {
        // Open returns a fresh action that asks the host for that tool on click.
        Action Open(Tool t) => () => Do?.OpenTool(t);
        switch (moment)
        {
            case Moment.Day:
                // The timer tile shows the formatted time left only while a timer runs. Clicking
                // it switches the island to the timer card instead of asking the host.
                yield return ("Timer", m.TimerOn ? TimerRules.Format(m.TimerLeft) + " left" : null, false, () => m.Pick(Card.Timer));
                yield return ("Calendar", null, false, Open(Tool.Calendar));
                yield return ("Notes", NotesRules.TileLine(m.TodoOpen), false, Open(Tool.Notes));
                yield return ("Last 24 h", null, false, Open(Tool.LastDay));
                break;
            case Moment.Call:
                // "This call" appears only during a call and switches to the call card.
                if (m.Call is { } c) yield return ("This call", c.App, false, () => m.Pick(Card.Call));
                yield return ("Prompter", m.PrompterShown ? "Showing" : null, m.PrompterShown, Open(Tool.Prompter));
                break;
            case Moment.Screen:
                yield return ("Done?", m.Watching is null ? null : "Watching", m.Watching is not null, Open(Tool.Done));
                yield return ("Numbers", null, false, Open(Tool.Numbers));
                break;
            default:
                // The battery tile appears only when a level is known, so a value of 80 shows as
                // "80 %".
                if (m.Battery is { } b) yield return ("Battery", b + " %", false, Open(Tool.Battery));
                yield return ("Wi-Fi", null, false, Open(Tool.Wifi));
                break;
        }
    }

    Control AllCard()
    {
        // A moment the user picked wins. Otherwise a live call opens on Call, and anything else
        // opens on Day.
        var chosen = m.AllMoment ?? (m.Call is not null ? Moment.Call : Moment.Day);
        var moments = new DockPanel { Height = 40, Margin = new Thickness(-12, 0, 0, 4) };
        var gear = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = UI.Theme.Well, Child = UI.Theme.Icon(Gear, 16, UI.Theme.T2) };
        moments.Children.Add(new PrompterOverlay.Btn(gear, "Settings", () => Do?.Settings(), "all-settings").Also(x => DockPanel.SetDock(x, Dock.Right)));
        var line = Row(0);
        // Moments with no tools to show are dropped from the row, because Tools is enumerated here
        // just to test Any.
        foreach (var (moment, name) in Moments.Where(x => Tools(x.Moment).Any()))
            line.Children.Add(Choice(name, moment == chosen, "all-moment", () => { m.AllMoment = moment; m.Touch(); }));
        moments.Children.Add(line);

        var tiles = Row(8);
        foreach (var (name, under, lit, act) in Tools(chosen))
        {
            // A lit tool carries a white dot: it is on.
            var face = Lines(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = lit ? UI.Theme.T1 : Brushes.Transparent },
                Say(name, 14, UI.Theme.T1, FontWeight.SemiBold));
            if (under is not null) face.Children.Add(Say(under, 12, UI.Theme.T2));
            var tile = Tap(new Border { Width = 110, Height = 60, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = UI.Theme.Well, Child = face }, act);
            tile.Classes.Add("all-tile");
            // Classes.Set adds or removes "lit" to match the flag, so styles can mark tools that
            // are on.
            tile.Classes.Set("lit", lit);
            // The automation name is set to the tool name, because the tile's face is a panel and
            // not plain text.
            AutomationProperties.SetName(tile, name);
            tiles.Children.Add(tile);
        }
        return Lines(moments, tiles).Also(x => x.VerticalAlignment = VerticalAlignment.Top);
    }

    /// The card over everything while the licence is locked: what happened, and the two ways on.
    Control Licence()
    {
        // The card asks for the lapsed state only. Any other locked state is treated as a finished
        // free day and offers the key and purchase buttons.
        var lapsed = m.License.State == LicenseRules.State.Lapsed;
        // Try again is disabled while a renewal is already running.
        var buttons = lapsed
            ? Row(8, Act("Try again", () => Do?.RenewNow()).Also(b => b.Enabled = !m.Renewing), Act("Manage", () => Do?.ManageSubscription()))
            : Row(8, Act("Enter key", () => Do?.EnterKey()), Act("Buy", () => Do?.Buy()));
        buttons.Margin = new Thickness(0, 8, 0, 0);
        // A note from the last renewal attempt, when present, replaces the default line for a
        // lapsed subscription.
        return Lines(Say(lapsed ? "Your subscription has ended" : "Your free day is over", 20, UI.Theme.T1, FontWeight.SemiBold),
            Say(lapsed ? m.LicenseNote ?? "Renew it to keep using Solriria." : "Solriria is $1.99 a month, or $14.99 once.", 14, UI.Theme.T2, wrap: true),
            buttons);
    }

    /// Two things side by side; with apart, the second at the far end.
    static Grid Beside(Control first, Control second, bool apart = false)
    {
        // With apart, the first child fills and the second sizes to its content at the right.
        // Without apart, the first sizes to its content and the second fills the rest.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(apart ? "*,Auto" : "Auto,*"), VerticalAlignment = VerticalAlignment.Center };
        // Only the second child needs a column set, because the first stays in column 0 by
        // default.
        Grid.SetColumn(second, 1);
        g.Children.AddRange([first, second]);
        return g;
    }
}

/// <summary>
/// Also runs the setter on the control and returns the same control, so properties can be set in
/// the middle of an expression.
/// </summary>
static class Inline
{
    /// Sets a few properties on a control made inline.
    internal static T Also<T>(this T x, Action<T> set) { set(x); return x; }
}
