namespace Solriria.Core;

/// <summary>
/// One thing that happened.
/// </summary>
public enum LastDayKind
{
    /// <summary>
    /// CallStarted is 0, TimerRang 2 and FilesShelved 4 here, but 2, 3 and 5 in LiveChange, so
    /// convert by name.
    /// </summary>
    CallStarted,
    CallEnded,
    TimerRang,
    MeetingJoined,
    FilesShelved,
    /// <summary>Watching for something ending. Which way it went is on the line.</summary>
    EndOutcome,
    Song,
    /// <summary>
    /// NetworkDown and NetworkUp have no LiveChange counterpart.
    /// </summary>
    NetworkDown,
    NetworkUp,
}

/// <summary>
/// When a voice asked something, against what it was asking about.
/// </summary>
public enum Opening
{
    /// <summary>
    /// Asked at once, with nothing in the way. Whether anything had been seen
    /// in between is settled where the question came to be asked, not here.
    /// </summary>
    Asked,
    /// <summary>On the screen, where what was asked for was not.</summary>
    Dwell,
    /// <summary>On the screen, and asked back.</summary>
    Band,
    /// <summary>On the welcome screen, and asked back.</summary>
    Welcome,
}
