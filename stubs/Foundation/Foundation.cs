// Stands in for the two Windows.Foundation types the other stand-ins hand out: the typed event
// handler of Windows Runtime events, and Rect (an OCR word's box).
namespace Windows.Foundation;

/// <summary>A Windows Runtime event's handler: who raised it, and what it says.</summary>
public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>A rectangle in pixels, the top-left corner first.</summary>
public readonly struct Rect(double x, double y, double width, double height)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Width { get; } = width;
    public double Height { get; } = height;
}
