using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Solriria.Core;
using Solriria.UI;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Solriria.Windows;

/// The prompter on Windows: a panel that floats over everything at the top of the primary screen,
/// kept out of screen sharing where Windows allows it (or at least blacked out there), with its own
/// editor window for the script.
internal sealed class WinPrompter
{
    readonly string path;
    readonly Action? drew;
    readonly Func<nint>? under;
    PrompterWindow? overlay;
    PrompterOverlay? view;
    PrompterEditorWindow? editor;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// Flags for SitUnder: change only the z-order and leave the owner's own place in it alone.
    /// </summary>
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    /// <summary>
    /// Extended style bits that Probe reads back to check the panel.
    /// </summary>
    const long WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

    public event Action? Changed;
    public bool IsShown => overlay?.IsVisible == true;
    public PrompterState State => state;
    readonly PrompterState state = new();
    /// What Windows said about keeping the text out of screen sharing, or that it was never asked.
    public string CaptureSaid { get; private set; } = "not shown yet";

    /// <param name="path">Where the script lives; the store's default path when none is given.</param>
    public WinPrompter(Action? drew = null, Func<nint>? under = null, string? path = null)
    {
        this.drew = drew; this.under = under; this.path = path ?? PrompterStore.DefaultPath;
        // When the text changes the panel's height, the panel is placed and sized again.
        state.Changed += () =>
        {
            // The half-pixel tolerance keeps a change that leaves the height alone, such as
            // stepping a line, from placing the window again.
            if (overlay != null && view != null && Math.Abs(overlay.Height - view.PanelHeight) > 0.5) Place();
            drew?.Invoke();
        };
    }

    /// <summary>
    /// This is false once the panel has closed, because the Closed handler clears overlay.
    /// </summary>
    public bool Owns(Window w) => w == overlay;

    public void Toggle() { if (IsShown) Hide(); else Show(); }

    public void Show()
    {
        var text = PrompterStore.Load(path, out var err);
        if (err != null) Log.Write("prompter: " + err);
        state.SetText(text, err);
        state.Rewind();
        // The panel is reused while it exists; Make runs only after a close has cleared it, or the
        // first time.
        var shown = overlay ?? Make();
        Place();                       // sized and placed before it is shown,
        if (!shown.IsVisible) shown.Show();
        Place();                       // and again once it is on screen
        // This needs the window's handle, so it comes after the window is shown.
        SitUnder();
        Log.Write($"prompter: shown, {state.Lines.Count} line(s)");
        drew?.Invoke(); Changed?.Invoke();
    }

    public void Hide()
    {
        var w = overlay;
        // Hiding a panel that is missing or already hidden does nothing and tells nobody.
        if (w == null || !w.IsVisible) return;
        w.Hide();
        Log.Write("prompter: hidden");
        drew?.Invoke(); Changed?.Invoke();
    }

    public void Edit()
    {
        if (editor != null) { editor.Activate(); return; }
        var text = PrompterStore.Load(path, out var err);
        if (err != null) Log.Write("prompter: " + err);
        editor = new PrompterEditorWindow(text, Save);
        // Clearing this lets the next Edit open a fresh editor instead of activating a closed one.
        editor.Closed += (_, _) => editor = null;
        editor.Show(); editor.Activate();
    }

    /// Writes the script and hands it to the panel; returns the error's message, or null when it saved.
    string? Save(string text)
    {
        try { PrompterStore.Save(path, text); }
        catch (Exception ex) { Log.Write("prompter save: " + ex.Message); return ex.Message; }
        // The panel only gets the text once it has been written, so a failed save leaves the
        // panel's script as it was.
        state.SetText(text);
        return null;
    }

    PrompterWindow Make()
    {
        view = new PrompterOverlay(state, Edit, Hide);
        var w = new PrompterWindow { Content = view };
        // The pointer moving over the panel, or leaving it, redraws the tile.
        w.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, _) => drew?.Invoke(), global::Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        w.PointerExited += (_, _) => drew?.Invoke();
        // Placement is queued rather than run inside the screens event, and only while the panel
        // is shown.
        w.Screens.Changed += (_, _) => Dispatcher.UIThread.Post(() => { if (IsShown) Place(); });
        // Once closed, the panel is dropped and the tile is told.
        w.Closed += (_, _) =>
        {
            // The check against w stops a stale window's close from dropping a newer panel.
            if (overlay == w) { overlay = null; view = null; Changed?.Invoke(); }
        };
        var h = w.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero;
        if (h != System.IntPtr.Zero) Guard(h);                     // before the first frame is shown
        // If the early handle already got full exclusion, that is kept. Otherwise the affinity is
        // asked again with the handle the opened window has.
        w.Opened += (_, _) => { if (state.Capture == PrompterRules.Capture.Excluded && h != System.IntPtr.Zero) return;
            if (w.TryGetPlatformHandle()?.Handle is { } opened && opened != System.IntPtr.Zero) Guard(opened); };
        overlay = w;
        return w;
    }

    void Guard(nint h)
    {
        var (got, said) = Capture.Apply(h);
        CaptureSaid = said;
        state.Capture = got;
        Log.Write("prompter: " + said);
    }

    void Place()
    {
        var w = overlay;
        // The primary screen, or the first one there is.
        var screen = w?.Screens.Primary ?? w?.Screens.All.FirstOrDefault();
        if (w == null || view == null || screen == null) return;
        // Whether a capture note is shown is passed to the placement rules.
        var noted = PrompterRules.Note(state.Capture) != null;
        var (x, y, width, height) = PrompterRules.Place(screen.Bounds.X, screen.Bounds.Y,
            screen.Bounds.Width, screen.Scaling, noted);
        // A fixed width, and as tall as the panel's text.
        w.Width = PrompterRules.Width; w.Height = view.PanelHeight;
        w.Position = new PixelPoint(x, y);
    }

    /// Once the window has a handle, puts it directly below the window <c>under</c> names in the
    /// z-order, without moving, sizing or activating it.
    void SitUnder()
    {
        if (overlay?.TryGetPlatformHandle()?.Handle is not { } h || h == System.IntPtr.Zero) return;
        var owner = under?.Invoke() ?? System.IntPtr.Zero;
        if (owner == System.IntPtr.Zero) return;
        // hwndInsertAfter set to the owner places the panel just below that window.
        if (!SetWindowPos(h, owner, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOOWNERZORDER))
            Log.Write("prompter: could not sit under the island's tab (" + Marshal.GetLastWin32Error() + ")");
    }

    /// <summary>
    /// Shows the panel on a throwaway script and checks that it does not take the focus, is a topmost
    /// window, sits at the top centre of the primary screen, catches a click on its forward button,
    /// steps a line on it, hides, and told the tile twice. Returns what it found, or throws it.
    /// </summary>
    public static string Probe()
    {
        // A fresh temp folder per run keeps the user's own script untouched; it is deleted in the
        // finally block.
        var copy = Path.Combine(Path.GetTempPath(), "solriria-prompter-" + System.Guid.NewGuid().ToString("N"));
        var path = Path.Combine(copy, "prompter.txt");
        PrompterStore.Save(path, "Good morning everyone, and thank you for joining us today.\nWe have three things to cover.");
        var wp = new WinPrompter(path: path);
        // Show and Hide each raise Changed once, so a passing run counts exactly 2.
        var told = 0; wp.Changed += () => told++;
        try
        {
            // The foreground window is taken before Show, so the report can tell whether showing
            // the panel changed it.
            var before = Native.GetForegroundWindow();
            wp.Show(); Pump(600);
            var w = wp.overlay ?? throw new System.Exception("no panel");
            var h = w.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero;
            if (h == System.IntPtr.Zero) throw new System.Exception("no window handle");
            long ex = GetWindowLongPtr(h, -20);            // GWL_EXSTYLE
            var after = Native.GetForegroundWindow();
            // The window under the centre of the forward button must be the panel.
            var forward = wp.view!.GetLogicalDescendants().OfType<PrompterOverlay.Btn>()
                .Single(b => b.Classes.Contains("prompter-forward"));
            var fwd = forward.PointToScreen(new global::Avalonia.Point(forward.Bounds.Width / 2, forward.Bounds.Height / 2));
            var beneath = Native.WindowAt(fwd.X, fwd.Y) == h;
            var primary = w.Screens.Primary;
            // The window's centre is in physical pixels, within 2 of the screen's centre. On a
            // 2560-wide screen at scaling 1.25, 520 units is 650 pixels, so X = 955 passes.
            bool centred = primary != null
                && System.Math.Abs((w.Position.X + w.Bounds.Width * w.RenderScaling / 2d)
                                   - (primary.Bounds.X + primary.Bounds.Width / 2d)) <= 2
                && w.Position.Y == primary.Bounds.Y;
            var position = wp.state.Position;
            // A release on the forward button steps one line.
            forward.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(forward,
                new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), Avalonia.Input.PointerType.Mouse, true),
                forward, new global::Avalonia.Point(forward.Bounds.Width / 2, forward.Bounds.Height / 2), 0,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PointerUpdateKind.LeftButtonReleased),
                Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
            var stepped = wp.state.Position == position + 1;
            wp.Hide(); Pump(200);
            var gone = !IsWindowVisible(h) && !wp.IsShown;
            var said = $"shown at the top centre {centred}; the window in front " +
                $"{(after == h ? "IS THE PANEL" : after == before ? "unchanged" : "changed (not to the panel)")}; " +
                $"no-activate {(ex & WS_EX_NOACTIVATE) != 0}, tool window {(ex & WS_EX_TOOLWINDOW) != 0}, " +
                $"topmost {(ex & WS_EX_TOPMOST) != 0}; a click on › lands on it {beneath}; " +
                $"› moved a line {stepped}; {wp.CaptureSaid}; hidden {gone}; the tile told {told} time(s)";
            // Taking the focus is reported on its own ahead of the other checks.
            if (after == h || (ex & WS_EX_NOACTIVATE) == 0)
                throw new System.Exception("it takes the focus — " + said);
            if (!beneath || !stepped || !centred || !gone || told != 2 || (ex & WS_EX_TOPMOST) == 0) throw new System.Exception(said);
            return said;
        }
        finally { wp.overlay?.Close(); Pump(100);
                  try { Directory.Delete(copy, true); } catch { } }
    }

    /// <summary>
    /// This blocks the caller in a nested dispatcher frame until the one-shot timer ends it.
    /// </summary>
    static void Pump(int ms)        // runs the dispatcher's queue for a while
    {
        var frame = new Avalonia.Threading.DispatcherFrame();
        Avalonia.Threading.DispatcherTimer.RunOnce(() => frame.Continue = false,
            System.TimeSpan.FromMilliseconds(ms));
        Avalonia.Threading.Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>
    /// Keeps a window out of screen capture with <c>SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE)</c>,
    /// falls back to <c>WDA_MONITOR</c> (a black box in captures) when that is refused, and reads the
    /// affinity back rather than assuming it. Says which of the two happened, or that both were refused.
    /// </summary>
    public static class Capture
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowDisplayAffinity(nint h, uint affinity);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowDisplayAffinity(nint h, out uint affinity);
        const uint WDA_MONITOR = 0x1, WDA_EXCLUDEFROMCAPTURE = 0x11;

        static uint? Ask(nint h, uint want, out int error)
        {
            error = 0;
            // The error is read straight after the call, which SetLastError = true makes possible.
            if (!SetWindowDisplayAffinity(h, want)) { error = Marshal.GetLastWin32Error(); return null; }
            // A set that succeeds but cannot be read back also counts as null.
            return GetWindowDisplayAffinity(h, out var got) ? got : null;
        }

        public static (PrompterRules.Capture Got, string Said) Apply(nint h)
        {
            var keep = Ask(h, WDA_EXCLUDEFROMCAPTURE, out var keepError);
            uint? black = null; var blackError = 0;
            // The WDA_MONITOR call is skipped when the first read-back is already either value.
            // Some systems report WDA_MONITOR for the exclusion request.
            if (keep != WDA_EXCLUDEFROMCAPTURE && keep != WDA_MONITOR)
                black = Ask(h, WDA_MONITOR, out blackError);
            var got = PrompterRules.CaptureFrom(keep, black);
            var said = got switch
            {
                PrompterRules.Capture.Excluded => "kept out of screen sharing (WDA_EXCLUDEFROMCAPTURE)",
                PrompterRules.Capture.Black => keep == WDA_MONITOR
                    ? "a black box in screen sharing (this Windows took WDA_EXCLUDEFROMCAPTURE as WDA_MONITOR)"
                    : "a black box in screen sharing (WDA_MONITOR; WDA_EXCLUDEFROMCAPTURE refused, " + Said(keep, keepError) + ")",
                _ => $"SEEN in screen sharing: Windows refused both (WDA_EXCLUDEFROMCAPTURE {Said(keep, keepError)}, WDA_MONITOR {Said(black, blackError)})",
            };
            return (got, said);
        }

        static string Said(uint? read, int error) =>
            read is { } ok ? $"read back 0x{ok:X}" : $"error {error}";
    }
}
