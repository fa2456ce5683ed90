using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace Solriria.UI;

/// <summary>Duration and easing, as data.</summary>
public static class Motion
{
    // Durations, in milliseconds.
    public const int EnterMs = 333, ExitMs = 167, HoverMs = 83, PressMs = 100, CardInMs = 150;

    // Cubic-bezier(0,0,0,1) decelerate: begins at once, settles, never bounces.
    public static readonly CubicBezierEase Decelerate = new(0, 0, 0, 1);
    public static readonly CubicBezierEase Accelerate = new(1, 0, 1, 1);  // for the things that leave
}

/// <summary>Cubic-bezier easing (P1, P2); x is solved by bisection, then y is read there.</summary>
public sealed class CubicBezierEase(double x1, double y1, double x2, double y2) : Easing
{
    /// <summary>
    /// a and b are the two control coordinates; the end points (0,0) and (1,1) are implied.
    /// </summary>
    static double B(double a, double b, double s)  // the bezier coordinate for one axis
        => 3 * (1 - s) * (1 - s) * s * a + 3 * (1 - s) * s * s * b + s * s * s;

    public override double Ease(double t)
    {
        // The ends are pinned exactly, and time outside 0..1 is clamped.
        if (t <= 0) { return 0; }
        if (t >= 1) { return 1; }
        // Find the x-parameter where the curve crosses t, then read y there.
        double lo = 0, hi = 1;
        // Forty halvings narrow the parameter to within 2^-40, about 1e-12. Bisection assumes x
        // rises with s, which holds when x1 and x2 lie in 0..1.
        for (var i = 0; i < 40; i++)
        {
            var mid = (lo + hi) / 2;
            if (B(x1, x2, mid) < t) { lo = mid; } else { hi = mid; }
        }
        return B(y1, y2, (lo + hi) / 2);
    }
}
