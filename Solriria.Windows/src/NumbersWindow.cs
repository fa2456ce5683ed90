using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Solriria.UI;
using System;

namespace Solriria.Windows;

/// A window of its own for the numbers view, centred across the primary screen's working area and
/// 96 pixels below its top; Escape closes it.
internal sealed class NumbersWindow : Window
{
    public readonly NumbersView View;
    public NumbersWindow(Func<string, bool> copy, Action<string> open)
    {
        Title = "Numbers on screen";
        Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
        Background = new SolidColorBrush(NumbersView.Ivory);
        FontFamily = UI.Theme.Brand;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // If the icon cannot be loaded, the window still opens without one.
        try { Icon = new WindowIcon(AssetLoader.Open(new System.Uri("avares://Solriria/Assets/tray.png"))); } catch { }
        View = new NumbersView(copy, open);
        Content = View;
        var screen = Screens.Primary;
        // Width is in device-independent units and the working area in physical pixels, so Width
        // is scaled first. A 1920-pixel area at scaling 1.5 gives 420 × 1.5 = 630 pixels and x = X
        // + 645.
        if (screen != null) Position = new PixelPoint(screen.WorkingArea.X + (int)((screen.WorkingArea.Width - Width * screen.Scaling) / 2),
                                                     screen.WorkingArea.Y + (int)(96 * screen.Scaling));
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; Close(); } };
    }
}
