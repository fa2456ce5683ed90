namespace Solriria.Core;

/// <summary>
/// Something live that changed and may bring the island out in a band; <see cref="LiveRules.Expands"/>
/// decides which do.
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
    /// <summary>End's note: what pressing End came to.</summary>
    CallNote,
}
