namespace Solriria.Core;

/// <summary>
/// Pure geometry for the island shell. No drawing, no window.
///
/// One shape at the top of the screen: the tab pulled down while the pointer is up
/// there, the brief peek, and the open island.
/// </summary>
public static class IslandGeometry
{
    public const double Top = 0;
    /// <summary>The tab at the top edge.</summary>
    public const double TabW = 208, TabH = 32, TabRadius = 10;
    /// <summary>
    /// Same width as the tab but shorter. RestRect uses this height while the tab is hidden.
    /// </summary>
    public const double HotW = 208, HotH = 22;
    public const double PeekW = 360, PeekH = 56, PeekRadius = 18;
    /// <summary>One fixed size and one corner radius for the open island.</summary>
    public const double OpenW = 520, OpenH = 164, OpenRadius = 24;
    public const double LineW = 64;
    /// <summary>
    /// The top word-row of the idle island and its hairline under.
    /// </summary>
    public const double WordsH = 40;
    /// <summary>The words under the line.</summary>
    public const double BoxTop = 4, BoxH = 108, BoxSide = 24;
    public static (double W, double H) PeekWindow => (PeekW, PeekH);
    public static (double W, double H) OpenWindow => (OpenW, OpenH);

    public const double Hit = 40;

    /// <summary>Center the island's size on the screen and pin it to the top.</summary>
    public static PxRect Place(PxRect screen, double scale, double w, double h)
    {
        // A zero or negative scale is taken as 1.
        if (scale <= 0) scale = 1;
        var width = (int)Math.Round(w * scale);
        var height = (int)Math.Round(h * scale);
        // Integer division floors the centring, so an odd leftover pixel goes right. At scale 1.25
        // on 1920, 208 becomes 260 at X 830. A shape wider than the screen gets a negative offset.
        return new PxRect(screen.X + (screen.W - width) / 2, screen.Y, width, height);
    }
}
