namespace Solriria.Core;

/// <summary>
/// The rules that read the pointer instead of a mouse event.
///
/// These decide from a line of pointer positions and the live windows what the
/// island may do and what to draw.
/// </summary>
public static class EdgeRules
{
    /// <summary>
    /// Windows of these classes count as the desktop itself. They never stand under the rest, never
    /// make the screen fullscreen and are never taken for a bar.
    /// </summary>
    public static readonly string[] Desktop = { "Progman", "WorkerW" };
    /// <summary>
    /// Sizes here are multiplied by the scale before they meet screen pixels. EdgeW matches the tab
    /// and hover widths, so the dwell line spans the rest.
    /// </summary>
    public const double EdgeH = 2, EdgeW = 208;
    public const double SwipeEpxPerS = 600;
    public const int NearEpx = 200, NearSampleMs = 40, FarSampleMs = 150, NearLookMs = 250;
    public const double BarMaxW = 1000, BarMaxH = 160, BarTopEpx = 48;

    static bool IsDesktop(TopWindow w) => Desktop.Contains(w.Class);

    /// <summary>A w × h zone, scaled and centred at the top of the screen.</summary>
    public static PxRect Zone(PxRect screen, double scale, double w, double h)
        => IslandGeometry.Place(screen, scale, w, h);

    /// <summary>
    /// What the rest draws: the tab's height while the tab is shown, otherwise the
    /// hover strip's.
    /// </summary>
    public static PxRect RestRect(PxRect screen, double scale, bool tabShown)
        => Zone(screen, scale, EdgeW, tabShown ? IslandGeometry.TabH : IslandGeometry.HotH);

    /// <summary>
    /// The zone the pointer must rest in for a dwell. The whole rest while it takes clicks,
    /// otherwise only a hair-line at the top edge.
    /// </summary>
    public static PxRect DwellZone(PxRect screen, double scale, bool tabShown, bool restTakesClicks)
        => restTakesClicks ? RestRect(screen, scale, tabShown) : Zone(screen, scale, EdgeW, EdgeH);

    /// <summary>Near to the top poll fast, far poll slow. 40ms costs nothing near.</summary>
    public static int SampleMs(int y, PxRect screen, double scale)
        => (y - screen.Y) / (scale <= 0 ? 1 : scale) <= NearEpx
            ? NearSampleMs
            : FarSampleMs;

    /// <summary>
    /// May the shell come down. Never over a fullscreen window or while a window is
    /// being moved or sized. An asked-for opening may come down otherwise; one that comes
    /// by itself only when nothing is aside and no button is held.
    /// </summary>
    public static bool May(Opening how, bool fullScreen, bool aside, bool moveSize, bool button)
        => !fullScreen && !moveSize && (how == Opening.Asked || (!aside && !button));

    /// <summary>What the rest is to be doing, decided from what it may find out.</summary>
    public static RestPlan Plan(
        bool fullScreen, bool aside, bool moveSize, bool underRest, bool button, bool inRest, bool catchesFiles = true)
    {
        // The rest is shown only when no fullscreen window, aside state or move/size stops it.
        var show = !fullScreen && !aside && !moveSize;
        // It takes clicks when no window is under it, or, if it catches files, while a held button
        // is inside it.
        return new RestPlan(show, show && (!underRest || (catchesFiles && button && inRest)));
    }

    /// <summary>
    /// Whether a window stands under the rest. Not the desktop, not a click-through
    /// window, not a window with no size.
    /// </summary>
    public static bool Under(IEnumerable<TopWindow> windows, PxRect rest)
        => windows.Any(w => !w.ClickThrough && !IsDesktop(w)
            && w.Rect.W > 0 && w.Rect.H > 0 && w.Rect.Meets(rest));

    /// <summary>
    /// A small window at the top of the screen that is topmost, not click-through and
    /// not a desktop window, where the island would be. Returns the bar or null.
    /// </summary>
    public static TopWindow? Bar(IEnumerable<TopWindow> windows, PxRect screen, double scale)
    {
        if (scale <= 0) scale = 1;
        // A 520 by 56 region, scaled and centred at the top. At scale 1.5 on a 1920-wide screen it
        // is 780 by 84 at X 570.
        var region = Zone(screen, scale, 520, 56);
        foreach (var w in windows)
        {
            if (!w.Topmost) continue;
            if (w.ClickThrough) continue;
            if (IsDesktop(w)) continue;
            if (w.Rect.W <= 0 || w.Rect.H <= 0) continue;
            // The size and top-offset limits scale with the screen. The first window passing every
            // test is returned, so the enumeration order decides between several.
            if (w.Rect.W > BarMaxW * scale || w.Rect.H > BarMaxH * scale) continue;
            if (w.Rect.Y - screen.Y > BarTopEpx * scale) continue;
            if (!w.Rect.Meets(region)) continue;
            return w;
        }
        return null;
    }

    /// <summary>
    /// The pointer went when it was in the island and is now outside it with the
    /// button up.
    /// </summary>
    public static bool Gone(PxRect island, PointerSample s, bool wasIn)
        => wasIn && !s.Button && !island.Contains(s.X, s.Y);

    /// <summary>
    /// Is there a real screen covering the monitor, for the fullscreen gate.
    ///
    /// A window that covers the whole monitor is only a claim:
    ///
    ///  - a desktop window covers the whole monitor; it is the desktop;
    ///  - a window with a caption or maximized says it is an ordinary window;
    ///  - a window that says neither and covers the monitor is fullscreen.
    /// </summary>
    public static bool FullScreen(TopWindow? front, PxRect screen)
        => front is TopWindow w && !IsDesktop(w) && !w.Caption && !w.Maximized && w.Rect.Covers(screen);
}

/// <summary>What the rest of the island is to do, decided by the look at the live windows.</summary>
public readonly record struct RestPlan(bool Show, bool TakesClicks);

/// <summary>
/// Dwell on the top line. A pointer passing fast through the zone, or with a button
/// held, is not a dwell; one that rests in the zone long enough is.
/// </summary>
public sealed class EdgeDwell
{
    bool armed = true;
    PointerSample? last;
    long? since;

    public bool Armed => armed;

    public void Disarm()
    {
        armed = false;
        since = null;
    }

    /// <summary>True once a line has sat in the zone for the dwell.</summary>
    public bool Feed(PointerSample s, PxRect zone, double scale)
    {
        var prev = last;
        last = s;
        if (!zone.Contains(s.X, s.Y))
        {
            since = null;
            armed = true;
            return false;
        }
        // A held button or a move/size inside the zone disarms it. Only leaving the zone re-arms
        // it.
        if (s.Button || s.MoveSize) { since = null; armed = false; return false; }
        if (!armed) return false;
        // The speed check needs a later earlier sample. Equal or backward timestamps skip it
        // rather than divide by zero.
        if (prev is { } p && s.Ms > p.Ms)
        {
            var dx = s.X - p.X;
            var dy = s.Y - p.Y;
            // Speed is in scaled units per second. 30 px in 40 ms at scale 1 is 750 per second, at
            // or over 600, so a line crossing that fast never starts a dwell.
            if (Math.Sqrt(dx * dx + dy * dy) / (scale <= 0 ? 1 : scale) / ((s.Ms - p.Ms) / 1000.0)
                >= EdgeRules.SwipeEpxPerS)
            { since = null; return false; }
        }
        // The dwell clock starts at the first slow sample in the zone and resets whenever the line
        // goes fast.
        since ??= s.Ms;
        if (s.Ms - since.Value < HoverRules.OpenAfterMs) return false;
        since = null;
        // Firing disarms the dwell, so one visit to the zone fires once.
        armed = false;
        return true;
    }
}
