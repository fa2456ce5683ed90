/*
 * Builds the short band that drops from the top edge, choosing its content from m.Peek. The switch
 * fills three slots: an optional lead control on the left, one or two lines of words, and an
 * optional end control. Strip then lays these out. Lines that depend on time are written by
 * closures in the private ticks list. The constructor runs each of them once, and that is the only
 * place the list is ever run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;
using static Solriria.UI.IslandView;

namespace Solriria.UI;

/// <summary>
/// The band, 360 × 56, that drops from the top edge for a moment: a song, a call, time's up, a
/// meeting, a hang-up's note, files shelved, the first-run welcome, or what Done? saw.
/// </summary>
public sealed class PeekView : Border
{
    /// <summary>
    /// Holds the closures that fill this band's live text. Its only run is at the end of the
    /// constructor.
    /// </summary>
    readonly List<Action> ticks = new();

    public PeekView(IslandModel m)
    {
        Width = IslandGeometry.PeekW;
        Height = IslandGeometry.PeekH;
        Background = UI.Theme.ShellBrush;
        CornerRadius = new CornerRadius(0, 0, IslandGeometry.PeekRadius, IslandGeometry.PeekRadius);
        VerticalAlignment = VerticalAlignment.Top;
        ClipToBounds = true;

        // Lead and end stay null for kinds that have neither, and Strip is given the nulls as they
        // are.
        Control? lead = null, end = null;
        var words = new List<TextBlock>();
        // Two always adds exactly two lines, so words[1] is the second line that the tick closures
        // rewrite.
        void Two(string first, string second) => words.AddRange([Say(first, 14, UI.Theme.T1, FontWeight.SemiBold), Say(second, 12, UI.Theme.T2)]);
        switch (m.Peek)
        {
            // Each when guard needs its data present. A kind whose data is missing matches no case
            // and leaves the band with an empty strip.
            case PeekKind.Track when m.Track is { } t:
                lead = Cover(t, 32, 6);
                end = Bars(t.Accent);
                Two(t.Title, t.Artist);
                break;
            case PeekKind.Call when m.Call is { } c:
                lead = UI.Theme.Icon(IslandView.Mic, 18, UI.Theme.T1);
                Two(c.App, "");
                // The second line starts empty and is filled by this tick with the time since the
                // call began.
                ticks.Add(() => words[1].Text = Since(m, c));
                end = Row(8, Act(c.Muted == true ? "Unmute" : "Mute", () => m.Actions?.ToggleMute()), Act("End", () => m.Actions?.HangUp(), "end"));
                break;
            case PeekKind.TimerRang:
                lead = Ring(m, 28, 3, ticks);
                // The caption comes from start and end rounded to whole minutes, as on the timer
                // card. It is empty when either time is missing.
                Two("Time's up", m.TimerStart is { } s && m.TimerEnd is { } e ? TimerRules.PresetLabel((int)Math.Round((e - s).TotalMinutes)) + " timer" : "");
                break;
            case PeekKind.Meeting when m.Meeting is { } next:
                Two(next.Title, "");
                ticks.Add(() => words[1].Text = MeetingRules.When(next, m.Clock()));
                if (next.Link is { } link) end = Act("Join", () => m.Actions?.Join(link), "join");
                break;
            case PeekKind.Note when m.Note is { } note:
                Two(note.Text, note.To);
                break;
            case PeekKind.Shelf when m.Shelf.Count > 0:
                // The band names the first shelved item shortened to 36 characters. The count line
                // is singular for one item and gives the number otherwise, so three items read "3
                // things on the shelf".
                Two(ShelfRules.Middle(ShelfRules.Name(m.Shelf[0]), 36), m.Shelf.Count == 1 ? "On the shelf" : m.Shelf.Count + " things on the shelf");
                break;
            case PeekKind.Welcome:
                Classes.Add("welcome");
                Two(FirstRun.Title, FirstRun.Hint);
                break;
            case PeekKind.Done when m.DoneSaid is { } said:
                Two(said.What, said.Who);
                // A click brings the window it watched to the front.
                Tap(this, () => m.Actions?.SeeDone());
                break;
        }

        Child = Strip(lead, Lines(words.ToArray()), end, new Thickness(20, 0, 12, 0), 12);
        // This fills each live line once, before the band is shown.
        foreach (var tick in ticks) tick();
    }
}
