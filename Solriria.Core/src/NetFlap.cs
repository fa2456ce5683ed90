namespace Solriria.Core;
using System;

/// <summary>
/// Turns the raw up/down probe into stable "network dropped/back"
/// moments for today's <see cref="LastDayRow"/>s.
///
/// The probe fires on every (re)connection, so one unsteady connection shows up as several ups
/// and downs in a row. Logging each would bury the day's important rows.
///
/// <para>So it does not decide on a single probe. Instead of acting on the raw edge, each
/// transition waits for a settle window — <see cref="Settle"/> — and only becomes a row if the
/// new state is still there when it closes. A flap that rights itself inside the window gives no
/// "Network down" and no "Network back"; only the lapse itself is noted.</para>
///
/// <para>It keeps the pending changes, not only the last state: what happened — the back — has to
/// be attributed to a window already in flight, and a "Network dropped" row needs to remember who won.
/// <c>Settled()</c> computes the row and hands it back to the caller to add; nothing here writes
/// the record.</para>
/// </summary>
public sealed class NetFlap
{
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How far past its deadline a window may be closed before it is taken for a sleep-wake. Past
    /// this, the pending transitions settle without a row, and a probe arriving this long after the
    /// deadline starts over.
    /// </summary>
    public static readonly TimeSpan Slept = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How far ahead of its deadline a window may be closed, so a tick landing just short of it
    /// still settles.
    /// </summary>
    static readonly TimeSpan Early = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// stable is the settled state and latest the last raw probe; they differ while a change is
    /// pending.
    /// </summary>
    private bool known, stable, latest;
    public DateTimeOffset? Due { get; private set; }
    private DateTimeOffset? downSince;

    // When each transition first landed, so a row names the moment it happened rather than the
    // moment it settled.
    private DateTimeOffset? dropAt, upAt;

    /// <summary>The settled verdict, or null before the first probe.</summary>
    public bool? Stable => known ? stable : null;

    public void Start(bool up, DateTimeOffset now)
    {
        known = true;
        stable = latest = up;
        downSince = Due = dropAt = upAt = null;
    }

    /// <summary>
    /// Records a probe and returns its settle deadline — the caller re-asks on this tick once
    /// <see cref="Due"/> has passed, so the window closes even when no further probe arrives.
    /// </summary>
    public DateTimeOffset Seen(bool up, DateTimeOffset now)
    {
        // && binds before ||, so the sleep test applies only once a probe has been seen; the new
        // probe then becomes the settled state without a row.
        if (!known || Due is { } deadline && now - deadline > Slept) Start(up, now);   // first probe, or the window was slept through: start over
        else
        {
            // Only the first drop in a window is kept; upAt below is overwritten, so the last
            // return wins.
            if (!up && latest && dropAt is null) dropAt = now;       // the drop settles on its own
            if (up && !latest) upAt = now;                           // "Network back" is decided on the return
            latest = up;
        }
        // Every probe pushes the deadline out, so a window closes only after Settle passes with no
        // further probe. Probes at 12:00:00 and 12:00:04 give a deadline of 12:00:14.
        return (Due = now + Settle).Value;
    }

    /// <summary>
    /// Closes the window once its deadline has passed (or once it has been <i>slept</i> through) and
    /// says, through the returned row, what should be told — naming when the change actually
    /// happened, not when we noticed (e.g. the instant the network came back, not the moment the
    /// socket reconnected). Returns null when nothing flapped or there is nothing to say.
    /// </summary>
    public LastDayRow Settled(DateTimeOffset now, TimeZoneInfo zone)
    {
        // With Early, a tick at 12:00:09.6 closes a window due at 12:00:10.
        if (!known || Due is not {} deadline || now + Early < deadline) return null;   // not decided yet
        Due = null;
        // Copy before clearing so the row below can still use the transition times.
        var (dropTime, upTime) = (dropAt, upAt);
        dropAt = upAt = null;
        if (now - deadline > Slept)   // a sleep-wake: give the pair none of the fake signals
        {
            // A change settled silently across a sleep leaves no trustworthy down start for a
            // later back row.
            if (stable != latest) downSince = null;
            stable = latest;
            return null;
        }
        // The last probe's time, since each probe sets Due to now + Settle. A probe at 12:00:05
        // gives deadline 12:00:15 and lastProbe 12:00:05. It stands in when no transition time was
        // recorded.
        var lastProbe = deadline - Settle;
        if (stable && !latest) { stable = false; downSince = dropTime ?? lastProbe; return LastDayRules.NetworkDown().At(dropTime ?? lastProbe); }
        if (!stable && latest) { stable = true; var since = downSince; downSince = null; return LastDayRules.NetworkBack(since, upTime ?? lastProbe, zone).At(upTime ?? lastProbe); }
        // Dropped and came back inside the window: the connection lapsed all the same.
        if (stable && latest && dropTime is {} lostAt) return LastDayRules.NetworkDropped((upTime ?? lastProbe) - lostAt).At(upTime ?? lastProbe);
        return null;
    }
}
