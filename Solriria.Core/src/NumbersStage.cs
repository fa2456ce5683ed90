namespace Solriria.Core;

/// <summary>
/// One stage of reading numbers off the screen.
/// </summary>
public enum NumbersStage
{
    /// <summary>The screen is being read; nothing has come back yet.</summary>
    Reading,
    /// <summary>An answer came back, with something to write.</summary>
    Found,
    /// <summary>Asked and nothing came back. Not the same as not asking.</summary>
    Nothing,
    /// <summary>The picture could not be turned into anything to write.</summary>
    NoOcr,
    /// <summary>The attempt failed. Timeout is the same in effect as nothing.</summary>
    Failed,
}
