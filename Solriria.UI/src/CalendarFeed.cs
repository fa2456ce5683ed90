using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// One snapshot of the calendar as the shell knows it: its state, the status
/// text, and the meetings that were read.
/// </summary>
public sealed record CalendarFeed(
    FeedState State, string Status, IReadOnlyList<Meeting> Meetings);
