namespace Solriria.Core;

/// <summary>
/// Hover timing and the do-not-disturb hide rule for the island.
///
/// Opening is deliberately quick (150ms); closing sticks around longer (300ms).
/// </summary>
public static class HoverRules
{
    /// <summary>Pointer must rest this long before an idle island expands.</summary>
    public const int OpenAfterMs = 150;
    /// <summary>
    /// Hover is leaving a shape only after it has really left for this long.
    /// </summary>
    public const int CloseAfterMs = 300;
    /// <summary>Peek duration.</summary>
    public const int PeekMs = 3000;
    /// <summary>Done stays visible this long (hover still stops it).</summary>
    public const int PeekDoneMs = 15000;
    /// <summary>Notification states 2 through 4 hide the island.</summary>
    public static bool HidesFor(int notificationState) => notificationState is >= 2 and <= 4;
}
