namespace Solriria.Core;

/// <summary>
/// What one look at the watched window came back with.
/// </summary>
public enum DoneSight
{
    /// <summary>
    /// Seen is value 0, so an unset DoneSight reads as Seen.
    /// </summary>
    Seen,
    Failed,
    NotShown,
    Skipped,
    Gone,
}
