namespace Solriria.Core;

/// <summary>
/// A top-level window, as the rules see it. Rect is in pixels and Class is the window
/// class. The flags say what the window looks like.
/// </summary>
public readonly record struct TopWindow(
    PxRect Rect, string Class,
    bool Caption, bool Maximized,
    bool Topmost, bool ClickThrough, string Title = "");
