namespace Solriria.Core;

/* Done? -- has this window finished, so the person can have a look?
   One click and that is all.

   Watch it every couple of seconds:
     - if it moved, AND it has stopped changing for a while
     - if it never moved at all, don't pretend it did
     - if there is no window there any more
     - if Windows shows it blank to the eye, say I can't see it
     - and never watch forever: give up after 2 hours

   Which window to watch is the front window that is really
   somebody's -- never our own windows, the desktop or the taskbar.

   Pure here. No window, no GDI, no thread. */

public static class DoneRules
{
    public static readonly TimeSpan MaxWatch = TimeSpan.FromHours(2);

    public const int Cols = 64, Rows = 40;     // 2560 cells to look at
    public const int CellChange = 10;          // a cell has changed if it moves this much
    public const int MovedCells = 3;           // the window moved if this many have
    public const int LookEveryMs = 2000;       // every couple of seconds, not ten times a second
    public const double DefaultQuietSeconds = 15;   // given this long showing nothing to do, we tell
    public const double MinQuietSeconds = 5;
    public const double MaxQuietSeconds = 120;

    public const int BlankSpread = 4;          // a window this still, of nothing, does not count
    public const int BlindLooks = 3;           // given up after this many in a row
    public const int MinWidth = 120, MinHeight = 80;   // a dropdown does not count
    public const int MaxName = 60;

    /* What the person said waiting means in seconds. Anything else
       falls back to fifteen. */
    public static double Quiet(double? seconds) =>
        seconds is > 0 && double.IsFinite(seconds.Value)
            ? Math.Clamp(seconds.Value, MinQuietSeconds, MaxQuietSeconds)
            : DefaultQuietSeconds;

    /* A fixed number of cells whatever the window, each the average
       gray of a few of its pixels -- the same space from a window of
       any size.

       Reads one picked row at a time through readRow.

       Comes back null when the part asked for lies outside the picture
       or the stride is too short for its width. */
    public static byte[] Gray(int width, int height, int stride,
        int x, int y, int w, int h, Action<int, byte[]> readRow)
    {
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        int x1 = Math.Min(width, x + w), y1 = Math.Min(height, y + h);
        if (x1 <= x0 || y1 <= y0 || stride < width * 4) return null;
        int w0 = x1 - x0, h0 = y1 - y0;

        /* Summed and counted rather than pre-divided: rows and columns
           are not always the same width, and dividing first would
           weight them unevenly. */
        var sum = new long[Cols * Rows];
        var count = new int[Cols * Rows];

        var line = new byte[stride];
        for (int r = 0; r < Rows; r++)
        {
            int py0 = y0 + r * h0 / Rows;
            // At least one row per band. When the part is under 40 rows high, neighbouring cells
            // read the same row.
            int py1 = Math.Max(py0 + 1, y0 + (r + 1) * h0 / Rows);
            if (py0 >= y1) py0 = y1 - 1;
            py1 = Math.Min(py1, y1);
            // No more than 16 rows are read per band. An 800-row part gives 20-row bands, read
            // every 2nd row, so 10 rows each.
            int every = Math.Max(1, (py1 - py0 + 15) / 16);

            for (int py = py0; py < py1; py += every)
            {
                readRow(py, line);
                for (int c = 0; c < Cols; c++)
                {
                    int px0 = x0 + c * w0 / Cols;
                    int px1 = Math.Max(px0 + 1, x0 + (c + 1) * w0 / Cols);
                    if (px0 >= x1) px0 = x1 - 1;
                    px1 = Math.Min(px1, x1);
                    int everyPx = Math.Max(1, (px1 - px0 + 15) / 16);

                    long s = 0;
                    int n = 0;
                    for (int px = px0; px < px1; px += everyPx)
                    {
                        int i = px * 4;
                        // Bytes come in B, G, R order. The weights add up to 1000, so white (255,
                        // 255, 255) stays 255.
                        s += (299 * line[i + 2] + 587 * line[i + 1] + 114 * line[i]) / 1000;
                        n++;
                    }
                    sum[r * Cols + c] += s;
                    count[r * Cols + c] += n;
                }
            }
        }

        var g = new byte[Cols * Rows];
        for (int i = 0; i < g.Length; i++)
            g[i] = count[i] == 0 ? (byte)0 : (byte)(sum[i] / count[i]);
        return g;
    }

    /* The whole picture at once, already in memory. */
    public static byte[] Gray(byte[] bgra, int width, int height, int stride)
        => Gray(width, height, stride, 0, 0, width, height,
            (py, into) => Array.Copy(bgra, py * stride, into, 0, Math.Min(stride, bgra.Length - py * stride)));

    public static int Changed(byte[] a, byte[] b)
    {
        // A different size counts as every cell changed, which is always enough to have moved.
        if (a.Length != b.Length) return int.MaxValue;   // it was another size
        int n = 0;
        for (int i = 0; i < a.Length; i++)
            if (Math.Abs(a[i] - b[i]) > CellChange) n++;
        return n;
    }

    /* One tone, all across -- a picture of next to nothing, or no
       picture at all, counts as blank. */
    public static bool Blank(byte[] g)
    {
        if (g == null || g.Length <= 0) return true;
        int lo = 255, hi = 0;
        foreach (byte v in g) { if (v < lo) lo = v; if (v > hi) hi = v; }
        // Cells that all fall between 30 and 34 are blank; 30 to 35 are not.
        return hi - lo <= BlankSpread;
    }

    /* What we call the window: its own title, before its program --
       "Untitled - Notepad" before "Notepad" -- and short enough for a
       tooltip, a card and a notification all to hold. */
    public static string Name(string title, string app)
    {
        string s = Tidied(title);
        if (s.Length == 0) s = Tidied(app);
        if (s.Length == 0) return "this window";
        // A name of 60 characters is kept whole. A longer one is cut to 59 and gets an ellipsis,
        // so it is never more than 60.
        return s.Length > MaxName ? s[..59].TrimEnd() + "…" : s;
    }

    /* The window we were put down next to: the front one, as long as
       it really is somebody's window; otherwise the first watchable,
       not topmost window from the top down. */
    public static DoneCandidate Front(DoneCandidate foreground, IEnumerable<DoneCandidate> topFirst)
    {
        if (foreground is { } f && Watchable(f)) return f;
        foreach (var w in topFirst)
            if (!w.Topmost && Watchable(w)) return w;
        return null;
    }

    // the desktop and the taskbar are not somebody's window
    public static readonly string[] ShellClasses =
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",
        "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
        "MultitaskingViewFrame", "ForegroundStaging",
        "ApplicationManager_ImmersiveShellWindow", "Shell_InputSwitchTopLevelWindow",
        "DV2ControlHost", "#32768", "tooltips_class32", "SysShadow",
    };

    public static bool Watchable(DoneCandidate w)
        => !w.Ours && w.Visible && !w.Minimized && !w.Cloaked && !w.Tool && !w.ClickThrough
           && w.Width >= MinWidth && w.Height >= MinHeight
           && Array.IndexOf(ShellClasses, w.Class) < 0;

    /* What we say: a headline and a detail line for each piece of news. */
    public static (string Text, string Detail) Words(DoneNews news, string name, double quietSeconds = DefaultQuietSeconds, bool clickToSee = true)
    {
        switch (news)
        {
            case DoneNews.Started:
                return ("Done? is watching " + name, "I'll tell you when it stops changing · click Done? again to stop");
            case DoneNews.NoWindow:
                return ("No window in front to watch", "Click the window to watch, then Done? again");
            case DoneNews.Unchanged:
                // a window that never changes and one that never stops
                // both look like this, so only say it once
                return ("Nothing is changing yet in " + name, "Done? waits for it to change, then to stop · click Done? again to stop");
            case DoneNews.Done:
                return ("Done? · " + name,
                    $"Still for {Math.Round(quietSeconds):0} seconds" + (clickToSee ? " · click to see it" : ""));
            case DoneNews.CantSee:
                return ("Can't see this window", name + " · Windows shows it blank to Solriria");
            case DoneNews.NotShown:
                return ("Can't see this window", name + " · it's minimized or not on this desktop");
            case DoneNews.Gone:
                return ("The window is gone", name);
            case DoneNews.TimedOut:
                return ("Stopped watching after 2 hours", name);
            case DoneNews.Stopped:
                return ("Stopped watching", name);
            default:
                return ("Done?", name);
        }
    }

    /* A name is read off somewhere else, so it comes back with
       whatever was in it: the newlines a wrapped title tucks into
       itself, tabs and padding. Held to plain words with single spaces
       between them -- a name is always one line in a tooltip, a card
       and a notification. */
    internal static string Tidied(string s)
    {
        // A null separator splits on every whitespace character. Dropping empty entries turns runs
        // of it into one space, and null becomes empty.
        var parts = (s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

}

/* What we read of a window: its handle, class, title and size, whether
   it is ours, and whether a person can even see it, because a window
   that is minimized or on another desktop is a different thing from a
   window that is finished. */
public sealed record DoneCandidate(
    long Handle,
    string Class,
    string Title,
    int Width,
    int Height,
    bool Ours = false,
    bool Visible = true,
    bool Minimized = false,
    bool Cloaked = false,
    bool Tool = false,
    bool Topmost = false,
    bool ClickThrough = false);

/* The judging of the looks, one at a time. Pure and side effect free.

   Every look is judged against the reference, and the reference only
   moves on when the window really has -- a change smaller than a few
   cells is rendering noise and not worth restarting the clock. */
public sealed class DoneTracker
{
    /// <summary>
    /// Not clamped the way DoneRules.Quiet is: 300 stays 300, and only zero, negative or non-finite
    /// values fall back to 15.
    /// </summary>
    public DoneTracker(double quietSeconds) =>
        Quiet = quietSeconds is > 0 && double.IsFinite(quietSeconds) ? quietSeconds : DoneRules.DefaultQuietSeconds;

    public double Quiet { get; }
    public byte[] Reference { get; private set; }
    public bool Moved { get; private set; }
    public double Still { get; private set; }

    public int BlindRun { get; private set; }
    public DoneSight BlindWhy { get; private set; }
    public bool ToldUnchanged { get; private set; }
    public bool Over { get; private set; }

    /* One look: what the window showed and how long ago the watching
       began. `sight` is how the look went; if it was printed, `gray` is
       the picture through DoneRules.Gray. */
    public DoneStep Look(DoneSight sight, byte[] gray, double dt, TimeSpan elapsed)
    {
        // After an end, every later look answers Watching, so a late call never reports a second
        // end.
        if (Over) return DoneStep.Watching;

        // Gone is checked before the time limit, so a window that closes at the two-hour mark is
        // reported gone. The limit is checked before a skip, so skipped looks cannot keep a watch
        // alive past two hours.
        if (sight == DoneSight.Gone) return End(DoneStep.Gone);
        if (elapsed >= DoneRules.MaxWatch) return End(DoneStep.TimedOut);

        /* Not a look: nothing was read, so the quiet clock starts over. */
        if (sight == DoneSight.Skipped) { Still = 0; return DoneStep.Watching; }

        // NotShown, Failed and a blank print all count as blind. BlindWhy keeps the last one, and
        // that decides which end news is told.
        if (sight != DoneSight.Seen || DoneRules.Blank(gray))
        {
            Still = 0;
            BlindRun++;
            BlindWhy = sight;
            return BlindRun >= DoneRules.BlindLooks ? End(DoneStep.Blind) : DoneStep.Watching;
        }
        // One clear look clears the run, so only BlindLooks blind looks in a row end the watch.
        BlindRun = 0;

        var reference = Reference;
        // The first clear picture only becomes the reference; the quiet clock starts counting from
        // the next one.
        if (reference is null) { Reference = gray; return DoneStep.Watching; }

        // Each look is measured against the reference, not the look before it. A slow drift
        // therefore counts once three cells have moved more than 10 levels in total.
        if (DoneRules.Changed(reference, gray) >= DoneRules.MovedCells)
        {
            Moved = true;
            Reference = gray;
            Still = 0;
            return DoneStep.Watching;
        }

        // With Quiet at 15 and 2-second looks, the eighth still look after the last move reaches
        // 16 and ends the watch.
        Still += dt;
        if (Moved && Still >= Quiet) return End(DoneStep.Done);
        // Unchanged is told only once and the watch carries on, so a window that moves later can
        // still end as Done.
        if (!Moved && !ToldUnchanged && Still >= Quiet) { ToldUnchanged = true; return DoneStep.Unchanged; }
        return DoneStep.Watching;
    }

    /* What a step amounts to as news: a blind end says whether the
       window was not shown at all or shown blank. */
    public DoneNews News(DoneStep step) => step switch
    {
        DoneStep.Done => DoneNews.Done,
        DoneStep.Unchanged => DoneNews.Unchanged,
        DoneStep.Blind => BlindWhy == DoneSight.NotShown ? DoneNews.NotShown : DoneNews.CantSee,
        DoneStep.Gone => DoneNews.Gone,
        DoneStep.TimedOut => DoneNews.TimedOut,
        _ => DoneNews.Started,
    };

    private DoneStep End(DoneStep s) { Over = true; return s; }
}

/* The watching as its own thing, holding no window of its own: the
   window is handed in at Start, and only ever reached through IDoneEyes,
   which also keeps the clock and the timer. Each watch has its own
   generation, so an answer for a finished watch is dropped. */
public sealed class DoneLoop
{
    private readonly IDoneEyes eyes;
    private readonly int everyMs;
    private DoneTracker tracker;
    private long window, startMs, endMs;
    private int generation;
    private string title = "";
    private double quiet = DoneRules.DefaultQuietSeconds;

    public DoneLoop(IDoneEyes eyes, int everyMs = DoneRules.LookEveryMs)
    {
        this.eyes = eyes;
        this.everyMs = everyMs;
    }

    public event Action<string> Done;
    public event Action<string> Unchanged;
    public event Action<string, string> Failed;
    public event Action Stopped;
    public event Action<Exception> Error;

    public bool IsWatching => tracker is not null;
    public string Title => tracker is null ? null : title;
    public long Window => window;
    public double Quiet => quiet;
    public (string Text, string Detail) Said { get; private set; }
    public DoneNews? News { get; private set; }
    /// <summary>
    /// Before any watch, both marks are zero, so this is zero.
    /// </summary>
    public TimeSpan Lasted => TimeSpan.FromMilliseconds((tracker is null ? endMs : eyes.NowMs) - startMs);

    /* Whether the done news offers a click to see the window. */
    public bool ClickToSee { get; set; } = true;

    public bool Start(long window, string name, double quietSeconds = DoneRules.DefaultQuietSeconds)
    {
        // Starting over stops the running watch first, so Stopped is said under the old title
        // before the new one replaces it.
        if (tracker is not null) Stop();

        // The title is set before the window check, so NoWindow names what was asked for.
        title = DoneRules.Name(name, null);
        if (window == 0) { Say(DoneNews.NoWindow); return false; }

        this.window = window;
        tracker = new DoneTracker(quietSeconds);
        quiet = tracker.Quiet;
        generation++;
        startMs = eyes.NowMs;
        Say(DoneNews.Started);
        // The first look comes at once rather than one interval in.
        Look();
        return true;
    }

    /* Stopped by the person: ends the watch and says so. */
    public void Stop()
    {
        if (tracker is null) return;
        End();
        Say(DoneNews.Stopped);
        Stopped?.Invoke();
    }

    /* The holder's timer: takes another look while watching. */
    public void Tick()
    {
        if (tracker is not null) Look();
    }

    /* Ask about the window, and judge what might come back. A window
       that will not print comes back skipped: not gone, not blank --
       just nothing at all this time. That goes to the tracker as a
       look that could not be read. */
    private void Look()
    {
        // The generation is captured before asking, so an answer that comes back after a Stop or a
        // new Start finds a different number and is dropped.
        int gen = generation;
        // Elapsed time is taken when the look is asked for, not when the picture comes back, so a
        // slow print cannot push a look past the two-hour limit.
        var elapsed = TimeSpan.FromMilliseconds(eyes.NowMs - startMs);

        DoneSight sight;
        try
        {
            sight = eyes.Before(window);
            if (sight == DoneSight.Seen)
            {
                // True means the answer will come through the callback, and it steps the tracker
                // from there. False means nothing was printed, and the look goes on as skipped.
                if (eyes.Print(window, (s, g) =>
                {
                    if (gen != generation || tracker is null) return;
                    Back(s, g, elapsed);
                })) return;

                sight = DoneSight.Skipped;
            }
        }
        catch (Exception e)
        {
            // A throw from the eyes counts as a failed look toward the blind run, not as the end
            // of the watch.
            sight = DoneSight.Failed;
            Error?.Invoke(e);
        }
        Step(sight, null, elapsed);
    }

    /* Back from the window: a look that was not printed, or printed
       blank, counts as skipped while the eyes say they are locked. */
    private void Back(DoneSight sight, byte[] gray, TimeSpan elapsed)
    {
        // Locked is asked only after a bad look. While it holds, the look is skipped: the quiet
        // clock restarts, but the blind run neither grows nor clears, so a locked session cannot
        // end the watch as blind.
        if ((sight != DoneSight.Seen || DoneRules.Blank(gray)) && eyes.Locked())
            sight = DoneSight.Skipped;
        Step(sight, gray, elapsed);
    }

    /* Off the tracker's word: while still watching, the next look is
       armed; any other step ends the watch and is told. */
    private void Step(DoneSight sight, byte[] gray, TimeSpan elapsed)
    {
        // The step length handed to the tracker is the set interval, not the time that really
        // passed, so a slow print or a late timer does not stretch the quiet clock. With 2000 ms
        // each still look adds 2.0 seconds.
        var step = tracker.Look(sight, gray, everyMs / 1000.0, elapsed);
        switch (step)
        {
            case DoneStep.Watching:
                eyes.Arm(everyMs);
                break;
            case DoneStep.Unchanged:
                Say(DoneNews.Unchanged);
                eyes.Arm(everyMs);
                Unchanged?.Invoke(title);
                break;
            default:
                {
                    var news = tracker.News(step);
                    // The watch ends before the news is said and the listeners run, so they see
                    // IsWatching false and Lasted fixed, and a Start from a handler begins
                    // cleanly.
                    End();
                    Say(news);
                    if (step == DoneStep.Done) Done?.Invoke(title);
                    /* any other end is a failure: the listener gets the
                       title and the headline just said. */
                    else Failed?.Invoke(title, Said.Text);
                    break;
                }
        }
    }

    private void End()
    {
        tracker = null;
        generation++;                 // whatever the window still sends back is dead
        endMs = eyes.NowMs;
        eyes.Disarm();
    }

    private void Say(DoneNews news)
    {
        News = news;
        Said = DoneRules.Words(news, title.Length > 0 ? title : "this window", quiet, ClickToSee);
    }
}
