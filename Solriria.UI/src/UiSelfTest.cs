/*
 * Runs the UI self-test. Run collects named checks: each is a lambda that returns null when it
 * passes or a failure sentence when it fails. Demo and Simple build island models pinned to one
 * fixed instant. The states, simpleStates and Rests lists turn those models into real Avalonia
 * views, laid out at fixed sizes through Laid and Island. The checks inspect those views by
 * walking the logical tree with Find and Up, matching style classes and automation names, raising
 * clicks and drags, and computing colour contrast with Over and Ratio. A Said recorder stands in
 * for IIslandActions, so a check can read back which action a button invoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Solriria.Core;
using static Solriria.Core.SelfTest;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace Solriria.UI;

/// <summary>
/// The island's contract, checked by name: the words, the geometry, the cards, the rest tab
/// and their sizes.
/// </summary>
public static partial class UiSelfTest
{
    /// <summary>
    /// Runs the checks in the order they are declared, then appends the other suites. The list has
    /// one entry per Check call, because a failure or a thrown exception is recorded as that
    /// check's result instead of ending the run.
    /// </summary>
    public static List<Check> Run()
    {
        // Filled only by the local Check function below. Entries are appended in declaration
        // order, so the order of results follows the order of the Check calls.
        var all = new List<Check>();
        // One fixed instant that every model's Now and Clock read, either directly or through a
        // local variable seeded from it. Timers, call lengths and meeting distances therefore come
        // out the same on every run.
        var now = new DateTime(2026, 10, 10, 12, 0, 0);
        var clock = new DateTimeOffset(now);
        // The track's accent colour. Later checks look for exactly this colour on the music card's
        // time bar and on the rest tab's bars.
        var album = Color.FromRgb(0xD6, 0x5C, 0x46);

        // Runs one check body and records the result under its name. An exception becomes a
        // failure text made of the exception's type name and message, so one broken check cannot
        // stop the ones after it.
        void Check(string name, Func<string?> body)
        {
            string? failure;
            // A null result means the check passed; any string is the reason it failed.
            try { failure = body(); }
            catch (Exception e) { failure = "threw " + e.GetType().Name + ": " + e.Message; }
            all.Add(new Check(name, failure));
        }

        // Builds the shared model: licensed, with the calendar set, a track playing 72 of 223
        // seconds in, two shelf files and two clips, all timed off the fixed clock. The optional
        // set runs last, so a caller can override any of these defaults.
        IslandModel Demo(Action<IslandModel>? set = null)
        {
            var model = new IslandModel
            {
                Now = () => now,
                Clock = () => clock,
                CalendarSet = true,
                License = new(LicenseRules.State.Licensed),
                Track = new TrackInfo
                {
                    Title = "Slow Light", Artist = "Nora Vale", App = "Spotify", Accent = album, Playing = true,
                    At = TimeSpan.FromSeconds(72), Length = TimeSpan.FromSeconds(223), AtWhen = clock,
                },
                Shelf = new List<string> { "C:\\Users\\x\\Desktop\\Brief.pdf", "C:\\Users\\x\\Desktop\\Moodboard.png" },
                Clips = new List<ClipItem>
                {
                    new ClipItem("F02-A1", clock.AddMinutes(-3), "Explorer"),
                    new ClipItem("Mar Mikhael, Beirut", clock.AddMinutes(-9), "Outlook"),
                },
            };
            // Runs after the object initializer, so a caller that nulls Track or changes Card
            // keeps that change.
            set?.Invoke(model);
            return model;
        }

        // Same as Demo but in Simple mode. Mode is set before the caller's set runs, so a caller
        // could still change it.
        IslandModel Simple(Action<IslandModel>? set = null) => Demo(m =>
        {
            m.Mode = SolririaMode.Simple;
            set?.Invoke(m);
        });

        // The models here carry only a clock, so Preferred is tested from the model's own defaults
        // and not from Demo's.
        Check("island: opens on a call, a meeting under 10 min, a timer, the music, else Today", () =>
        {
            // With no track, call or meeting, the expected card is Today. Each following step adds
            // something that should outrank it.
            var model = new IslandModel { Now = () => now };
            Card idle = model.Preferred;
            model.StartTimer(5);
            Card timer = model.Preferred;
            // The call is added while the timer still runs, so the expected Call shows that a call
            // outranks a timer.
            model.Call = new CallInfo { App = "Zoom" };
            Card call = model.Preferred;
            // The meeting is 8 minutes away with music playing, and Today is expected. The
            // 40-minute meeting below leaves Music, so the cut-off lies between these two
            // distances.
            var soon = new IslandModel { Now = () => now, Clock = () => clock,
                Track = new TrackInfo { Title = "x", Playing = true },
                Meeting = new Meeting("Standup", clock.AddMinutes(8), clock.AddMinutes(20), "", null, false) };
            var later = new IslandModel { Now = () => now, Clock = () => clock,
                Track = new TrackInfo { Title = "x", Playing = true },
                Meeting = new Meeting("Later", clock.AddMinutes(40), clock.AddMinutes(60), "", null, false) };
            // Expect gives null on success, so the ?? chain returns the first failing message, or
            // null when every part passes.
            return Expect(idle == Card.Today && timer == Card.Timer && call == Card.Call, $"{idle} {timer} {call}")
                   ?? Expect(soon.Preferred == Card.Today && later.Preferred == Card.Music,
                             $"meeting in 8 min → Today ({soon.Preferred}), in 40 → Music ({later.Preferred})")
                   ?? Expect(new IslandModel { Card = Card.Call }.Shown == Card.Today, "no call card without a call");
        });

        // The words are read from one model as it gains a timer and then a call, so their order is
        // checked after each addition.
        Check("words: Music Today Shelf All, always; Call and Timer join on the left while they live; no Clipboard or Tools word", () =>
        {
            var m = new IslandModel { Now = () => now };
            var plain = m.Words.ToList();
            m.StartTimer(5);
            var withTimer = m.Words.ToList();
            m.Call = new CallInfo { App = "Zoom" };
            var both = m.Words.ToList();
            // The four words that are always present, in this order.
            Card[] core = [Card.Music, Card.Today, Card.Shelf, Card.All];
            // The timer's word goes in front of the core words, and the call's word in front of
            // the timer's. With both, the row reads Call Timer Music Today Shelf All.
            return Expect(plain.SequenceEqual(core), Join(plain))
                   ?? Expect(withTimer.SequenceEqual(new[] { Card.Timer }.Concat(core)), Join(withTimer))
                   ?? Expect(both.SequenceEqual(new[] { Card.Call, Card.Timer }.Concat(core)), Join(both))
                   ?? Expect(!Enum.GetNames<Card>().Any(n => n is "Clipboard" or "Tools"), "Clipboard and Tools are no cards")
                   ?? Expect(Join(core.Select(IslandModel.WordOf)) == "Music Today Shelf All", "the words' spelling");
        });

        // The model's clocks close over the local t, so moving t forward moves the model's time
        // without rebuilding the model.
        Check("words: one click picks a card and the choice is kept; a call, or a meeting 2 min away, that comes after it wins; a picked Timer lasts as long as the timer", () =>
        {
            // Trace: Shelf is picked at now and is still kept five minutes later. A call starts
            // then and wins. A minute on, Music is picked during the call and holds. The call
            // ends. Thirty minutes on Today is picked, and ten minutes after that a meeting two
            // minutes away arrives. All, picked after the meeting came, still wins.
            var t = now;
            var m = new IslandModel { Now = () => t, Clock = () => new(t) };
            m.Track = new TrackInfo { Title = "x", Playing = true };
            var first = m.Opening;                     // nothing picked: the music
            m.Pick(Card.Shelf);
            t = t.AddMinutes(5);
            var kept = m.Opening;                      // the pick stays
            m.Call = new CallInfo { App = "Teams", Since = t };
            var later = m.Opening;                     // a call after the pick still wins
            t = t.AddMinutes(1);
            m.Pick(Card.Music);
            var during = m.Opening;                    // a pick during the call lasts the call
            m.Call = null;
            t = t.AddMinutes(30);
            m.Pick(Card.Today);
            t = t.AddMinutes(10);
            // The meeting starts two minutes after t, inside the window where it can take over a
            // pick made before it existed.
            m.Meeting = new Meeting("Review", new DateTimeOffset(t).AddMinutes(2), new DateTimeOffset(t).AddMinutes(30), "", null, false);
            m.Pick(Card.All);
            var pickedAfter = m.Opening;                    // picked after the meeting came: the pick
            // The same meeting, but the pick dates from twenty minutes earlier, before the meeting
            // came, so Opening should give Today.
            var decided = new IslandModel { Now = () => t, Clock = () => new(t),
                Picked = Card.Shelf, PickedAt = t.AddMinutes(-20),
                Meeting = new Meeting("Review", new DateTimeOffset(t).AddMinutes(2), new DateTimeOffset(t).AddMinutes(30), "", null, false) };
            // Timer is picked before any timer runs. Opening should follow the timer's life and
            // fall back to the music once the timer is stopped.
            var pickedTimer = new IslandModel { Now = () => t, Clock = () => new(t) };   // a picked Timer, still running
            pickedTimer.Track = new TrackInfo { Title = "x", Playing = true };
            pickedTimer.Pick(Card.Timer);
            pickedTimer.StartTimer(5);
            var running = pickedTimer.Opening;         // for as long as the timer is running
            pickedTimer.StopTimer();
            var done = pickedTimer.Opening;            // done: music again
            return Expect(first == Card.Music, $"nothing picked: {first}")
                   ?? Expect(running == Card.Timer && done == Card.Music, $"a picked timer: while it runs {running}, once done {done}")
                   ?? Expect(kept == Card.Shelf, $"kept: {kept}")
                   ?? Expect(later == Card.Call, $"a call after the pick: {later}")
                   ?? Expect(during == Card.Music, $"picked during the call: {during}")
                   ?? Expect(pickedAfter == Card.All && decided.Opening == Card.Today, $"meeting: picked after it {pickedAfter}, before it {decided.Opening}");
        });

        // Trace: a 5-minute timer starts at now and is paused at +1 with 4 minutes left. After ten
        // paused minutes it resumes with its start moved to now+10 and its end to now+15. At
        // now+15 the tick rings.
        Check("timer: pause stands still and never rings; resume carries on; it rings once at its end", () =>
        {
            var t = now;
            var m = new IslandModel { Now = () => t };
            m.StartTimer(5);
            t = t.AddMinutes(1);
            m.PauseTimer();
            // Read while paused, one minute into five. The check expects 0.8, which is 4/5 of the
            // time still to run.
            var fill = m.TimerFill;
            t = t.AddMinutes(10);                      // a good while paused
            // Tick reports whether it rang on this call. It must not ring while paused, even ten
            // minutes past the timer's first end.
            var rang = m.Tick();
            var left = m.TimerLeft;
            var paused = m.TimerPaused && !m.TimerRunning && m.TimerOn;
            // PauseTimer toggles, so the same call that paused the timer now resumes it.
            m.PauseTimer();                            // a second press resumes
            // Captured right after resuming. Both bounds should have moved forward by the ten
            // paused minutes.
            DateTime? start = m.TimerStart, end = m.TimerEnd;
            var again = m.Tick();
            t = t.AddMinutes(4);                       // the end
            var rings = m.Tick();
            // A second tick at the same moment must not ring again.
            var twice = m.Tick();                      // and only once
            // Called after the bell. Expected to clear TimerRang, restart the timer and set its
            // end five minutes after t.
            m.ExtendTimer();                           // and five more, after the bell
            return Expect(!rang && paused && left == TimeSpan.FromMinutes(4), $"paused: rang {rang}, left {left}")
                   ?? Expect(end == now.AddMinutes(15) && start == now.AddMinutes(10) && Math.Abs(fill - 0.8) < 1e-9, $"resumed: {start:HH:mm}–{end:HH:mm}, fill {fill}")
                   ?? Expect(!again && rings && !twice, $"{again} {rings} {twice}")
                   ?? Expect(m.TimerRunning && !m.TimerRang && m.TimerEnd == t.AddMinutes(5), "+5 after the bell");
        });

        // One model gains each condition in turn, from lowest to highest priority, and Rest is
        // sampled after each step. The sampled list should therefore climb one step at a time.
        Check("rest: a call › time's up › a meeting 2 min away › another app on the mic › a timer › music playing › hidden", () =>
        {
            // Starts with the fixed clocks and no track. The lines below add music first.
            var m = new IslandModel { Now = () => now, Clock = () => clock };
            m.Track = new TrackInfo { Title = "x", Playing = true, Accent = album };
            var here = new List<Rest> { m.Rest };                    // music playing
            m.StartTimer(5);
            here.Add(m.Rest);                                        // the timer beats the music
            m.MicApp = "Obs64";
            here.Add(m.Rest);                                        // the mic beats the timer
            m.Meeting = new Meeting("Standup", clock.AddMinutes(2), clock.AddMinutes(20), "", null, false);
            here.Add(m.Rest);                                        // the meeting beats the mic
            // Set directly, without letting the timer run out, so only the priority order is being
            // tested.
            m.TimerRang = true;
            here.Add(m.Rest);                                        // time's up beats the meeting
            m.Call = new CallInfo { App = "Teams", Muted = true };
            here.Add(m.Rest);                                        // and the call beats it
            // A paused track and a meeting nine minutes away should leave the rest tab hidden, so
            // neither is enough on its own.
            var none = new IslandModel { Now = () => now, Clock = () => clock,
                Track = new TrackInfo { Title = "x", Playing = false },
                Meeting = new Meeting("Later", clock.AddMinutes(9), clock.AddMinutes(20), "", null, false) };
            // The collection literal gives the expected order, lowest priority first.
            return Expect(here.SequenceEqual([Rest.Music, Rest.Timer, Rest.Mic, Rest.Meeting, Rest.TimeUp, Rest.Call]), Join(here))
                   ?? Expect(none.Rest == Rest.None, $"paused music, a meeting in 9 min: {none.Rest}");
        });

        Check("motion: Fluent's curves — out of the edge on decelerate (333 ms), back on accelerate (167 ms), no overshoot", () =>
        {
            // Samples both easing curves at 201 evenly spaced points from 0 to 1 inclusive. It
            // records each curve's peak and whether Decelerate never falls.
            var peakOut = 0d; var peakIn = 0d; var last = 0d; var monotone = true;
            (int Out, int In, int Hover) ms = (Motion.EnterMs, Motion.ExitMs, Motion.HoverMs);
            foreach (var i in Enumerable.Range(0, 201))
            {
                var o = Motion.Decelerate.Ease(i / 200d);
                // The 1e-12 tolerance lets rounding noise still count as non-decreasing.
                monotone &= o >= last - 1e-12;
                last = o; peakOut = Math.Max(peakOut, o);
                // Only Accelerate's peak is kept; its monotonicity is not tracked.
                peakIn = Math.Max(peakIn, Motion.Accelerate.Ease(i / 200d));
            }
            // A peak above 1 by more than about 1e-9 would mean the curve overshoots.
            return Expect(Motion.Decelerate.Ease(0) == 0 && Motion.Decelerate.Ease(1) == 1 && monotone && peakOut <= 1.000000001 && peakIn <= 1.000000001, $"peaks {peakOut} {peakIn}, monotone {monotone}")
                   ?? Expect(Motion.Decelerate.Ease(0.1) > 0.4 && Motion.Accelerate.Ease(0.5) < 0.2, $"fast out {Motion.Decelerate.Ease(0.1):0.00}, slow start back {Motion.Accelerate.Ease(0.5):0.00}")
                   ?? Expect(ms.Out is >= 250 and <= 333 && ms.In == 167 && ms.Hover == 83, $"durations {ms}");
        });

        // A meeting two minutes away with a join link. It is shared by several full states, one
        // simple state, a rest moment and every band.
        var meeting = new Meeting("Design review", clock.AddMinutes(2), clock.AddMinutes(32),
            "", "https://us02web.zoom.us/j/8812345678", false);

        // One island view against one model, drawn the way it sits on screen.
        List<(string Name, IslandModel Model)> states =
        [
            ("music", Demo(null)),
            ("nothing playing", Demo(m => m.Track = null)),
            ("call", Demo(m =>
            {
                // A call that started four minutes before now. Card is also set to Call, so the
                // call card is shown directly.
                m.Call = new CallInfo { App = "WhatsApp", Since = now.AddMinutes(-4), Muted = false };
                m.Card = Card.Call;
            })),
            ("call muted, End found nothing", Demo(m =>
            {
                // The same call, muted. The Mute button should therefore read Unmute.
                m.Call = new CallInfo { App = "WhatsApp", Since = now.AddMinutes(-4), Muted = true };
                m.Card = Card.Call;
                // The note comes from CallRules.Pill given a NotFound hang-up outcome, and the
                // call card shows it.
                m.Note = CallRules.Pill(HangUpOutcome.NotFound, "WhatsApp", false);
            })),
            ("call and a timer: six words", Demo(m =>
            {
                // A 25-minute timer plus a call, so both words join the core four and the row
                // holds six.
                m.StartTimer(25);
                m.Call = new CallInfo { App = "Microsoft Teams", Since = now.AddMinutes(-4), Muted = false };
                m.Card = Card.Call;
            })),
            ("timer", Demo(m => m.StartTimer(25))),
            ("timer paused", Demo(m => { m.StartTimer(25); m.PauseTimer(); })),
            ("time's up", Demo(m =>
            {
                // The timer state is written directly instead of run: it lasted 25 minutes, ended
                // exactly at now and has already rung.
                m.TimerStart = now.AddMinutes(-25);
                m.TimerEnd = now;
                m.TimerRang = true;
                m.Card = Card.Timer;
            })),
            ("timer presets", Demo(m => m.Card = Card.Timer)),
            ("today, meeting", Demo(m =>
            {
                m.Meeting = meeting;
                m.Card = Card.Today;
            })),
            ("today, no calendar", Demo(m =>
            {
                // The calendar is not set, so Today shows its no-calendar state.
                m.CalendarSet = false;
                m.Card = Card.Today;
            })),
            ("shelf", Demo(m => m.Card = Card.Shelf)),
            ("shelf, clipboard", Demo(m => { m.Card = Card.Shelf; m.ShelfTab = ShelfTab.Clips; })),
            ("shelf, empty", Demo(m => { m.Card = Card.Shelf; m.Shelf = new List<string>(); })),
            ("all", Demo(m => m.Card = Card.All)),
            ("licence, the free day over", Demo(m => m.License = new LicenseRules.Verdict(LicenseRules.State.Expired, 0, 0))),
            ("licence, the month lapsed, the site's word", Demo(m =>
            {
                m.License = new LicenseRules.Verdict(LicenseRules.State.Lapsed, 60 * 340, 0);
                // The licence card should repeat this text word for word; the licence check looks
                // for it in the drawn text.
                m.LicenseNote = "This subscription is not active any more (canceled).";
            })),
        ];

        // Simple's states: the same moments as everything's, with Mode set.
        List<(string Name, IslandModel Model)> simpleStates =
        [
            ("simple, music", Simple()),
            ("simple, nothing playing", Simple(m => m.Track = null)),
            ("simple, call", Simple(m => m.Call = new CallInfo { App = "WhatsApp", Since = now.AddMinutes(-4), Muted = false })),
            ("simple, timer", Simple(m => m.StartTimer(25))),
            ("simple, time's up", Simple(m =>
            {
                // The same rung timer as the full state, without setting Card; Simple should show
                // the timer on its own.
                m.TimerStart = now.AddMinutes(-25);
                m.TimerEnd = now;
                m.TimerRang = true;
            })),
            ("simple, the meeting 2 min away (Shelf picked): its Join", Simple(m =>
            {
                // Shelf is picked first. In Simple, the meeting two minutes away with a Join
                // should still be what shows.
                m.Meeting = meeting;
                m.Pick(Card.Shelf);
            })),
            ("simple, a meeting in 8 min, Today asked: the music", Simple(m =>
            {
                // Eight minutes away, with a link: too far off to take over, so Music stays even
                // though Today was asked for.
                m.Meeting = new Meeting("Review", clock.AddMinutes(8), clock.AddMinutes(30), "", meeting.Link, false);
                m.Card = Card.Today;
            })),
            ("simple, the free day over", Simple(m => m.License = new LicenseRules.Verdict(LicenseRules.State.Expired, 0, 0))),
        ];

        // Every view on screen: the island in each state, each band, each rest tab.
        List<(string Name, Border View)> Views()
        {
            // One island view for every full and simple state, in list order. Checks that walk
            // Views() put each name in front of their failure text.
            List<(string Name, Border View)> views = states.Concat(simpleStates).Select(s => (s.Name, Island(s.Model))).ToList();
            // Every band kind is drawn from one model that has everything set at once, so each
            // band must choose its content from Peek alone.
            PeekKind[] kinds = [PeekKind.Track, PeekKind.Call, PeekKind.TimerRang, PeekKind.Meeting, PeekKind.Note, PeekKind.Shelf, PeekKind.Welcome, PeekKind.Done];
            foreach (var kind in kinds)
            {
                // Sets a call, a meeting, a rung timer, a note and a done text together, so every
                // band kind has its data present.
                var model = Demo(x =>
                {
                    x.Peek = kind;
                    x.Call = new CallInfo { App = "Zoom" };
                    x.Meeting = meeting;
                    x.TimerStart = now.AddMinutes(-5);
                    x.TimerEnd = now;
                    x.TimerRang = true;
                    x.Note = CallRules.Pill(HangUpOutcome.NotFound, "Zoom", true);
                    // The Done band's text, built by DoneRules.Words.
                    x.DoneSaid = DoneRules.Words(DoneNews.Done, "Render — Blender — scene_final_v3.blend", 15, true);
                });
                // Bands are laid out at 360 × 56, the band size the flush check expects.
                views.Add(($"band {kind}", Laid(new PeekView(model), 360, 56)));
            }
            // Each rest moment is laid out at the size the LipView reports after Set.
            foreach (var (name, model) in Rests())
            {
                var rest = new LipView();
                rest.Set(model);
                // The LipView has to be Set before its Size is read, because the size depends on
                // the model.
                views.Add(("rest " + name, Laid(rest, rest.Size.Width, rest.Size.Height)));
            }
            return views;
        }

        // The rest tab's moments.
        IEnumerable<(string Name, IslandModel Model)> Rests()
        {
            // Each moment builds a fresh model, so enumerating Rests twice gives separate models.
            yield return ("nothing", Demo(m => m.Track = null));
            yield return ("music", Demo(null));
            yield return ("call", Demo(m => m.Call = new CallInfo { App = "WhatsApp", Since = now.AddMinutes(-4) }));
            yield return ("timer", Demo(m => m.StartTimer(25)));
            yield return ("time's up", Demo(m =>
            {
                m.TimerEnd = now;
                m.TimerRang = true;
            }));
            yield return ("meeting", Demo(m => m.Meeting = meeting));
            yield return ("mic", Demo(m =>
            {
                // The track is cleared so that only the app on the mic is live.
                m.Track = null;
                m.MicApp = "Obs64";
            }));
        }

        Check("flush: the island (520 × 164, the Mac's width), the band and the rest tab are black, flush to the top edge — no float, no stroke, no shadow, only the bottom corners rounded (24, 18, 10: the Mac's drop); nothing live, hidden", () =>
        {
            // Island, band and tab are each checked with Flush. Flush reads the declared Width,
            // Height, Margin and brushes, so the tab does not need a layout pass first.
            var island = Island(Demo());
            var band = Laid(new PeekView(Demo(m => m.Peek = PeekKind.Track)), 360, 56);
            var tab = new LipView();
            tab.Set(Demo());                                            // Demo() is music playing: the cover is the rest
            var quiet = new LipView();
            quiet.Set(Demo(m => m.Track = null));
            // The quiet tab is laid out because the edge line's position and Bounds are read
            // below.
            Laid(quiet, quiet.Size.Width, quiet.Size.Height);
            // Collects every Border whose solid background has any alpha. At rest, only the edge
            // line should qualify.
            var livers = Find<Border>(quiet).Where(b => b.Background is ISolidColorBrush x && x.Color.A > 0).ToList();
            var line = livers.FirstOrDefault(b => b.Classes.Contains("edge-line"));
            // OpenWindow is compared with the island's own size, so the window adds no room around
            // the island.
            var window = IslandGeometry.OpenWindow;
            // The window, the island, the band and the tab are tested in turn; the first failure
            // ends the chain.
            return Expect(window == (520d, 164d), "the windows carry no float")
                   ?? Flush("island", island, 520, 164, 24)
                   ?? Flush("band", band, 360, 56, 18)
                   ?? Flush("tab", tab, 208, 32, 10)
                   ?? Expect(tab.Kind == Rest.Music && quiet.Kind == Rest.None && quiet.Size == (208d, 22d), $"rest {tab.Kind}, {quiet.Kind} {quiet.Size}")
                   ?? Expect(livers.Count == 1 && line is not null
                             && At(line, quiet).Y == 0 && line.Bounds.Height == 1
                             && line.Background is ISolidColorBrush l && l.Color is { R: 255, G: 255, B: 255, A: 46 },
                             "at rest, nothing live: not hidden (only a 1-epx line of 18 % white at the edge)");
        });

        Check("words: one row, the card shown white on a 12 % pill, the others at 65 %, the same weight either way; each a 40 × 40 target reaching the top edge, all inside the island (six with a call and a timer); none marked over the licence card", () =>
        {
            // Walks every full state and returns at the first mismatch, with the state's name in
            // the message.
            foreach (var (name, m) in states)
            {
                var island = Island(m);
                // The words are Borders classed word. Their automation names carry the card words.
                var words = Find<Border>(island).Where(b => b.Classes.Contains("word")).ToList();
                var titles = words.Select(AutomationProperties.GetName).ToList();
                // The word names must equal WordOf for each of the model's words, in the model's
                // order.
                if (!titles.SequenceEqual(m.Words.Select(IslandModel.WordOf)))
                    return $"{name}: words {Join(titles)}";
                var shown = words.Where(w => w.Classes.Contains("shown")).ToList();
                // A locked licence marks no word. Otherwise exactly one word is marked, and its
                // name must be the shown card's word.
                if (m.License.Locked ? shown.Count != 0 : shown.Count != 1 || AutomationProperties.GetName(shown[0]) != IslandModel.WordOf(m.Shown))
                    return $"{name}: marked {Join(shown.Select(AutomationProperties.GetName))}, shown {m.Shown}";
                foreach (var word in words)
                {
                    var on = word.Classes.Contains("shown");
                    // Each word is a Border holding a pill Border holding a TextBlock. If that
                    // shape changes, the casts throw, and Check reports the throw as a failure.
                    var pill = (Border)word.Child!;
                    var said = (TextBlock)pill.Child!;
                    // A capsule: the top-left corner radius equals half the pill's height.
                    if (on && !(Is(pill.Background, Theme.Pressed) && Is(said.Foreground, Theme.T1) && pill.CornerRadius.TopLeft == pill.Height / 2))
                        return $"{name}: the shown word is not white on a 12 % pill";
                    // An unmarked pill has no background at all, or one that is fully transparent.
                    if (!on && !(Is(said.Foreground, Theme.T2) && (pill.Background is null || pill.Background is ISolidColorBrush { Color.A: 0 })))
                        return $"{name}: {AutomationProperties.GetName(word)} not at 65 %";
                    // A marked word and an unmarked one must share one weight, so the row's widths
                    // do not change when the card changes.
                    if (said.FontWeight != FontWeight.Regular)
                        return $"{name}: {AutomationProperties.GetName(word)} at {said.FontWeight} (one weight: no jump when the card changes)";
                    // At returns NaN when the word shares no visual tree with the island. NaN != 0
                    // is true, so such a word fails here.
                    if (word.Bounds.Width < 40 || word.Bounds.Height < 40 || At(word, island).Y != 0)
                        return $"{name}: {AutomationProperties.GetName(word)} target {word.Bounds.Width:0} × {word.Bounds.Height:0} at {At(word, island).Y}";
                    // The word's horizontal span must stay within the island's width.
                    if (At(word, island).X < 0 || At(word, island).X + word.Bounds.Width > island.Bounds.Width)
                        return $"{name}: {AutomationProperties.GetName(word)} out of the island ({At(word, island).X:0} + {word.Bounds.Width:0} of {island.Bounds.Width:0})";
                }
            }
            return null;
        });

        Check("All, the Mac's: a line of moments — Your day, On a call, Screen, Around you, only those with a tile — and the chosen one's tools as tiles; Settings a round button at the end; only what Solriria for Windows has; every target ≥ 40 epx", () =>
        {
            // The model of the state named "all", which already has Card set to All.
            var island = Island(states.First(s => s.Name == "all").Model);
            var moments = Find<Border>(island).Where(b => b.Classes.Contains("all-moment")).Select(AutomationProperties.GetName).ToList();
            var shown = Find<Border>(island).Where(b => b.Classes.Contains("all-moment") && b.Classes.Contains("shown"))
                .Select(AutomationProperties.GetName).ToList();
            // Tiles and the settings button are found by style class across the whole island.
            var tiles = Find<Border>(island).Where(b => b.Classes.Contains("all-tile")).ToList();
            var settings = Find<Border>(island).Where(b => b.Classes.Contains("all-settings")).ToList();
            // Names that must not appear in any text on the island. They are matched as
            // substrings, so "Tools" also catches "More tools".
            string[] mac = ["Mirror", "Veil", "AirPods", "Photo", "While you were away",
                "Discover", "More tools", "Tools", "Nearby"];
            var texts = Find<TextBlock>(island).Select(t => t.Text ?? "").ToList();
            // Every moment, tile and settings button counts as a target for the 40 × 40 rule.
            var targets = Find<Border>(island).Where(b => b.Classes.Contains("all-moment") || b.Classes.Contains("all-tile")
                                                       || b.Classes.Contains("all-settings")).ToList();
            // Adds a battery level and a call. The moments should stay the same, and All should
            // open on the call's tiles.
            var busy = Island(Demo(m =>
            {
                m.Card = Card.All;
                m.Battery = 82;
                m.Call = new CallInfo { App = "Zoom", Since = now.AddMinutes(-2) };
            }));
            var busyMoments = Find<Border>(busy).Where(b => b.Classes.Contains("all-moment")).Select(AutomationProperties.GetName).ToList();
            var busyTiles = Find<Border>(busy).Where(b => b.Classes.Contains("all-tile")).Select(AutomationProperties.GetName).ToList();
            // Without a battery the moments are unchanged; the message explains that Around you
            // shows for the Wi-Fi alone.
            return Expect(Join(moments) == "Your day On a call Screen Around you", "moments (no battery: Around you for the Wi-Fi alone): " + Join(moments))
                   ?? Expect(Join(shown) == "Your day", "chosen: " + Join(shown))
                   ?? Expect(Join(tiles.Select(AutomationProperties.GetName)) == "Timer Calendar Notes Last 24 h", "Your day's tiles: " + Join(tiles.Select(AutomationProperties.GetName)))
                   ?? Expect(settings.Count == 1 && AutomationProperties.GetName(settings[0]) == "Settings", "the Settings round button")
                   ?? Expect(!texts.Any(s => mac.Any(x => s.Contains(x))), "a Mac-only feature is listed: " + Join(texts.Where(s => mac.Any(x => s.Contains(x)))))
                   ?? Expect(targets.All(r => r.Bounds.Height >= 40 && r.Bounds.Width >= 40), "a target under 40 epx")
                   ?? Expect(!texts.Contains("Clipboard") && !texts.Contains("Report a problem"), "Clipboard lives in Shelf, Report a problem in Settings")
                   ?? Expect(Join(busyMoments) == "Your day On a call Screen Around you", "with a battery and a call: " + Join(busyMoments))
                   ?? Expect(Join(busyTiles) == "This call Prompter", "during a call All opens on On a call: " + Join(busyTiles));
        });

        Check("All: a moment shows its tiles, a tile does what it says — Timer and This call open their card, the others their tool; Done? and the Prompter lit while on; the battery's figure; the tiles fit the island", () =>
        {
            // Said records each action. The expected string at the end is the whole click
            // sequence, in order.
            var did = new Said();
            var model = Demo(x =>
            {
                x.Card = Card.All;
                x.Battery = 64;
                x.Call = new CallInfo { App = "Teams", Since = now };
            });
            // Set after Demo, so every island rebuilt from this model reports to the same
            // recorder.
            model.Actions = did;
            var island = Island(model);
            // Later lookups rebuild the island from the model, so a state change made by an
            // earlier click shows up in the views that follow.
            Click(Tile(island, "Prompter"));
            Click(MomentOf(island, "Screen"));
            // After choosing Screen the island is rebuilt, and its tiles should be Done? and
            // Numbers.
            var screen = (Chosen: model.AllMoment,
                Tiles: Join(Find<Border>(Island(model)).Where(b => b.Classes.Contains("all-tile")).Select(AutomationProperties.GetName)));
            Click(Tile(Island(model), "Done?"));
            Click(Tile(Island(model), "Numbers"));
            // AllMoment is set directly and the island rebuilt, to reach the Around tiles without
            // clicking a moment.
            model.AllMoment = Moment.Around;
            var around = Island(model);
            // Read before the click. Expected to contain "64 %", from Battery = 64.
            var battery = Find<TextBlock>(Tile(around, "Battery")).Select(t => t.Text).ToList();
            Click(Tile(around, "Battery"));
            Click(Tile(Island(model), "Wi-Fi"));
            model.AllMoment = Moment.Day;
            // Back on Day, each of the day's tools is clicked in turn. Each should add an OpenTool
            // entry.
            Click(Tile(Island(model), "Calendar"));
            Click(Tile(Island(model), "Notes"));
            Click(Tile(Island(model), "Last 24 h"));
            // With three open to-dos, the Notes tile should read "3 to do".
            model.TodoOpen = 3;
            var notes = Find<TextBlock>(Tile(Island(model), "Notes")).Select(t => t.Text).ToList();
            // The Timer tile adds nothing to did. It should switch model.Card to Timer instead.
            Click(Tile(Island(model), "Timer"));
            // The Done band's clickable part is the first Border whose child is a Grid. Clicking
            // it should record SeeDone.
            Click(Find<Border>(Laid(new PeekView(Demo(x =>
            {
                x.Peek = PeekKind.Done;
                x.DoneSaid = DoneRules.Words(DoneNews.Done, "Render — Blender", 15, true);
                x.Actions = did;
            })), 360, 56)).First(b => b.Child is Grid));
            var opened = model.Card;
            // A separate model that is watching a render. Its Done? tile should be lit, with a T1
            // dot and the word Watching.
            var watching = Tile(Island(Demo(x =>
            {
                x.Card = Card.All;
                x.AllMoment = Moment.Screen;
                x.Watching = "Render — Blender";
            })), "Done?");
            // The dot is the first child of the tile's StackPanel.
            var dot = (Border)((StackPanel)watching.Child!).Children[0];
            var day = Island(Demo(x =>
            {
                x.Card = Card.All;
                x.AllMoment = Moment.Day;
            }));
            // The right-most edge of any Day tile, measured from the island's left. It must not
            // pass 496.5 inside the 520-wide island.
            var reach = Find<Border>(day).Where(b => b.Classes.Contains("all-tile")).Max(b => At(b, day).X + b.Bounds.Width);
            return Expect(Join(did.Did) == "OpenTool Prompter OpenTool Done OpenTool Numbers OpenTool Battery OpenTool Wifi OpenTool Calendar OpenTool Notes OpenTool LastDay SeeDone", "did: " + Join(did.Did))
                   ?? Expect(screen.Chosen == Moment.Screen && screen.Tiles == "Done? Numbers", $"Screen chosen: {screen}")
                   ?? Expect(notes.Contains("3 to do"), "Notes' tile: " + Join(notes))
                   ?? Expect(battery.Contains("64 %"), "battery: " + Join(battery))
                   ?? Expect(opened == Card.Timer, $"Timer tile → {opened}")
                   ?? Expect(watching.Classes.Contains("lit") && Is(dot.Background, Theme.T1) && Find<TextBlock>(watching).Any(t => t.Text == "Watching"), "Done? not lit while watching")
                   ?? Expect(reach <= 496.5, $"tiles end at {reach}");
        });

        Check("Shelf: a segment Files | Clipboard — the clipboard is its second tab — the tab shown marked, each a 40-epx target", () =>
        {
            (ShelfTab Tab, bool OnClipboard)[] tabs = [(ShelfTab.Shelf, false), (ShelfTab.Clips, true)];
            // Each tab is drawn from its own model. The Shelf tab expects Files to be marked; the
            // Clips tab expects Clipboard.
            foreach (var (tab, onClipboard) in tabs)
            {
                var island = Island(Demo(m => { m.Card = Card.Shelf; m.ShelfTab = tab; }));
                var segment = Find<Border>(island).Where(b => b.Classes.Contains("segment-item")).ToList();
                var titles = segment.Select(AutomationProperties.GetName).ToList();
                var shown = segment.Where(b => b.Classes.Contains("shown")).Select(AutomationProperties.GetName).ToList();
                var names = Find<TextBlock>(island).Select(t => t.Text).ToList();
                // The segment's names must be exactly Files then Clipboard, whichever tab is
                // shown.
                if (!titles.SequenceEqual(["Files", "Clipboard"])) return Join(titles);
                if (shown.Count != 1 || shown[0] != (onClipboard ? "Clipboard" : "Files")) return $"{tab}: marked {Join(shown)}";
                // A clip's text must appear only on the clipboard tab, and a file name only on the
                // files tab.
                if (onClipboard != names.Contains("F02-A1") || onClipboard == names.Contains("Brief.pdf")) return $"{tab}: the wrong list under it";
                // Every segment item must be at least 40 wide and 40 tall.
                if (segment.Any(b => b.Bounds.Width < 40 || b.Bounds.Height < 40)) return "a tab under 40 epx";
            }
            return null;
        });

        Check("buttons say what they do: Mute and End on a call, Pause · Stop · 5 min on a timer (the Mac's order, one plus sign), Join on the meeting — End and Join coral with black words; the others the Mac's well (corners 10, a hairline)", () =>
        {
            // The views are built from the shared state models, found by name.
            var call = Island(states.First(s => s.Name == "call").Model);
            var muted = Island(states.First(s => s.Name.StartsWith("call muted")).Model);
            var timer = Island(states.First(s => s.Name == "timer").Model);
            var paused = Island(states.First(s => s.Name == "timer paused").Model);
            var today = Island(states.First(s => s.Name == "today, meeting").Model);
            // The call's band is laid out at band size and checked alongside the island views.
            var peek = Laid(new PeekView(Demo(m => { m.Peek = PeekKind.Call; m.Call = new CallInfo { App = "Zoom", Muted = false }; })), 360, 56);

            // the coral pill, black on it, at target size — and it is one per view
            (Border View, string Role)[] coral =
            [
                (call, "end"), (today, "join"), (peek, "end"),
            ];
            // Single throws when a view has none or several buttons with the role's class, and
            // Check reports the throw as a failure.
            foreach (var (view, role) in coral)
            {
                var button = Find<Border>(view).Single(b => b.Classes.Contains(role));
                var pill = (Border)button.Child!;
                if (!(Is(pill.Background, Theme.CoralBrush) && pill.CornerRadius.TopLeft == pill.Height / 2))
                    return role + ": not a coral capsule";
                // Both the words and the vector glyphs inside a coral button must use OnCoral.
                if (Find<TextBlock>(button).Any(t => !Is(t.Foreground, Theme.OnCoral)) ||
                    Find<Path>(button).Any(p => !Is(p.Fill, Theme.OnCoral)))
                    return role + ": not black on coral";
                if (button.Bounds.Width < 40 || button.Bounds.Height < 40) return $"{role}: target {button.Bounds.Size}";
            }
            // the others: the Mac's well — corners 10, a hairline
            foreach (var view in new[] { call, timer })
            foreach (var well in Find<Border>(view).Where(b => b.Classes.Contains("action") && !b.Classes.Contains("end")))
            {
                var pill = (Border)well.Child!;
                if (pill.CornerRadius.TopLeft != 10 || pill.BorderThickness.Left != 1 || !Is(pill.BorderBrush, Theme.Hair))
                    return AutomationProperties.GetName(well) + ": not the Mac's well";
                if (Find<TextBlock>(well).Any(t => t.Text?.Contains('+') ?? false))
                    return AutomationProperties.GetName(well) + ": a plus sign in the word";
            }
            // Words reads the action names in tree order, so the order counts: a timer's buttons
            // read Pause Stop 5 min.
            return Expect(Words(call).SequenceEqual(["Mute", "End"]), "call: " + Join(Words(call)))
                   ?? Expect(Words(muted).SequenceEqual(["Unmute", "End"]), "muted: " + Join(Words(muted)))
                   ?? Expect(Words(timer).SequenceEqual(["Pause", "Stop", "5 min"]), "timer: " + Join(Words(timer)))
                   ?? Expect(Words(paused).SequenceEqual(["Resume", "Stop", "5 min"]), "paused: " + Join(Words(paused)))
                   ?? Expect(Words(today).SequenceEqual(["Join"]), "today: " + Join(Words(today)))
                   ?? Expect(Words(peek).SequenceEqual(["Mute", "End"]), "the call's band: " + Join(Words(peek)));
        });

        Check("licence: the free day over → the card says so, Enter key and Buy; the month lapsed → Try again and Manage, the site's word; the words stay; a trial or a key → the cards as ever", () =>
        {
            // Expired is the over-state and Lapsed the ended subscription. A trial with 5 left and
            // a licensed key follow as controls.
            var over = Island(states.First(s => s.Name == "licence, the free day over").Model);
            var lapsed = Island(states.First(s => s.Name.StartsWith("licence, the month lapsed")).Model);
            var live = Island(Demo(m => m.License = new LicenseRules.Verdict(LicenseRules.State.Trial, 0, 5)));
            var key = Island(Demo(m => m.License = new LicenseRules.Verdict(LicenseRules.State.Licensed, 0, 0)));
            // Checks only the two locked cards. Their buttons must be 40-unit targets, and no text
            // may be cut.
            foreach (var (name, island) in new[] { ("over", over), ("lapsed", lapsed) })
            {
                foreach (var b in Find<Border>(island).Where(b => b.Classes.Contains("action")))
                    if (b.Bounds.Width < 40 || b.Bounds.Height < 40)
                        return $"{name}: {AutomationProperties.GetName(b)} target {b.Bounds.Size}";
                // Only visible, non-empty text is measured.
                foreach (var t in Find<TextBlock>(island).Where(t => !string.IsNullOrEmpty(t.Text) && t.IsEffectivelyVisible))
                {
                    // the same words wrapped into the block's own width must fit its height
                    var wrapped = new TextBlock { Text = t.Text, FontSize = t.FontSize, FontWeight = t.FontWeight, FontFamily = t.FontFamily,
                        LineHeight = t.LineHeight, TextWrapping = TextWrapping.Wrap };
                    // Measured at the block's laid-out width with unlimited height. A wrapped
                    // height more than half a unit over the laid-out height means the text was
                    // cut.
                    wrapped.Measure(new(t.Bounds.Width, double.PositiveInfinity));
                    if (wrapped.DesiredSize.Height > t.Bounds.Height + 0.5)
                        return $"{name}: cut — \"{t.Text}\"";
                }
            }
            // The locked cards' buttons, read in tree order.
            return Expect(Words(over).SequenceEqual(["Enter key", "Buy"]), "over: " + Join(Words(over)))
                   ?? Expect(Text(over).Contains("Your free day is over") && Text(over).Contains("Solriria is $1.99 a month, or $14.99 once."), "over: " + Join(Text(over)))
                   ?? Expect(Words(lapsed).SequenceEqual(["Try again", "Manage"]), "lapsed: " + Join(Words(lapsed)))
                   ?? Expect(Text(lapsed).Contains("Your subscription has ended") && Text(lapsed).Contains("This subscription is not active any more (canceled)."), "lapsed: " + Join(Text(lapsed)))
                   ?? Expect(Find<Border>(over).Count(b => b.Classes.Contains("word")) == 4, $"{Find<Border>(over).Count(b => b.Classes.Contains("word"))} words over the licence card")
                   ?? Expect(Find<Border>(over).All(b => !b.Classes.Contains("lens")), "the play lens behind the card")
                   ?? Expect(Find<Border>(live).Any(b => b.Classes.Contains("lens")) && Find<Border>(key).Any(b => b.Classes.Contains("lens")), "a trial or a key does not show the music");
        });

        Check("coral: only on Join, End and a timer's ring — one per view, never anywhere else", () =>
        {
            // Views() builds every island, band and rest view afresh on each call.
            foreach (var (name, view) in Views())
            {
                // Holds the distinct owners of coral found in one view. Two pieces of coral inside
                // one owner count once.
                var marks = new HashSet<StyledElement>();
                foreach (var element in Find<StyledElement>(view))
                {
                    // Elements whose painted brushes include no coral are skipped.
                    if (!Brushes(element).Any(Coralish)) continue;
                    // The owner is the element itself or its nearest logical ancestor that carries
                    // a join, end or timer class.
                    var owner = Up(element).FirstOrDefault(e => e.Classes.Contains("join") || e.Classes.Contains("end") || e.Classes.Contains("timer"));
                    if (owner is null) return $"{name}: coral on a {element.GetType().Name} that is no Join, End or timer";
                    marks.Add(owner);
                }
                // More than one distinct owner in a single view fails.
                if (marks.Count > 1) return $"{name}: {marks.Count} coral things";
            }
            return null;
        });

        Check("Music, the Mac's: an 80 cover (corners 10), the artist alone, the play lens white 36 with a black glyph; the album's colour on the time, under the title's column only, the time left with a true minus; never coral", () =>
        {
            var music = Island(Demo());
            // Exactly one lens is expected; Single throws otherwise.
            var lens = Find<Border>(music).Single(b => b.Classes.Contains("lens"));
            var play = (Border)lens.Child!;
            var glyph = Find<Path>(lens).Single();
            // Any Border painted in exactly the album's colour shows the colour is present.
            var coloured = Find<Border>(music).Any(b => b.Background is ISolidColorBrush x && x.Color == album);
            // The cover is the first Border whose declared Width and Height are both 80.
            var cover = Find<Border>(music).First(b => b.Width == 80 && b.Height == 80);
            var pen = Find<Border>(music).First(b => b.Background is ISolidColorBrush x && x.Color == album);
            var title = Find<TextBlock>(music).First(t => t.Text == "Slow Light");
            // Any text containing the artist's name is collected; exactly one, holding the name
            // alone, must exist.
            var artist = Find<TextBlock>(music).Where(t => t.Text?.Contains("Nora Vale") ?? false).ToList();
            // The time left must start with U+2212, the true minus sign, not a hyphen.
            var minus = Find<TextBlock>(music).Any(t => t.Text?.StartsWith("−") ?? false);
            return Expect(Is(play.Background, Theme.T1) && Is(glyph.Fill, Theme.OnCoral) && play.Width == 36, "the lens is not white 36 with a black glyph")
                   ?? Expect(cover.CornerRadius.TopLeft == 10, "the cover: 80, corners 10")
                   ?? Expect(At(pen, music).X >= At(title, music).X - 0.5 && At(pen, music).X + pen.Bounds.Width <= At(title, music).X + Math.Max(title.Bounds.Width, 1) + 260, "the time bar runs under the title's column only")
                   ?? Expect(artist.Count == 1 && artist[0].Text == "Nora Vale", "the artist only (the player is the cover's tip): " + Join(artist.Select(a => a.Text)))
                   ?? Expect(minus, "the time left with a true minus")
                   ?? Expect(coloured, "the album's colour is not on the time")
                   ?? Expect(!Find<StyledElement>(music).Any(e => Brushes(e).Any(Coralish)), "coral on the Music card");
        });

        Check("type: Windows' ramp only (12, 14, 20, 28 epx), regular or semibold, nothing under 12; the island's face is Segoe", () =>
        {
            // Walks every view's TextBlocks and stops at the first text that breaks the type
            // rules.
            foreach (var (name, island) in Views())
            foreach (var t in Find<TextBlock>(island))
            {
                // Theme.Sizes holds the allowed font sizes; any other size fails.
                if (!Theme.Sizes.Contains(t.FontSize)) return $"{name}: “{t.Text}” at {t.FontSize}";
                if ((t.FontWeight != FontWeight.Regular) && (t.FontWeight != FontWeight.SemiBold)) return $"{name}: “{t.Text}” {t.FontWeight}";
                // The family is compared with Theme.Font as a whole.
                if (t.FontFamily != Theme.Font) return $"{name}: “{t.Text}” in {t.FontFamily}";
                // A capitals test: more than three characters, unchanged by upper-casing, at least
                // one letter and no digit. "Join" fails it and so passes; "5 MIN" contains a
                // digit, so it is not flagged.
                if ((t.Text ?? "").Length > 3 && t.Text == t.Text!.ToUpperInvariant() && t.Text.Any(char.IsLetter) && !t.Text.Any(char.IsDigit))
                    return name + ": “" + t.Text + "” in capitals";
            }
            // The theme font's first family name must start with the expected face.
            return Expect(Theme.Font.FamilyNames.FirstOrDefault()?.StartsWith("Segoe UI") ?? false, Theme.Font.ToString());
        });

        Check("contrast: every word on the island ≥ 4.5:1 on what is under it (a disabled control, shown at 45 %, aside)", () =>
        {
            foreach (var (name, island) in Views())
            {
                // The base ground is black. When the view has a radial gradient, its first stop is
                // laid over black at full strength.
                Color ground = Theme.Black;
                if (Find<Border>(island).Select(b => b.Background).OfType<RadialGradientBrush>().FirstOrDefault() is { } sheen)
                    ground = Over(sheen.GradientStops[0].Color, 1, ground);
                foreach (var t in Find<TextBlock>(island))
                {
                    if (string.IsNullOrEmpty(t.Text)) continue;
                    // path[0] is the text itself; the rest are its logical ancestors, up to the
                    // root.
                    var path = Up(t).ToList();
                    // Text under any hidden or faded ancestor is skipped, which is how a control
                    // shown at 45 % is left out.
                    if (path.OfType<Visual>().Any(v => !v.IsVisible || v.Opacity < 1)) continue;   // a disabled control, at 45 %
                    var backdrop = ground;
                    // From the outermost ancestor inward, each solid Border or Panel background is
                    // composited over what lies beneath it. Index 0, the text itself, is skipped.
                    for (var i = path.Count - 1; i >= 1; i--)       // under the skin, outermost first
                        if (Back(path[i]) is ISolidColorBrush b) backdrop = Over(b.Color, b.Opacity, backdrop);
                    // A text with a gradient or no foreground at all fails instead of being
                    // skipped.
                    if (t.Foreground is not ISolidColorBrush f) return $"{name}: “{t.Text}” has no plain colour";
                    // The text colour is first composited over the backdrop, so a translucent
                    // foreground is judged by the colour that actually shows. Pure white on black
                    // gives 21:1.
                    var ratio = Ratio(Over(f.Color, f.Opacity, backdrop), backdrop);
                    if (ratio < 4.5) return $"{name}: “{t.Text}” at {ratio:0.00}:1";
                }
            }
            return null;
        });

        Check("rest tab: one fact — a call (mic, how long), a timer (coral ring, time LEFT — never a bare clock), music (cover, the album's bars)", () =>
        {
            // Each rest moment is laid out once and stored under its name.
            Dictionary<string, Border> rests = Rests().ToDictionary(s => s.Name, s =>
            {
                var c = new LipView();
                c.Set(s.Model);
                return Laid(c, c.Size.Width, c.Size.Height);
            });
            var timerWords = Text(rests["timer"]);
            var callWords = Text(rests["call"]);
            // The timer rest must contain a Grid classed timer that holds an Arc with a coral
            // stroke.
            var ringed = Find<Grid>(rests["timer"]).Any(g => g.Classes.Contains("timer")
                && Find<Arc>(g).Any(a => Coralish(a.Stroke)));
            // The music bars are a StackPanel classed bars whose Borders all carry the album
            // colour.
            var bars = Find<StackPanel>(rests["music"]).Any(p => p.Classes.Contains("bars")
                && Find<Border>(p).All(b => b.Background is ISolidColorBrush c && c.Color == album));
            // A 25-minute timer started at now reads 25:00 left. A call started four minutes ago
            // reads 4:00.
            return Expect(ringed && timerWords.Contains("25:00") && timerWords.Contains("left"), "timer: " + Join(timerWords))
                   ?? Expect(callWords.Contains("WhatsApp") && callWords.Contains("4:00"), "call: " + Join(callWords))
                   ?? Expect(bars && Text(rests["music"]).Contains("Slow Light"), "music: no bars in the album's colour")
                   ?? Expect(Text(rests["nothing"]).Count == 0, "hidden, and it says something");
        });

        Check("welcome: the first launch's band says its one line, whole (nothing cut), black and flush, no coral; pointing at it opens on what plays, else the shelf", () =>
        {
            // The welcome band, laid out at band size.
            var band = Laid(new PeekView(Demo(m => m.Peek = PeekKind.Welcome)), 360, 56);
            var words = Find<TextBlock>(band).Where(t => !string.IsNullOrEmpty(t.Text)).ToList();
            var said = string.Join(" ", words.Select(t => t.Text));
            // Whole or not at all: each word measured against the room it has.
            var cut = words.Where(t => { t.Measure(Size.Infinity); var need = t.DesiredSize.Width; t.InvalidateMeasure(); return need > t.Bounds.Width + 0.5; })
                .Select(t => t.Text).ToList();
            // These are models only: PeekCard is a model property, so no view is needed.
            var opening = Demo(m => m.Peek = PeekKind.Welcome);
            var quiet = Demo(m => { m.Peek = PeekKind.Welcome; m.Track = null; });
            // FirstRun.Line is compared with all of the band's texts joined by spaces.
            return Expect(said == FirstRun.Line, $"it says “{said}”")
                   ?? Expect(cut.Count == 0, "cut short: " + Join(cut.Select(c => $"“{c}”")))
                   ?? Expect(band.Classes.Contains("welcome") && band.Background is ISolidColorBrush b && b.Color == Theme.Black
                             && band.CornerRadius == new CornerRadius(0, 0, 18, 18), "not a black band flush to the edge")
                   ?? Expect(!Find<StyledElement>(band).Any(e => Brushes(e).Any(Coralish)), "coral on the welcome")
                   ?? Expect(!Find<Border>(band).Any(b => b.Classes.Contains("action")), "a button on the welcome: it is one line, the gesture is the point")
                   ?? Expect(opening.PeekCard == Card.Music && quiet.PeekCard == Card.Shelf,
                             $"it opens on {opening.PeekCard} (music playing), {quiet.PeekCard} (nothing)");
        });

        Check("the line at rest: seen on a dark desktop (≥ 1.5:1), not on a light one (≤ 1.1:1) — 18 % white does that by itself", () =>
        {
            // At rest nothing is live: the view draws only the edge line, 1 epx of 18 % white.
            var rest = new LipView();
            rest.Set(Demo(m => m.Track = null));
            Laid(rest, rest.Size.Width, rest.Size.Height);
            // Exactly one edge line is expected; Single throws otherwise.
            var line = Find<Border>(rest).Single(b => b.Classes.Contains("edge-line"));
            // The cast expects the edge line's background to be a solid brush.
            var ink = ((ISolidColorBrush)line.Background!).Color;
            // Each desktop ground is paired with whether the line should be seen on it.
            foreach (var (name, ground, on) in new[]
            {
                ("Windows 11 dark", Color.Parse("#202020"), true),
                ("Bloom, dark", Color.Parse("#0F1B33"), true),
                ("Windows 11 light", Color.Parse("#F3F3F3"), false),
                ("Bloom, light", Color.Parse("#D3E1F6"), false),
                ("white", Theme.White, false),
            })
            {
                // The line's colour is composited over each ground, then measured against that
                // ground. It must reach 1.5 where it should be seen, and stay at most 1.1
                // elsewhere.
                var ratio = Ratio(Over(ink, 1, ground), ground);
                if (on ? ratio < 1.5 : ratio > 1.1) return $"{name}: {ratio:0.00}:1";
            }
            // At rest the line is 64 wide and 1 tall.
            var resting = line.Bounds.Height == 1 && line.Bounds.Width == 64;
            return Expect(resting, $"the line {line.Bounds.Size}");
        });

        Check("repos: the drawing clock outlasts the island's way out and in (it stops only once they are drawn)", () =>
        {
            // Constants, so the comparison uses the values fixed in ReposRules and Motion.
            const int drawFor = ReposRules.DrawSettleMs, outMs = Motion.EnterMs, inMs = Motion.ExitMs;
            // Drawing must last at least as long as the way out and the way back added together.
            return Expect(drawFor >= outMs + inMs, $"{drawFor} ms after the last change, motion {outMs} + {inMs} ms");
        });

        Check("simple: one card — a call › the meeting the tab shows, two minutes before, when it has a Join › a timer under way or rung › Music (\"Nothing playing\" when nothing plays) — whatever was picked or asked for; back in Full, the pick is as it was", () =>
        {
            // Trace with t starting at now: Shelf is picked, then Simple gives Music with 0 words.
            // Today is asked with a meeting 5 minutes away and gives Music. A 5-minute timer gives
            // Timer. At +3 the meeting is two minutes away but has no link, so Timer stays. A link
            // gives Today with one Join. A call gives Call. With the call gone, t at +9 is past
            // the timer's end, so it rings and Timer stays. Stopped with no track, the card is
            // Music saying Nothing playing. Back in Full it is Shelf, with four words.
            var t = now;
            var m = new IslandModel { Now = () => t, Clock = () => new(t), License = new(LicenseRules.State.Licensed),
                Track = new TrackInfo { Title = "x", Playing = true } };
            m.Pick(Card.Shelf);                        // picked in Full — Shelf
            m.Mode = SolririaMode.Simple;
            // Captured as a tuple so it can be compared in one step with the expected (Music,
            // Music, 0).
            var inSimple = (m.Opening, m.Shown, m.Words.Count);
            m.Card = Card.Today;                       // Today asked
            m.Meeting = new Meeting("Review", new DateTimeOffset(t).AddMinutes(5), new DateTimeOffset(t).AddMinutes(30), "", null, false);
            var ask = (m.Opening, m.Shown);            // five minutes away — the Music
            m.StartTimer(5);
            var withTimer = (m.Opening, m.Shown);      // a timer under way
            t = t.AddMinutes(3);
            var inside = (m.Opening, m.Shown);         // two minutes away, no Join yet: still the timer
            // with copies the meeting record, changing only the link.
            m.Meeting = m.Meeting with { Link = "https://us02web.zoom.us/j/8812345678" };
            // The island is rebuilt from the model, and its join buttons are counted.
            var joinable = (m.Opening, m.Shown, Find<Border>(Island(m))
                .Count(b => b.Classes.Contains("join")));        // two minutes away and a Join: it opens here
            m.Call = new CallInfo { App = "Zoom", Since = t };
            var call = (m.Opening, m.Shown, m.Words.Count);     // and a call over the meeting too
            m.Call = null;
            t = t.AddMinutes(6);
            // Ticks once, so the timer that ended at +5 rings now, at +9.
            m.Tick();
            var up = (m.TimerRang, m.Opening);                 // time's up: the timer
            m.StopTimer();
            m.Track = null;
            var silent = m.Shown;                              // with nothing playing: still a Music card
            // The drawn text of the Music card, with no track playing.
            var said = Find<TextBlock>(Island(m)).Select(x => x.Text).ToList();
            m.Mode = SolririaMode.Full;
            m.Track = new TrackInfo { Title = "x", Playing = true };
            // Back in Full, the pick made before Simple should come back.
            var back = m.Opening;
            // Card is set to the opening card so that Shown can be compared.
            m.Card = back;                             // Full shows what was picked
            return Expect(inSimple == (Card.Music, Card.Music, 0), $"Shelf picked, music playing: {inSimple}")
                   ?? Expect(ask == (Card.Music, Card.Music), $"Today asked, a meeting in 5 min: {ask}")
                   ?? Expect(withTimer == (Card.Timer, Card.Timer), $"a timer, the meeting in 5 min: {withTimer}")
                   ?? Expect(inside == (Card.Timer, Card.Timer), $"the meeting in 2 min, no link, a timer: {inside}")
                   ?? Expect(joinable == (Card.Today, Card.Today, 1), $"the meeting in 2 min, its Join: {joinable}")
                   ?? Expect(call == (Card.Call, Card.Call, 0), $"a call and a timer: {call}")
                   ?? Expect(up == (true, Card.Timer), $"time's up: {up}")
                   ?? Expect(silent == Card.Music && said.Contains("Nothing playing"), $"nothing: {silent}, “{Join(said)}”")
                   ?? Expect(back == Card.Shelf && m.Shown == Card.Shelf && m.Words.Count == 4, $"back in Full: opens on {back} (Shelf was picked), shows {m.Shown}, {m.Words.Count} words");
        });

        Check("simple: no words and nothing that leads to Today, Shelf or All — no All row, no Shelf tab, no hidden card named; the card shown is a call, a timer, Music, or the meeting two minutes away with its Join", () =>
        {
            foreach (var (name, m) in simpleStates)
            {
                var island = Island(m);
                // Anything that would lead to a hidden card: words, All's moments and tiles, and
                // the Shelf's segment.
                var words = Find<Border>(island).Where(b => b.Classes.Contains("word") || b.Classes.Contains("all-moment")
                                                         || b.Classes.Contains("all-tile") || b.Classes.Contains("segment-item"))
                                                .Select(AutomationProperties.GetName).ToList();
                if (words.Count > 0) return $"{name}: {Join(words)} on the island";
                // A Join counts only when Today is shown, the meeting has a link,
                // MeetingRules.PeekNow says it is near at the model's clock, and a join button is
                // drawn.
                var joinable = m.Shown == Card.Today && m.Meeting is { Link: not null } m0
                    && MeetingRules.PeekNow(m0, m.Clock()) && Find<Border>(island).Any(b => b.Classes.Contains("join"));
                if (m.Shown is not (Card.Music or Card.Timer or Card.Call) && !joinable)
                    return $"{name}: shows {m.Shown}";
                // Any text that names a card Simple hides fails.
                if (Find<TextBlock>(island).Any(x => x.Text is "Today" or "Shelf" or "All" or "Clipboard"))
                    return name + ": a hidden card's name";
            }
            return null;
        });

        Check("settings: reachable in both modes from the open island, one click each — Full: All's round Settings button; Simple: its own Settings (a gear and its word, 65 %, a 40-epx target reaching the edge), on every card, the licence's too", () =>
        {
            var full = Demo(m => m.Card = Card.All);
            var said = new Said();
            full.Actions = said;
            // Full mode: the single Settings button in All must record exactly one Settings
            // action.
            Click(Find<Border>(Island(full)).Single(b => b.Classes.Contains("all-settings") && AutomationProperties.GetName(b) == "Settings"));
            if (!said.Did.SequenceEqual(["Settings"]))
                return "Full: All → Settings did " + Join(said.Did);
            // Demo's default island in Full must not carry the Simple-mode settings class.
            if (Find<Border>(Island(Demo())).Any(b => b.Classes.Contains("settings")))
                return "Full: a Settings target among the words";
            foreach (var (name, m) in simpleStates)
            {
                var s = new Said();
                // Replaces Actions on the shared simpleStates models. Anything that reads these
                // models later sees this recorder.
                m.Actions = s;
                var island = Island(m);
                var settings = Find<Border>(island).Where(b => b.Classes.Contains("settings")).ToList();
                if (settings.Count != 1) return $"{name}: {settings.Count} Settings";
                var button = settings[0];
                var at = At(button, island);
                // The button must be at least 40 × 40, sit at the top edge and stay inside the
                // island's width.
                if (button.Bounds.Width < 40 || button.Bounds.Height < 40 || at.Y != 0 ||
                    at.X < 0 || at.X + button.Bounds.Width > island.Bounds.Width)
                    return $"{name}: Settings {button.Bounds.Size} at {at}";
                var text = Find<TextBlock>(button).ToList();
                // One text only: the word Settings, in T2.
                if (text.Count != 1 || text[0].Text != "Settings" || !Is(text[0].Foreground, Theme.T2))
                    return name + ": Settings says " + Join(text.Select(w => w.Text));
                if (!Find<Path>(button).Any()) return name + ": no gear";
                Click(button);
                // A single click must record Settings and nothing else.
                if (!s.Did.SequenceEqual(["Settings"])) return name + ": a click on Settings did " + Join(s.Did);
            }
            return null;
        });

        Check("simple: a file dragged over the island or the top of the screen is refused — no drop effect, nothing on the Shelf, the island not opened on it; in Full it lands", () =>
        {
            // One file path, offered in the FileNames format.
            DataObject data = new();
            data.Set(DataFormats.FileNames, new[] { "C:\\Users\\x\\Desktop\\Plan.pdf" });
            foreach (var mode in new[] { SolririaMode.Full, SolririaMode.Simple })
            {
                // Full is expected to take the drop; Simple is expected to refuse it.
                var gets = mode == SolririaMode.Full;
                var m = Demo(x => x.Mode = mode);
                var said = new Said();
                m.Actions = said;
                // Drops on the island and returns the effects together with the island's recorder
                // list.
                var island = Drop(Island(m), said, data);

                Said top = new();
                var rest = new LipView();
                rest.Set(m);
                Laid(rest, rest.Size.Width, rest.Size.Height);
                // Wires the rest tab for dragging. The first callback adds files, the second opens
                // the Shelf, and the third asks ModeRules whether a shelf drop may run in this
                // mode.
                Drag.Into(rest, paths => top.AddFiles(paths), () => top.Open(Card.Shelf), () => ModeRules.MayRun(ModeRules.Extra.ShelfDrop, m.Mode, true));
                var atTop = Drop(rest, top, data);

                // The effects are the OR of enter and over, so a drop is taken if either event set
                // Copy | Link.
                var want = gets ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None;
                // The island and the top must both report the expected effects.
                if (island.Effects != want || atTop.Effects != want) return $"{mode}: effects {island.Effects} on the island, {atTop.Effects} at the top";
                if (gets != island.Did.SequenceEqual(["AddFiles C:\\Users\\x\\Desktop\\Plan.pdf"])) return $"{mode}: the island did {Join(island.Did)}";
                // At the top the Shelf opens before the files are added: Open Shelf, then
                // AddFiles.
                if (gets != atTop.Did.SequenceEqual(["Open Shelf", "AddFiles C:\\Users\\x\\Desktop\\Plan.pdf"])) return $"{mode}: the top did {Join(atTop.Did)}";
            }
            return null;
        });

        Check("settings: its first section — Simple · Full, the chosen one marked, its one line under it; a click on the other takes it at once and says so once; 40-epx targets; words ≥ 4.5:1 on the window's ivory", () =>
        {
            var said = new List<SolririaMode>();
            // Starts on Full. Each change reported to the callback is appended to said.
            var control = new ModeSwitch(SolririaMode.Full, said.Add);
            // Laid out at 500 wide and at its own desired height, so the items get Bounds.
            control.Measure(new Size(500, 300));
            control.Arrange(new Rect(0, 0, 500, control.DesiredSize.Height));
            var items = Find<Border>(control).Where(b => b.Classes.Contains("mode-item")).ToList();
            var line = Find<TextBlock>(control).Single(x => x.Classes.Contains("mode-line"));
            // Reads the marks live, so each call reflects the items' classes at that moment.
            string Shown() => Join(items.Where(i => i.Classes.Contains("shown")).Select(AutomationProperties.GetName));
            var first = (Shown(), line.Text);                       // Full: the default
            Click(items[0]);                                        // Simple, clicked
            var simple = (Shown(), line.Text, control.Mode);        // Simple, shown, said back once
            // Clicking the already chosen Simple again must report nothing. said keeps one entry
            // until Full is clicked.
            Click(items[0]);                                        // again: nothing changes, nothing is said
            Click(items[1]);                                        // Full, clicked
            // the words against the window's ivory, and the marked ground over it
            var ivory = Color.Parse("#F7F5F0");
            // The first semi-transparent solid background in the control, which is the marked
            // ground, laid over ivory.
            var ground = Over(Find<Border>(control).Select(b => b.Background).OfType<ISolidColorBrush>()
                .Select(b => b.Color).Where(c => c is { A: > 0 and < 255 }).First(), 1, ivory);
            // The lowest contrast of the light ink against white, the marked ground and ivory; it
            // must reach 4.5.
            var ratio = new[] { Ratio(Theme.Light.Ink, Colors.White), Ratio(Theme.Light.Ink, ground), Ratio(Theme.Light.Ink, ivory) }.Min();
            return Expect(Join(items.Select(AutomationProperties.GetName)) == "Simple Full", Join(items.Select(AutomationProperties.GetName)))
                   ?? Expect(first == ("Full", ModeRules.Line(SolririaMode.Full)), $"at first: {first}")
                   ?? Expect(simple == ("Simple", ModeRules.Line(SolririaMode.Simple), SolririaMode.Simple), $"Simple clicked: {simple}")
                   ?? Expect(said.SequenceEqual([SolririaMode.Simple, SolririaMode.Full]), "told: " + Join(said))
                   ?? Expect(Shown() == "Full" && line.Text == ModeRules.Line(SolririaMode.Full), "Full clicked again")
                   ?? Expect(items.All(i => i.Bounds.Width >= 40 && i.Bounds.Height >= 40), "a choice under 40 epx")
                   ?? Expect(items.All(i => ControlAutomationPeer.CreatePeerForElement(i).GetAutomationControlType() == AutomationControlType.RadioButton)
                             && Join(items.Select(AutomationProperties.GetItemStatus)) == " Selected",
                             "a reader hears: " + Join(items.Select(i => AutomationProperties.GetName(i) + " [" + AutomationProperties.GetItemStatus(i) + "]")))
                   ?? Expect(ratio >= 4.5, $"a word at {ratio:0.00}:1");
        });

        // The other suites' checks follow this file's own, in this order.
        all.AddRange(CalendarListChecks.Run());
        all.AddRange(NotesViewSelfTest.Run());
        all.AddRange(PrompterUiSelfTest.Run());
        all.AddRange(DoneFrameChecks.Run());
        all.AddRange(LastDayUiSelfTest.Run());
        all.AddRange(NumbersUiSelfTest.Run());
        all.AddRange(WifiUiSelfTest.Run());
        return all;
    }

    // — what the checks look at —

    static void Click(Control c) => c.RaiseEvent(new PointerReleasedEventArgs(c,
        new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
        c, new(c.Bounds.Width / 2, c.Bounds.Height / 2), 0,
        new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
        KeyModifiers.None, MouseButton.Left));

    /// <summary>
    /// Measures, then arranges at the origin at exactly w × h, so Bounds and positions can be read
    /// right away. Returns the same border, so the call can be chained.
    /// </summary>
    static Border Laid(Border b, double w, double h)
    {
        b.Measure(new Size(w, h));
        b.Arrange(new Rect(0, 0, w, h));
        return b;
    }

    /// <summary>
    /// A check's stop line — null when it passed.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>
    /// Joins with single spaces. It is used both for comparisons and for failure text; a null item
    /// joins as an empty string.
    /// </summary>
    internal static string Join<X>(IEnumerable<X> s) => string.Join(" ", s);

    /// <summary>
    /// The island as it opens: 520 × 164.
    /// </summary>
    internal static Border Island(IslandModel m) => Laid(new IslandView(m), 520, 164);

    /// <summary>
    /// Black, flush to the top edge, only the bottom corners rounded, no stroke, no shadow, at its declared size.
    /// </summary>
    internal static string? Flush(string name, Border b, double w, double h, double r) =>
        Expect(b.Background is ISolidColorBrush c && c.Color == Theme.Black, name + ": not black")
        ?? Expect(b.CornerRadius == new CornerRadius(0, 0, r, r), $"{name}: corners {b.CornerRadius}")
        ?? Expect(b.BorderThickness == default && b.BoxShadow.Count == 0, name + ": a stroke or a shadow")
        ?? Expect(b.Width == w && b.Height == h && b.Margin.Top == 0 && b.VerticalAlignment == VerticalAlignment.Top,
                  $"{name}: {b.Width} × {b.Height}, top {b.Margin.Top}");

    /// <summary>
    /// Single throws when no tile, or more than one, carries that name; Check turns that into a
    /// failure.
    /// </summary>
    internal static Border Tile(Border view, string name) =>
        Find<Border>(view).Single(b => b.Classes.Contains("all-tile") && AutomationProperties.GetName(b) == name);

    internal static Border MomentOf(Border view, string name) =>
        Find<Border>(view).Single(b => b.Classes.Contains("all-moment") && AutomationProperties.GetName(b) == name);

    /// <summary>
    /// The action buttons' names in tree order. A missing name becomes an empty string.
    /// </summary>
    internal static List<string> Words(Border view) =>
        Find<Border>(view).Where(b => b.Classes.Contains("action")).Select(b => AutomationProperties.GetName(b) ?? "").ToList();

    /// <summary>
    /// Every TextBlock's text in tree order, with null as an empty string.
    /// </summary>
    internal static List<string> Text(Border view) => Find<TextBlock>(view).Select(t => t.Text ?? "").ToList();

    /// <summary>
    /// Simulates dragging data to the target's centre: enter, then over, then drop, all raised on
    /// the target. The effects are the OR of what enter and over left; the drop's own effects are
    /// not read. Did is the recorder's own list.
    /// </summary>
    static (DragDropEffects Effects, List<string> Did) Drop(Control target, Said did, DataObject data)
    {
        var at = new Point(target.Bounds.Width / 2, target.Bounds.Height / 2);
        DragEventArgs enter = new(DragDrop.DragEnterEvent, data, target, at, KeyModifiers.None);
        target.RaiseEvent(enter);
        DragEventArgs over = new(DragDrop.DragOverEvent, data, target, at, KeyModifiers.None);
        target.RaiseEvent(over);
        target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, target, at, KeyModifiers.None));
        return (enter.DragEffects | over.DragEffects, did.Did);
    }

    /// <summary>
    /// Walks the logical tree depth first, root included, and yields a match before its
    /// descendants. It is lazy, so each enumeration walks the tree again.
    /// </summary>
    static IEnumerable<X> Find<X>(ILogical root) where X : class
    {
        if (root is X hit) yield return hit;
        foreach (var child in root.LogicalChildren)
            foreach (var found in Find<X>(child)) yield return found;
    }

    /// <summary>
    /// An element, then the ones it sits in. Logical, not visual: a ControlTemplate's own pieces
    /// are not this view's subjects.
    /// </summary>
    static IEnumerable<StyledElement> Up(StyledElement e)
    {
        // Starts at the element itself. Logical parents that are not StyledElements are skipped,
        // but the walk goes on past them.
        for (ILogical? p = e; p is not null; p = p.LogicalParent)
            if (p is StyledElement s) yield return s;
    }

    /// <summary>
    /// The top-left of v in root's coordinates, or NaN when the two share no visual tree. Any
    /// comparison against NaN is false except !=.
    /// </summary>
    static Point At(Visual v, Visual root) => v.TranslatePoint(default, root) ?? new(double.NaN, double.NaN);

    /// <summary>
    /// The brushes each kind of element can paint. An entry can be null where that brush is unset.
    /// </summary>
    static IEnumerable<IBrush> Brushes(StyledElement e) => e switch
    {
        Border b => [b.Background!, b.BorderBrush!],
        Panel p => [p.Background!],
        Shape s => [s.Fill!, s.Stroke!],
        TextBlock t => [t.Foreground!, t.Background!],
        _ => Array.Empty<IBrush>(),
    };

    /// <summary>
    /// Only Border and Panel backgrounds count for the contrast walk; other elements add nothing.
    /// </summary>
    static IBrush? Back(StyledElement e) => e switch
    {
        Border b => b.Background,
        Panel p => p.Background,
        _ => null,
    };

    /// <summary>
    /// Composites c over an opaque colour under. The effective alpha is c's own alpha times
    /// opacity, and each channel is mixed and rounded. White with A 46 over black gives 46/255 ≈
    /// 0.18, so each channel is round(0.18 × 255) = 46. The result is opaque.
    /// </summary>
    static Color Over(Color c, double opacity, Color under)
    {
        var a = c.A / 255d * opacity;
        byte Mix(byte x, byte y) => (byte)Math.Round(a * x + (1 - a) * y);
        return Color.FromRgb(Mix(c.R, under.R), Mix(c.G, under.G), Mix(c.B, under.B));
    }

    /// <summary>
    /// The contrast ratio from WCAG relative luminance: each channel is linearised from sRGB, the
    /// three are weighted and summed, then (lighter + 0.05) / (darker + 0.05). White on black gives
    /// (1 + 0.05) / (0 + 0.05) = 21. The order of x and y does not matter.
    /// </summary>
    static double Ratio(Color x, Color y)
    {
        static double L(Color d) => 0.2126 * Ch(d.R) + 0.7152 * Ch(d.G) + 0.0722 * Ch(d.B);
        static double Ch(byte v)
        {
            var c = v / 255d;
            // The sRGB curve: a straight line up to 0.04045, a power curve above it.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        var a = L(x);
        var b = L(y);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// True only when both brushes are solid and share the colour. Opacity is not compared, and a
    /// null on either side gives false.
    /// </summary>
    static bool Is(IBrush? a, IBrush? b) => a is ISolidColorBrush x && b is ISolidColorBrush y && x.Color == y.Color;

    // — the actions the island's words were said through —

    /// <summary>
    /// Every action, answered and remembered: what a check says a button did.
    /// </summary>
    sealed class Said : IIslandActions
    {
        /// <summary>
        /// Actions in the order they were invoked, one entry per call.
        /// </summary>
        public readonly List<string> Did = [];
        public void PlayPause() => Did.Add("PlayPause");
        public void Next() => Did.Add("Next");
        public void Previous() => Did.Add("Previous");
        public void ToggleMute() => Did.Add("ToggleMute");
        public void HangUp() => Did.Add("HangUp");
        /// <summary>
        /// Open(Card.Shelf) records "Open Shelf". A null card records "Open " with nothing after
        /// it.
        /// </summary>
        public void Open(Card? on = null) => Did.Add("Open " + on);
        /// <summary>
        /// Only the word Join is recorded; the link is not.
        /// </summary>
        public void Join(string link) => Did.Add("Join");
        public void CopyClip(ClipItem item) => Did.Add("CopyClip");
        public void OpenFile(string path) => Did.Add("OpenFile");
        public void RemoveFromShelf(string path) => Did.Add("RemoveFromShelf");
        /// <summary>
        /// The paths are joined by commas, as in "AddFiles a.pdf,b.pdf". The drop check compares
        /// this exact form.
        /// </summary>
        public void AddFiles(IEnumerable<string> paths) => Did.Add("AddFiles " + string.Join(",", paths));
        public void Settings() => Did.Add("Settings");
        public void ReportProblem() => Did.Add("ReportProblem");
        public void EnterKey() => Did.Add("EnterKey");
        public void Buy() => Did.Add("Buy");
        public void ManageSubscription() => Did.Add("ManageSubscription");
        public void RenewNow() => Did.Add("RenewNow");
        /// <summary>
        /// Records the tool's enum name, for example "OpenTool Prompter".
        /// </summary>
        public void OpenTool(Tool tool) => Did.Add("OpenTool " + tool);
        public void SeeDone() => Did.Add("SeeDone");
    }
}
