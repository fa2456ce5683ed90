using Solriria.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brushes = Avalonia.Media.Brushes;
namespace Solriria.UI;

/// Windows drawn from what they should show — the export half way to done and its caret, a
/// build finishing, a blank window — so that done? is checked on the same kind of pixels the
/// app paints, from the same numbers.
public static class DoneFrames
{
    /// <summary>
    /// Every frame is this size, so two frames' buffers line up cell for cell when compared. The
    /// export bar's full width of 560 is W less its two 40 margins, so it is 168 wide at 0.30 and
    /// 196 wide at 0.35.
    /// </summary>
    public const int W = 640, H = 400;     // a window's held size

    static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#1F1F1F"));
    static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#5F5F5F"));
    static readonly IBrush Track = new SolidColorBrush(Color.Parse("#E3E3E3"));
    static readonly IBrush Fill = new SolidColorBrush(Color.Parse("#2F6FEB"));

    /// An export's progress page — the bar, its percentage, its card's Final cut and caret —
    /// up to whatever the run says now.
    public static Control Export(double progress, string percent, bool caret) => new Border
    {
        Width = W, Height = H, Background = Brushes.White,
        Child = new DockPanel {
            Children = {
                Top(new Border { Height = 32, Background = new SolidColorBrush(Color.Parse("#F3F3F3")),
                    Padding = new Thickness(12, 0),
                    Child = new TextBlock { Text = "Export", FontSize = 12, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center } }),
                new StackPanel { Margin = new Thickness(40, 28, 40, 0), Children = {
                    new TextBlock { Text = "Exporting Final cut.mp4", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Ink },
                    new TextBlock { Text = "H.264 · 1920 × 1080 · 2 min 14 s", FontSize = 13, Foreground = Grey, Margin = new Thickness(0, 6, 0, 0) },
                    new Grid { Height = 8, Margin = new Thickness(0, 14, 0, 6), Children = {
                        new Border { Background = Track, CornerRadius = new CornerRadius(4) },
                        new Border { Background = Fill, CornerRadius = new CornerRadius(4),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Width = 560 * Math.Clamp(progress, 0, 1) } } },
                    new TextBlock { Text = percent, FontSize = 13, Foreground = Grey },
                    new Border { Height = 32, Margin = new Thickness(0, 22, 0, 0),
                        BorderBrush = Track, BorderThickness = new Thickness(1), Padding = new Thickness(10, 0),
                        Child = new StackPanel { Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = {
                                new TextBlock { Text = "Final cut", FontSize = 14, Foreground = Ink,
                                    VerticalAlignment = VerticalAlignment.Center },
                                new Border { Width = 1, Height = 18, Margin = new Thickness(1, 0, 0, 0),
                                    Background = caret ? Ink : Brushes.White } } } } } }
            }
        }
    };

    /// <summary>
    /// Docked to the top, so the DockPanel's last child takes the rest of the window.
    /// </summary>
    static Control Top(Control c) { DockPanel.SetDock(c, Dock.Top); return c; }

    /// A console with that many of its lines — the caret's frame to the build's.
    public static Control Terminal(int lines)
    {
        var stack = new StackPanel { Margin = new Thickness(12, 10) };
        var lineTexts = new[] {
            "> dotnet build -c Release",
            "  Determining projects to restore...",
            "  Solriria.Core -> bin/Release/net8.0/Solriria.Core.dll",
            "  Solriria.UI -> bin/Release/net8.0/Solriria.UI.dll",
            "  Solriria.Windows -> bin/Release/Solriria.dll",
            "Build succeeded.", "    0 Warning(s)", "    0 Error(s)" };
        // Asking for more lines than the eight texts draws all eight; zero or fewer draws none.
        for (int i = 0; i < Math.Min(lines, lineTexts.Length); i++)
            stack.Children.Add(new TextBlock {
                Text = lineTexts[i], FontSize = 13, FontFamily = new FontFamily("monospace"),
                Foreground = new SolidColorBrush(Color.Parse("#CCCCCC"))
            });
        return new Border { Width = W, Height = H, Background = new SolidColorBrush(Color.Parse("#0C0C0C")), Child = stack };
    }

    /// A window with nothing in it — the blank check its pictures are measured against.
    public static Control Plain(IBrush b) => new Border { Width = W, Height = H, Background = b };

    /// The control's rendering as four bytes a pixel, red and blue swapped when the bitmap is RGBA.
    public static byte[] Pixels(Control c)
    {
        // Layout must run before Render. Without Measure and Arrange the control has no bounds,
        // and the bitmap stays empty.
        c.Measure(new Size(W, H));
        c.Arrange(new Rect(0, 0, W, H));
        using RenderTargetBitmap target = new(new PixelSize(W, H), new Vector(96, 96));
        // At 96 DPI one layout unit is one pixel, so the W×H bitmap matches the W×H layout
        // exactly.
        target.Render(c);
        // The buffer is W*H*4 bytes: 640 × 400 × 4 = 1,024,000. CopyPixels gets this length and a
        // stride of W*4 = 2,560 bytes, so rows sit back to back with no padding.
        byte[] buf = new byte[W * H * 4];
        // Pinned so the array cannot move while CopyPixels writes through its address. The finally
        // frees the handle even when the copy throws.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(buf, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { target.CopyPixels(new PixelRect(0, 0, W, H), pin.AddrOfPinnedObject(), buf.Length, W * 4); }
        finally { pin.Free(); }
        // Swapping red and blue turns RGBA into BGRA order; any other format is returned as
        // rendered.
        if (target.Format == PixelFormat.Rgba8888)
            for (int i = 0; i < buf.Length; i += 4) (buf[i], buf[i + 2]) = (buf[i + 2], buf[i]);
        return buf;
    }

    /// <summary>
    /// The width, height and stride passed here must match the buffer Pixels builds.
    /// </summary>
    public static byte[] Gray(Control c) => DoneRules.Gray(Pixels(c), W, H, W * 4);
}
