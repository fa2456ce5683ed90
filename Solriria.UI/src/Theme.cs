using Avalonia.Controls;
using Avalonia.Media;

namespace Solriria.UI;

/// <summary>
/// The island's look: the type, the inks on black, the coral, and the light windows' inks.
/// Inside a control, <c>Theme</c> names the control's own ControlTheme, so call sites there write
/// <c>UI.Theme</c>.
/// </summary>
public static class Theme
{
    /// <summary>The brand face the light windows are set in.</summary>
    public static readonly FontFamily Brand = new("Outfit");
    /// <summary>The island's face.</summary>
    public static readonly FontFamily Font = new("Segoe UI");
    /// <summary>Windows' type ramp: the only sizes on the island.</summary>
    public static readonly double[] Sizes = [12, 14, 20, 28];

    public static readonly Color Black = Colors.Black;
    public static readonly Color White = Colors.White;
    public static readonly IBrush ShellBrush = new SolidColorBrush(Black);
    /// <summary>White, 65 % white, and a third ink still 4.5:1 on black.</summary>
    public static readonly IBrush T1 = new SolidColorBrush(White);
    public static readonly IBrush T2 = new SolidColorBrush(Color.FromArgb(166, 255, 255, 255));
    public static readonly IBrush T3 = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255));
    /// <summary>The 12 % pill under the shown word.</summary>
    public static readonly IBrush Pressed = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
    public static readonly IBrush Hair = new SolidColorBrush(Color.FromArgb(41, 255, 255, 255));
    public static readonly IBrush Well = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
    /// <summary>The one accent: Join, End and a timer's ring, with near-black words on it.</summary>
    public static readonly Color Coral = Color.Parse("#E8704F");
    public static readonly IBrush CoralBrush = new SolidColorBrush(Coral);
    public static readonly IBrush OnCoral = new SolidColorBrush(Color.FromRgb(28, 26, 23));

    /// <summary>A filled glyph from 24-px path data, drawn at any size.</summary>
    public static Control Icon(string pathData, double size, IBrush fill) => PrompterOverlay.Glyph(pathData, size, fill);

    /// <summary>The light windows on ivory and white: their ink, muted ink and deep coral.</summary>
    public static class Light
    {
        public static readonly Color Ink = Color.FromRgb(28, 26, 23);
        public static readonly IBrush InkBrush = new SolidColorBrush(Ink);
        public static readonly IBrush MuteBrush = new SolidColorBrush(Color.Parse("#6B655B"));
        public static readonly Color CoralDeep = Color.Parse("#A8472A");
    }
}
