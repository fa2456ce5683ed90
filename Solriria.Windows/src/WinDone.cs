namespace Solriria.Windows;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Solriria.Core;
using Avalonia.Threading;

/// <summary>
/// The eyes of Done? on Windows: a picture of one window, and what has happened to it.
/// </summary>
internal sealed class WinDone : IDoneEyes {
    /// <summary>
    /// This also bounds the self-test's waits for a first sighting and for hidden.
    /// </summary>
    private const int PrintWaitMs = 3000;

    private readonly DispatcherTimer next;
    private readonly DoneLoop loop;
    private nint window;
    private uint windowPid;
    private Task<(DoneSight sees, byte[]? gray)>? printing;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public WinDone(int everyMs = DoneRules.LookEveryMs) {
        next = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(everyMs) };
        // The lambda reads loop, which is assigned below. This works because the timer isn't
        // started until the loop calls Arm.
        next.Tick += (_, _) => {
            // Each look is one-shot. The timer stops before the tick runs, and the loop re-arms it
            // through Arm, so a slow look never has a second tick queued behind it.
            next.Stop();
            loop.Tick();
        };

        loop = new DoneLoop(this, everyMs);
        loop.Done += t => {
            Log.Write($"done?: done after {loop.Lasted.TotalSeconds:0} s");
            Done?.Invoke(t);
        };
        loop.Unchanged += t => Unchanged?.Invoke(t);
        loop.Failed += (t, why) => {
            Log.Write($"done?: {loop.News} after {loop.Lasted.TotalSeconds:0} s");
            Failed?.Invoke(t, why);
        };
        loop.Stopped += () => {
            Log.Write("done?: stopped");
            Stopped?.Invoke();
        };
        loop.Error += e => Log.Write($"done?: a look failed: {e.GetType().Name}: {e.Message}");
    }

    public bool IsWatching => loop.IsWatching;
    public string Title => loop.Title;
    public nint Window => window;
    public double Quiet => loop.Quiet;
    public (string What, string Next) Said => loop.Said;
    public DoneNews? News => loop.News;

    /// <summary>
    /// Whether the next look is armed. The self-test reads it to check that the timer
    /// stopped once done.
    /// </summary>
    public bool Armed => next.IsEnabled;

    public bool ClickToSee { get => loop.ClickToSee; set => loop.ClickToSee = value; }

    public event Action<string>? Done;
    public event Action<string>? Unchanged;
    public event Action<string, string>? Failed;
    public event Action? Stopped;

    /// <summary>
    /// Starts watching: stops any watch under way, stamps the window's pid, and hands the
    /// window to the loop.
    /// </summary>
    public bool Start(nint hwnd, string name, double quietSeconds = DoneRules.DefaultQuietSeconds) {
        if (loop.IsWatching) {
            loop.Stop();
        }

        // A bad handle leaves window and windowPid as they were, and the loop gets 0 to report on.
        if (hwnd == nint.Zero || !W.IsWindow(hwnd)
         || Native.GetWindowThreadProcessId(hwnd, out uint pid) == 0) {
            return loop.Start(0, name, quietSeconds);
        }

        window = hwnd;
        windowPid = pid;
        Log.Write($"done?: watching a window of class \"{W.Class(hwnd)}\", still for {DoneRules.Quiet(quietSeconds):0.#} s");
        return loop.Start(hwnd, name, quietSeconds);
    }

    public void Stop() => loop.Stop();

    /// <summary>
    /// Brings the watched window forward, restoring it if minimized. False if the window
    /// has gone or the system refuses.
    /// </summary>
    public bool BringForward() {
        if (window == nint.Zero || !W.IsWindow(window)) {
            return false;
        }

        // A minimized window is restored first, because bringing it forward alone doesn't restore
        // it.
        if (Native.IsIconic(window)) {
            Native.ShowWindow(window, Native.SW_RESTORE);
        }

        return Native.SetForegroundWindow(window);
    }

    // The eyes, as the loop asks for them. Print takes its picture on a thread of its own.

    DoneSight IDoneEyes.Before(long w) {
        nint h = (nint)w;
        // The pid check catches a handle that Windows has reused for another process's window
        // after ours closed. The order matters: gone outranks hidden, and hidden outranks hung.
        return !W.IsWindow(h) || Native.GetWindowThreadProcessId(h, out uint pid) == 0 || pid != windowPid
            ? DoneSight.Gone
            : !W.IsWindowVisible(h) || Native.IsIconic(h) || W.Cloaked(h)
                ? DoneSight.NotShown
                : W.IsHungAppWindow(h) ? DoneSight.Skipped : DoneSight.Seen;
    }

    bool IDoneEyes.Print(long w, Action<DoneSight, byte[]?> back) {
        // Only one capture runs at a time. After a timeout, Back stops waiting but this task stays
        // here until PrintWindow really returns, so a window that keeps hanging blocks every later
        // print instead of piling up threads. False tells the loop that no print was started.
        if (printing is { IsCompleted: false }) {
            return false; // the last one is still stuck
        }

        nint h = (nint)w;
        Task<(DoneSight sees, byte[]? gray)> task = Task.Run(() => Capture(h));
        printing = task;
        // The discard is sound only because Back catches everything itself.
        _ = Back(task, back);
        return true;
    }

    /// <summary>
    /// Waits at most PrintWaitMs. A timeout gives Skipped while the capture thread goes on running;
    /// any other exception gives Failed with no picture. The await resumes on the caller's
    /// context, so when Print is called from the timer tick, back runs on the UI thread.
    /// </summary>
    private static async Task Back(Task<(DoneSight sees, byte[]? gray)> task, Action<DoneSight, byte[]?> back) {
        byte[]? gray = null;
        DoneSight sees;
        try {
            (sees, gray) = await task.WaitAsync(TimeSpan.FromMilliseconds(PrintWaitMs));
        } catch (TimeoutException) {
            sees = DoneSight.Skipped; // stuck — the window won't answer
        } catch (Exception e) {
            Log.Write($"done?: a print failed: {e.GetType().Name}: {e.Message}");
            sees = DoneSight.Failed;
        }

        // Back is fire-and-forget, so an exception from the callback would otherwise go
        // unobserved; it is logged instead.
        try {
            back(sees, gray);
        } catch (Exception e) {
            Log.Write($"done?: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Whether input isn't ours any more — the secure desktop is up (Ctrl+Alt+Del, the
    /// lock screen, UAC), and the window is then out of the picture.
    /// </summary>
    bool IDoneEyes.Locked() => !W.InputDesktopIsOurs();

    void IDoneEyes.Arm(int ms) {
        next.Interval = TimeSpan.FromMilliseconds(ms);
        next.Start();
    }

    void IDoneEyes.Disarm() => next.Stop();

    /// <summary>
    /// A Stopwatch is monotonic, so changes to the wall clock never shift the loop's timing.
    /// </summary>
    long IDoneEyes.NowMs => clock.ElapsedMilliseconds;

    /// <summary>
    /// A window's own picture: PrintWindow draws the window into a DIB (a memory device
    /// context — nothing on screen moves), and the bytes come back as a grey picture,
    /// 64 columns wide. The flag asks for the window's full rendering, so covered or
    /// off-screen windows are drawn as themselves (Windows 8.1 and up).
    /// </summary>
    /// <remarks>
    /// Print runs it on a thread of its own. On any failure, <see cref="DoneSight.Failed"/>
    /// and no picture.
    /// </remarks>
    public static (DoneSight sees, byte[]? gray) Capture(nint h) {
        if (!W.GetWindowRect(h, out W.RECT rect)) {
            return (DoneSight.Failed, null);
        }

        int w = rect.Right - rect.Left, hgt = rect.Bottom - rect.Top;
        // The product is taken in long so that a huge rectangle can't overflow int.
        if (w <= 0 || hgt <= 0 || (long)w * hgt > 33_177_600) { // absurd size → skip
            return (DoneSight.Failed, null);
        }

        // The part that's drawn: the DWM frame inside the window's own bounds — the two
        // differ by the invisible resize border. Without one, the whole.
        int x = 0, y = 0, cropW = w, cropH = hgt;
        // Example: window (100,100)-(900,700) and frame (107,100)-(893,693) give x = 7, y = 0,
        // cropW = min(793, 786) = 786 and cropH = min(600, 593) = 593.
        if (W.Frame(h) is { } ext && ext.Right > ext.Left && ext.Bottom > ext.Top) {
            x = Math.Max(0, ext.Left - rect.Left);
            y = Math.Max(0, ext.Top - rect.Top);
            cropW = Math.Min(w - x, ext.Right - ext.Left);
            cropH = Math.Min(hgt - y, ext.Bottom - ext.Top);
            if (cropW <= 0 || cropH <= 0) {
                x = 0;
                y = 0;
                cropW = w;
                cropH = hgt; // the frame's wrong — the whole window's picture
            }
        }

        IntPtr dc = W.CreateCompatibleDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) { return (DoneSight.Failed, null); }

        var info = new W.BITMAPINFOHEADER {
            biSize = (uint)Marshal.SizeOf<W.BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -hgt, // top-down, so a row's bytes come top first
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0, // BI_RGB
        };

        // Usage 0 is DIB_RGB_COLORS. bits points at the pixel memory, which is freed with the
        // bitmap.
        IntPtr bitmap = W.CreateDIBSection(dc, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero || bits == IntPtr.Zero) {
            W.DeleteDC(dc);
            return (DoneSight.Failed, null);
        }

        IntPtr previous = W.SelectObject(dc, bitmap);
        try {
            if (!W.PrintWindow(h, dc, W.PW_RENDERFULLCONTENT)) {
                return (DoneSight.Failed, null);
            }

            // GDI may batch drawing. It has to be flushed before the pixel memory is read
            // directly.
            W.GdiFlush();

            // At 32 bits per pixel, rows are already DWORD-aligned and carry no padding. For
            // example, w = 801 gives 3204 bytes per row.
            int stride = w * 4;
            byte[]? gray = DoneRules.Gray(w, hgt, stride, x, y, cropW, cropH, (py, into) =>
                Marshal.Copy(bits + py * stride, into, 0, stride));
            return gray is null ? (DoneSight.Failed, null) : (DoneSight.Seen, gray);
        } finally {
            // The old object is selected back first, because a bitmap still selected into a DC
            // isn't deleted.
            W.SelectObject(dc, previous);
            W.DeleteObject(bitmap); // the DIB section, BEFORE the DC that holds it
            W.DeleteDC(dc);
        }
    }

    /// <summary>
    /// The user's front window, as DoneRules.Front picks it from the foreground window and
    /// the top-level windows in z-order. Null if there's no such window.
    /// </summary>
    public static (nint window, string name)? Front(uint pid) {
        nint fg = Native.GetForegroundWindow();
        var list = new List<DoneCandidate>();
        W.EnumWindows((h, _) => {
            list.Add(Describe(h, pid));
            // Returning false ends EnumWindows, so at most 1024 windows are described.
            return list.Count < 1024; // z-order, top first
        }, nint.Zero);

        // No foreground window means Front chooses from the z-ordered list alone.
        DoneCandidate? pick = DoneRules.Front(fg != nint.Zero ? Describe(fg, pid) : null, list);
        if (pick is null) {
            return null;
        }

        nint h = (nint)pick.Handle;
        return (h, DoneRules.Name(W.Text(h), App(h)));
    }

    /// <summary>
    /// What DoneRules.Front looks at about one window (it doesn't enumerate — EnumWindows is here).
    /// </summary>
    private static DoneCandidate Describe(nint h, uint pid) {
        Native.GetWindowThreadProcessId(h, out uint owner);
        long ex = W.GetWindowLongPtr(h, W.GWL_EXSTYLE);
        int width = 0, height = 0;
        // The frame's bounds, not GetWindowRect: the invisible resize border would
        // count as "a size".
        if (W.Frame(h) is { } ext && ext.Right > ext.Left) {
            width = ext.Right - ext.Left;
            height = ext.Bottom - ext.Top;
        } else if (W.GetWindowRect(h, out W.RECT r)) {
            width = r.Right - r.Left;
            height = r.Bottom - r.Top;
        }

        // The last three flags are tool window (0x80), topmost (8), and transparent together with
        // layered (0x20 with 0x80000), the bits W names.
        return new DoneCandidate(h, W.Class(h), "", width, height,
            owner == pid, W.IsWindowVisible(h), Native.IsIconic(h), W.Cloaked(h),
            (ex & W.WS_EX_TOOLWINDOW) != 0, (ex & W.WS_EX_TOPMOST) != 0, (ex & W.WS_EX_TRANSPARENT) != 0 && (ex & W.WS_EX_LAYERED) != 0);
    }

    /// <summary>
    /// The name of the window's process; null if it can't be read.
    /// </summary>
    private static string? App(nint h) {
        try {
            Native.GetWindowThreadProcessId(h, out uint pid);
            // Throws if the process has exited or can't be opened; the name is then null.
            using var process = System.Diagnostics.Process.GetProcessById((int)pid);
            return process.ProcessName;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The UI self-test, with a real window of our own, Show()n, not activated, and the
    /// dispatcher pumped by hand while it waits. One black half, one white: a blank picture
    /// from PrintWindow's false "success" fails it — the check that the window's picture is
    /// what's printed.
    /// </summary>
    /// <returns>What happened, for the Log — a failing one throws.</returns>
    public static string Probe() {
        Avalonia.Controls.Window Make(Avalonia.Controls.Control content) => new() {
            SystemDecorations = Avalonia.Controls.SystemDecorations.None,
            ShowActivated = false,
            ShowInTaskbar = false,
            CanResize = false,
            Topmost = false,
            Width = 320,
            Height = 200,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual,
            Position = new Avalonia.PixelPoint(80, 300),
            Title = "Solriria self-test (Done?)",
            Content = content,
        };

        var black = new Avalonia.Controls.Border { Background = Avalonia.Media.Brushes.Black };
        var white = new Avalonia.Controls.Border { Background = Avalonia.Media.Brushes.White };
        var stage = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,*") };
        Avalonia.Controls.Grid.SetColumn(white, 1);
        stage.Children.Add(black);
        stage.Children.Add(white);

        Avalonia.Controls.Window window = Make(stage);
        var watcher = new WinDone(everyMs: 200);
        try {
            var outcome = new Outcome();
            window.Show();
            Pump(600); // layout and its own first picture
            nint h = window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (h == nint.Zero) {
                throw new Exception("no window handle");
            }

            (DoneSight sees, byte[]? gray) seen = (DoneSight.Failed, null);
            // Up to four tries, 300 ms apart, because the first print can come back blank before
            // the window has rendered.
            for (int i = 0; i < 4; i++) {
                seen = Capture(h);
                if (seen.sees == DoneSight.Seen && !DoneRules.Blank(seen.gray!)) {
                    break;
                }

                Pump(300);
            }

            // A result other than Seen means Capture itself failed. A blank picture is a separate
            // failure, checked below.
            if (seen.sees != DoneSight.Seen) {
                throw new Exception("PrintWindow gave no picture of a window of Solriria's own");
            }

            outcome.gray = seen.gray;
            if (DoneRules.Blank(outcome.gray)) {
                throw new Exception($"a blank picture ({outcome.gray![0]}) of a window half black, half white");
            }

            // Averages the grey values of the columns that col accepts, each pixel's column being
            // its index mod 64. Columns 30 to 33 are left out because the black/white edge falls
            // among them.
            double ColumnMean(Func<int, bool> col)
                => Enumerable.Range(0, outcome.gray.Length).Where(i => col(i % DoneRules.Cols)).Average(i => outcome.gray[i]);
            double left = ColumnMean(c => c < 30), right = ColumnMean(c => c >= 34);
            string picture = $"printed: left {left:0}, right {right:0}";
            // Black should read near 0 and white near 255. Allowing up to 48 and down to 207
            // leaves room for scaling and blending.
            if (left > 48 || right < 207) {
                throw new Exception("not the window's picture — " + picture); // a wrong rectangle (the DWM frame)
            }

            outcome.ends = new List<string>();
            outcome.unchanged = null;
            watcher.Done += outcome.End;
            watcher.Failed += outcome.End;
            watcher.Stopped += outcome.Stopped;
            watcher.Unchanged += t => outcome.unchanged = t;
            if (!watcher.Start(h, "Solriria self-test", quietSeconds: 0.6)) {
                throw new Exception("not started: " + watcher.Said.What);
            }

            // Waiting first for "unchanged" makes the swap below a real change that follows a
            // still window.
            PumpUntil(() => outcome.unchanged is not null || outcome.ends.Count > 0, PrintWaitMs);
            if (outcome.unchanged is null) {
                throw new Exception("nothing moved for 0.6 s, not said (" + string.Join(", ", outcome.ends) + ") — " + picture);
            }

            // Swapping the halves is the change. Once the window is still again for the quiet
            // time, the result should be done.
            black.Background = Avalonia.Media.Brushes.White;
            white.Background = Avalonia.Media.Brushes.Black;
            PumpUntil(() => outcome.ends.Count > 0, maxMs: 4000);
            // Outcome.End prefixes "done ", so exactly one done with the test's name is expected.
            if (outcome.ends.Count != 1 || outcome.ends[0] != "done Solriria self-test") {
                throw new Exception("after the swap: " + (outcome.ends.Count == 0 ? "nothing" : string.Join(", ", outcome.ends)) + " — " + picture);
            }

            // Once done, both the loop and its one-shot timer must be idle.
            if (watcher.IsWatching || watcher.Armed) {
                throw new Exception("still watching (or its timer armed) once done");
            }

            picture += "; watched: unchanged said, then moved and still → done, its timer stopped";

            outcome.ends.Clear();
            watcher.Start(h, "Solriria self-test", quietSeconds: 0.4);
            Pump(300);
            // Minimizing makes Before see IsIconic and report NotShown.
            window.WindowState = Avalonia.Controls.WindowState.Minimized;
            PumpUntil(() => outcome.ends.Count > 0, PrintWaitMs);
            if (outcome.ends.Count != 1 || outcome.ends[0] != "Can't see this window"
             || watcher.News != DoneNews.NotShown) {
                throw new Exception($"minimized: {(outcome.ends.Count == 0 ? "nothing" : string.Join(", ", outcome.ends))} ({watcher.News}) — {picture}");
            }

            picture += "; minimized → can't see";

            window.WindowState = Avalonia.Controls.WindowState.Normal;
            Pump(300);

            outcome.ends.Clear();
            // Sixty seconds of quiet can't pass before the close, so the only expected end is
            // gone.
            watcher.Start(h, "Solriria self-test", quietSeconds: 60); // up until it's gone
            Pump(300);
            // After Close, IsWindow fails and Before reports Gone.
            window.Close();
            PumpUntil(() => outcome.ends.Count > 0, maxMs: 2000);
            if (outcome.ends.Count != 1 || outcome.ends[0] != "The window is gone") {
                throw new Exception("closed: " + (outcome.ends.Count == 0 ? "nothing" : string.Join(", ", outcome.ends)) + " — " + picture);
            }

            picture += "; closed → gone";

            // The front pick, with the test window gone.
            (nint h, string name)? front = Front((uint)Environment.ProcessId);
            return picture + "; in front now: " + (front is { } f ? "class \"" + W.Class(f.h) + "\"" : "no window to watch");
        } finally {
            // This runs on failure too, so a throwing check never leaves a watcher ticking or the
            // test window open. The pump lets the close be processed.
            watcher.Stop();
            window.Close();
            Pump(100);
        }
    }

    /// <summary>
    /// What Probe hears from the watcher: the picture, the ends said, and the last "unchanged".
    /// </summary>
    private sealed class Outcome {
        public byte[]? gray;
        public List<string> ends = null!; // set before any watching
        public string? unchanged;

        public void End(string t) => ends.Add("done " + t);
        public void End(string t, string why) => ends.Add(why);
        public void Stopped() => ends.Add("stopped");
    }

    // The self-test pumps the dispatcher by hand while it waits, so the timer and the
    // prints' answers get their turn on the UI thread.

    private static void Pump(int ms) {
        var frame = new DispatcherFrame();
        // Runs a nested dispatcher frame for ms milliseconds, so timer ticks and print callbacks
        // get processed meanwhile.
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }

    private static void PumpUntil(Func<bool> done, int maxMs) {
        var sw = Stopwatch.StartNew();
        // Checks the condition every 50 ms until it holds or maxMs has passed; it returns either
        // way, and the caller checks the result.
        while (!done() && sw.ElapsedMilliseconds < maxMs) {
            Pump(50);
        }
    }

    private static class W {
        public const int GWL_EXSTYLE = -20;
        public const long WS_EX_TOOLWINDOW = 0x80;
        public const long WS_EX_TOPMOST = 8;
        public const long WS_EX_TRANSPARENT = 0x20;
        public const long WS_EX_LAYERED = 0x80000;

        public const uint PW_RENDERFULLCONTENT = 2;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const int DWMWA_CLOAKED = 14;

        [DllImport("user32.dll")]
        public static extern bool IsWindow(nint h);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint h);

        [DllImport("user32.dll")]
        public static extern bool IsHungAppWindow(nint h);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(nint h, out RECT r);

        public delegate bool EnumWindowsProc(nint h, nint l);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc cb, nint l);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        public static extern nint GetWindowLongPtr(nint h, int i);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint h, System.Text.StringBuilder s, int max);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(nint h, System.Text.StringBuilder s, int max);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PrintWindow(nint h, nint dc, uint flags);

        [DllImport("user32.dll")]
        private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(nint desk);

        private const uint DESKTOP_SWITCHDESKTOP = 0x100;

        [DllImport("gdi32.dll")]
        public static extern nint CreateCompatibleDC(nint dc);

        [DllImport("gdi32.dll")]
        public static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

        [DllImport("gdi32.dll")]
        public static extern nint SelectObject(nint dc, nint obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(nint obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint dc);

        [DllImport("gdi32.dll")]
        public static extern bool GdiFlush();

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(nint h, int attr, out RECT r, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(nint h, int attr, out int v, int size);

        public static string Class(nint h) {
            var sb = new System.Text.StringBuilder(128);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string Text(nint h) {
            var sb = new System.Text.StringBuilder(256);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// Any failing HRESULT gives null, and callers then fall back to GetWindowRect.
        /// </summary>
        public static RECT? Frame(nint h)
            => DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0 ? r : null;

        /// <summary>
        /// If the attribute can't be read, the window counts as not cloaked.
        /// </summary>
        public static bool Cloaked(nint h)
            => DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int v, 4) == 0 && v != 0;

        public static bool InputDesktopIsOurs() {
            // Opening the input desktop fails while a secure desktop has input. Only success
            // matters, so the handle is closed at once.
            nint d = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
            if (d == nint.Zero) {
                return false;
            }

            CloseDesktop(d);
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }
    }
}
