using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System;

namespace Solriria.Windows;

/// The borderless, transparent, topmost window the prompter panel floats in. It stays out of the
/// taskbar and never takes the focus, not even when clicked.
internal sealed class PrompterWindow : Window
{
    const uint WM_MOUSEACTIVATE = 0x21;
    const int MA_NOACTIVATE = 3;

    public PrompterWindow()
    {
        SystemDecorations = SystemDecorations.None;
        // A transparent surface, so only what the panel draws itself can be seen.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; CanResize = false;
        // This covers showing the window; the hook below covers clicks on it.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;   // Position is in physical pixels
        RequestedThemeVariant = ThemeVariant.Dark;
        Title = "Solriria Prompter";
        Win32Properties.AddWndProcHookCallback(this, NoActivate);
    }

    /// <summary>
    /// Answers WM_MOUSEACTIVATE with MA_NOACTIVATE, so a click on the panel does not activate it;
    /// every other message is left to the window.
    /// </summary>
    static nint NoActivate(nint hwnd, uint msg, nint w, nint l, ref bool handled)
    {
        // Returning 0 with handled left false passes the message on to default processing.
        if (msg != WM_MOUSEACTIVATE) return 0;
        handled = true;
        return MA_NOACTIVATE;
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // The handle is reliable only once the window is open, so the native floating styles are
        // applied here.
        if (TryGetPlatformHandle()?.Handle is { } h) Native.MakeFloating(h);
    }
}
