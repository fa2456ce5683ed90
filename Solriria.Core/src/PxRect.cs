namespace Solriria.Core;

/// <summary>A rectangle in screen pixels.</summary>
public readonly record struct PxRect(int X, int Y, int W, int H)
{
    /// <summary>Whether the point lies inside, right and bottom edges excluded.</summary>
    public bool Contains(int x, int y) => x >= X && x < X + W && y >= Y && y < Y + H;

    /// <summary>Whether the two rectangles overlap.</summary>
    public bool Meets(PxRect o) => X < o.X + o.W && o.X < X + W && Y < o.Y + o.H && o.Y < Y + H;

    /// <summary>Whether this rectangle covers the other one whole.</summary>
    public bool Covers(PxRect o) => X <= o.X && Y <= o.Y && X + W >= o.X + o.W && Y + H >= o.Y + o.H;
}
