using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Solriria.Core;

namespace Solriria.Windows;

/// <summary>
/// A borderless, transparent, topmost window that never takes the focus, as the lip and the island
/// are; the floating flag is turned on once, the instant it appears.
/// </summary>
sealed class FloatWindow : Window
{
	public FloatWindow()
	{
		SystemDecorations = SystemDecorations.None;
		// With no decorations and a transparent background, nothing of the window shows.
		TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
		Background = Brushes.Transparent;
		Topmost = true;
		ShowInTaskbar = false;
		CanResize = false;
		// Showing it must not take focus from the app the user is in.
		ShowActivated = false;
		WindowStartupLocation = WindowStartupLocation.Manual;
		RequestedThemeVariant = ThemeVariant.Dark;
		Title = "Solriria";
		Win32Properties.AddWndProcHookCallback(this, NoActivate); // the one message a borderless window does not get from Avalonia
	}

	/// <summary>A click on it never activates it, so it never takes the focus from anything else.</summary>
	static nint NoActivate(nint hwnd, uint message, nint wParam, nint lParam, ref bool handled) =>
		message == Native.WM_MOUSEACTIVATE ? (handled = true, (nint)Native.MA_NOACTIVATE).Item2 : 0;

	/// <summary>
	/// The native handle exists only once the window is open, so the floating flag is set here,
	/// once per opening.
	/// </summary>
	protected override void OnOpened(EventArgs e)
	{
		base.OnOpened(e);
		// It flips the flag only through here, whose handle does not exist when Owner is given
		if (TryGetPlatformHandle() is { } handle) Native.MakeFloating(handle.Handle);
	}
}
