using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Solriria.Core;
using Solriria.UI;
using Tasks = System.Threading.Tasks.Task;

namespace Solriria.Windows;

// The island itself: its windows, the card swap, the pointer, the tray.

internal sealed class IslandHost : IIslandActions
{
    const uint WM_CLIPBOARDUPDATE = 0x031D;
    const uint WM_POWERBROADCAST = 0x0218;
    const uint PBT_APMPOWERSTATUSCHANGE = 0x000A;
    const uint WM_INPUT = 0x00FF;
    const uint MB_ICONINFORMATION = 0x40;

    readonly IClassicDesktopStyleApplicationLifetime life;
    readonly IslandModel model = new();
    readonly WinMusic music = new();
    readonly WinMic mic = new();
    readonly FloatWindow lipWindow = new();
    readonly FloatWindow islandWindow = new();
    readonly LipView lip = new();
    readonly Prefs prefs = Prefs.Load();
    readonly WinCalendar calendar = new();
    readonly WinLicense licence = new();
    readonly DispatcherTimer licenceTick = new() { Interval = TimeSpan.FromMinutes(10) };
    readonly NotesStore notes = new(NotesStore.DefaultDir);
    readonly WinDone done = new(DoneRules.LookEveryMs);
    readonly WinNumbers numbers = new();
    readonly WinPrompter prompter;
    int doneBandMs = HoverRules.PeekMs;
    readonly EdgeDwell dwell = new();
    readonly uint pid = (uint)Environment.ProcessId;
    readonly long startedAt = Environment.TickCount64;

    readonly DispatcherTimer second = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer openIntent = new() { Interval = TimeSpan.FromMilliseconds(HoverRules.OpenAfterMs) };
    readonly DispatcherTimer closeLater = new() { Interval = TimeSpan.FromMilliseconds(HoverRules.CloseAfterMs) };
    readonly DispatcherTimer peekEnd = new() { Interval = TimeSpan.FromMilliseconds(HoverRules.PeekMs) };
    readonly DispatcherTimer busy = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly DispatcherTimer edge = new() { Interval = TimeSpan.FromMilliseconds(EdgeRules.FarSampleMs) };
    readonly DispatcherTimer wake = new();

    IslandView? view;
    enum Mode { Closed, Peek, Open }
    Mode mode = Mode.Closed;
    bool screenBusy;
    PxRect screen = new(0, 0, 1920, 1080);
    double scale = 1;
    CallApp? callApp;
    DateTime noteUntil;
    int muteTicks;
    SettingsWindow? settings;
    string? peekedMeeting;
    nint lipHandle;
    bool clipOn;
    bool lipClicks = true;
    PointerSample? lastSample;
    bool frontFull, wasFull, underRest, restShown;
    TopWindow? aside;
    long lookedAt;
    bool pointerWasIn;
    int stillX = int.MinValue;
    readonly RenderGate gate = new();
    readonly UiTimerFix timerFix = new(Dispatcher.UIThread);
    readonly DispatcherTimer drawRest = new();
    readonly System.Collections.Generic.HashSet<Window> others = new();
    bool parked, rawSeen, rawDead;
    int stillY;
    long stillSince, drewAt;
    bool dwellArmed;

    public IslandHost(IClassicDesktopStyleApplicationLifetime life)
    {
        this.life = life;
        prompter = new WinPrompter(() => Drew(), () => lipHandle);
    }

    public void Start()
    {
        timerFix.Install();
        model.Actions = this;
        model.Mode = prefs.Mode;
        model.Changed += Redraw;
        LastDay.Start(May(ModeRules.Extra.LastDay));

        // A window that appears or goes away while the island is
        // closed: does it leave the island in use?
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Other(w, true));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => Other(w, false));
        // A one-shot timer that re-checks whether drawing may stop.
        drawRest.Tick += (_, _) => { drawRest.Stop(); PaceDrawing(); };

        lipWindow.Content = lip;
        lip.PointerPressed += (_, _) => Open();
        Drag.Into(lip, AddFiles,
            entered: () => OpenOn(Card.Shelf, Opening.Asked),
            accepts: () => May(ModeRules.Extra.ShelfDrop));

        // Dragging over the open island keeps it open; after a drop it
        // closes again.
        islandWindow.PointerEntered += (_, _) =>
        {
            closeLater.Stop();
            if (mode == Mode.Open) pointerWasIn = true;
            if (mode == Mode.Peek) openIntent.Start();
        };
        islandWindow.PointerExited += (_, _) =>
        {
            openIntent.Stop();
            if (mode == Mode.Open && !Program.Pinned) closeLater.Start();
        };
        // Also hears events already handled by a child, so a drag over any part of the island
        // stops the pending close.
        islandWindow.AddHandler(DragDrop.DragOverEvent, (_, _) => closeLater.Stop(), RoutingStrategies.Bubble, true);
        islandWindow.AddHandler(DragDrop.DropEvent, (_, _) => { if (mode == Mode.Open && !Program.Pinned) closeLater.Start(); }, RoutingStrategies.Bubble, true);

        // From a peek the island opens on the peeked card; otherwise the card is chosen as for any
        // open.
        openIntent.Tick += (_, _) => { openIntent.Stop(); Open(mode == Mode.Peek ? model.PeekCard : null); };
        closeLater.Tick += (_, _) => { closeLater.Stop(); Close(); };
        // Only a peek is closed; an island opened in the meantime stays.
        peekEnd.Tick += (_, _) => { peekEnd.Stop(); if (mode == Mode.Peek) Close(); };
        second.Tick += (_, _) => Second();
        busy.Tick += (_, _) => Busy();
        edge.Tick += (_, _) => Sample();
        // A one-shot timer: Pace sets its interval to the next moment something is due.
        wake.Tick += (_, _) => { wake.Stop(); Second(); };

        lip.Set(model);
        PlaceLip();
        lipWindow.Show();
        restShown = true;
        PlaceLip(); // after it is on a screen, for the screen's own size
        Drew();

        // A screen change re-places the island.
        lipWindow.Screens.Changed += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(PlaceAgain);

        var p = lipWindow.TryGetPlatformHandle();
        lipHandle = p is not null ? p.Handle : IntPtr.Zero;
        Win32Properties.AddWndProcHookCallback(lipWindow, (nint h, uint msg, nint w, nint l, ref bool handled) =>
        {
            // The clipboard changed: the lip reads it later, once
            // Windows has finished opening it for other programs.
            if (msg == WM_CLIPBOARDUPDATE)
                Avalonia.Threading.Dispatcher.UIThread.Post(Copied);
            // The power status changed: read the battery again.
            else if (msg == WM_POWERBROADCAST && (uint)w.ToInt64() == PBT_APMPOWERSTATUSCHANGE)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Power(touch: true));
            // The mouse moved while the watch is parked: wake it.
            else if (msg == WM_INPUT && parked)
            {
                // Set on the window's own thread before posting, so a parked Sample can tell that
                // raw input works here.
                rawSeen = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(Unpark);
            }
            return IntPtr.Zero;
        });
        WatchClipboard(May(ModeRules.Extra.ClipboardWatch));
        prefs.ModeChanged += ApplyMode;
        Tools();
        Log.Write("mode: " + ModeRules.Write(model.Mode));
        // The lip lets clicks through to what lies beneath it; if
        // Windows will not take that, the lip keeps every click.
        lipClicks = !Native.SetClickThrough(lipHandle, true);
        if (lipClicks) Log.Write("click-through: Windows did not take it");
        Power(touch: false); // the charge at start
        // Shelf paths that no longer exist are dropped at start.
        model.Shelf = prefs.Shelf.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        licence.Changed += () =>
        {
            model.License = licence.Verdict;
            model.LicenseNote = licence.RenewNote;
            model.Renewing = licence.Renewing;
            model.Touch();
        };
        licence.Start();
        model.License = licence.Verdict;
        licenceTick.Tick += (_, _) => licence.Refresh();
        licenceTick.Start();
        calendar.Address = prefs.Calendar;
        model.CalendarSet = calendar.Address is not null;
        calendar.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Meetings);
        calendar.Tick(true);
        music.Changed += (track, newSong) =>
        {
            // True only when the track was not playing before and is playing now: a paused song
            // picked up again, or a first song.
            var wasPaused = model.Track is not { Playing: true } && track is { Playing: true };
            model.Track = track;
            model.Touch();
            // Only a playing track with a title goes into the day's record.
            if (track is { Playing: true } t && t.Title.Length > 0)
                LastDay.Add(LastDayRules.Song(t.Title, t.Artist, t.App));
            if (newSong || wasPaused) Band(wasPaused ? LiveChange.MusicStarted : LiveChange.TrackChanged, PeekKind.Track);
        };
        music.Timeline += (at, length, when) =>
        {
            // The position is updated in place without Touch, so timeline updates alone do not
            // redraw.
            if (model.Track is { } tr) { tr.At = at; tr.Length = length; tr.AtWhen = when; }
        };
        mic.Changed += users => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnMic(users));
        Tray();

        Look();                   // before the edge can open anything
        edge.Start();
        Pace();
        if (Program.Demo) Demo(); else music.StartAsync();
        mic.Start();
        if (Program.Pinned) Open();
        Log.Write("island up");
        Log.Write("drawing: " + RenderGate.Describe() +
                  (gate.Broken is { } why ? "; the clock cannot stop (" + why + "), it keeps drawing" : "; the clock stops at rest"));
        Log.Write("ui thread: " + timerFix.Describe());
        // How often Windows' timer came for Avalonia between 25 s and
        // 45 s after the start.
        var t0 = 0L; var r0 = 0L; var s0 = 0L;
        DispatcherTimer.RunOnce(() => { t0 = timerFix.Timers; r0 = timerFix.Rearmed; s0 = timerFix.Swallowed; }, TimeSpan.FromSeconds(25));
        DispatcherTimer.RunOnce(() => Log.Write(timerFix.Installed
            ? $"ui thread: from 25 s to 45 s after the start, Windows' timer came {timerFix.Timers - t0} times for Avalonia ({timerFix.Swallowed - s0} of them early; armed again for the time left {timerFix.Rearmed - r0} times; Avalonia alone: 64 to 100 a second)"
            : "ui thread: " + timerFix.Describe()), TimeSpan.FromSeconds(45));
    }

    // The pill and the island are placed with the same rules: on the
    // primary screen, or the first one; with none, nothing is placed.
    Avalonia.Platform.Screen? Primary() =>
        lipWindow.Screens.Primary ?? lipWindow.Screens.All.FirstOrDefault();

    void Place(Window w, double width, double height)
    {
        var s = Primary();
        // With no screen, the window keeps its last size and position.
        if (s is null) return;
        var b = IslandGeometry.Place(new PxRect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height),
                                     s.Scaling, width, height);
        w.Width = width; w.Height = height;
        w.Position = new PixelPoint(b.X, b.Y);
    }

    void PlaceLip()
    {
        Measure();
        Place(lipWindow, lip.Size.Width, lip.Size.Height);
    }

    // The screen the island sits on, measured.
    void Measure()
    {
        var s = Primary();
        if (s is null) return;
        screen = new PxRect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height);
        // A scaling of zero or less is read as 1.
        scale = s.Scaling > 0 ? s.Scaling : 1;
    }

    // A screen appeared or went away: the lip and the island are
    // placed again.
    void PlaceAgain()
    {
        Drew();
        PlaceLip();
        if (mode == Mode.Open) Place(islandWindow, IslandGeometry.OpenWindow.W, IslandGeometry.OpenWindow.H);
        if (mode == Mode.Peek) Place(islandWindow, IslandGeometry.PeekWindow.W, IslandGeometry.PeekWindow.H);
    }

    // The ways the island opens each have their own name; EdgeRules
    // decides whether each may open it now.
    public void Open(Card? on = null) => OpenOn(on, Opening.Asked);

    bool FullScreen => screenBusy || frontFull;

    bool May(Opening how) => EdgeRules.May(how, FullScreen, aside is not null,
                                           lastSample?.MoveSize == true, lastSample?.Button == true);

    void OpenOn(Card? card, Opening how = Opening.Asked)
    {
        Freshen();
        if (!May(how)) return;
        openIntent.Stop();
        closeLater.Stop();
        peekEnd.Stop(); // getting in before the watching has ended stays open
        if (card == Card.Shelf) model.ShelfTab = ShelfTab.Shelf;
        // An asked-for card always wins. With none, a closed or peeking island opens on
        // model.Opening, and an open one keeps its card.
        if (card is { } c) model.Card = c;
        else if (mode != Mode.Open) model.Card = model.Opening;
        // Already open: the view is rebuilt in place, without the drop-in animation.
        if (mode == Mode.Open && view is not null) { view.Rebuild(); return; }
        // Cleared so the close rule waits until the pointer has been on the open island once.
        pointerWasIn = false; // the pointer arrives from the lip, not off the island
        view = new IslandView(model);
        Show(view, IslandGeometry.OpenWindow);
        mode = Mode.Open;
        Pace();
    }

    void Band(LiveChange change, PeekKind kind)
    {
        if (LiveRules.Expands(change)) Peek(kind);
    }

    void Peek(PeekKind kind, Opening how = Opening.Band)
    {
        Freshen();
        if (!May(how)) return;
        model.Peek = kind;
        if (mode == Mode.Open) { model.Touch(); return; }      // the open card behind it changes instead
        Show(new PeekView(model), IslandGeometry.PeekWindow);
        mode = Mode.Peek;
        // Each peek kind keeps its own time: a timer 15 s, the welcome 10 s, done? doneBandMs (3
        // s, or 15 s once the watched window finished), and anything else 3 s. Stop then Start
        // restarts the countdown, so a new peek gets its full time.
        peekEnd.Interval = TimeSpan.FromMilliseconds(
            kind == PeekKind.TimerRang ? 15000 : kind == PeekKind.Welcome ? FirstRun.StaysMs :
            kind == PeekKind.Done ? doneBandMs : HoverRules.PeekMs);
        peekEnd.Stop();
        peekEnd.Start();
        Pace();
    }

    // The welcome goes through the same door as everything else; once
    // shown, it is remembered and not shown again on its own.
    public void Welcome() => Welcome(Opening.Asked);

    void Welcome(Opening how)
    {
        Peek(PeekKind.Welcome, how);
        // Peek can be refused, for example over a full-screen window. The welcome counts as shown
        // only if it is actually the peek on screen now.
        if (mode != Mode.Peek || model.Peek != PeekKind.Welcome || prefs.Welcomed) return;
        prefs.Welcomed = true;
        prefs.Save();
        Log.Write("welcome shown");
    }

    // The new content drops in from above with a small squash and fades
    // in over 333 ms. The window's size changes at once; only opacity
    // and transform animate.
    void Show(Control content, (double Width, double Height) size, bool animate = true)
    {
        Drew(); // the window, wherever it already stood, is on a screen now
        var middle = new Panel { Children = { content } };
        content.Margin = new Thickness(0);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Top;
        content.RenderTransformOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative);
        content.Opacity = animate ? 0 : 1;
        content.RenderTransform = TransformOperations.Parse(animate ? "scale(0.96, 0.6)" : "none");
        islandWindow.Content = middle;
        Place(islandWindow, size.Width, size.Height);
        if (!islandWindow.IsVisible) islandWindow.Show();
        // Placed again now that the window is on a screen, so the size and position follow that
        // screen's own scaling.
        Place(islandWindow, size.Width, size.Height);
        // The transitions are attached only after the start values are set, so moving to opacity 0
        // and the squash is not itself animated.
        content.Transitions = new Transitions
        {
            new DoubleTransition { Property = Avalonia.Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(Motion.EnterMs), Easing = Motion.Decelerate },
            new TransformOperationsTransition { Property = Avalonia.Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(Motion.EnterMs), Easing = Motion.Decelerate },
        };
        // Posted at background priority so the window first lays out and renders the start values;
        // the change to full opacity and no transform then runs as the 333 ms transition. Set here
        // directly, the content would simply appear.
        Dispatcher.UIThread.Post(() =>
        {
            content.Opacity = 1;
            content.RenderTransform = TransformOperations.Parse("none");
        }, DispatcherPriority.Background);
    }

    void Close()
    {
        if (Program.Pinned && mode == Mode.Open) return;
        Drew();
        mode = Mode.Closed;
        view = null;
        openIntent.Stop();
        closeLater.Stop();
        peekEnd.Stop();
        dwell.Disarm();
        if (islandWindow.Content is Panel p &&
            p.Children is { Count: > 0 } && p.Children[0] is { } c)
        {
            c.Transitions = new Transitions
            {
                new DoubleTransition { Property = Avalonia.Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(Motion.ExitMs), Easing = Motion.Accelerate },
                new TransformOperationsTransition { Property = Avalonia.Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(Motion.ExitMs), Easing = Motion.Accelerate },
            };
            c.Opacity = 0;
            c.RenderTransform = TransformOperations.Parse("scale(0.96, 0.6)");
        }
        // 177 ms is just past the 167 ms fade. The window hides only if nothing opened or peeked
        // in the meantime.
        DispatcherTimer.RunOnce(() => { if (mode == Mode.Closed) islandWindow.Hide(); },
                                TimeSpan.FromMilliseconds(177));
        Pace();
    }

    // The lip: the pill at the top of the screen. A change to or from
    // None looks at the screen again.
    void SetLip()
    {
        var before = lip.Kind;
        Drew();
        lip.Set(model);
        PlaceLip();
        // None changes the rest area, so what lies under it is looked at again.
        if (lip.Kind != before && (lip.Kind == Rest.None || before == Rest.None)) Look();
        Pace();
    }

    void Redraw()
    {
        SetLip();
        if (mode == Mode.Open) view?.Rebuild();
        else if (mode == Mode.Peek) Show(new PeekView(model), IslandGeometry.PeekWindow, animate: false);
        Pace();
    }

    void Second()
    {
        if (model.Tick())
        {
            LastDay.Add(LastDayRules.TimerRang(
                model.TimerEnd is { } e && model.TimerStart is { } s ? e - s : null));
            Native.MessageBeep(MB_ICONINFORMATION);
            Log.Write("timer rang");
            model.Touch();
            Band(LiveChange.TimerRang, PeekKind.TimerRang);
        }
        if (model.Note is not null && DateTime.Now > noteUntil) { model.Note = null; model.Touch(); }
        // muteTicks counts only while there is a call, so with the one-second tick the mute is
        // read every 2 s.
        if (model.Call is not null && ++muteTicks % 2 == 0)      // muted elsewhere: follow, every other tick
        {
            var m = WinMic.ReadMute();
            if (m != model.Call.Muted) { model.Call.Muted = m; model.Touch(); }
        }
        calendar.Tick(false);
        Meetings();
        if (lip.Kind != model.Rest) SetLip(); else lip.Tick();
        if (mode == Mode.Open) view?.Tick();
        Drew(); // a change it made this second measures this second, not the last
        Pace();
    }

    // Whether an extra may run in the current mode; the one that reads
    // the calendar also needs an address.
    bool May(ModeRules.Extra x) => ModeRules.MayRun(x, model.Mode,
        x != ModeRules.Extra.Calendar || calendar.Address is not null);

    // The mode changed: extras that are no longer allowed stop, and the
    // island draws again.
    void ApplyMode(SolririaMode m)
    {
        if (m == model.Mode) return;
        model.Mode = m;
        Log.Write("mode: " + ModeRules.Write(m));
        WatchClipboard(May(ModeRules.Extra.ClipboardWatch));
        LastDay.Run(May(ModeRules.Extra.LastDay));
        if (!May(ModeRules.Extra.DoneWatch)) done.Stop();
        if (!May(ModeRules.Extra.Prompter)) prompter.Hide(); // its box is gone with the extra
        // An open island goes back to its opening card, since the card shown may belong to an
        // extra that is now off.
        if (mode == Mode.Open) model.Card = model.Opening;
        model.Touch();
    }

    // The lip hears of copies through the clipboard's change messages;
    // the mode turns the listener on and off.
    void WatchClipboard(bool on)
    {
        if (on == clipOn) return;
        if (on)
        {
            // With no window handle there is nothing to listen with, and clipOn stays false.
            clipOn = lipHandle != IntPtr.Zero && WinClipboard.Listen(lipHandle);
            if (!clipOn) Log.Write("clipboard: Windows did not take the listener");
        }
        else
        {
            clipOn = false;
            if (!WinClipboard.Stop(lipHandle)) Log.Write("clipboard: Windows did not let the listener go");
        }
    }

    void Meetings()
    {
        var now = DateTimeOffset.Now;
        var next = MeetingRules.Next(calendar.Meetings, now);
        var set = calendar.Address is not null;
        if (next != model.Meeting || set != model.CalendarSet) { model.Meeting = next; model.CalendarSet = set; model.Touch(); }
        if (next is not null && MeetingRules.PeekNow(next, now))      // peeks once, and again after a change
        {
            // The key is the title plus the start in Unix seconds. A moved or renamed meeting
            // gives a new key and peeks again.
            var key = next.Title + next.Start.ToUnixTimeSeconds();
            if (key != peekedMeeting) { peekedMeeting = key; Band(LiveChange.MeetingSoon, PeekKind.Meeting); }
        }
        Pace();
    }

    // A copy in the clipboard: the new item is added to the clips, as
    // ClipRules says.
    void Copied()
    {
        if (!clipOn) return;                   // turned off; queued readings come to nothing
        try
        {
            var item = WinClipboard.Read(lipHandle);
            if (item is null) return;
            model.Clips = ClipRules.Adding(item, model.Clips);
            // Redrawn only when the clips list is on screen.
            if (mode == Mode.Open && model.Shown == Card.Shelf && model.ShelfTab == ShelfTab.Clips)
                model.Touch();
        }
        catch (Exception e) { Log.Write("clipboard: " + e.Message); }
    }

    public void CopyClip(ClipItem item)
    {
        // Put back on the clipboard.
        lipWindow.Clipboard?.SetTextAsync(item.Text);
    }

    public void Join(string link)
    {
        if (!link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        Log.Write("join: " + MeetingRules.Service(link));
        var next = model.Meeting;
        LastDay.Add(LastDayRules.MeetingJoined(
            next is not null && next.Link == link ? next.Title : null, MeetingRules.Service(link)));
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("join: " + e.Message); }
    }

    // What was dropped on the lip is kept on the shelf: files and
    // folders alike, by their paths.
    public void AddFiles(IEnumerable<string> paths)
    {
        var changed = false;
        var added = new List<string>();
        foreach (var p in paths)
        {
            var (shelf, was) = ShelfRules.Add(model.Shelf, p);
            model.Shelf = shelf;
            // Only paths that ShelfRules actually added count: a duplicate neither peeks nor goes
            // into the record.
            changed |= was;
            if (was) added.Add(p);
        }
        // The day's record says what was added.
        if (added.Count > 0) LastDay.Add(LastDayRules.Shelved(added));
        prefs.Shelf = model.Shelf;
        prefs.Save();
        // Open: the shelf is shown in place. Closed: a peek, but only if something was added.
        if (mode == Mode.Open)
        {
            model.Card = Card.Shelf;
            model.ShelfTab = ShelfTab.Shelf;
            model.Touch();
        }
        else if (changed) Band(LiveChange.FilesShelved, PeekKind.Shelf);
    }

    // Taken off the shelf, which knows nothing more about the file: it
    // was always only a remembered path, deleted nothing.
    public void RemoveFromShelf(string path)
    {
        // Matched ignoring case, so every spelling of the path goes.
        model.Shelf = model.Shelf.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
        prefs.Shelf = model.Shelf;
        prefs.Save();
        model.Touch();
    }

    // Opened where it is - no copying, no renaming. What has been
    // moved or deleted since it was put there is taken off the shelf.
    public void OpenFile(string path)
    {
        // A path that no longer exists is taken off the shelf instead of opened.
        if (!File.Exists(path) && !Directory.Exists(path)) { RemoveFromShelf(path); return; }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open: " + e.Message); }
    }

    public void Settings()
    {
        if (settings is null)
        {
            settings = new SettingsWindow(prefs, calendar, licence,
                () => Avalonia.Threading.Dispatcher.UIThread.Post(Meetings),
                () => Welcome());
            // Cleared on close, so the next call builds a fresh window. An open one is only
            // brought forward.
            settings.Closed += (_, _) => settings = null;
            settings.Show();
        }
        settings.Activate();
    }

    public void ReportProblem() => Report.Make();

    // The things the cards' buttons and the menu ask of the machine.
    public void OpenTool(Tool tool)
    {
        switch (tool)
        {
            case Tool.Calendar: Close(); CalendarWindow.Show(calendar, Join, Settings); break;
            case Tool.Notes: Close(); NotesWindow.Show(notes); break;
            case Tool.LastDay: Close(); LastDayWindow.Open(); break;
            case Tool.Wifi: Close(); WifiTool.Show(); break;
            case Tool.Prompter:
                // The same tool hides it again; with the extra off there
                // is nothing to open.
                if (prompter.IsShown) { prompter.Hide(); break; }
                if (!May(ModeRules.Extra.Prompter)) break;
                Close(); prompter.Show(); break;
            case Tool.Done: DoneTapped(); break;     // opens nothing: the answer shows as a peek
            case Tool.Numbers: Close(); numbers.Read(); break;
            case Tool.Battery:
                try { Process.Start(new ProcessStartInfo("ms-settings:batterysaver") { UseShellExecute = true }); }
                catch (Exception e) { Log.Write("battery page: " + e.Message); }
                break;
            default: Log.Write("tool not wired yet: " + tool); break;
        }
    }

    // The to-do list and the prompter report their changes to the
    // model; the watcher of the front window reports what it saw.
    void Tools()
    {
        notes.LoadTodos();
        notes.LoadNotes();
        model.TodoOpen = notes.OpenTodos;
        // The model is touched only when the count actually changes.
        notes.TodosChanged += () => { if (model.TodoOpen != notes.OpenTodos) { model.TodoOpen = notes.OpenTodos; model.Touch(); } };
        prompter.Changed += () => { if (model.PrompterShown != prompter.IsShown) { model.PrompterShown = prompter.IsShown; model.Touch(); } };
        done.ClickToSee = true;                              // tapping it from the island asks: bring it to the front
        done.Done += _ => DoneSays(true);
        done.Unchanged += _ => DoneSays(false);
        done.Failed += (_, __) => DoneSays(false);
        done.Stopped += () =>
        {
            if (model.Watching is not null) { model.Watching = null; model.Touch(); }  // it let go (the window went)
        };
    }

    // A second tap turns the watching off; otherwise the front window
    // is watched.
    void DoneTapped()
    {
        if (!May(ModeRules.Extra.DoneWatch)) return;      // with the extra off, nothing watches
        // A tap while watching stops it, and the peek says so.
        if (done.IsWatching) { done.Stop(); DoneSays(false); return; }
        Close();
        var front = WinDone.Front(pid);
        if (front is null)                                // nothing behind it to ask about
        {
            // With no front window, the peek tells that there is nothing to watch.
            model.DoneSaid = DoneRules.Words(DoneNews.NoWindow, "", DoneRules.DefaultQuietSeconds, true);
            Peek(PeekKind.Done);
            return;
        }
        done.Start(front.Value.window, front.Value.name, DoneRules.DefaultQuietSeconds);
        DoneSays(false);
    }

    void DoneSays(bool finished)
    {
        model.Watching = done.IsWatching ? done.Title : null;
        model.DoneSaid = done.Said;
        if (mode == Mode.Open) { model.Touch(); return; }
        // This has to be set before Peek, which reads it for the peek's length.
        doneBandMs = finished ? HoverRules.PeekDoneMs : HoverRules.PeekMs;          // what arrived stays up long enough to be read
        Peek(PeekKind.Done);
    }

    // The watched window is brought to the front.
    public void SeeDone()
    {
        Close();
        if (!done.BringForward()) Log.Write("done?: the window could not come to the front");
    }

    // The battery's charge and whether it is charging.
    void Power(bool touch)
    {
        // Unknown charge and not charging unless Windows answers.
        var (battery, charging) = (((int? v, bool c))(null, false));
        try
        {
            if (Native.Power() is { } s)
                (battery, charging) = BatteryRules.Read(s.Ac, s.Flag, s.Percent);
        }
        catch (Exception e) { Log.Write("battery: " + e.Message); }
        // No change, no redraw.
        if (battery == model.Battery && charging == model.BatteryCharging) return;
        model.Battery = battery; model.BatteryCharging = charging;
        if (touch) model.Touch();
    }

    // The licence controls: the key is entered in the settings.
    public void EnterKey() => Settings();

    public void Buy() => WinLicense.Buy();

    public void ManageSubscription() => WinLicense.Manage();

    public void RenewNow() => licence.Renew(true);

    void Busy()
    {
        ScreenLook();
        if (lastSample is { } s) Apply(s);
    }

    void ScreenLook()
    {
        screenBusy = HoverRules.HidesFor(Native.NotificationState());
        Look();                 // notification state, plus what sits at the top of the screen
    }

    // Before opening: the battery, and, while the busy timer is not
    // keeping them current, the screen's state and the front window.
    void Freshen()
    {
        Power(touch: false);
        // While the busy timer runs, it already refreshes these every 2 s.
        if (busy.IsEnabled) return;
        ScreenLook();
        try { frontFull = EdgeRules.FullScreen(Native.Front(pid), screen); }
        catch (Exception e) { Log.Write("look: " + e.Message); }
    }

    void Pace()
    {
        // Anything changing by the second keeps the one-second tick. Otherwise the tick stops and
        // a single wake is set for the next meeting or calendar read.
        if (ReposRules.EverySecond(mode != Mode.Closed, model.Call is not null,
                                   model.TimerRunning, model.Note is not null,
                                   lip.Kind == Rest.Timer)) { wake.Stop(); if (!second.IsEnabled) second.Start(); }
        else
        {
            second.Stop();
            var now = DateTimeOffset.Now;
            var next = ReposRules.NextWake(calendar.Meetings, now, calendar.NextRead);
            wake.Stop();
            wake.Interval = next - now;
            wake.Start();
        }
        // The busy timer follows ReposRules: not while parked, and only when the lip shows or the
        // island is out.
        bool attentive = ReposRules.WatchScreen(parked, lip.Kind != Rest.None, mode != Mode.Closed);
        if (attentive != busy.IsEnabled) { if (attentive) busy.Start(); else busy.Stop(); }
        PaceDrawing();
    }

    // The drawing clock runs while something on the screen changes or
    // is in use; at rest it is paused.

    void Drew()
    {
        drewAt = Environment.TickCount64;   // a change settles and draws now: the stamp says so
        PaceDrawing();
    }

    void PaceDrawing()
    {
        drawRest.Stop();
        // The answer is null when the drawing clock cannot be paused, 0 when at rest, and
        // otherwise the milliseconds until things settle.
        var stop = ReposRules.DrawingStopsIn(
            mode != Mode.Closed, second.IsEnabled, others.Any(InUse), dwellArmed,
            Environment.TickCount64 - drewAt);
        if (stop is null) { gate.Draw(); return; }               // cannot be switched off: draws as it always did
        if (stop == 0) { gate.Pause(); return; }                 // at rest: nothing drawn
        gate.Draw();                                             // something is changing: draw until it settles
        // When this fires, PaceDrawing runs again with the time since the last draw, so it either
        // stops or waits for the rest.
        drawRest.Interval = TimeSpan.FromMilliseconds((double)stop);
        drawRest.Start();
    }

    static bool InUse(Window w) => w.IsActive || w.IsPointerOver;

    // A window other than the island's: while it is in use, the
    // drawing goes on.
    void Other(Window w, bool open)
    {
        if (w == lipWindow || w == islandWindow || prompter.Owns(w)) return;  // the prompter's own windows do not count
        if (open)
        {
            // Add is false for a window already known, so its handlers are attached once.
            if (others.Add(w))
            {
                w.Activated += (_, _) => Drew();
                w.Deactivated += (_, _) => Drew();
                w.PointerEntered += (_, _) => Drew();
                w.PointerExited += (_, _) => Drew();
            }
            if (login is not null) login.IsChecked = SafeIsOn();  // the start-with-Windows switch, read again
        }
        else others.Remove(w);
        Drew();
    }

    // With the pointer still, the mouse's raw input wakes the watch
    // instead of the pointer being sampled.

    void Park()
    {
        if (parked) return;
        // rawDead is passed to ReposRules.MayPark on every sample. Once raw input has failed, it
        // is never set back.
        if (!Native.WatchMouse(lipHandle)) { rawDead = true; Log.Write("raw input: Windows did not take it; the pointer is looked at as before"); return; }
        parked = true;
        // ReposRules decides from whether raw input has reported a move yet. With no interval,
        // sampling stops and only WM_INPUT can wake the watch.
        if (ReposRules.ParkedSampleMs(rawSeen) is { } every) edge.Interval = TimeSpan.FromMilliseconds((double)every);
        else edge.Stop();
        Pace();
    }

    void Unpark()
    {
        if (!parked) return;
        parked = false;
        Native.StopWatchingMouse();
        stillSince = Environment.TickCount64;     // the way back to parking starts now
        Pace();
        ScreenLook();
        Sample();
        if (!edge.IsEnabled) edge.Start();
    }

    // Reads the pointer, and what the island does about where it is.

    void Sample()
    {
        try
        {
            if (Native.Cursor() is not { } pos) return;
            var (x, y) = pos;

            if (parked)
            {
                // A move that raw input did not report means raw input
                // does not work here: the pointer is sampled again.
                if ((x != stillX || y != stillY) && !rawSeen)
                {
                    rawDead = true;
                    Log.Write("raw input: the pointer moved and Windows said nothing; it is looked at as before");
                    Unpark();
                }
                return;
            }

            var t = Environment.TickCount64;
            var s = new PointerSample(x, y, t, Native.ButtonHeld(), Native.MovingOrSizing());

            // The pointer stands still from the last move or press.
            if (x != stillX || y != stillY || s.Button || s.MoveSize) { stillX = x; stillY = y; stillSince = t; }
            lastSample = s;

            var ms = EdgeRules.SampleMs(y, screen, scale);
            // Compared in whole milliseconds, so the interval is set only when the band changes.
            if ((int)edge.Interval.TotalMilliseconds != ms)
                edge.Interval = TimeSpan.FromMilliseconds(ms);

            frontFull = EdgeRules.FullScreen(Native.Front(pid), screen);
            if (ms == EdgeRules.NearSampleMs && t - lookedAt >= EdgeRules.NearLookMs) Look();  // near the top, the screen is looked at four times a second
            Apply(s);
            if (ReposRules.MayPark(s, stillSince, mode == Mode.Closed, prefs.Welcomed, rawDead)) Park();
        }
        catch (Exception e) { Log.Write("edge: " + e.Message); }
    }

    void Apply(PointerSample s)
    {
        var full = FullScreen;
        // Logged and acted on only when full-screen starts or ends, not on every sample.
        if (full != wasFull)
        {
            wasFull = full;
            Log.Write(full ? "full-screen: the island hides" : "full-screen over: the island is back");
            if (full && mode != Mode.Closed)
            {
                // Hidden directly rather than through Close(), which does nothing while pinned and
                // open, and would fade the island instead of removing it at once.
                mode = Mode.Closed; view = null;
                openIntent.Stop(); closeLater.Stop(); peekEnd.Stop();
                islandWindow.Hide(); Drew(); Pace();
            }
            else if (!full && Program.Pinned) Open();
        }
        var show = lip.Kind != Rest.None;
        var zone = EdgeRules.RestRect(screen, scale, show);
        var catchesFiles = May(ModeRules.Extra.ShelfDrop);
        var plan = EdgeRules.Plan(full, aside is not null, s.MoveSize, underRest, s.Button, zone.Contains(s.X, s.Y), catchesFiles);
        ShowRest(plan);

        if (s.MoveSize && mode != Mode.Closed) Close();              // a move or a resize wins
        else if (aside is not null && mode == Mode.Peek) Close();     // a bar at the top centre takes the place
        else if (mode == Mode.Open && !Program.Pinned)
        {
            // While the pointer is on the open island it stays; once it
            // has gone, the island closes.
            var openZone = EdgeRules.Zone(screen, scale, IslandGeometry.OpenWindow.W, IslandGeometry.OpenWindow.H);
            if (openZone.Contains(s.X, s.Y)) { pointerWasIn = true; closeLater.Stop(); }
            else if (EdgeRules.Gone(openZone, s, pointerWasIn) && !closeLater.IsEnabled)
                closeLater.Start();
        }
        // Hovering at the top opens the closed island.
        var dwellZone = EdgeRules.DwellZone(screen, scale, show, plan.TakesClicks);
        if (dwell.Feed(s, dwellZone, scale) && mode == Mode.Closed)
            OpenOn(null, Opening.Dwell);
        // While the closed island's dwell is armed under the pointer, drawing keeps going.
        var dwellNow = mode == Mode.Closed && dwell.Armed && dwellZone.Contains(s.X, s.Y);
        // Drawing is paced again only when the armed-dwell state flips, not on every sample.
        if (dwellNow != dwellArmed) { dwellArmed = dwellNow; PaceDrawing(); }
        // First run: the welcome, when nothing else has the island.
        if (FirstRun.Due(prefs.Welcomed, s.Ms - startedAt, mode != Mode.Closed || !May(Opening.Welcome)))
            Welcome(Opening.Welcome);
    }

    // The lip's own window: shown, hidden, and whether it takes clicks
    // or lets them through.
    void ShowRest(RestPlan p)
    {
        if (p.Show != restShown)
        {
            restShown = p.Show;
            // The lip window was hidden, so its click-through style is applied again: lipClicks is
            // set to the opposite of the plan, which makes the check below call SetClickThrough.
            if (p.Show) { Drew(); lipWindow.Show(); PlaceLip(); Native.MakeFloating(lipHandle); lipClicks = !p.TakesClicks; }
            else lipWindow.Hide();
        }
        if (p.Show && p.TakesClicks != lipClicks)
        {
            lipClicks = p.TakesClicks;
            if (!Native.SetClickThrough(lipHandle, !p.TakesClicks))
                Log.Write("click-through: Windows did not take it");
        }
    }

    void Look()
    {
        lookedAt = Environment.TickCount64;
        try
        {
            // Looks for windows in a 520 by 164 area at the top centre, scaled.
            var wins = Native.Near(EdgeRules.Zone(screen, scale, IslandGeometry.OpenW, IslandGeometry.OpenH), pid);
            underRest = EdgeRules.Under(wins, EdgeRules.RestRect(screen, scale, lip.Kind != Rest.None));
            var bar = EdgeRules.Bar(wins, screen, scale);
            // Logged only when a bar appears or goes.
            if ((bar is null) != (aside is null))
                Log.Write(bar is { } w ? $"steps aside: a bar at the top centre (class \"{w.Class}\", title \"{Cut(w.Title)}\")" : "the bar at the top centre is gone");
            aside = bar;
        }
        catch (Exception e) { Log.Write("look: " + e.Message); }
    }

    static string Cut(string s) => s.Length > 40 ? s[..40] + "…" : s;

    void OnMic(List<MicUser> users)
    {
        var use = CallRules.Pick(users);
        // The microphone user that CallRules does not recognise as a call app, if there is one.
        model.MicApp = users.Where(x => CallRules.Identify(x) is null).Select(CallRules.Name).FirstOrDefault();
        if (use is { } u)
        {
            // A call counts as new when the app on the microphone changes by name. The earlier
            // call is recorded as ended first.
            var newCall = model.Call is null || model.Call.App != u.App.Name;
            callApp = u.App;
            if (newCall)
            {
                if (model.Call is { } was) LastDay.Add(LastDayRules.CallEnded(was.App, DateTime.Now - was.Since));
                LastDay.Add(LastDayRules.CallStarted(u.App.Name));
                model.Call = new CallInfo { App = u.App.Name, Since = DateTime.Now, Muted = WinMic.ReadMute() };
                model.Note = null;
                Log.Write("call: " + u.App.Name + " on the microphone");
                model.Touch();
                Band(LiveChange.CallStarted, PeekKind.Call);
                // Returns here because the model was already touched above.
                return;
            }
        }
        else if (model.Call is not null)
        {
            Log.Write("call: " + model.Call.App + " left the microphone");
            LastDay.Add(LastDayRules.CallEnded(model.Call.App, DateTime.Now - model.Call.Since));
            model.Call = null;
            callApp = null;
            model.HangingUp = false;
            model.Note = null;        // the call's note goes with it
        }
        model.Touch();
    }

    public void ToggleMute()
    {
        if (model.Call is null) return;
        var cur = WinMic.ReadMute();
        if (cur is null) return;
        // What Windows now says stands.
        model.Call.Muted = WinMic.SetMute(!cur.Value) ?? cur;
        model.Touch();
    }

    public void HangUp()
    {
        // A second hang-up while one is running does nothing.
        if (callApp is not { } app || model.HangingUp) return;
        model.HangingUp = true;
        model.Note = null;
        model.Touch();
        // WinHangUp runs off the UI thread. A faulted or cancelled task counts as NotFound, and the
        // outcome comes back on the UI thread because the model is changed there.
        Tasks.Run(() => WinHangUp.Run(app)).ContinueWith(t =>
        {
            var outcome = t.IsCompletedSuccessfully ? t.Result : HangUpOutcome.NotFound;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => HungUp(app, outcome));
        });
    }

    void HungUp(CallApp app, HangUpOutcome outcome)
    {
        model.HangingUp = false;
        Log.Write($"end: {app.Name} → {outcome}");
        LastDay.Add(LastDayRules.End(outcome, app.Name));
        if (outcome == HangUpOutcome.NoMeeting) { model.Touch(); return; }
        // The app is brought forward only when the call did not end, so the user can finish it
        // there.
        var seen = outcome != HangUpOutcome.Pressed && WinHangUp.BringToFront(app);
        model.Note = CallRules.Pill(outcome, app.Name, seen);
        // Second clears the note after 12 s. A note keeps the one-second tick running.
        noteUntil = DateTime.Now.AddSeconds(12);
        if (mode != Mode.Open) Band(LiveChange.CallNote, PeekKind.Note);
        model.Touch();
    }

    // ---- the music controls ----

    public void PlayPause()
    {
        if (Program.Demo && model.Track is { } d)
        {
            d.Playing = !d.Playing; model.Touch(); return;
        }
        music.PlayPause();
    }

    public void Next() => music.Next();
    public void Previous() => music.Previous();

    void Demo()
    {
        model.Track = new TrackInfo
        {
            Title = "Ya Habibi Taala", Artist = "Asmahan", App = "Spotify", Playing = true,
            Accent = Avalonia.Media.Color.FromRgb(214, 92, 70),
            At = TimeSpan.FromSeconds(83), Length = TimeSpan.FromSeconds(214), AtWhen = DateTimeOffset.Now,
        };
        model.Touch();
    }

    // ---- the tray icon ----

    void Tray()
    {
        WindowIcon icon;
        try { icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png"))); }
        catch (Exception e) { Log.Write("tray icon: " + e.Message); return; }

        var menu = new NativeMenu();
        var open = new NativeMenuItem("Open the island");
        open.Click += (_, _) => Open();
        menu.Add(open);

        var timer = new NativeMenuItem("Timer") { Menu = new NativeMenu() };
        foreach (var s in TimerRules.Presets)
        {
            var secs = s;
            var item = new NativeMenuItem(TimerRules.PresetLabel(s));
            item.Click += (_, _) => { model.StartTimer(secs); Open(Card.Timer); };
            timer.Menu.Add(item);
        }
        menu.Add(timer);

        var set = new NativeMenuItem("Settings…");
        set.Click += (_, _) => Settings();
        menu.Add(set);

        menu.Add(new NativeMenuItemSeparator());
        var start = new NativeMenuItem("Start with Windows")
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = SafeIsOn(),
        };
        start.Click += (_, _) =>
        {
            try { Startup.Set(!Startup.IsOn); }
            catch (Exception e) { Log.Write("start with Windows: " + e.Message); }
            // The checkbox shows what is read back, not what was asked, even if the change threw.
            start.IsChecked = SafeIsOn();     // what Windows now says, shown
        };
        menu.Add(start);
        // Kept so the checkbox can be read again whenever another window opens.
        login = start;

        var logs = new NativeMenuItem("Open the logs folder");
        logs.Click += (_, _) =>
        {
            Directory.CreateDirectory(Log.Dir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Log.Dir + "\"") { UseShellExecute = true });
        };
        menu.Add(logs);

        menu.Add(new NativeMenuItemSeparator());
        var quit = new NativeMenuItem("Quit Solriria");
        // The notes are saved before shutdown, since the app ends right after.
        quit.Click += (_, _) => { notes.SaveNow(); life.Shutdown(); };
        menu.Add(quit);

        var tray = new TrayIcon
        {
            Icon = icon,
            ToolTipText = "Solriria",
            Menu = menu,
            IsVisible = true,
        };
        tray.Clicked += (_, _) => Open();
        // Avalonia only shows a TrayIcon that is set on the application.
        TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { tray });
    }

    NativeMenuItem? login;

    /// <summary>
    /// Any failure to read the setting shows as off.
    /// </summary>
    static bool SafeIsOn() { try { return Startup.IsOn; } catch { return false; } }
}
