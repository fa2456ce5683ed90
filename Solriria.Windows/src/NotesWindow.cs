using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Solriria.Core;
using Solriria.UI;

namespace Solriria.Windows;

/// <summary>
/// The Notes window around NotesView. One at a time: a second ask brings the open one forward.
/// A close whose save does not take is refused once, and the view says so.
/// </summary>
internal sealed class NotesWindow : Window
{
    static NotesWindow? open;
    readonly NotesView view;
    bool refused;

    public static void Show(NotesStore store)
    {
        if (open == null)
        {
            open = new NotesWindow(store);
            // Closing clears it, so the next Show builds a new window.
            open.Closed += (_, _) => open = null;
            open.Show();
        }
        if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
        open.Activate();
        open.view.FocusAdd();
    }

    NotesWindow(NotesStore store)
    {
        Title = "Notes";
        Width = 480; Height = 640; MinWidth = 400; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(NotesView.Ivory);
        FontFamily = UI.Theme.Brand;
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png"))); } catch { }

        view = new NotesView(store)
        {
            // The file is shown selected in Explorer.
            Reveal = path =>
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
                catch (Exception e) { Log.Write("notes: " + e.Message); }
            }
        };
        Content = view;
        // The carets blink only while the window is in use.
        Activated += (_, _) => view.Wake();
        Deactivated += (_, _) => view.Rest();
        Closing += (_, e) =>
        {
            // Quitting never waits: the host saves the notes first.
            if (view.Flush() || refused || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown) return;
            // Unsaved: the first close is held and said; the next one goes, the text kept in the store.
            refused = true;
            e.Cancel = true;
            view.RefuseClose();
            Log.Write("notes: a close held, the notes not saved");
        };
    }
}
