namespace Solriria.Core;

/// <summary>
/// Whether the calendar's address has actually been read rather than
/// only typed. The two look alike on screen.
/// </summary>
public enum FeedState
{
    /// <summary>Nothing written at all.</summary>
    NoAddress,
    /// <summary>Still reading it back.</summary>
    Reading,
    /// <summary>There is an address but it has not been checked yet.</summary>
    NotRead,
    /// <summary>It has been read back.</summary>
    Read,
    /// <summary>It did not read back. Do not trust it.</summary>
    Failed,
}
