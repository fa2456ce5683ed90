namespace Solriria.Core;

/// <summary>
/// How much Solriria is allowed to do for the person.
/// </summary>
public enum SolririaMode
{
    /// <summary>
    /// Full is the first member, value 0, so an unset SolririaMode reads as Full.
    /// </summary>
    Full,
    Simple,
}
