using Avalonia.Controls;

namespace Solriria.Windows;

/// <summary>A window of its own, not a dialog. One instance at a time, so a second
/// ask shows the open window.</summary>
internal static class WifiTool
{
    private static WifiWindow? open;

    public static void Show()
    {
        if (open == null)
        {
            open = new WifiWindow();
            // Closing clears it, so the next Show builds a new window.
            open.Closed += (_, _) => open = null;
            open.Show();
        }

        // Brings an already open window to the front.
        open.Activate();
    }
}
