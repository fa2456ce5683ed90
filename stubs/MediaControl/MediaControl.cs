// Stands in for Windows.Media.Control, the media sessions Windows keeps for the app that owns the
// speakers, which Wine lacks. Here "the app that plays" is a small JSON file a person writes (path in
// SOLRIRIA_MEDIA_FILE, by default media.json in %LOCALAPPDATA%\Solriria):
//   { "playing": true, "current": 0, "position": 12,
//     "tracks": [ { "title": "…", "artist": "…", "albumArtist": "…", "app": "Spotify.exe",
//                   "cover": "cover.png", "length": 215 } ] }
// current is the track's index, position and length are seconds, cover is a picture's path (relative
// to the file's folder). The file is read every second: a change raises the session's events, and
// no file (or no track) means no current session. Play/pause, next and previous write it back; a
// track that has played its length moves on to the next one, or stops after the last.
using System.Text.Json;
using System.Text.Json.Nodes;
using Solriria.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5 }

public sealed class CurrentSessionChangedEventArgs { }
public sealed class MediaPropertiesChangedEventArgs { }
public sealed class PlaybackInfoChangedEventArgs { }
public sealed class TimelinePropertiesChangedEventArgs { }

public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
{
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string AlbumArtist { get; init; } = "";
    public IRandomAccessStreamReference? Thumbnail { get; init; }
}

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
{
    public bool IsPreviousEnabled { get; init; }
    public bool IsNextEnabled { get; init; }
}

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
{
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; init; }
    public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; init; } = new();
}

/// <summary>Where the track is: Position as of LastUpdatedTime (it runs on from there while playing).</summary>
public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
{
    public TimeSpan StartTime { get; init; }
    public TimeSpan EndTime { get; init; }
    public TimeSpan Position { get; init; }
    public DateTimeOffset LastUpdatedTime { get; init; }
}

/// <summary>The sessions: one at most, the media file's, whose app is its current track's.</summary>
public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    private sealed record Track(string Title, string Artist, string AlbumArtist, string App, string? Cover, TimeSpan Length);
    private sealed record State(Track? Track, bool Playing, bool CanPrevious, bool CanNext, TimeSpan Position, DateTimeOffset Since);

    private static readonly Lazy<GlobalSystemMediaTransportControlsSessionManager> one = new(() => new());
    private readonly object gate = new();
    private readonly string path;
    private readonly Timer poll;
    private string? text;                 // the file as last read or written
    private JsonObject doc = new();
    private List<Track> tracks = new();
    private int index;
    private bool playing;
    private double? filePosition;         // the file's "position" as last read or written
    private TimeSpan position;            // as of since
    private DateTimeOffset since = DateTimeOffset.Now;
    private GlobalSystemMediaTransportControlsSession? current;

    private GlobalSystemMediaTransportControlsSessionManager()
    {
        var named = Environment.GetEnvironmentVariable("SOLRIRIA_MEDIA_FILE");
        path = !string.IsNullOrEmpty(named) ? Host.Local(named)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "media.json");
        Poll();
        poll = new Timer(_ => Poll(), null, 1000, 1000);
    }

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(one.Value);

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;

    public GlobalSystemMediaTransportControlsSession? GetCurrentSession() { lock (gate) return current; }

    private Track? Now => index < tracks.Count ? tracks[index] : null;

    private State Snapshot() => new(Now, playing, index > 0, index < tracks.Count - 1, position, since);

    // The file is reread when its text changed; a track that has played out moves on either way.
    private void Poll()
    {
        string? read;
        try { read = File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return; }                  // being written: next second
        Change(() =>
        {
            if (read != text)
            {
                text = read;
                if (read == null) { tracks = new(); return false; }
                try { Load(JsonNode.Parse(read) as JsonObject ?? throw new JsonException("not an object")); }
                catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) { }   // half-written: keep what was
                return false;
            }
            if (!playing || Now is not { } t || t.Length <= TimeSpan.Zero || At() < t.Length) return false;
            if (index < tracks.Count - 1) index++; else playing = false;
            position = TimeSpan.Zero; since = DateTimeOffset.Now;
            return true;
        });
    }

    private void Load(JsonObject json)
    {
        var before = Now;
        string? S(JsonNode? n, string key) => n?[key]?.GetValue<string>();
        var dir = Path.GetDirectoryName(path) ?? "";
        var list = (json["tracks"] as JsonArray ?? new()).Select(n => new Track(S(n, "title") ?? "", S(n, "artist") ?? "",
            S(n, "albumArtist") ?? "", S(n, "app") ?? "", S(n, "cover") is { Length: > 0 } c ? Path.Combine(dir, Host.Local(c)) : null,
            TimeSpan.FromSeconds(n?["length"]?.GetValue<double>() ?? 0))).ToList();
        var at = Math.Clamp(json["current"]?.GetValue<int>() ?? 0, 0, Math.Max(0, list.Count - 1));
        var plays = json["playing"]?.GetValue<bool>() ?? false;
        var filed = json["position"]?.GetValue<double>();
        (doc, tracks, index) = (json, list, at);
        // The clock runs on unless the file moved it: another track, a new position, or play/pause.
        if (Now != before || filed != filePosition || plays != playing)
        {
            position = TimeSpan.FromSeconds(filed ?? 0);
            since = DateTimeOffset.Now;
        }
        (playing, filePosition) = (plays, filed);
    }

    /// <summary>Where the current track is now.</summary>
    private TimeSpan At() => playing ? position + (DateTimeOffset.Now - since) : position;

    /// <summary>Runs a change under the lock, writes the file back when it says so, then raises the events for what changed.</summary>
    private bool Change(Func<bool> change, GlobalSystemMediaTransportControlsSession? asker = null)
    {
        State before, after;
        bool session = false, done;
        GlobalSystemMediaTransportControlsSession? now;
        lock (gate)
        {
            if (asker != null && asker != current) return false;
            before = Snapshot();
            if (done = change()) Write();
            after = Snapshot();
            if (after.Track?.App != current?.SourceAppUserModelId || (after.Track == null) != (current == null))
            {
                current = after.Track == null ? null : new GlobalSystemMediaTransportControlsSession(this, after.Track.App);
                session = true;
            }
            now = current;
        }
        if (session) Raise(() => CurrentSessionChanged?.Invoke(this, new()));
        if (now != null && !session)
        {
            if (after.Track != before.Track) Raise(() => now.OnProperties());
            if (after.Playing != before.Playing || after.CanPrevious != before.CanPrevious || after.CanNext != before.CanNext)
                Raise(() => now.OnPlayback());
            if (after.Track?.Length != before.Track?.Length || after.Position != before.Position || after.Since != before.Since)
                Raise(() => now.OnTimeline());
        }
        return done;
    }

    // Events are raised off the caller's thread, as Windows does.
    private static void Raise(Action raise) => ThreadPool.QueueUserWorkItem(_ => { try { raise(); } catch { } });

    private void Write()
    {
        doc["current"] = index;
        doc["playing"] = playing;
        doc["position"] = filePosition = Math.Round(position.TotalSeconds, 1);
        text = doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        try { File.WriteAllText(path, text); } catch (IOException) { }
    }

    internal bool TogglePlayPause(GlobalSystemMediaTransportControlsSession s) => Change(() =>
    {
        position = At(); since = DateTimeOffset.Now; playing = !playing;
        return true;
    }, s);

    internal bool Skip(GlobalSystemMediaTransportControlsSession s, int step) => Change(() =>
    {
        if (index + step < 0 || index + step >= tracks.Count) return false;
        index += step; position = TimeSpan.Zero; since = DateTimeOffset.Now;
        return true;
    }, s);

    internal GlobalSystemMediaTransportControlsSessionMediaProperties Properties()
    {
        lock (gate)
        {
            var t = Now;
            return new() { Title = t?.Title ?? "", Artist = t?.Artist ?? "", AlbumArtist = t?.AlbumArtist ?? "",
                Thumbnail = t?.Cover is { } c && File.Exists(c) ? new FileReference(c) : null };
        }
    }

    internal GlobalSystemMediaTransportControlsSessionPlaybackInfo Playback()
    {
        lock (gate)
        {
            var s = Snapshot();
            return new() { PlaybackStatus = s.Track == null ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
                    : playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                Controls = new() { IsPreviousEnabled = s.CanPrevious, IsNextEnabled = s.CanNext } };
        }
    }

    internal GlobalSystemMediaTransportControlsSessionTimelineProperties Timeline()
    {
        lock (gate) return new() { EndTime = Now?.Length ?? TimeSpan.Zero, Position = position, LastUpdatedTime = since };
    }
}

/// <summary>The media file's session, as the app named by its current track.</summary>
public sealed class GlobalSystemMediaTransportControlsSession
{
    private readonly GlobalSystemMediaTransportControlsSessionManager manager;

    internal GlobalSystemMediaTransportControlsSession(GlobalSystemMediaTransportControlsSessionManager manager, string app)
    { this.manager = manager; SourceAppUserModelId = app; }

    public string SourceAppUserModelId { get; }

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

    internal void OnProperties() => MediaPropertiesChanged?.Invoke(this, new());
    internal void OnPlayback() => PlaybackInfoChanged?.Invoke(this, new());
    internal void OnTimeline() => TimelinePropertiesChanged?.Invoke(this, new());

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => Task.FromResult(manager.Properties());
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => manager.Playback();
    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => manager.Timeline();

    public Task<bool> TryTogglePlayPauseAsync() => Task.FromResult(manager.TogglePlayPause(this));
    public Task<bool> TrySkipNextAsync() => Task.FromResult(manager.Skip(this, 1));
    public Task<bool> TrySkipPreviousAsync() => Task.FromResult(manager.Skip(this, -1));
}
