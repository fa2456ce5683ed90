using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Solriria.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Solriria.Windows;

// The Numbers flow: the active screen in, every phone number in it out.
//   read the region setting
//   find a text recognizer for the account's languages
//   hide the window                      (so the screenshot does not hold it)
//   wait 250 ms                          (so the hide actually happens — BEFORE the screenshot)
//   screenshot                           (main display only, at native pixels, through GDI)
//   OCR → the numbers in the word boxes  (the pixels are zeroed right after)
//   show the window: every number, or why there are none
internal sealed class WinNumbers
{
    private const int SettleMs = 250;   // the hide has to land before the shot

    private struct BITMAPINFOHEADER
    {
        /// <summary>
        /// The fields must keep this order and these sizes to match the Win32 header: 3 ints, 2
        /// shorts and 6 ints come to 40 bytes, which is what biSize reports.
        /// </summary>
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter;
        public int biClrUsed, biClrImportant;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; public uint bmiColors; }
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserDefaultGeoName")]
    private static extern int GetUserDefaultGeoName(StringBuilder name, int count);

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h,
        IntPtr src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr dc, IntPtr bmp, uint start, uint lines,
        byte[] bits, ref BITMAPINFO info, uint usage);

    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr h);
    private const uint GMEM_MOVEABLE = 0x0002;

    private readonly Func<string, bool>? copy;       // tests put their own copy in
    private readonly Action<string>? open;           // …and their own opener

    public WinNumbers(Func<string, bool>? copy = null, Action<string>? open = null)
    { this.copy = copy; this.open = open; }

    private NumbersWindow? window;
    private bool busy;   // a read holds the clipboard and the screen already

    public async void Read()
    {
        // The check and the set both run before the first await, so a second call cannot slip past
        // it. It brings the current window forward instead of starting a second read.
        if (busy) { window?.Activate(); return; }
        busy = true;
        var watch = Stopwatch.StartNew();
        try
        {
            // OCR is Windows' own runtime: no download, no process, no cloud.
            // It reads in the first of the account's languages it has a recognizer for.
            var (country, region) = Region();
            var line = NumbersCopy.CountryLine(country, region);
            // Creating the engine runs off the UI thread. An exception there is logged and treated
            // as having no recognizer.
            var (engine, tag) = await Task.Run(() =>
            {
                try
                {
                    var eng = OcrEngine.TryCreateFromUserProfileLanguages();
                    return (eng, eng?.RecognizerLanguage.LanguageTag);
                }
                catch (Exception e) { Log.Write("numbers: text recognition: " + e.Message); return (null, null); }
            });
            // This returns before the hide, so the window never disappears when there is no
            // recognizer.
            if (engine == null) { Log.Write("numbers: no text recognition for this account's languages"); Show(NumbersState.NoOcr()); return; }

            // Hide — then wait, so the window is gone before the screenshot
            window?.Hide();
            await Task.Delay(SettleMs);

            var (pixels, px, py, error) = await Task.Run(Capture);   // the main display only, at native pixels
            if (pixels == null) { Log.Write("numbers: capture failed: " + error); Show(NumbersState.Failed(error, line)); return; }
            // This has to come after the capture, because Show makes the window visible again and
            // it would otherwise be in the screenshot.
            Show(NumbersState.Reading(line));     // say so: "Reading your screen…" while the recognizer reads
            List<string> found;
            int tiles;
            try
            {
                // A screen larger than the recognizer takes is read as tiles
                // (NumbersScan). The text rides back beside pixels that never
                // leave this method.
                (found, tiles) = await Task.Run(() => ReadPixels(engine, pixels, px, py, country));
            }
            finally { Array.Clear(pixels); }          // one frame of the screen, zeroed after OCR
            Log.Write($"numbers: {px}×{py} read in {tiles} tile(s) with {tag}, {found.Count} found, {watch.ElapsedMilliseconds} ms");
            Show(NumbersState.Of(found, line));   // nothing else drawn or copied
        }
        catch (Exception e)
        {
            Log.Write("numbers: " + e.GetType().Name + ": " + e.Message);
            Show(NumbersState.Failed(e.Message, ""));
        }
        finally
        {
            // Reset in finally, so that one failed read does not block every later one.
            busy = false;
            // give the screenshot's memory back
            _ = Task.Run(() => { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); });
        }
    }

    // One window for the whole flow: Reading your screen… → the sheet(s). Opening it again
    // while it lingers shows the new state right away and keeps its place.
    private void Show(NumbersState s)
    {
        if (window == null)
        {
            // The handle is looked up when copying, not when the window is built. With no handle,
            // CopyQuietly returns false.
            var w = new NumbersWindow(copy ?? (t => CopyQuietly(
                window?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, t)), open ?? OpenLink);
            // The identity check keeps an older window's Closed event from dropping a newer
            // window.
            w.Closed += (_, _) => { if (window == w) window = null; };
            window = w;
        }
        window.View.Show(s);
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    // WhatsApp and the region settings, nothing else: an allow-list — never the
    // string's own scheme, which could be file:
    public static void OpenLink(string link)
    {
        // The link must start with the wa.me prefix (compared ordinally) or equal the settings URI
        // exactly. Anything else is dropped silently.
        if (!link.StartsWith("https://wa.me/", StringComparison.Ordinal)
            && link != "ms-settings:regionlanguage") return;
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }  // https opens in the browser
        catch (Exception e) { Log.Write("numbers: open: " + e.Message); }
    }

    // The country is the Windows region setting; the current region when that
    // gives no two-letter code. `region` is its English name — null for a
    // country not in the calling-code list.
    public static (string code, string? region) Region()
    {
        string? geo = null;
        try
        {
            var sb = new StringBuilder(16);
            // A return above 0 is the length written, null included. 0 means failure and leaves
            // geo null.
            if (GetUserDefaultGeoName(sb, sb.Capacity) > 0) geo = sb.ToString();
        }
        catch { }
        // The geo name can be a code other than two letters, such as a numeric area code. Those
        // fall back to the current culture's region.
        if (geo == null || geo.Length != 2)
        {
            try { geo = RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }
        }

        var known = geo != null && PhoneRules.CallingCodes.ContainsKey(geo.ToUpperInvariant());
        string? region = null;
        // A region name is only looked up for a code already found in the calling-code list.
        if (known) try { region = new RegionInfo(geo!).EnglishName; } catch { }
        return (PhoneRules.CallingCode(known ? geo : null), region);
    }

    // The main screen as GDI draws it: BGRA, top-down, held only in memory.
    public static (byte[]? pixels, int px, int py, string error) Capture()
    {
        var screen = Native.Primary().Bounds;
        int vw = screen.W, vh = screen.H;
        if (vw <= 0 || vh <= 0) return (null, 0, 0, "Windows gave no size for the main screen.");

        var dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) return (null, vw, vh, "Windows gave no picture of the screen.");
        IntPtr mem = IntPtr.Zero, bmp = IntPtr.Zero, old = IntPtr.Zero;
        try
        {
            mem = CreateCompatibleDC(dc);
            bmp = CreateCompatibleBitmap(dc, vw, vh);
            if (mem == IntPtr.Zero || bmp == IntPtr.Zero)
                return (null, vw, vh, "Windows had no memory for a picture of the screen.");

            old = SelectObject(mem, bmp);
            // CAPTUREBLT makes the copy include layered windows.
            if (!BitBlt(mem, 0, 0, vw, vh, dc, screen.X, screen.Y, SRCCOPY | CAPTUREBLT))
                return (null, vw, vh, "Windows gave no picture of the screen (a locked " +
                    "or secure desktop? error " + Marshal.GetLastWin32Error() + ").");
            // GetDIBits needs the bitmap to be out of any device context. Clearing old here also
            // stops finally from selecting it back a second time.
            SelectObject(mem, old); old = IntPtr.Zero;

            var info = new BITMAPINFO { bmiHeader = new BITMAPINFOHEADER {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = vw, biHeight = -vh,      // negative: top-down, like text on a screen
                biPlanes = 1, biBitCount = 32 } };   // compression 0: BGRA, straight through
            // checked turns an oversized screen into an OverflowException, which Read catches. For
            // example, 3840×2160×4 is 33,177,600 bytes.
            var px = new byte[checked(vw * vh * 4)];
            // GetDIBits returns the number of scan lines copied. Anything short of vh means the
            // copy was partial.
            if (GetDIBits(mem, bmp, 0, (uint)vh, px, ref info, 0) != vh)
            {
                Array.Clear(px);
                return (null, vw, vh, "Windows did not hand the picture of the screen over.");
            }
            // GDI leaves the alpha byte undefined: make every pixel opaque.
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            return (px, vw, vh, "");
        }
        finally
        {
            if (old != IntPtr.Zero) SelectObject(mem, old);
            if (bmp != IntPtr.Zero) DeleteObject(bmp);
            if (mem != IntPtr.Zero) DeleteDC(mem);
            ReleaseDC(IntPtr.Zero, dc);
        }
    }

    // OCR over an already-captured screenshot, cut into tiles the recognizer
    // accepts; the word boxes go to NumbersScan, which finds the numbers.
    public static async Task<(List<string> found, int tiles)> ReadPixels(
        OcrEngine engine, byte[] px, int w, int h, string country)
    {
        var tiles = NumbersScan.Tiles(w, h, (int)OcrEngine.MaxImageDimension, NumbersScan.Margin);
        // An empty tile list means this size cannot be cut within the recognizer's limit, so it
        // throws instead of reporting nothing found.
        if (tiles.Count == 0)
            throw new InvalidOperationException("a " + w + "×" + h + " picture cannot be cut for text recognition (at most " + OcrEngine.MaxImageDimension + " a side)");
        var reads = new List<(NumbersScan.Tile tile, IReadOnlyList<NumbersScan.Line> lines)>();
        foreach (var t in tiles)
        {
            // The whole picture is the tile when it fits — crop only when a
            // tile really is a part of it.
            var part = t.Area == new PxRect(0, 0, w, h) ? px : Crop(px, w, t.Area);
            try
            {
                var buf = CryptographicBuffer.CreateFromByteArray(part);
                using var soft = SoftwareBitmap.CreateCopyFromBuffer(buf,
                    BitmapPixelFormat.Bgra8, t.Area.W, t.Area.H, BitmapAlphaMode.Premultiplied);
                var result = await engine.RecognizeAsync(soft);
                // Each read keeps its tile beside it, because the word boxes are in that tile's
                // coordinates.
                reads.Add((t, result.Lines.Select(l => new NumbersScan.Line(l.Words.Select(x =>
                    new NumbersScan.Word(x.Text, x.BoundingRect.X, x.BoundingRect.Y,
                        x.BoundingRect.Width, x.BoundingRect.Height)).ToList())).ToList()));
            }
            finally { if (part != px) Array.Clear(part); }
        }
        return (NumbersScan.InOrder(NumbersScan.Collect(reads, country)), tiles.Count);
    }

    private static byte[] Crop(byte[] px, int w, PxRect area)
    {
        var crop = new byte[area.W * area.H * 4];
        for (int y = 0; y < area.H; y++)
            Buffer.BlockCopy(px, ((area.Y + y) * w + area.X) * 4, crop, y * area.W * 4, area.W * 4);
        return crop;
    }

    // UTF-16 text (CF_UNICODETEXT, 13), plus the registered "Clipboard Viewer
    // Ignore" format that asks clipboard managers not to keep it.
    // OpenClipboard fails while another process holds the clipboard, so it is
    // tried five times with a pause; false only when every attempt was denied.
    public static bool CopyQuietly(IntPtr owner, string text)
    {
        if (owner == IntPtr.Zero) return false;
        bool opened = false;
        for (int i = 0; i < 5 && !opened; i++)
        {
            opened = Native.OpenClipboard(owner);
            // This sleeps after every denial, including the last one, so the caller waits at most
            // 5×20 = 100 ms.
            if (!opened) System.Threading.Thread.Sleep(20);
        }
        if (!opened) return false;
        try
        {
            // EmptyClipboard also makes owner the clipboard owner, which SetClipboardData needs.
            if (!EmptyClipboard()) return false;
            // CF_UNICODETEXT must end in a null, hence the extra "\0".
            if (!Put(13, Encoding.Unicode.GetBytes(text + "\0"))) return false;  // CF_UNICODETEXT
            uint fmt = Native.RegisterClipboardFormat("Clipboard Viewer Ignore");
            // The copy still counts as done if this extra format is refused, because the text is
            // already on the clipboard.
            if (fmt != 0) Put(fmt, new byte[4]);
            return true;
        }
        finally { Native.CloseClipboard(); }
    }

    // SetClipboardData won't take bytes allocated with `new byte[]` — they must live
    // in a GMEM_MOVEABLE block we own until the system accepts them.
    private static bool Put(uint format, byte[] bytes)
    {
        var h = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        if (h == IntPtr.Zero) return false;
        var p = Native.GlobalLock(h);
        // If the lock fails, nothing has been handed over, so the block is freed here.
        if (p == IntPtr.Zero) { GlobalFree(h); return false; }
        try { Marshal.Copy(bytes, 0, p, bytes.Length); }
        finally { Native.GlobalUnlock(h); }
        if (SetClipboardData(format, h) != IntPtr.Zero) return true;  // system owns it now
        // SetClipboardData refused the block, so it is still ours to free.
        GlobalFree(h);
        return false;
    }


    // ---- the probes: each returns one line or throws ----
    //   ocr     — is there a text recognizer for the account
    //   reads   — does it read back a number this app draws itself
    //             (skipped, saying why, when there is no recognizer)
    //   capture — can the primary screen be captured (GDI)
    //   region  — what the Windows region setting names

    // Which recognizer this account gets, and which languages are installed.
    public static string ProbeOcr()
    {
        var profile = OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
        var chosen = OcrEngine.TryCreateFromUserProfileLanguages();
        return chosen != null
            ? $"{chosen.RecognizerLanguage.LanguageTag} for this account (installed: " +
              $"{string.Join(", ", profile)}); at most {OcrEngine.MaxImageDimension} px a side"
            : "no text recognition for this account's languages (installed: " +
              (profile.Count == 0 ? "none" : string.Join(", ", profile)) +
              ") — the window says where to add one";
    }

    public static string ProbeReadsItsOwnNumber()
    {
        const string drawn = "Call Sami: +961 70 123 456";
        var root = new Border { Width = 900, Height = 160, Background = Brushes.White,
            Child = new TextBlock { Text = drawn, FontSize = 40, Margin = new Thickness(30, 40),
                Foreground = Brushes.Black, FontFamily = new FontFamily("Segoe UI, Arial") } };
        root.Measure(new Size(900, 160)); root.Arrange(new Rect(0, 0, 900, 160));
        var label = new byte[900 * 160 * 4];   // BGRA, the way Avalonia renders it
        using (var shot = new RenderTargetBitmap(new PixelSize(900, 160), new Avalonia.Vector(96, 96)))
        {
            shot.Render(root);
            // The array is pinned so the GC cannot move it while CopyPixels writes through the raw
            // pointer. The stride is 900×4 bytes a row.
            var gch = GCHandle.Alloc(label, GCHandleType.Pinned);
            try { shot.CopyPixels(new PixelRect(0, 0, 900, 160), gch.AddrOfPinnedObject(), label.Length, 900 * 4); }
            finally { gch.Free(); }
        }
        for (int i = 3; i < label.Length; i += 4) label[i] = 255;

        // read with the account's recognizer, for Lebanon's calling code
        var done = Task.Run<(List<string>? found, string tag)>(async () =>
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null) return (null, "");
            var (read, _) = await ReadPixels(engine, label, 900, 160, "961");
            return (read, engine.RecognizerLanguage.LanguageTag);
        });
        // Wait is bounded so a hung recognizer fails the probe instead of stopping the console.
        if (!done.Wait(15000)) throw new TimeoutException("Windows' text recognition gave no answer in 15 s");
        var (found, tag) = done.Result;
        if (found == null) return "not run: no text recognition for this account's languages";
        // The number must come back exactly and only as digits, calling code first, with nothing
        // else found.
        if (!found.SequenceEqual(new[] { "96170123456" }))
            throw new Exception($"read back {(found.Count == 0 ? "nothing" : string.Join(", ", found))}, not 96170123456");
        return $"drew \"+961 70 123 456\", {tag} read it back";
    }

    // Checks without a recognizer: takes the screenshot and says how big it really
    // is and that it is not one flat colour.
    public static string ProbeCapture()
    {
        var (pixels, w, h, error) = Capture();
        if (pixels == null) throw new Exception(error);

        // Sampled: a 64×36 grid is enough to tell a picture from one flat colour.
        try
        {
            var colours = new HashSet<int>();
            for (int y = 0; y < 36; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The corners are included: for h=1080, row 35 maps to y=1079, and for w=1920,
                    // column 1 maps to x=1919/63 = 30.
                    int i = ((y * (h - 1) / 35) * w + x * (w - 1) / 63) * 4;
                    // B goes to the low byte and R to the high one, so X6 prints the colour as
                    // RRGGBB. Alpha is left out.
                    colours.Add(pixels[i] | pixels[i + 1] << 8 | pixels[i + 2] << 16);
                }
            if (colours.Count < 2) throw new Exception($"the {w}×{h} capture is one flat colour (#{colours.First():X6})");
            return $"{w}×{h} captured, {colours.Count} colours in a 64×36 sample; zeroed, never written";
        }
        finally { Array.Clear(pixels); }
    }

    // Says what the region setting names.
    public static string ProbeRegion()
    {
        var (code, region) = Region();
        return "+" + code + (region != null ? " (" + region + ")"
                                            : " (Windows' region is not in the list: Lebanon's)");
    }
}
