namespace Solriria.Core;

/// <summary>
/// The timer island's arithmetic, kept where the app's other timings are so it can
/// be tested without a clock.
/// </summary>
public static class TimerRules
{
    /// <summary>The preset lengths, in whole minutes.</summary>
    public static readonly int[] Presets = { 5, 10, 15, 25, 45, 60 };

    /// <summary>How a preset reads on a tile. Sixty minutes is an hour.</summary>
    public static string PresetLabel(int minutes) => minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes} min";

    /// <summary>What is left. Never negative: a count that has crossed zero reads as nothing.</summary>
    public static TimeSpan Left(DateTime end, DateTime now) => end > now ? end - now : TimeSpan.Zero;

    /// <summary>
    /// The part of the ring that is still full, from the span the timer was made on and
    /// the instant it reads. Zero for a span with no length, so nothing divides by zero.
    /// </summary>
    public static double Fill(DateTime start, DateTime end, DateTime now)
    {
        var span = (end - start).TotalSeconds;
        // For example, a timer from 10:00 to 10:25 read at 10:20 fills 300 / 1500 = 0.2. The clamp
        // keeps a reading before start at 1.
        return span <= 0 ? 0 : Math.Clamp(Left(end, now).TotalSeconds / span, 0, 1);
    }

    /// <summary>
    /// What the extend bar adds, on the span it means to. A timer still running adds
    /// onto its end; one that already read zero is taken as a fresh span from here,
    /// because its end is in the past and adding onto a past end would add nothing.
    /// </summary>
    public static (DateTime Start, DateTime End) Extended(DateTime start, DateTime end, DateTime now, int minutes = 5)
        => end > now ? (start, end.AddMinutes(minutes)) : (now, now.AddMinutes(minutes));

    /// <summary>H:MM:SS, or M:SS below an hour. Rounded up, so a timer with three seconds
    /// in it reads three and not two.</summary>
    public static string Format(TimeSpan t)
    {
        // Ceiling, so 2.1 s reads 0:03 and only a true zero reads 0:00. A negative span reads
        // 0:00.
        var s = (long)Math.Ceiling(Math.Max(0, t.TotalSeconds));
        var h = s / 3600;
        var m = s % 3600 / 60;
        // For example, 3661 s reads 1:01:01 and 61 s reads 1:01.
        return h > 0 ? $"{h}:{m:00}:{s % 60:00}" : $"{m}:{s % 60:00}";
    }
}
