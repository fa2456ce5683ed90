namespace Solriria.Core;

/* One pointer event: where, when, and whether a button was pressed
   or a window was being moved or sized. */
public readonly record struct PointerSample(
    int X,
    int Y,
    long Ms,
    bool Button,
    bool MoveSize);
