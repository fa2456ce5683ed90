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
    /// <summary>DoneRules.BlindLooks looks in a row could not see it; the watch ends.</summary>
    Blind,
    /// <summary>The thing it was watching has gone.</summary>
    Gone,
    /// <summary>Watched for DoneRules.MaxWatch (two hours) without an end; the watch stops.</summary>
    TimedOut,
}
