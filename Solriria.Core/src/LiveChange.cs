namespace Solriria.Core;

/// <summary>
/// One way the person's own shot has moved on since the last look at the
/// desktop. These are the things a blind person needs to know without
/// being asked. Not for typing, a click, or scrolling, which were done on
/// purpose and can be heard afterwards.
/// </summary>
public enum LiveChange
{
    MusicStarted,
    TrackChanged,
    /// <summary>
    /// CallStarted is 2 here but 0 in LastDayKind, so a numeric cast between them lands on another
    /// member.
    /// </summary>
    CallStarted,
    TimerRang,
    MeetingSoon,
    FilesShelved,
    /// <summary>Something inside the call moved, or someone came in or left. Said back, never written.</summary>
    CallNote,
}
