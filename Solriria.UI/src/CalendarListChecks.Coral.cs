using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace Solriria.UI;

public static partial class CalendarListChecks
{
    /// <summary>An element filled or drawn in the coral itself; the deep coral of text is not it.</summary>
    private static bool Coral(StyledElement e) => e switch
    {
        Border b => Is(b.Background, Theme.Coral) || Is(b.BorderBrush, Theme.Coral),
        Panel p => Is(p.Background, Theme.Coral),
        Shape s => Is(s.Fill, Theme.Coral) || Is(s.Stroke, Theme.Coral),
        TextBlock t => Is(t.Foreground, Theme.Coral) || Is(t.Background, Theme.Coral),
        _ => false,
    };
}
