namespace Solriria.Core;

/// <summary>
/// One stage of reading numbers off the screen.
/// </summary>
public enum NumbersStage
{
    /// <summary>Written, the continue not yet pressed and its answer not yet come back.</summary>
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
