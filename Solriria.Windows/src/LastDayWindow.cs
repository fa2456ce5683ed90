using System;
using Solriria.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Solriria.Windows;

// The island's "Last 24 hours" window: the drawing is LastDayView. The rows live in LastDay; this
// window only draws and follows.
internal sealed class LastDayWindow : Window
{
    private static LastDayWindow? shown;
    private readonly LastDayView view;

    public static void Open()
    {
        // Only one window at a time; closing it clears shown, so the next Open builds a new one.
        if (shown == null) { shown = new LastDayWindow(); shown.Closed += (_, _) => shown = null; shown.Show(); }
        shown.Activate();
    }

    private LastDayWindow()
    {
        Title = "Last 24 hours";
        Width = LastDayView.DefaultWidth; Height = LastDayView.DefaultHeight; MinWidth = 400; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(LastDayView.Ivory);
        FontFamily = UI.Theme.Brand;
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png"))); } catch { }

        view = new LastDayView(LastDay.Clear, true);
        Content = view;

        // New rows, a clear, and a row coming off while the window is open all re-read the rows.
        Action changed = () => Dispatcher.UIThread.Post(Refresh);
        // Changed fires on timer and caller threads, so the handler posts Refresh to the UI
        // thread.
        LastDay.Changed += changed;
        // Unhooked on close, so the static event does not keep a closed window alive or redraw it.
        Closed += (_, _) => LastDay.Changed -= changed;
        // Re-read on activation, so ages and any expired rows are current whenever the window
        // comes forward.
        Activated += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh() => view.Set(LastDay.Rows, DateTimeOffset.Now, TimeZoneInfo.Local);
}
