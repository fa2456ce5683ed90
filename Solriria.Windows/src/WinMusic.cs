/*
 * Follows the current Windows media session and reports what is playing to the Avalonia UI thread.
 * StartAsync gets the session manager, and Attach moves three event handlers from the old session
 * to the current one, then starts a refresh. Property and playback events start a full
 * RefreshAsync, while timeline events only post the position. Each refresh takes a generation
 * number, reads the session and, when needed, the cover art through ReadArt, and drops its result
 * if a newer refresh has begun. PlayPause, Next and Previous pass their command to whichever
 * session is attached.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Solriria.Core;
using Solriria.UI;

namespace Solriria.Windows;

/// <summary>
/// What is playing, read off whichever app Windows says owns the speakers. Every session event
/// starts a new read, and a read that was overtaken by a newer one doesn't get to win.
/// </summary>
internal sealed class WinMusic
{
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    private GlobalSystemMediaTransportControlsSession? session;
    /// <summary>
    /// Raised once per RefreshAsync; a read whose captured number no longer matches this value
    /// discards its result.
    /// </summary>
    private int generation;
    /// <summary>
    /// Song key built as title plus "\x1" plus artist, compared against each new read to decide
    /// whether the art and the new-song flag apply.
    /// </summary>
    private string lastSong = "";
    /// <summary>
    /// Encoded thumbnail bytes and the accent computed from them; null while nothing is cached or
    /// the last read found no art.
    /// </summary>
    private (byte[] Art, Color Accent)? lastArt;
    /// <summary>
    /// Stays false until the first track is built, so the first song seen after start is never
    /// reported as new.
    /// </summary>
    private bool firstSent;

    public event Action<TrackInfo?, bool>? Changed;        // track or null (stopped), is-a-new-song
    /// <summary>
    /// Arguments are the position, the length (end minus start) and the time the position was
    /// sampled, raised on the UI thread.
    /// </summary>
    public event Action<TimeSpan, TimeSpan, DateTimeOffset>? Timeline;

    public async Task StartAsync()
    {
        // If the request throws, the failure is logged and nothing is subscribed, so neither event
        // ever fires.
        try { manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
        catch (Exception e) { Log.Write("music: Windows gave no media sessions: " + e.Message); return; }
        manager.CurrentSessionChanged += (_, _) => Attach();
        Attach();
    }

    private void Attach()
    {
        var current = manager?.GetCurrentSession();
        // Handlers move only when the current session differs from the attached one, but a refresh
        // runs in both cases.
        if (current != session)
        {
            if (session != null)
            {
                session.MediaPropertiesChanged -= OnProps;
                session.PlaybackInfoChanged -= OnPlayback;
                session.TimelinePropertiesChanged -= OnTimeline;
            }
            session = current;
            if (current != null)
            {
                current.MediaPropertiesChanged += OnProps;
                current.PlaybackInfoChanged += OnPlayback;
                current.TimelinePropertiesChanged += OnTimeline;
            }
        }
        // Not awaited; RefreshAsync logs its own failures, and the generation check sorts out
        // overlapping runs.
        _ = RefreshAsync();
    }

    private void OnProps(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs a) => _ = RefreshAsync();
    private void OnPlayback(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs a) => _ = RefreshAsync();

    // A timeline change only moves the position — every other event means a full refresh.
    private void OnTimeline(GlobalSystemMediaTransportControlsSession s, TimelinePropertiesChangedEventArgs a)
    {
        try
        {
            var tl = s.GetTimelineProperties();
            Dispatcher.UIThread.Post(() => Timeline?.Invoke(tl.Position, tl.EndTime - tl.StartTime, tl.LastUpdatedTime));
        }
        catch { }
    }

    private async Task RefreshAsync()
    {
        // Interlocked because session events can arrive on different threads at once.
        var gen = Interlocked.Increment(ref generation);
        // Kept in a local so a concurrent Attach cannot swap the session partway through this
        // read.
        var current = session;
        if (current == null)
        {
            // A null track with isNew false tells listeners that nothing is playing.
            Dispatcher.UIThread.Post(() => Changed?.Invoke(null, false));
            return;
        }
        try
        {
            var props = await current.TryGetMediaPropertiesAsync();
            var info = current.GetPlaybackInfo();
            var tl = current.GetTimelineProperties();
            var title = props?.Title ?? "";
            // An empty Artist falls back to AlbumArtist, so a track with Artist "" and AlbumArtist
            // "X" shows "X".
            var artist = !string.IsNullOrEmpty(props?.Artist) ? props!.Artist : props?.AlbumArtist ?? "";
            // The separator keeps title "ab" with artist "c" apart from title "a" with artist
            // "bc".
            var song = title + "\x1" + artist;
            var samePicture = song == lastSong;
            // Cover art is reread only when the song key changes or no art is cached yet.
            // Play/pause and timeline events reuse the cached bytes. The art is read into a local so
            // an overtaken read never caches its picture, and the posted callback uses this read's
            // picture even if lastArt is replaced before it runs.
            var art = lastArt;
            if (!samePicture || art == null)
                art = await ReadArt(props?.Thumbnail);
            if (gen != generation) return;              // a newer event overtook this read
            lastSong = song;
            lastArt = art;
            var track = new TrackInfo
            {
                Title = title,
                Artist = artist,
                App = MusicRules.AppName(current.SourceAppUserModelId),
                Playing = info?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                CanPrevious = info?.Controls.IsPreviousEnabled ?? true,
                CanNext = info?.Controls.IsNextEnabled ?? true,
                At = tl.Position,
                Length = tl.EndTime - tl.StartTime,
                AtWhen = tl.LastUpdatedTime,
            };
            // For example, the first refresh gives false even while playing; after that, a changed
            // key, a playing status and a non-empty title give true.
            var isNew = !samePicture && firstSent && track.Playing && title.Length > 0;
            firstSent = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (art.HasValue)
                {
                    try
                    {
                        using var ms = new MemoryStream(art.Value.Art);
                        // Decoding happens on the UI thread, scaled to 192 pixels wide.
                        track.Art = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(ms, 192, BitmapInterpolationMode.HighQuality);
                    }
                    catch { track.Art = null; }
                    // The accent is kept even when decoding failed and Art was left null.
                    track.Accent = art.Value.Accent;
                }
                Changed?.Invoke(track, isNew);
            });
        }
        catch (Exception e) { Log.Write("music: " + e.Message); }
    }

    private static async Task<(byte[] Art, Color Accent)?> ReadArt(IRandomAccessStreamReference? thumbnail)
    {
        if (thumbnail == null) return null;
        try
        {
            using var stream = await thumbnail.OpenReadAsync();
            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // Scaled to 24 by 24 BGRA, so the accent is taken from 576 pixels, or 2304 bytes.
            var pixels = await decoder.GetPixelDataAsync(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                new global::Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = 24, ScaledHeight = 24 },
                global::Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                global::Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
            var bgra = pixels.DetachPixelData();
            var (r8, g8, b8) = MusicRules.Accent(bgra);
            // The stream is rewound, so the cached bytes are the full encoded thumbnail, not the
            // 24 by 24 pixels.
            stream.Seek(0);
            var bytes = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            return (bytes, Color.FromRgb(r8, g8, b8));
        }
        catch (Exception e) { Log.Write("music art: " + e.Message); return null; }
    }

    /// <summary>
    /// Each control does nothing when no session is attached and only logs a failure.
    /// </summary>
    public async Task PlayPause() { if (session != null) try { await session.TryTogglePlayPauseAsync(); } catch (Exception e) { Log.Write("play/pause: " + e.Message); } }
    public async Task Next() { if (session != null) try { await session.TrySkipNextAsync(); } catch (Exception e) { Log.Write("next: " + e.Message); } }
    public async Task Previous() { if (session != null) try { await session.TrySkipPreviousAsync(); } catch (Exception e) { Log.Write("previous: " + e.Message); } }

    /// <summary>
    /// Says which app owns the current media session, if any.
    /// </summary>
    public static async Task<string> Probe()
    {
        // Requests its own manager, and unlike StartAsync it lets failures propagate to the
        // caller.
        var m = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var s = m.GetCurrentSession();
        return s == null ? "no session playing" : "a session: " + MusicRules.AppName(s.SourceAppUserModelId);
    }
}
