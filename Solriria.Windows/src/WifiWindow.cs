using Solriria.Core;
using Solriria.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using System.Diagnostics;

namespace Solriria.Windows;

/// <summary>The window a network name and password are typed into. Showing it only asks
/// "what network is this?", which reads the card and nothing else.</summary>
internal sealed class WifiWindow : Window, IWifiActions
{
    private readonly WifiView view;
    private readonly WifiStore store = WifiStore.Load();
    private bool typedFirst;
    private long askedAt;

    public WifiWindow()
    {
        Title = "Guest Wi-Fi";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(WifiView.Ivory);
        FontFamily = UI.Theme.Brand;
        try
        {
            // A failed icon load is ignored; the window opens with the default icon.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png")));
        }
        catch
        {
        }

        view = new WifiView(this);
        Content = view;
        Ask();
        Activated += (_, _) =>
        {
            // No ask while editing or after a save, nor within two seconds of the last one, which
            // spares the activation that follows the constructor's ask.
            if (view.Editing || typedFirst || Environment.TickCount64 - askedAt < 2000) return;

            Ask();
        };
    }

    /// <summary>Coming back to the front asks again, unless the last ask was
    /// less than two seconds ago.</summary>
    private void Ask()
    {
        askedAt = Environment.TickCount64;
        WifiNow now;
        try
        {
            now = WinWifi.Now();
        }
        catch (Exception e)
        {
            Log.Write($"wifi: {e.GetType().Name}: {e.Message}");
            // A throwing read becomes a Failed answer with its HResult, so the view still has
            // something to show.
            now = new WifiNow(WifiAsk.Failed, "", null, e.HResult);
        }

        // Location is read only when the refusal is about location.
        var location = now.Ask == WifiAsk.LocationOff ? WinWifi.Location() : null;
        view.Show(WifiRules.Decide(now, store.Typed, store.Kept, typedFirst, location, WinWifi.Build));
    }

    /// <summary>When the file will not take the password, the sentence that comes
    /// back says so; otherwise null.</summary>
    public string? Save(string name, string password, WifiKind kind)
    {
        try
        {
            store.Keep(name, password, kind);
            store.Save();
        }
        catch (Exception e)
        {
            Log.Write($"wifi: not kept ({e.GetType().Name})");
            return $"Not kept: Windows didn't let Solriria write its file ({e.GetType().Name}).";
        }

        // Set only once the file is written; activation stops asking until Refresh clears it.
        typedFirst = true;
        Ask();
        return null;
    }

    public bool HasSaved(string name) => store.HasPassword(name);

    public string? Reveal(string name) => store.Kept(name)?.Password;

    public void Refresh()
    {
        typedFirst = false;
        Ask();
    }

    public void OpenLocationSettings()
    {
        try
        {
            // An ms-settings URI needs UseShellExecute; a failure is only logged.
            Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Write($"wifi: Location's page: {e.Message}");
        }
    }
}
