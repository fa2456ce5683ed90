namespace Solriria.Core;

/// <summary>
/// The timing decisions of the pointer and screen monitors, as plain functions of values so
/// each can be checked on its own.
/// </summary>
public static class ReposRules
{
    /// <summary>Park after how long untouched.</summary>
    public const int ParkAfterMs = 1000;
    /// <summary>How often to check on a parked machine.</summary>
    public const int ProbeMs = 5000;
    /// <summary>Ten minutes, the longest a wake may be put off.</summary>
    public const int MaxSleepMs = 600000;
    /// <summary>How long nothing may have changed on screen before the drawing may stop.</summary>
    public const int DrawSettleMs = 1000;
    /// <summary>The Windows timer floor, in milliseconds.</summary>
    public const int WindowsTimerMinMs = 10;
    /// <summary>A pending wake due within this many milliseconds needs no re-armed timer.</summary>
    public const int TimerSlackMs = 32;

    /// <summary>Whether anything shown needs a refresh every second.</summary>
    public static bool EverySecond(bool islandOut, bool call, bool timerRunning, bool note, bool meetingTab) =>
        islandOut || call || timerRunning || note || meetingTab;

    /// <summary>
    /// The next instant to wake: the nearest meeting warning, start or end, or the calendar
    /// re-read, capped at <see cref="MaxSleepMs"/> and never sooner than a second from now.
    /// </summary>
    public static DateTimeOffset NextWake(IEnumerable<Meeting> meetings, DateTimeOffset now,
        DateTimeOffset? calendarRead)
    {
        // With nothing nearer, the wake is ten minutes out.
        var soon = now.AddMilliseconds(MaxSleepMs);
        // Only instants strictly after now and before the current pick count, so past meeting
        // times are ignored.
        void Take(DateTimeOffset t) { if (t > now && t < soon) soon = t; }

        foreach (var m in meetings)
        {
            if (m.AllDay) continue;            // all-day meetings are skipped
            Take(m.Start - Ahead);
            Take(m.Start - Before);
            Take(m.Start);
            Take(m.End);
        }

        // The re-read counts even when it is already past; the floor below turns that into one
        // second from now.
        if (calendarRead is { } read && read < soon) soon = read;

        // No sooner than a second from now.
        var settled = now.AddSeconds(1);
        // A meeting starting in 300 ms still gives now plus one second.
        return soon < settled ? settled : soon;
    }

    static readonly TimeSpan Ahead = TimeSpan.FromHours(12);
    static readonly TimeSpan Before = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether the monitor may park now: the island closed, welcomed, raw input alive, no button
    /// down, no window being moved or sized, and the pointer still for at least <see cref="ParkAfterMs"/>.
    /// </summary>
    public static bool MayPark(PointerSample s, long stillSince, bool islandClosed,
        bool welcomed, bool rawDead) =>
        islandClosed && welcomed && !rawDead && !s.Button && !s.MoveSize
        && s.Ms - stillSince >= ParkAfterMs;

    /// <summary>
    /// The timer's setting while parked: the probe interval while raw input has not been seen,
    /// null when the timer should not be running at all.
    /// </summary>
    public static int? ParkedSampleMs(bool rawSeen) => rawSeen ? null : ProbeMs;

    /// <summary>Whether the screen is worth watching: always when not parked, otherwise only with a tab shown or the island out.</summary>
    public static bool WatchScreen(bool parked, bool tabShown, bool islandOut) =>
        !parked || tabShown || islandOut;

    /// <summary>
    /// How long until the drawing may be declared still - or null while it may not, with the
    /// island out, a per-second refresh, another window in front, or the pointer resting where it calls the island.
    /// </summary>
    public static int? DrawingStopsIn(bool islandOut, bool everySecond, bool otherWindow,
        bool dwellArmed, long msSinceChange)
    {
        if (islandOut || everySecond || otherWindow || dwellArmed) return null;
        // A negative value counts as 0, so the full 1000 ms remains.
        var elapsed = Math.Max(0, msSinceChange);
        // 400 ms since the last change leaves 600; 1000 or more gives 0.
        return elapsed >= DrawSettleMs ? 0 : (int)(DrawSettleMs - elapsed);
    }

    /// <summary>
    /// Whether the drawing may stop given where the clock rings: always when the clock is on the
    /// UI thread, otherwise only when its commits reach the UI thread.
    /// </summary>
    public static bool DrawingMayStop(bool clockOffUiThread, bool commitsOnUiThread) =>
        !clockOffUiThread || commitsOnUiThread;

    /// <summary>
    /// How late a wake ran past its due time, at least a millisecond and at most just under
    /// <see cref="int.MaxValue"/>.
    /// </summary>
    public static long AvaloniaArmsMs(long dueMs, long nowMs) =>
        Math.Min(int.MaxValue - 10L, Math.Max(1L, nowMs - dueMs));

    /// <summary>
    /// Milliseconds to re-arm the dispatcher timer for a pending wake, or null when there is no
    /// pending wake or it is due within <see cref="TimerSlackMs"/>.
    /// </summary>
    public static int? TimerRearmMs(long? dueMs, long nowMs)
    {
        if (dueMs is not { } due) return null;
        // An overdue wake has a negative remainder and so also returns null.
        var remaining = due - nowMs;
        // Due 5000 with now 4900 gives 100; the cast is capped at int.MaxValue.
        return remaining <= TimerSlackMs ? null : (int)Math.Min(remaining, int.MaxValue);
    }
}
