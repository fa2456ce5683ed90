using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// The mode choice in Settings: the modes on offer,
/// each stated as a single defined word.
/// </summary>
public sealed class ModeSwitch : StackPanel
{
    // The mode selector's own tones.
    static readonly IBrush Groove = new SolidColorBrush(Color.FromArgb(20, 28, 26, 23));
    static readonly IBrush Face = new SolidColorBrush(Colors.White);
    static readonly IBrush Ink = UI.Theme.Light.InkBrush;

    readonly Action<SolririaMode> chose;
    /// <summary>
    /// One entry per choice, in display order; Paint walks all of them to restyle every slot.
    /// </summary>
    readonly List<(SolririaMode mode, Border hit, Border face, TextBlock label)> items = [];
    readonly TextBlock line;

    public SolririaMode Mode { get; private set; }

    /// <summary>Builds the selector; <paramref name="chose"/> receives the mode only when it <i>changes</i>.</summary>
    public ModeSwitch(SolririaMode mode, Action<SolririaMode> chose)
    {
        this.chose = chose;
        Mode = mode;
        Spacing = 8;

        var segment = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0) };

        foreach (var (m, words) in ModeRules.Choices)
        {
            var label = new TextBlock { Text = words, FontSize = 14, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

            var face = new Border { Height = 32, MinWidth = 88, Padding = new Thickness(16, 0), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Child = label };

            // The whole slot is the hit target; keyboard and pointer both get it.
            var hit = new Border { MinWidth = 40, Height = 40, Background = Brushes.Transparent, Child = face, Cursor = new Cursor(StandardCursorType.Hand), Focusable = true };
            hit.Classes.Add("mode-item");
            AutomationProperties.SetName(hit, words);
            AutomationProperties.SetControlTypeOverride(hit, AutomationControlType.RadioButton);

            // Each handler closes over its own copy of the mode it selects.
            var chosen = m;
            hit.PointerReleased += (_, e) => {
                var p = e.GetPosition(hit);
                // A release counts only for a left press that ends inside the slot, so dragging
                // off the slot cancels the choice.
                if (e.InitialPressMouseButton == MouseButton.Left && p.X >= 0 && p.Y >= 0 && p.X <= hit.Bounds.Width && p.Y <= hit.Bounds.Height) { Choose(chosen); }
            };
            // Marked handled so Return or Space does not also reach the parents' key handlers.
            hit.KeyDown += (_, e) => { if (e.Key is Key.Return or Key.Space) { e.Handled = true; Choose(chosen); } };
            hit.GotFocus += (_, _) => face.BorderBrush = Ink;
            hit.LostFocus += (_, _) => face.BorderBrush = null;

            items.Add((m, hit, face, label));
            segment.Children.Add(hit);
        }

        // The silver trough the choices sit in, left-aligned.
        var trough = new Panel { HorizontalAlignment = HorizontalAlignment.Left };
        // Added before the segment, so it is drawn underneath; the 36-high trough frames the
        // 32-high faces.
        trough.Children.Add(new Border { Height = 36, CornerRadius = new CornerRadius(6), Background = Groove, VerticalAlignment = VerticalAlignment.Center });
        trough.Children.Add(segment);
        trough.Classes.Add("mode-segment");
        Children.Add(trough);

        line = new TextBlock { FontSize = 13, Foreground = Ink, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        line.Classes.Add("mode-line");
        Children.Add(line);

        // The first paint shows the starting mode without calling chose.
        Paint();
    }

    /// <summary>Selects a mode; picking the one already showing is a no-op.</summary>
    public void Choose(SolririaMode m)
    {
        // Repeated clicks or keys on the current mode never reach chose.
        if (m == Mode) { return; }
        Mode = m;
        // Mode and the visuals are updated before chose runs, so the callback sees the new state.
        Paint();
        chose(m);
    }

    void Paint()
    {
        foreach (var (m, hit, face, label) in items)
        {
            var on = m == Mode;
            face.Background = on ? Face : null;                 // lifts off the trough
            label.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
            hit.Classes.Set("shown", on);
            AutomationProperties.SetItemStatus(hit, on ? "Selected" : "");  // cleared for the others
        }
        line.Text = ModeRules.Line(Mode);   // the sentence, in the words it was made of
    }
}
