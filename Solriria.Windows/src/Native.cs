/*
 * Wraps the Win32 calls the app needs, through P/Invoke. The wrapped areas are window styles for
 * floating and click-through windows, reading the pointer, a screen pixel and the primary monitor,
 * listing the windows around a zone, power and notification state, raw mouse input, and externs
 * passed straight through for the clipboard, console and foreground window. The style helpers read
 * the current extended style, change only their own bits and apply them with SetWindowPos.
 * SetClickThrough then reads the style back to report whether the change took. Window descriptions
 * prefer the DWM frame, which leaves out the invisible resize border, over GetWindowRect. Calls
 * into dwmapi and shcore catch a missing library and fall back.
 */
using System.Runtime.InteropServices;
using System.Text;
using Solriria.Core;

namespace Solriria.Windows;

/// <summary>
/// The Win32 calls the app makes itself: window styles, the pointer, the screen, the windows at
/// the top, power, raw input, the clipboard and the console.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Callers answer WM_MOUSEACTIVATE with MA_NOACTIVATE so a click does not activate the window.
    /// </summary>
    public const uint WM_MOUSEACTIVATE = 0x21;
    public const int MA_NOACTIVATE = 3;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// The negative indexes select the style and extended-style words for Get and SetWindowLongPtr.
    /// </summary>
    const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    const long WS_CAPTION = 0xC00000;
    const long WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
               WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
    const uint LWA_ALPHA = 0x2;

    /// <summary>A tool window that never takes the focus and stays above the others.</summary>
    public static void MakeFloating(nint h)
    {
        if (h == nint.Zero) return;
        // The two bits are ORed into the existing extended style, so any other bits the window has
        // are kept.
        SetWindowLongPtr(h, GWL_EXSTYLE, (nint)((long)GetWindowLongPtr(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
        // The flags keep the current position and size and do not activate the window. Only the
        // z-order changes.
        SetWindowPos(h, -1, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); // HWND_TOPMOST
    }

    /// <summary>
    /// Layered and transparent: clicks go to what lies beneath, and the window is still drawn at
    /// full opacity. True when the style read back is the one asked for.
    /// </summary>
    public static bool SetClickThrough(nint h, bool on)
    {
        // A zero handle reports failure without calling Windows.
        if (h == nint.Zero) return false;
        var ex = (long)GetWindowLongPtr(h, GWL_EXSTYLE);
        // Both bits are set or cleared together. For example, an extended style of 0x80 becomes
        // 0x800A0 when turned on and returns to 0x80 when turned off.
        var want = on ? ex | WS_EX_LAYERED | WS_EX_TRANSPARENT : ex & ~(WS_EX_LAYERED | WS_EX_TRANSPARENT);
        SetWindowLongPtr(h, GWL_EXSTYLE, (nint)want);
        // A layered window is drawn only after its attributes are set. An alpha of 255 keeps it
        // fully opaque.
        if (on) SetLayeredWindowAttributes(h, 0, 255, LWA_ALPHA);
        // The frame-changed flag makes Windows apply the new style now, without moving, resizing,
        // reordering or activating the window.
        SetWindowPos(h, nint.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_FRAMECHANGED | 0x4); // SWP_NOZORDER
        // Only the two bits are compared, so other style bits cannot make the check fail.
        var got = (long)GetWindowLongPtr(h, GWL_EXSTYLE) & (WS_EX_LAYERED | WS_EX_TRANSPARENT);
        return got == (on ? WS_EX_LAYERED | WS_EX_TRANSPARENT : 0);
    }

    /// <summary>The top-level window under a screen point.</summary>
    public static nint WindowAt(int x, int y)
    {
        var h = WindowFromPoint(new POINT { X = x, Y = y });
        // WindowFromPoint can return a child control, so the handle is walked up to its root
        // window.
        return h == nint.Zero ? h : GetAncestor(h, 2); // GA_ROOT
    }

    /// <summary>The colour on the screen at a point; null when the screen can't be read.</summary>
    public static (byte R, byte G, byte B)? ScreenPixel(int x, int y)
    {
        // A device context for the null window covers the whole screen.
        var dc = GetDC(nint.Zero);
        if (dc == nint.Zero) return null;
        try
        {
            var c = GetPixel(dc, x, y);
            // A COLORREF keeps red in the low byte, so 0x00336699 gives R 0x99, G 0x66 and B 0x33.
            return c == 0xFFFFFFFF ? null : ((byte)c, (byte)(c >> 8), (byte)(c >> 16)); // CLR_INVALID
        }
        finally { ReleaseDC(nint.Zero, dc); }
    }

    public static (int X, int Y)? Cursor() => GetCursorPos(out var p) ? (p.X, p.Y) : null;

    /// <summary>The left or right button is down.</summary>
    public static bool ButtonHeld() => (GetAsyncKeyState(1) & 0x8000) != 0 || (GetAsyncKeyState(2) & 0x8000) != 0;

    /// <summary>A window is being moved or sized by its frame.</summary>
    public static bool MovingOrSizing()
    {
        // cbSize must be set before the call. Thread 0 asks about the foreground thread.
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        return GetGUIThreadInfo(0, ref info) && (info.flags & 0x2) != 0; // GUI_INMOVESIZE
    }

    /// <summary>The primary screen in pixels, and its scale (1 at 96 dpi).</summary>
    public static (PxRect Bounds, double Scale) Primary()
    {
        // Point (0, 0) with the flag picks the primary monitor.
        var m = MonitorFromPoint(new POINT(), 1); // MONITOR_DEFAULTTOPRIMARY
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // If the monitor cannot be read, the result falls back to a rect at the origin sized from
        // system metrics, at scale 1.
        if (m == nint.Zero || !GetMonitorInfo(m, ref info))
            return (new PxRect(0, 0, GetSystemMetrics(0), GetSystemMetrics(1)), 1);
        double scale = 1;
        // Effective DPI over 96 gives the scale, so 144 gives 1.5. A failure or a zero leaves the
        // scale at 1, and so does a missing library or entry point.
        try { if (GetDpiForMonitor(m, 0, out var dpiX, out _) == 0 && dpiX > 0) scale = dpiX / 96.0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        // rcMonitor is the whole monitor, taskbar included, and not the work area.
        var r = info.rcMonitor;
        return (new PxRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), scale);
    }

    /// <summary>The window in front, unless it is one of this process's own or the desktop window itself.</summary>
    public static TopWindow? Front(uint ownPid)
    {
        var h = GetForegroundWindow();
        // No foreground window and the desktop window are both treated as nothing in front.
        if (h == nint.Zero || h == GetDesktopWindow()) return null;
        GetWindowThreadProcessId(h, out var pid);
        return pid == ownPid ? null : Describe(h);
    }

    /// <summary>Visible top-level windows of other processes that meet the zone, topmost first.</summary>
    public static List<TopWindow> Near(PxRect zone, uint ownPid)
    {
        var found = new List<TopWindow>();
        // EnumWindows visits top-level windows from the top of the z-order down. Returning true
        // always continues, so the list keeps that order.
        EnumWindows((h, _) =>
        {
            // Hidden, minimized and DWM-cloaked windows are skipped, because they cover nothing on
            // screen.
            if (!IsWindowVisible(h) || IsIconic(h) || Cloaked(h)) return true;
            GetWindowThreadProcessId(h, out var pid);
            if (pid == ownPid) return true;
            var w = Describe(h);
            if (w.Rect.Meets(zone)) found.Add(w);
            return true;
        }, nint.Zero);
        return found;
    }

    static TopWindow Describe(nint h)
    {
        var style = (long)GetWindowLongPtr(h, GWL_STYLE);
        var ex = (long)GetWindowLongPtr(h, GWL_EXSTYLE);
        RECT r;
        // The frame DWM draws, without the invisible resize border.
        bool framed;
        // On success the DWM frame is used. A missing dwmapi counts as failure.
        try { framed = DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf<RECT>()) == 0; } // DWMWA_EXTENDED_FRAME_BOUNDS
        catch (DllNotFoundException) { framed = false; r = default; }
        // If both calls fail, the rect stays empty instead of holding garbage.
        if (!framed && !GetWindowRect(h, out r)) r = default;
        // The class name and the title are read into 256-character buffers, so longer ones are cut
        // short.
        var cls = new StringBuilder(256);
        GetClassName(h, cls, cls.Capacity);
        var title = new StringBuilder(256);
        GetWindowText(h, title, title.Capacity);
        // A window counts as captioned only when every caption bit is set. It counts as
        // click-through only when both the transparent and layered bits are set, the same pair
        // SetClickThrough sets.
        return new TopWindow(new PxRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), cls.ToString(),
            (style & WS_CAPTION) == WS_CAPTION, IsZoomed(h), (ex & WS_EX_TOPMOST) != 0,
            (ex & WS_EX_TRANSPARENT) != 0 && (ex & WS_EX_LAYERED) != 0, title.ToString());
    }

    static bool Cloaked(nint h)
    {
        // A nonzero cloaked value means DWM hides the window even though it reports visible. A
        // missing dwmapi counts as not cloaked.
        try { return DwmGetWindowAttribute(h, 14, out int c, sizeof(int)) == 0 && c != 0; } // DWMWA_CLOAKED
        catch (DllNotFoundException) { return false; }
    }

    /// <summary>AC line, battery flag and percent as Windows gives them; null when it won't say.</summary>
    public static (byte Ac, byte Flag, byte Percent)? Power()
        => GetSystemPowerStatus(out var s) ? (s.ACLineStatus, s.BatteryFlag, s.BatteryLifePercent) : null;

    /// <summary>The shell's notification state (QUNS_*); 5, accepting notifications, when it won't say.</summary>
    public static int NotificationState() => SHQueryUserNotificationState(out var s) == 0 ? s : 5;

    [DllImport("user32.dll")]
    public static extern bool MessageBeep(uint type);

    // ---- raw input: the mouse's next move told to a window ----

    /// <summary>The mouse's moves are told to the window, even in the background.</summary>
    public static bool WatchMouse(nint h) => Register(h, 0x100); // RIDEV_INPUTSINK

    /// <summary>
    /// Removing needs a zero target, so this drops the mouse registration for the whole process.
    /// </summary>
    public static bool StopWatchingMouse() => Register(nint.Zero, 0x1); // RIDEV_REMOVE

    static bool Register(nint h, uint flags)
    {
        var d = new RAWINPUTDEVICE[] { new() { UsagePage = 1, Usage = 2, Flags = flags, Target = h } };
        return RegisterRawInputDevices(d, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
    }

    /// <summary>The mouse is registered for raw input to this window.</summary>
    public static bool MouseWatchedFor(nint h)
    {
        // The first call, made with no array, only reports how many devices are registered.
        uint n = 0, size = (uint)Marshal.SizeOf<RAWINPUTDEVICE>();
        GetRegisteredRawInputDevices(null, ref n, size);
        if (n == 0) return false;
        var all = new RAWINPUTDEVICE[n];
        // uint.MaxValue is the failure value. Only the first n entries are filled, so the check
        // below reads no further.
        if (GetRegisteredRawInputDevices(all, ref n, size) == uint.MaxValue) return false;
        return all.Take((int)n).Any(d => d.UsagePage == 1 && d.Usage == 2 && d.Target == h);
    }

    // ---- the process and its console ----

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    public static extern nint GetStdHandle(int which);
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int pid);

    // ---- the clipboard ----

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint h);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint h);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();
    [DllImport("user32.dll")]
    public static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
    [DllImport("user32.dll")]
    public static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll")]
    public static extern nuint GlobalSize(nint h);

    // ---- windows ----

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint h);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint h);

    /// <summary>
    /// The W entry points read and write the full pointer-sized style value.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint h, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint h, int index, nint value);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")]
    static extern nint GetDesktopWindow();
    [DllImport("user32.dll")]
    static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")]
    static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")]
    static extern nint GetDC(nint h);
    [DllImport("user32.dll")]
    static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32.dll")]
    static extern uint GetPixel(nint dc, int x, int y);
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint m, ref MONITORINFO info);
    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);
    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(nint m, int type, out uint dpiX, out uint dpiY);
    delegate bool EnumWindowsProc(nint h, nint l);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc cb, nint l);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")]
    static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint h, StringBuilder s, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint h, StringBuilder s, int max);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint h, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);
    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);
    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetRegisteredRawInputDevices([Out] RAWINPUTDEVICE[]? devices, ref uint count, uint size);

    /// <summary>
    /// Sequential layout keeps these structs in the field order that Win32 expects. The structs
    /// that have cbSize get it from Marshal.SizeOf before each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO
    {
        public int cbSize; public uint flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        /// The four byte fields come first, in the order Windows fills them, before the two int
        /// fields.
        /// </summary>
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public nint Target; }
}
