namespace Solriria.Core;

/// <summary>
/// One step of watching for the thing you asked for ending.
/// </summary>
public enum DoneStep
{
    /// <summary>Still doing what was asked. Keep watching.</summary>
    Watching,
    /// <summary>Nothing is going on and nothing changed lately. It went quiet.</summary>
    Unchanged,
    /// <summary>It has ended.</summary>
    Done,
    /// <summary>It could not see at this moment. Not the same as moving on.</summary>
    Blind,
    /// <summary>The thing it was watching has gone.</summary>
    Gone,
    /// <summary>Nothing happened for too long. They are probably not done.</summary>
    TimedOut,
}
