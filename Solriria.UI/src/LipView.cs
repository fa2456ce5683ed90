using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;
using static Solriria.UI.IslandView;

namespace Solriria.UI;

/// <summary>
/// The tab at the top edge while the island rests: one fact, the one that Rest names, or only a
/// faint line when nothing is live. The host wires its clicks and drops.
/// </summary>
public sealed class LipView : Border
{
    /// 18 % white: seen on a dark desktop, gone on a light one.
    static readonly IBrush EdgeInk = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
    readonly List<Action> ticks = new();

    public Rest Kind { get; private set; }

    public (double Width, double Height) Size => Kind == Rest.None
        ? (IslandGeometry.HotW, IslandGeometry.HotH)
        : (IslandGeometry.TabW, IslandGeometry.TabH);

    public LipView() => VerticalAlignment = VerticalAlignment.Top;

    public void Set(IslandModel m)
    {
        Kind = m.Rest;
        (Width, Height) = Size;
        ticks.Clear();
        var live = Kind != Rest.None;
        // Resting with nothing live, the tab is not there: transparent, so it still takes the pointer.
        Background = live ? UI.Theme.ShellBrush : Brushes.Transparent;
        CornerRadius = live ? new CornerRadius(0, 0, IslandGeometry.TabRadius, IslandGeometry.TabRadius) : default;
        if (!live)
        {
            var line = new Border { Width = IslandGeometry.LineW, Height = 1, Background = EdgeInk, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            line.Classes.Add("edge-line");
            Child = line;
            return;
        }

        Control? lead = null, end = null;
        var middle = Row(4);
        TextBlock Word(string s, IBrush fg) { var t = Say(s, 12, fg); middle.Children.Add(t); return t; }
        switch (Kind)
        {
            case Rest.Music when m.Track is { } t:
                lead = Cover(t, 20, 4);
                Word(t.Title, UI.Theme.T1);
                end = Bars(t.Accent);
                break;
            case Rest.Call when m.Call is { } c:
                lead = UI.Theme.Icon(IslandView.Mic, 14, UI.Theme.T1);
                Word(c.App, UI.Theme.T1);
                var since = Word("", UI.Theme.T2);
                ticks.Add(() => since.Text = Since(m, c));
                break;
            case Rest.Timer or Rest.TimeUp:
                lead = Ring(m, 18, 2.5, ticks);
                if (Kind == Rest.TimeUp) { Word("Time's up", UI.Theme.T1); break; }
                // The time left, never a bare clock.
                var left = Word("", UI.Theme.T1);
                Word("left", UI.Theme.T2);
                ticks.Add(() => left.Text = TimerRules.Format(m.TimerLeft));
                break;
            case Rest.Meeting when m.Meeting is { } next:
                Word(next.Title, UI.Theme.T1);
                var when = Word("", UI.Theme.T2);
                ticks.Add(() => when.Text = MeetingRules.When(next, m.Clock()));
                break;
            case Rest.Mic:
                lead = UI.Theme.Icon(IslandView.Mic, 14, UI.Theme.T2);
                Word(m.MicApp ?? "", UI.Theme.T1);
                Word("on the mic", UI.Theme.T2);
                break;
        }
        Child = Strip(lead, middle, end, new Thickness(12, 0), 8);
        Tick();
    }

    /// Moves the call's time and the timer's.
    public void Tick()
    {
        foreach (var t in ticks) t();
    }
}
