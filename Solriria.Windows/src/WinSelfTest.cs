/*
 * Runs the Windows build's self-test and turns it into an exit code. Run attaches a console if
 * needed, then takes the lines from Lines, prints them and writes them to selftest.txt. Lines sets
 * up Avalonia without starting it and runs the shared core and UI checks. It then adds Windows
 * lines through its local Line helper: a must line that throws becomes a failed check, and an
 * optional line that throws becomes INFO text. Probes that need live windows, the dispatcher or
 * the drawing clock run only when built, pumping the UI thread with Pump between steps and judging
 * screen reads with Painted and Clear.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Solriria.Core;
using Solriria.UI;
using AvaloniaApp = Avalonia.Application;

namespace Solriria.Windows;

/// <summary>What this PC can read about itself, written to the console and to selftest.txt.</summary>
internal static class WinSelfTest
{
    public static int Run()
    {
        // -11 is the standard output handle as Win32's GetStdHandle numbers it; with no handle,
        // the process attaches to its parent's console (-1) so the Console.WriteLine calls below
        // reach the terminal that started it.
        if (Native.GetStdHandle(-11) == nint.Zero)
            Native.AttachConsole(-1);
        // Lines is read once, so the console and the file get the same list.
        var lines = Lines();
        foreach (var line in lines) Console.WriteLine(line);
        try
        {
            // A failure to write the file is ignored: the console output and the exit code still
            // stand.
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllLines(Path.Combine(Log.Dir, "selftest.txt"), lines);
        }
        catch { }
        // Lines always appends its summary last, so the list is never empty; the exit code is 0
        // only for "SELFTEST PASS", otherwise 1.
        return lines[^1].StartsWith("SELFTEST PASS", StringComparison.Ordinal) ? 0 : 1;
    }

    static void BuildAvaloniaAppForChecks()
    {
        // Sets up Avalonia's platform without running its main loop, so the probes can build
        // windows and pump the dispatcher themselves.
        Program.BuildAvaloniaApp().SetupWithoutStarting();
    }

    public static List<string> Lines()
    {
        var lines = new List<string>();
        string? platformError = null;
        // built is true only when this call does the setup and it succeeds; if an application
        // already exists, built stays false and the gated probes below are skipped.
        var built = AvaloniaApp.Current == null;
        if (built)
        {
            // The exception text is kept and turned into a failed check below, and built is
            // cleared so the descriptive fallbacks run instead of the window probes.
            try { BuildAvaloniaAppForChecks(); }
            catch (Exception e) { platformError = e.GetType().Name + ": " + e.Message; built = false; }
        }
        var checks = SelfTest.Run().Concat(UiSelfTest.Run()).ToList();
        // Added as a check rather than an INFO line so that it counts in the final FAIL summary.
        if (platformError != null)
            checks.Add(new SelfTest.Check("windows: Avalonia's platform, for the island's view checks", platformError));

        // The microphone's state, read live.
        Line("windows: the microphone's privacy keys read", must: true, () => $"{WinMic.ReadNow().Count} app(s) on the mic now");
        // A must line: any exception here becomes a failed check.
        Line("windows: UI Automation answers", must: true, () => $"desktop \"{WinHangUp.Probe()}\"");
        // Whether the microphone is muted right now.
        Line("windows: the microphone's mute", must: false, () =>
            WinMic.ReadMute() is not { } muted ? "no microphone" : muted ? "muted" : "not muted");

        Line("windows: media sessions", must: false, () =>
        {
            // Run on the thread pool and waited on for at most 5 s, so a probe that never answers
            // cannot hang the test; on timeout the line reads "no answer in 5 s" and the task is
            // left running.
            var task = Task.Run(() => WinMusic.Probe());
            return task.Wait(5000) ? task.Result : "no answer in 5 s";
        });

        Line("windows: start with Windows", must: false, () => Startup.IsOn ? "on" : "off");

        // The calendar address is a secret: it is sealed for this account and opened again, and is not readable as
        // written.
        Line("windows: the calendar address is sealed and opened again (DPAPI)", must: true, () =>
        {
            // A round trip: the sealed text must not contain the address's host, and unsealing it
            // must give back the exact string.
            var address = "https://calendar.google.com/calendar/ical/x%40gmail.com/private-abc/basic.ics";
            var sealed_ = Prefs.Seal(address);
            if (sealed_.Contains("calendar.google")) throw new Exception("not sealed");
            if (Prefs.Unseal(sealed_) != address) throw new Exception("not the same once opened");
            return "sealed, opened, the same";
        });
        Line("windows: the settings file — every field kept, the calendar address never in clear", must: true, () =>
        {
            var p = new Prefs
            {
                Welcomed = true,
                Shelf = { @"C:\Users\x\a.pdf" },
                Calendar = "https://calendar.google.com/calendar/ical/y%40gmail.com/private-def/basic.ics"
            };
            // The JSON must contain neither the host nor the private part of the address, yet
            // FromJson must restore Welcomed, the single shelf entry and the full address.
            var text = p.ToJson();
            if (text.Contains("calendar.google") || text.Contains("private-def")) throw new Exception("the address is written in clear");
            var back = Prefs.FromJson(text) ?? throw new Exception("read back as nothing");
            if (!back.Welcomed || back.Shelf.Count != 1 ||
                back.Calendar != "https://calendar.google.com/calendar/ical/y%40gmail.com/private-def/basic.ics")
                throw new Exception("not the same once read back");
            return "written and read back, the address only sealed";
        });
        Line("windows: the settings file — Simple or Full under \"solriria.mode\": never chosen, it reads Full and is not"
            + " written; a switch writes the mode only, never a feature's own setting, and says so once", must: true, () =>
        {
            // CalendarSealed is set directly, so the check below can compare it unchanged after
            // the mode is written.
            var p = new Prefs { Welcomed = true, Shelf = { @"C:\Users\x\a.pdf" }, CalendarSealed = "sealed-address" };
            // A mode never chosen must read as Full and must not appear in the JSON at all.
            if (p.Mode != SolririaMode.Full || p.ToJson().Contains("solriria.mode"))
                throw new Exception("a mode never chosen is not Full, or is written");
            var told = new List<SolririaMode>();
            // told records every ModeChanged event, in order.
            p.ModeChanged += told.Add;
            p.Mode = SolririaMode.Simple;
            // Setting the same value again must not raise ModeChanged; the check below expects
            // exactly Simple then Full.
            p.Mode = SolririaMode.Simple; // already so: said once only
            var text = p.ToJson();
            // Matches the exact text, so ToJson must write a space after the colon and the
            // lower-case value.
            if (!text.Contains("\"solriria.mode\": \"simple\"")) throw new Exception("Simple not written as \"simple\"");
            var back = Prefs.FromJson(text) ?? throw new Exception("read back as nothing");
            if (back.Mode != SolririaMode.Simple) throw new Exception("Simple not read back");
            // Switching the mode must leave Welcomed, the shelf and the sealed address as they
            // were.
            if (!back.Welcomed || !back.Shelf.SequenceEqual(p.Shelf) || back.CalendarSealed != "sealed-address")
                throw new Exception("a feature's own setting changed with the mode");
            // Switching back must read back as Full after a round trip, and it is the second and
            // last event expected in told.
            p.Mode = SolririaMode.Full;
            var full = Prefs.FromJson(p.ToJson());
            if (full?.Mode != SolririaMode.Full) throw new Exception("Full not read back");
            if (!told.SequenceEqual(new[] { SolririaMode.Simple, SolririaMode.Full }))
                throw new Exception("told " + string.Join(", ", told));
            return "absent → Full, not written; \"simple\" written, the rest as it was; told once per switch";
        });
        Line("windows: the licence key sealed for this account and opened again (DPAPI); the verdict now", must: true, () =>
        {
            const string key = "SOLRIRIA-LICENCE-KEY-PLACEHOLDER";
            // The sealed form must not contain the key's leading word, and it must open to the
            // same key.
            var sealed_ = WinLicense.Seal(key);
            if (sealed_.Contains("SOLRIRIA")) throw new Exception("not sealed");
            if (WinLicense.Unseal(sealed_) != key) throw new Exception("not the same once opened");
            // LicenseRules.Enforced is only reported, not checked.
            return $"sealed, opened, the same; enforced {LicenseRules.Enforced}";
        });

        // Win32's RegisterClipboardFormat returns 0 when it fails, so a non-zero id means the
        // format name is registered.
        Line("windows: the clipboard's 'no history' marks", must: false, () =>
            Native.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing") != 0 ? "known" : "unknown");

        Line("windows: lot 2's reads — the pointer, the buttons, a window dragged, the windows at the top", must: false, EdgeReads);

        // The probes gated on built need real windows and a dispatcher to pump.
        if (built)
            Line("windows: the window at rest, layered + transparent — still drawn, its transparent part still clear,"
                + " clicks go through, and back", must: true, ClickThroughProbe);
        if (built)
            Line("windows: lot \"repos\" — the next move of the mouse told to a window (raw input), then let go",
                must: true, RawInputProbe);
        if (built)
            Line("windows: lot \"repos\" — drawn on the UI thread; Avalonia's clock stopped at rest and started again"
                + " (RenderGate)", must: true, RenderProbe);
        else
            Line("windows: what draws", must: false, RenderGate.Describe);
        if (built)
            Line("windows: lot \"repos\" — the UI thread: a timer 10 min away, Windows' timer counted for 1 s by"
                + " Avalonia alone, then armed for the time left (UiTimerFix); a 300 ms timer on time", must: true, UiTimerProbe);
        else
            Line("windows: the UI thread's timer", must: false, () =>
                UiTimerFix.Current?.Describe() ?? "not listened to");

        if (built)
            Line("windows: All → Calendar — the window built (never shown) with no address: “No calendar yet”, Open"
                + " Settings, one wake armed and none left once shut; today on this PC's clock", must: true,
                CalendarWindow.Probe);

        if (built)
            Line("windows: the Prompter — shown at the top centre without taking the focus (the window in front stays),"
                + " a click on › lands on it and moves a line, kept out of screen sharing (which flag took, read"
                + " back), hidden again", must: true, WinPrompter.Probe);

        if (built)
            Line("windows: Done? — an opaque window printed (PrintWindow, full content): a picture, not blank,"
                + " black left and white right; the watch: unchanged said, moved then still → done; minimized →"
                + " can't see; closed → gone", must: true, WinDone.Probe);
        // Last 24 h — a day's file sealed and opened again, gone past its day, removed; Windows'
        // address-change event taken and let go.
        Line("windows: Last 24 h — the file sealed for this account (DPAPI), never in clear, written whole, read"
            + " back, gone a day later, cleared", must: true, LastDayProbe.File);
        Line("windows: Last 24 h — the network's interfaces read and Windows' address-change event taken and let go", must: false, LastDayProbe.Network);
        // Windows' text recognition, offline — its languages, this account's engine and its size limit.
        Line("windows: Numbers — Windows' text recognition (offline): its languages, this account's engine, its"
            + " size limit", must: false, WinNumbers.ProbeOcr);
        Line("windows: Numbers — the region a number without its country code is read in", must: false,
            WinNumbers.ProbeRegion);
        Line("windows: Numbers — the mark Solriria's own copy carries (its clipboard history skips it)", must: false, () =>
            Native.RegisterClipboardFormat("Clipboard Viewer Ignore") != 0 ? "known" : "unknown");

        Line("windows: Numbers — a number Solriria draws, read back by Windows' text recognition (+961 71 700 022 →"
            + " 96171700022)", must: true, WinNumbers.ProbeReadsItsOwnNumber);
        // The guest Wi-Fi — wlanapi's answers for the network this PC is on, and its password sealed for
        // this account.
        Line("windows: the guest Wi-Fi — wlanapi.dll answers: the network this PC is on (never its name),"
            + " Location's switches", must: false, WinWifi.Probe);
        Line("windows: the guest Wi-Fi's password sealed for this account and opened again (DPAPI), refused under"
            + " another network's name; wifi.json without it in clear", must: true, WifiStore.Probe);
        if (built)
            Line("windows: Numbers — the main screen captured once (BitBlt), not one flat colour, then zeroed",
                must: true, WinNumbers.ProbeCapture);

        // The result.
        var all = checks.Select(c => (c.Failure == null ? "PASS " : "FAIL ") + c.Name + (c.Failure == null ? "" : " — " + c.Failure))
            .Concat(lines).ToList();
        // Only checks are counted, not INFO lines: with 40 checks and 2 failing, the last line
        // reads "SELFTEST FAIL (2 of 40)".
        var failed = checks.Count(c => c.Failure != null);
        all.Add(failed == 0 ? $"SELFTEST PASS ({checks.Count} checks)" : $"SELFTEST FAIL ({failed} of {checks.Count})");
        return all;

        // Captures both lists: the body's text becomes an INFO line, and an exception goes to
        // checks or to lines depending on must.
        void Line(string name, bool must, Func<string> body)
        {
            try { lines.Add($"INFO {name}: {body()}"); }
            catch (Exception e)
            {
                // task.Result and task.Wait wrap the real error in an AggregateException, so the
                // inner exception is the one reported.
                if (e is AggregateException a && a.InnerException != null) e = a.InnerException;
                // On an optional line a missing member or type means the library has no such feature here
                // (Windows 10): not a failure, but an INFO line like any other exception there.
                if (must) checks.Add(new SelfTest.Check(name, e.GetType().Name + ": " + e.Message));
                else lines.Add($"INFO {name}: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Reports what the edge logic sees: the primary screen and its scale, the pointer, the mouse
    /// buttons, any move or resize, the front window outside this process, the windows in the zone
    /// the open island would cover, and any bar among them. It has no pass or fail test of its own.
    /// </summary>
    static string EdgeReads()
    {
        var (bounds, scale) = Native.Primary();
        var self = (uint)Environment.ProcessId;
        var cursor = Native.Cursor();
        var front = Native.Front(self);
        var near = Native.Near(EdgeRules.Zone(bounds, scale, IslandGeometry.OpenW, IslandGeometry.OpenH), self);
        var bar = EdgeRules.Bar(near, bounds, scale);
        // Only the first six class names are listed, while the count covers every window found.
        return $"screen {bounds.W}×{bounds.H} at {scale * 100:0} %; pointer {(cursor is (var x, var y) ? $"{x},{y}" : "unreadable")}; "
            + $"a button held {Native.ButtonHeld()}; a window dragged {Native.MovingOrSizing()}; "
            + $"in front {(front is { } f ? $"\"{f.Class}\"" : "none")} " + $"(full screen {EdgeRules.FullScreen(front, bounds)}); "
            + $"{near.Count} window(s) at the top centre: {string.Join(", ", near.Take(6).Select(w => w.Class))}; "
            + "under the hot zone " + $"{EdgeRules.Under(near, EdgeRules.RestRect(bounds, scale, false))}; "
            + $"a bar {(bar is { } b ? b.Class : "none")}";
    }

    // A FloatWindow is shown, then switched to click-through: it must still be drawn, its transparent part must
    // still come out clear, and clicks must go to what is behind it — and back.
    static string ClickThroughProbe()
    {
        // A white window behind the probe: the probe's transparent half should show this white at
        // the point read below.
        var under = new FloatWindow
        {
            Width = 248, Height = 72, Position = new PixelPoint(40, 40),
            Content = new Border { Background = Brushes.White }
        };
        // Half black, half transparent: the clear part must come out clear, not only the drawn part.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Added without a Grid.Column, so the black border takes column 0, the left half; column 1
        // stays empty and transparent.
        split.Children.Add(new Border { Background = Brushes.Black });
        var probe = new FloatWindow { Width = IslandGeometry.TabW, Height = IslandGeometry.TabH, Position = new PixelPoint(60, 60), Content = split };
        try
        {
            under.Show(); probe.Show();
            // 700 ms lets both windows show and paint before any pixel is read.
            Pump(700);
            var handle = probe.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero) return "no window handle";
            // A scaling of 0 or less falls back to 1.
            var scale = probe.RenderScaling > 0 ? probe.RenderScaling : 1;
            // A point 10 logical pixels into the black half, and another inside the transparent right half, where
            // the white window below shows.
            var inX = 60 + (int)(10 * scale);    var inY = 60 + (int)(10 * scale);
            var outX = 60 + (int)(IslandGeometry.TabW * scale * 0.75);
            // The point (50, 50) lies inside the white window but before the probe, which starts
            // at 60, so it should read white; when it does not, lit is false and the screen reads
            // are not trusted.
            var before = Native.ScreenPixel(50, 50);
            var inShot = Native.ScreenPixel(inX, inY);
            var outShot = Native.ScreenPixel(outX, inY);
            var hits = Native.WindowAt(inX, inY) == handle;
            // The setter's result is only reported in the line, not checked.
            var applied = Native.SetClickThrough(handle, true);
            Pump(500);
            var inShotAfter = Native.ScreenPixel(inX, inY);
            var outShotAfter = Native.ScreenPixel(outX, inY);
            var direct = Native.WindowAt(inX, inY) != handle;
            // Switched back before the checks run, so the window takes clicks again whatever the
            // result.
            Native.SetClickThrough(handle, false);
            Pump(200);
            var back = Native.WindowAt(inX, inY) == handle;
            var lit = Clear(before);
            var line = $"under it {Shown(before)}{(lit ? "" : " (the screen does not read: the rest says nothing)")}; "
                + $"before: {Shown(inShot)}{(Painted(inShot) ? "" : " (not drawn yet)")}, clear part {Shown(outShot)}, takes clicks {hits}; "
                + $"layered + transparent (set {applied}): {Shown(inShotAfter)} — {(Painted(inShotAfter) ? "still drawn" : "NOT DRAWN")}, clear part {Shown(outShotAfter)} — {(Clear(outShotAfter) ? "still clear" : "NOT CLEAR")}, "
                + $"clicks {(direct ? "go through" : "are TAKEN")}; switched back: clicks {(back ? "taken again" : "STILL GO THROUGH")}";
            // Checked while the screen does read (a readback failure reads "says nothing" and is not this fault).
            if (lit && Painted(inShot) && !Clear(outShot)) throw new Exception("a transparent window's clear part is not clear — " + line);
            if (lit && Painted(inShot) && !Painted(inShotAfter)) throw new Exception("layered, it is no longer drawn (the tab over a browser would vanish) — " + line);
            if (lit && Painted(inShotAfter) && !Clear(outShotAfter)) throw new Exception("layered, the clear part is not clear (the hidden place would be a dark bar) — " + line);
            return line;
        }
        finally { probe.Close(); under.Close(); Pump(100); }
    }

    // The drawing clock's subscribers, counted before, while stopped and once started again.
    static string RenderProbe()
    {
        // The drawing host must be the UI-thread timer, since the message below notes that
        // otherwise a paint while the clock is stopped would wait for it.
        var host = RenderGate.Describe();
        if (!host.Contains("UiThreadRenderTimer"))
            throw new Exception("not drawn on the UI thread (" + host + "): a paint while the clock is stopped would wait for it");
        var gate = new RenderGate();
        // A gate that could not reach the clock throws MissingMemberException, a missing feature,
        // which fails this must line.
        if (gate.Broken != null) throw new MissingMemberException(gate.Broken);
        var withWindows = RenderGate.ClockSubscribers();
        gate.Pause();
        var paused = RenderGate.ClockSubscribers();
        gate.Draw();
        var drawing = RenderGate.ClockSubscribers();
        var line = $"the clock's subscribers {withWindows?.ToString() ?? "?"} → stopped {paused?.ToString() ?? "?"} → started {drawing?.ToString() ?? "?"}";
        if (gate.Broken != null) throw new Exception(gate.Broken + "; " + line);
        // The counts must go above 0, then to 0, then above 0 again, and the gate must report
        // Drawing; a count that could not be read (null) fails every one of these tests.
        if (withWindows is not > 0 || paused != 0 || drawing is not > 0 || !gate.Drawing)
            throw new Exception(line);
        return host + "; " + line;
    }

    /// <summary>Counts Windows' timer wakes on the UI thread for 1 s with the drawing clock stopped, first by
    /// Avalonia alone and then corrected, and checks that a 300 ms timer still fires on time.</summary>
    static string UiTimerProbe()
    {
        // Reuses the installed fix when there is one, or builds one for the UI thread.
        var fix = UiTimerFix.Current ?? new UiTimerFix(Dispatcher.UIThread);
        if (fix.Broken != null) throw new MissingMemberException(fix.Broken);
        if (!fix.Install()) throw new Exception("not listened to: " + fix.Broken);
        var gate = new RenderGate();
        // With the drawing clock running, its frames would add to the wake count, so a gate that
        // cannot stop it ends the probe.
        if (gate.Broken != null) throw new MissingMemberException("the drawing clock can't be stopped, its frames would be counted: " + gate.Broken);
        // A timer of its own, 10 min away.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        timer.Tick += (_, _) => { };
        try
        {
            // The 100 ms pump lets the pause take effect before the subscriber count is checked.
            gate.Pause(); Pump(100);
            if (RenderGate.ClockSubscribers() is not 0)
                throw new Exception($"the drawing clock still runs ({RenderGate.ClockSubscribers()?.ToString() ?? "?"} subscriber(s)): its frames would be counted");
            // The first second is counted with the correction off, to show what Avalonia does
            // alone; the second with it on.
            fix.Correct = false;
            timer.Start();
            var held = fix.Timers;
            Pump(1000);
            // The counters only grow, so each figure is the difference over the 1 s pump.
            var withAvalonia = fix.Timers - held;
            timer.Stop();
            fix.Correct = true;
            timer.Start();
            // Rearmed and Swallowed are taken at the same moment as Timers, so all three cover the
            // same second.
            held = fix.Timers; var rearmedHeld = fix.Rearmed; var swallowedHeld = fix.Swallowed;
            Pump(1000);
            var withFix = fix.Timers - held;
            var rearmed = fix.Rearmed - rearmedHeld;
            var swallowed = fix.Swallowed - swallowedHeld;
            var subscribers = RenderGate.ClockSubscribers();
            timer.Stop();
            var sw = Stopwatch.StartNew();
            double? fired = null;
            // fired stays null unless the one-shot runs within the 700 ms pump; that pump leaves
            // room beyond the 450 ms upper bound.
            DispatcherTimer.RunOnce(() => fired = sw.Elapsed.TotalMilliseconds, TimeSpan.FromMilliseconds(300));
            Pump(700);
            var line = $"the drawing clock stopped; Avalonia alone: Windows' timer came {withAvalonia} times in 1 s with"
                + $" nothing due for 10 min{(withAvalonia < 20 ? " (Avalonia arms it right here: nothing to correct)" : "")}; "
                + $"corrected: {withFix} ({swallowed} early; armed again for the time left {rearmed} times);"
                + $" a 300 ms timer fired at {(fired is { } f ? $"{f:0} ms" : "NEVER")}";
            if (fix.Broken != null) throw new Exception(fix.Broken + "; " + line);
            if (subscribers is not 0) throw new Exception("the drawing clock started again during the count (" + (subscribers?.ToString() ?? "?") + ") — " + line);
            // More than 8 wakes in the corrected second counts as the thread still waking for
            // nothing.
            if (withFix > 8) throw new Exception("the UI thread still wakes for nothing — " + line);
            // The timer must fire between 295 and 450 ms: 312 passes, and null (shown as "NEVER")
            // fails.
            if (fired is not (>= 295 and <= 450)) throw new Exception("a timer not on time — " + line);
            return line;
        }
        finally { timer.Stop(); fix.Correct = true; gate.Draw(); }
    }

    static string RawInputProbe()
    {
        // A 10×10 window at (-200, -200), shown but off the screen, only to get a window handle
        // for the registration.
        var window = new FloatWindow
        {
            Width = 10, Height = 10, Position = new PixelPoint(-200, -200), Content = new Border()
        };
        try
        {
            window.Show();
            Pump(200);
            var hwnd = window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (hwnd == nint.Zero) return "no window handle";
            // The Win32 error code is added to the message.
            if (!Native.WatchMouse(hwnd)) throw new Exception("RegisterRawInputDevices refused: " +
                Marshal.GetLastWin32Error());
            // The registration is read before and after the stop, and the results are only tested
            // afterwards, so the stop is always attempted once the watch succeeded.
            var watched = Native.MouseWatchedFor(hwnd);
            var stopped = Native.StopWatchingMouse();
            var after = Native.MouseWatchedFor(hwnd);
            if (!watched) throw new Exception("asked for, not registered");
            if (!stopped || after) throw new Exception("not let go");
            return "asked for, registered for the window, let go";
        }
        finally { window.Close(); Pump(100); }
    }

    /// <summary>
    /// Runs a nested dispatcher frame for ms milliseconds, so windows show and paint and timers
    /// fire while the probe waits; a one-shot timer ends the frame.
    /// </summary>
    static void Pump(int ms)
    {
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>What a readback showed at one point: "rgb(r,g,b)", or that nothing was read.</summary>
    internal static string Shown((byte R, byte G, byte B)? c) =>
        c is (var r, var g, var b) ? $"rgb({r},{g},{b})" : "unreadable";

    /// <summary>The point shows black.</summary>
    internal static bool Painted((byte R, byte G, byte B)? c) => c is ({ } r, { } g, { } b) && r < 24 && g < 24 && b < 24;

    /// <summary>The point shows white.</summary>
    internal static bool Clear((byte R, byte G, byte B)? c) => c is ({ } r, { } g, { } b) && r > 230 && g > 230 && b > 230;
}
