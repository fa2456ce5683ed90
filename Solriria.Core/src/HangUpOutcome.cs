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
    /// They asked a question. Only a saying can come back, and it says
    /// what they said or did not hear.
    /// </summary>
    Asks,
    /// <summary>Was not in a meeting at all.</summary>
    NoMeeting,
    /// <summary>No end call button on the page.</summary>
    NotFound,
}
