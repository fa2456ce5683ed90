namespace Solriria.Core;

/// <summary>
/// How a call came to an end. Said back, so it can be checked how far
/// the pressing carried rather than assumed.
/// </summary>
public enum HangUpOutcome
{
    /// <summary>The end call button pressed and no independent evidence of what followed.</summary>
    Pressed,
    /// <summary>
    /// The app asks how to leave (leave, or end for everyone); the person answers there.
    /// </summary>
    Asks,
    /// <summary>Was not in a meeting at all.</summary>
    NoMeeting,
    /// <summary>No end call button on the page.</summary>
    NotFound,
}
