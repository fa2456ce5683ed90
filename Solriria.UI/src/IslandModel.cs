using Solriria.Core;

namespace Solriria.UI;

/// The cards. One open at a time.
public enum Card { Call, Shelf, Timer, Music, Today, All, Studio, Clips }

public enum ShelfTab { Shelf, Search, Clips }

public sealed class IslandModel
{
    public Card Card = Card.Music;
    public TrackInfo? Track;
    public CallInfo? Call;
    public List<string> Shelf = new();
    public string? MicApp;
    public DateTime? TimerStart, TimerEnd, TimerPausedAt;
    public bool TimerRang;
    public Card? Picked;
    public DateTime? PickedAt;
    public ShelfTab ShelfTab;
    public bool HangingUp;
    public (string Text, string To)? Note;
    public PeekKind Peek;
    public Meeting? Meeting;
    public List<ClipItem> Clips = new();
    public bool CalendarSet;
    public IIslandActions? Actions;
    public Func<DateTimeOffset> Clock = () => DateTimeOffset.Now;
    /// <summary>
    /// The licence counts as expired until a verdict is set.
    /// </summary>
    public LicenseRules.Verdict License = new(LicenseRules.State.Expired, 0, 0);
    public string? LicenseNote;
    public bool Renewing;
    public SolririaMode Mode;
    public Moment? AllMoment;
    public int? Battery;
    public bool BatteryCharging;
    /// <summary>
    /// Timer and pick times read Now, while meetings read Clock. Both can be replaced.
    /// </summary>
    public Func<DateTime> Now = () => DateTime.Now;

    public bool TimerRunning
        => TimerEnd is { } end && end > Now() && !TimerRang && TimerPausedAt is null;

    public bool TimerPaused => TimerPausedAt is not null && TimerEnd is not null && !TimerRang;

    public bool TimerOn => TimerRunning || TimerPaused;

    public TimeSpan TimerLeft
        => TimerEnd is { } end ? TimerRules.Left(end, TimerPausedAt ?? Now()) : TimeSpan.Zero;

    public double TimerFill
        => TimerStart is { } start && TimerEnd is { } end ? TimerRules.Fill(start, end, TimerPausedAt ?? Now()) : 0;
    public string? Watching;
    public (string What, string Who)? DoneSaid;
    public bool PrompterShown;
    public int TodoOpen;
    /// Fires after every change of state. The window redraws on it.
    public event Action? Changed;
    public void Touch() => Changed?.Invoke();
    /// The words the sentence holds, onstage first: a call or a running
    /// timer, then the four that are always there. The mode decides which stay.
    public IReadOnlyList<Card> Words
    {
        get
        {
            var words = new List<Card>(6);
            if (Call is not null) words.Add(Card.Call);
            // The timer word stays while its card is open, even after the timer has stopped.
            if (TimerOn || TimerRang || this.Card == Card.Timer) words.Add(Card.Timer);
            words.AddRange(new[] { Card.Music, Card.Today, Card.Shelf, Card.All });
            return ModeRules.Words(Mode, words);
        }
    }

    /// What is on the island right now to be delivered: a call, or a meeting
    /// that is close enough to turn the island into a call alert.
    public Card Live
        => ModeRules.Opens(Call is not null, Meeting is { Link: not null } m && MeetingRules.PeekNow(m, Clock()),
            TimerOn || TimerRang, Track is { } t && t.Title.Length + t.Artist.Length > 0) switch
        {
            ModeRules.LiveCard.Call => Card.Call,
            ModeRules.LiveCard.Meeting => Card.Today,
            ModeRules.LiveCard.Timer => Card.Timer,
            _ => Card.Music
        };

    /// The picked word by its name.
    public static string WordOf(Card c) => c.ToString();

    /// <summary>
    /// This has no lower bound, so it stays true after the meeting has started.
    /// </summary>
    public bool MeetingSoon => Meeting is { } m && m.Start - Clock() <= TimeSpan.FromMinutes(10);

    /// Where the sentence opens without being asked: a call, then a meeting
    /// soon, then a live timer, then the music, else the day.
    public Card Preferred
        => Call is not null
            ? Card.Call
            : MeetingSoon
            ? Card.Today
            : TimerOn || TimerRang
                ? Card.Timer
                : Track != null
                    ? Card.Music
                    : Card.Today;

    /// <summary>
    /// PickedAt lets Opening tell whether a later call or meeting should take over from this pick.
    /// </summary>
    public void Pick(Card c)
    {
        Card = c;
        Picked = c;
        PickedAt = Now();
        Touch();
    }

    /// What is open: a new call or a meeting asking about itself; else the
    /// word the person asked for; else where the day already is. With no
    /// words, whatever is live.
    public Card Opening
    {
        get
        {
            if (Words.Count == 0) return Live;
            // A call takes over unless the person picked a word after it began.
            if (Call is { } c && (PickedAt is not { } callPick || callPick < c.Since)) return Card.Call;
            // A meeting takes over unless the pick came less than two minutes before its start, or
            // after it.
            if (Meeting is { } m && MeetingRules.PeekNow(m, Clock()) && (PickedAt is not { } meetingPick || new DateTimeOffset(meetingPick) < m.Start - TimeSpan.FromMinutes(2))) return Card.Today;
            // A picked call or timer word only counts while that call or timer is still there;
            // otherwise the preferred card opens.
            return Picked is { } p && (p != Card.Call || Call != null) && (p != Card.Timer || TimerOn || TimerRang) ? p : Preferred;
        }
    }

    /// What the glance opens with: a call, a timer that rang, a meeting,
    /// the shelf, the music or the welcome card. Otherwise nothing.
    public Card? PeekCard
        => Peek switch
        {
            PeekKind.Call or PeekKind.Note => Call is null ? null : Card.Call,
            PeekKind.TimerRang => Card.Timer,
            PeekKind.Meeting => Card.Today,
            PeekKind.Shelf => Card.Shelf,
            PeekKind.Track => Card.Music,
            PeekKind.Welcome => WelcomeCard,
            _ => null
        };

    /// What is waiting, welcoming you back: whatever is playing, else the place you put things.
    public Card WelcomeCard => Track is { } t && t.Title.Length + t.Artist.Length > 0 ? Card.Music : Card.Shelf;

    /// Why the island is resting. A call is the real one; then the rest in order.
    public Rest Rest
        => Call is not null
            ? Rest.Call
            : TimerRang
                ? Rest.TimeUp
                : Meeting is { } m && MeetingRules.PeekNow(m, Clock())
                    ? Rest.Meeting
                    : MicApp is not null
                        ? Rest.Mic
                        : TimerOn
                            ? Rest.Timer
                            : Track is { Playing: true }
                                ? Rest.Music
                                : Rest.None;

    /// <summary>
    /// With zero minutes the end equals the start, so the timer is not running and the next tick
    /// rings it.
    /// </summary>
    public void StartTimer(int minutes)
    {
        TimerStart = Now();
        TimerEnd = TimerStart.Value.AddMinutes(minutes);
        TimerRang = false;
        TimerPausedAt = null;
        Card = Card.Timer;
        Touch();
    }

    public void ExtendTimer()
    {
        if (TimerStart is not { } start || TimerEnd is not { } end) return;
        // TimerRang is cleared so the extended timer can ring again. The pause state is kept.
        var (s, e) = TimerRules.Extended(start, end, TimerPausedAt ?? Now(), 5);
        TimerStart = s;
        TimerEnd = e;
        TimerRang = false;
        Touch();
    }

    public void StopTimer() { TimerStart = TimerEnd = null; TimerRang = false; TimerPausedAt = null; Touch(); }

    /// <summary>
    /// Toggles the pause. Resuming shifts start and end by the paused span, so the time left and
    /// the fill go on from where they stopped: paused at 10:00, resumed at 10:03, an end of 10:05
    /// becomes 10:08. Only a running timer can be paused, so one that has rung or run out stays as
    /// it is.
    /// </summary>
    public void PauseTimer()
    {
        if (TimerPausedAt is { } paused && TimerStart is { } start && TimerEnd is { } end)
        {
            var d = Now() - paused;
            TimerStart = start + d;
            TimerEnd = end + d;
            TimerPausedAt = null;
        }
        else if (TimerRunning) TimerPausedAt = Now();
        Touch();
    }

    /// True on the tick that the timer runs out. The host speaks then.
    public bool Tick()
    {
        // Rings once. TimerRang blocks the next ticks, and a paused timer never rings.
        if (TimerEnd is { } e && !TimerRang && TimerPausedAt is null && e <= Now()) { TimerRang = true; return true; }
        return false;
    }

    /// What is drawn: the open card if the words hold it, else the preferred
    /// one; with no words, whatever is live.
    public Card Shown
        => Words.Count > 0 ? (Words.Contains(Card) ? Card : Preferred) : Live;
}
