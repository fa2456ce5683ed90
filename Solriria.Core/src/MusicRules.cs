namespace Solriria.Core;

/// <summary>
/// The music island's arithmetic, kept off the window so it can be tested: where the
/// track is, how its clock reads, what the source is called and the accent colour of
/// its art.
/// </summary>
public static class MusicRules
{
    /// <summary>A position the backend has written down is a time and the instant it was
    /// written. While playing, the time since then is added on; the result stays between
    /// zero and the track's length.</summary>
    public static TimeSpan Position(TimeSpan at, DateTimeOffset when, DateTimeOffset now,
                                    bool playing, TimeSpan length)
    {
        // the position only advances while the player reports it as playing,
        var ahead = playing && now > when ? at + (now - when) : at;
        // and never reads below zero.
        if (ahead < TimeSpan.Zero) ahead = TimeSpan.Zero;
        // A zero or negative length is taken as unknown, and the position is then not capped.
        return length > TimeSpan.Zero && ahead > length ? length : ahead;
    }

    /// <summary>m:ss, or h:mm:ss once there is an hour to show. The track clocks.</summary>
    public static string Clock(TimeSpan t)
    {
        // Floor, unlike the timer's ceiling, so 59.9 s reads 0:59 and a track clock never runs
        // ahead of the track.
        var s = (long)Math.Floor(Math.Max(0, t.TotalSeconds));
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    /// <summary>
    /// What the source is called, from its player identity. Known players first, in
    /// this order; otherwise a name taken from the identity itself.
    /// </summary>
    public static string AppName(string? aumid)
    {
        if (string.IsNullOrWhiteSpace(aumid)) return "";
        var full = aumid.Trim();
        var s = full.ToLowerInvariant();
        // The order matters. The first key found anywhere in the lowercased identity wins, so a
        // more specific key must come before one it contains.
        var knownApps = new (string Key, string Name)[]
        {
            ("spotify", "Spotify"),
            ("zunemusic", "Media Player"),
            ("applemusic", "Apple Music"),
            ("itunes", "iTunes"),
            ("chrome", "Chrome"),
            ("msedge", "Edge"),
            ("308046b0af4a39cb", "Firefox"),
            ("firefox", "Firefox"),
            ("brave", "Brave"),
            ("opera", "Opera"),
            ("vivaldi", "Vivaldi"),
            ("deezer", "Deezer"),
            ("tidal", "TIDAL"),
            ("vlc", "VLC"),
            ("anghami", "Anghami"),
            ("youtube", "YouTube Music"),
        };
        foreach (var (key, name) in knownApps)
            if (s.Contains(key)) return name;
        // The fallback takes the part before '!', then the part before the first '_' unless that
        // is at the start, then either drops ".exe" or keeps what follows the last dot.
        // "Foo.Bar_x!App" gives "Bar", and "thing.exe" gives "Thing".
        var i = full.IndexOf('!');
        var fromAumid = i >= 0 ? full[..i] : full;
        var underscore = fromAumid.IndexOf('_');
        if (underscore > 0) fromAumid = fromAumid[..underscore];
        var dot = fromAumid.LastIndexOf('.');
        if (fromAumid.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fromAumid = fromAumid[..^4];
        else if (dot >= 0 && dot < fromAumid.Length - 1)
            fromAumid = fromAumid[(dot + 1)..];
        // Only the first letter is raised. A name that trims to nothing returns an empty string.
        return fromAumid.Length == 0 ? "" : char.ToUpperInvariant(fromAumid[0]) + fromAumid[1..];
    }

    /// <summary>The accent colour of the art, weighted toward saturated, bright pixels so
    /// an average does not come out grey. Transparent pixels are skipped; when nothing
    /// counts it returns a neutral grey. A dark result is lifted to stay readable.</summary>
    public static (byte R, byte G, byte B) Accent(ReadOnlySpan<byte> bgra)
    {
        double wr = 0, wg = 0, wb = 0, weight = 0;
        // The span is read as 4-byte pixels. Trailing bytes short of a whole pixel are ignored.
        for (var p = 0; p + 3 < bgra.Length; p += 4)
        {
            // Pixels with alpha below 128 do not count.
            if (bgra[p + 3] < 128) continue;
            var r = bgra[p + 2] / 255.0; var g = bgra[p + 1] / 255.0; var b = bgra[p] / 255.0;
            var max = Math.Max(b, Math.Max(g, r));
            var min = Math.Min(b, Math.Min(g, r));
            var sat = max <= 0 ? 0 : (max - min) / max; // saturation, the spread of the channels
            // A fully bright pure red weighs 0.05 + 1 = 1.05 against 0.05 for any grey, so one
            // vivid pixel outweighs twenty-one grey ones.
            var w = 0.05 + sat * sat * max;             // every opaque pixel counts a little
            wr += r * w; wg += g * w; wb += b * w;
            weight += w;
        }
        // This is reached when the span is empty or every pixel is transparent.
        if (weight <= 0) return (140, 140, 150);
        double red = wr / weight, green = wg / weight, blue = wb / weight;
        // These are the standard relative-luminance weights for red, green and blue.
        var lum = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
        if (lum < 0.35)
        {
            // A dark colour is scaled up to luminance 0.35 and each channel gets 0.05 more, capped
            // at 1. At luminance 0.175 the factor is 2. Near-black uses the factor 0.35, so pure
            // black becomes about 13 per channel.
            var k = lum <= 0.001 ? 0.35 : 0.35 / lum; red = Math.Min(1, red * k + 0.05); green = Math.Min(1, green * k + 0.05); blue = Math.Min(1, blue * k + 0.05);
        }
        return ((byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255));
    }

}

/// <summary>A row of the day's history: when it happened, what kind it is, and its two lines.</summary>
public sealed record LastDayRow(DateTimeOffset At, LastDayKind Kind, string Title, string Line);
