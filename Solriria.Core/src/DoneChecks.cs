using System;
using System.Collections.Generic;
using System.Linq;
using static Solriria.Core.SelfTest;

namespace Solriria.Core;

/// <summary>The "done?" checks: the tracker, the grey picture, the window chosen, the words, and the loop
/// walked by hand with fake eyes — nothing printed, no live window.</summary>
public static class DoneChecks {
    public static IEnumerable<Check> Run() {
        var all = new List<Check>();
        void Add(string name, Func<string> body) {
            string why;
            // A throwing check becomes its own failure text, with the exception type and message,
            // and the remaining checks still run.
            try { why = body(); } catch (Exception e) { why = "threw " + e.GetType().Name + ": " + e.Message; }
            all.Add(new Check(name, why));
        }

        var page = Page();
        // Ten cells of row 9 (600 to 609) set to 40 make moving differ from page in exactly 10
        // cells. blink then changes one more, cell 1500.
        var moving = With(page, g => { for (var i = 0; i < 10; i++) g[600 + i] = 40; });
        var blink = With(moving, g => g[1500] = 0);
        // 2560 zeros: the 64 × 40 grey size, all black.
        var black = new byte[2560];
        // The tracker checks pass zero elapsed time unless they test the limit, so none of the
        // others can time out.
        var t0 = TimeSpan.Zero;

        Add("done?: it moved, then stayed still for the quiet time → done; a blinking caret is still; a window that never moved never is, and is said to be unchanged once (the Mac's ideas 2)", () => {
            // The quiet time is 6 s with a look every 2 s, so three still looks after the last
            // move make done. Here page to moving is the move, and blink, moving, blink each
            // differ by one cell and still count as still, so Done comes at the fifth look.
            var w = new DoneTracker(6);
            var saw = new[] { page, moving, blink, moving, blink }
                .Select(g => w.Look(DoneSight.Seen, g, 2, t0)).ToList();
            var calm = new DoneTracker(6);
            // A window that never moved: the first look plus three still ones reach 6 s at the
            // fourth look, index 3. Unchanged is said there and never again in the eight looks
            // after.
            var never = Enumerable.Range(0, 12)
                .Select(_ => calm.Look(DoneSight.Seen, page, 2, t0)).ToList();
            var after = w.Look(DoneSight.Seen, moving, 2, t0);
            return Unless(saw.SequenceEqual(new[] { DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Done }),
                       "moved then still: " + Joined(saw))
                // ten cells moved on the page, one for the caret
                ?? Unless(DoneRules.Changed(page, moving) == 10 && DoneRules.Changed(moving, blink) == 1,
                       $"cells changed {DoneRules.Changed(page, moving)}, {DoneRules.Changed(moving, blink)}")
                // twelve looks that never moved: never done, and unchanged said once, at the fourth.
                ?? Unless(!never.Contains(DoneStep.Done) && never.Count(s => s == DoneStep.Unchanged) == 1
                       && never[3] == DoneStep.Unchanged, "never moved: " + Joined(never))
                // and a watch that is over says nothing more either.
                ?? Unless(w.Over && after == DoneStep.Watching, "a look after done means something");
        });

        Add("done?: compared to the last picture that MOVED — a progress bar crawling two cells a look is not done while it crawls, and is once it stops", () => {
            // a bar two cells further each look: it keeps moving, so it is never still.
            Func<int, byte[]> bar = filled => With(page, g => { for (var i = 0; i < filled; i++) g[1280 + i] = 30; });
            var w = new DoneTracker(6);
            // Each look fills two more cells of row 20, counting from cell 1280, up to 56 cells at
            // k = 28. The next three looks repeat 56 cells, so the third of them is done.
            var climbing = Enumerable.Range(0, 29).Select(k => w.Look(DoneSight.Seen, bar(2 * k), 2, t0)).ToList();
            var done = Enumerable.Range(0, 3).Select(k => w.Look(DoneSight.Seen, bar(56), 2, t0)).ToList();
            return Unless(!climbing.Contains(DoneStep.Done) && !climbing.Contains(DoneStep.Unchanged) && w.Moved, "while it crawls: " + Joined(climbing))
                // and it IS compared: two cells is two cells a look.
                ?? Unless(DoneRules.Changed(bar(4), bar(6)) == 2, "two cells a look")
                // and standing still says so, after the quiet time.
                ?? Unless(done.SequenceEqual(new[] { DoneStep.Watching, DoneStep.Watching, DoneStep.Done }),
                       "once it stops: " + Joined(done));
        });

        Add("done?: Windows' blind looks — a black picture (a protected video), no picture, a minimized window — are never still and never done; three in a row stop it, said as can't see (minimized: not shown); one blank look between two seen ones does not stop it", () => {
            var blackFromStart = new DoneTracker(6);
            var saw = Enumerable.Range(0, 3).Select(_ => blackFromStart.Look(DoneSight.Seen, black, 2, t0)).ToList();
            var failed = new DoneTracker(6);
            var nopicture = Enumerable.Range(0, 3).Select(_ => failed.Look(DoneSight.Failed, null, 2, t0)).ToList();
            // a minimized window reaches the tracker as NotShown: one more look that can't see.
            var minimizing = new DoneTracker(2.0);
            var minimized = new List<DoneStep> { minimizing.Look(DoneSight.Seen, page, 2, t0),
                                                 minimizing.Look(DoneSight.Seen, moving, 2, t0) };
            minimized.AddRange(Enumerable.Range(0, 3).Select(_ => minimizing.Look(DoneSight.NotShown, null, 2, t0)));
            // one blank look between two seen ones starts the quiet time over — it cannot be done.
            var flicker = new DoneTracker(60);
            // Alternating black and page never gives three blank looks in a row, so the watch
            // never goes blind.
            var noted = Enumerable.Range(0, 20).Select(k => flicker.Look(DoneSight.Seen,
                                                         k % 2 == 0 ? black : page, 2, t0)).ToList();
            // and what is blank: no picture, or one picture of a single shade.
            var allWhite = new byte[2560]; Array.Fill(allWhite, (byte) 255);
            // One cell of 251 among 255s still reads as blank: a near-single shade counts as one
            // shade.
            var almost = With(allWhite, g => g[0] = 251);
            return Unless(saw.SequenceEqual(new[] { DoneStep.Watching, DoneStep.Watching, DoneStep.Blind })
                       && blackFromStart.News(DoneStep.Blind) == DoneNews.CantSee,
                       "black from the start: " + Joined(saw))
                ?? Unless(nopicture.Last() == DoneStep.Blind && failed.News(DoneStep.Blind) == DoneNews.CantSee,
                       "no picture: " + Joined(nopicture))
                // seen, then minimized: three looks later it can't see, said as not shown.
                ?? Unless(minimized.SequenceEqual(new[] { DoneStep.Watching, DoneStep.Watching,
                                                      DoneStep.Watching, DoneStep.Watching, DoneStep.Blind })
                       && minimizing.News(DoneStep.Blind) == DoneNews.NotShown,
                       "moved, then minimized: " + Joined(minimized))
                ?? Unless(!noted.Contains(DoneStep.Blind) && !noted.Contains(DoneStep.Done)
                       && !noted.Contains(DoneStep.Unchanged), "a blank look between seen ones: " + Joined(noted))
                ?? Unless(DoneRules.Blank(black) && DoneRules.Blank(allWhite) && DoneRules.Blank(almost)
                       && DoneRules.Blank(null) && !DoneRules.Blank(page) && !DoneRules.Blank(moving), "what is blank");
        });

        Add("done?: still means SEEN still, look after look — a blank look or a window not answering starts the quiet time again, so it can't be done sooner", () => {
            // Page then moving leaves a tracker that has just moved, so the quiet time starts from
            // here.
            DoneTracker Watched() { var t = new DoneTracker(6); t.Look(DoneSight.Seen, page, 2, t0);
                                    t.Look(DoneSight.Seen, moving, 2, t0); return t; }
            var w = Watched();
            // Two still looks (4 s of 6), then a black one. The quiet time starts over, so three
            // more still looks are needed and Done comes only at the sixth.
            var ran = new[] { w.Look(DoneSight.Seen, moving, 2, t0), w.Look(DoneSight.Seen, moving, 2, t0),
                              w.Look(DoneSight.Seen, black, 2, t0), w.Look(DoneSight.Seen, moving, 2, t0),
                              w.Look(DoneSight.Seen, moving, 2, t0), w.Look(DoneSight.Seen, moving, 2, t0) };
            var unanswered = Watched();
            var waited = new[] { unanswered.Look(DoneSight.Seen, moving, 2, t0), unanswered.Look(DoneSight.Seen, moving, 2, t0),
                                 unanswered.Look(DoneSight.Skipped, null, 2, t0), unanswered.Look(DoneSight.Seen, moving, 2, t0),
                                 unanswered.Look(DoneSight.Seen, moving, 2, t0), unanswered.Look(DoneSight.Seen, moving, 2, t0) };
            // a watch that nothing answers for is neither done nor blind
            var many = Watched();
            // Skipped looks at elapsed time zero: however many there are, none is blind, still or
            // over time.
            var backlog = Enumerable.Range(0, 50).Select(_ => many.Look(DoneSight.Skipped, null, 2, t0)).ToList();
            var stood = new[] { DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Done };
            return Unless(ran.SequenceEqual(stood), "a blank look at 4 s of 6: " + Joined(ran))
                ?? Unless(waited.SequenceEqual(stood), "not answering at 4 s of 6: " + Joined(waited))
                ?? Unless(backlog.All(s => s == DoneStep.Watching) && !many.Over, "looks not taken are neither done nor blind: " + Joined(backlog.Distinct()));
        });

        Add("done?: the window closed → gone; two hours → stopped; once over, nothing more is said", () => {
            var w = new DoneTracker(6);
            w.Look(DoneSight.Seen, page, 2, t0);
            // The last argument is the elapsed watch time; Gone ends the watch whatever that time
            // is.
            var closed = w.Look(DoneSight.Gone, null, 2, TimeSpan.FromSeconds(4));
            var after = w.Look(DoneSight.Gone, null, 2, TimeSpan.FromSeconds(6));
            var forever = new DoneTracker(6);
            // One second short of two hours still watches, and exactly two hours stops, so the
            // limit is reached at two hours.
            var just = forever.Look(DoneSight.Seen, page, 2, TimeSpan.FromHours(2) - TimeSpan.FromSeconds(1));
            var tooLong = forever.Look(DoneSight.Seen, moving, 2, TimeSpan.FromHours(2));
            // a hang that never answers is not a look at all — the time goes on counting, and at two hours
            // the watch stops too
            var hung = new DoneTracker(6).Look(DoneSight.Skipped, null, 2, TimeSpan.FromHours(2.1));
            return Unless(closed == DoneStep.Gone && w.Over && w.News(closed) == DoneNews.Gone && after == DoneStep.Watching,
                       $"closed: {closed}, then {after}")
                ?? Unless(just == DoneStep.Watching && tooLong == DoneStep.TimedOut
                       && forever.News(tooLong) == DoneNews.TimedOut, $"two hours: {just}, {tooLong}")
                ?? Unless(hung == DoneStep.TimedOut, "a window not answering for two hours: " + hung)
                ?? Unless(DoneRules.MaxWatch == TimeSpan.FromHours(2), "the Mac's 2 s and 2 h");
        });

        Add("done?: the grey picture — 64 × 40 cells of the window's visible frame (the invisible border left out), each its pixels' mean; top-left is the first cell; a 4K window reads no more rows than a small one", () => {
            // 640 × 400 pixels into 64 × 40 cells makes each cell 10 × 10 pixels, so the split at
            // x = 320 falls between cell columns 31 and 32. The stride is four bytes a pixel.
            var halves = DoneRules.Gray(Pixels(640, 400, (x, _) => x < 320 ? (0, 0, 0) : (255, 255, 255)), 640, 400, 640 * 4);
            var rightIsWhite = Enumerable.Range(0, 2560).All(i => (i % 64) < 32 ? halves[i] == 0 : halves[i] == 255);
            // a black corner of ten pixels is one cell; five pixels wide is half of one
            var corner = DoneRules.Gray(Pixels(640, 400, (x, y) => x < 10 && y < 10 ? (0, 0, 0) : (255, 255, 255)), 640, 400, 640 * 4);
            var half = DoneRules.Gray(Pixels(640, 400, (x, y) => x < 5 && y < 10 ? (0, 0, 0) : (255, 255, 255)), 640, 400, 640 * 4);
            // luma, not a third a channel apart
            var rgb = DoneRules.Gray(Pixels(192, 80, (x, _) => x < 64 ? (255, 0, 0) : x < 128 ? (0, 255, 0) : (0, 0, 255)), 192, 80, 192 * 4);
            // the invisible border, not the picture's edge — the window rectangle is this big, frame white
            var bordered = Pixels(656, 408, (x, y) => x < 8 || x >= 648 || y >= 400 ? (0, 0, 0) : (255, 255, 255));
            // This form takes the image size and stride, then the part to read (x, y, width,
            // height), and a callback that copies pixel row py into the buffer it is handed.
            var frame = DoneRules.Gray(656, 408, 656 * 4, 0, 0, 656, 408, (py, into) => Array.Copy(bordered, py * 656 * 4, into, 0, 656 * 4));
            // through the border left out, the picture is a plain white page
            var cut = DoneRules.Gray(656, 408, 656 * 4, 8, 0, 640, 400, (py, into) => Array.Copy(bordered, py * 656 * 4, into, 0, 656 * 4));
            // never more rows read than the cells need, however big
            var rows = 0;
            // Each row read is counted: at most 16 per cell row, 640 in all, out of 2160.
            var big = DoneRules.Gray(3840, 2160, 3840 * 4, 0, 0, 3840, 2160, (_, into) => { rows++; Array.Fill(into, (byte) 128); });
            // and never a part the readback did not print
            var off = DoneRules.Gray(640, 400, 640 * 4, 700, 0, 100, 100, (_, _) => { });
            return Unless(halves.Length == 2560 && rightIsWhite,"left black, right white")
                ?? Unless(corner[0] == 0 && Enumerable.Skip(corner, 1).All(v => v == 255),
                       $"the square: first cell {corner[0]}, others min {Enumerable.Skip(corner, 1).Min()}")
                ?? Unless(Math.Abs(half[0] - 128) <= 4, $"half a cell dark: {half[0]}")
                ?? Unless(rgb[0] == 76 && rgb[22] == 149 && rgb[63] == 29, $"luma red {rgb[0]}, green {rgb[22]}, blue {rgb[63]}")
                ?? Unless(!DoneRules.Blank(frame) && DoneRules.Blank(cut) && cut.All(v => v == 255), "the invisible border is not the window")
                ?? Unless(big != null && rows <= 40 * 16 && big.All(v => v == 128), $"4K: {rows} rows read")
                ?? Unless(off == null, "a part outside the image");
        });

        Add("done?: the window watched — the one in front, unless it is Solriria's or Windows' own; then the first real window down, an always-on-top one aside; never minimized, hidden, on another desktop, a tool window, click-through, the desktop, a sliver", () => {
            var around = Candidate(7);
            var chose = DoneRules.Front(around, new[] { Candidate(1, ours: true), around });
            // From the first entry down, each of 2 to 10 is passed over for one reason: ours,
            // always-on-top while not in front, tool window, a 300 × 40 sliver, minimized,
            // cloaked, hidden, click-through. 11 is the first with none of these.
            var chosen = DoneRules.Front(Candidate(1, ours: true), new[] {
                Candidate(2, ours: true, top: true), Candidate(3, top: true), Candidate(4, tool: true),
                Candidate(5, w: 300, h: 40), Candidate(6, min: true), Candidate(8, cloaked: true),
                Candidate(9, visible: false), Candidate(10, through: true), Candidate(11), Candidate(12) });
            // The Progman, Shell_TrayWnd and WorkerW classes are all passed over, in front or
            // below.
            var desktop = DoneRules.Front(Candidate(20, cls: "Progman"),
                new[] { Candidate(21, cls: "Shell_TrayWnd", top: true),
                        Candidate(22, cls: "WorkerW"), Candidate(23) });
            var onTop = DoneRules.Front(Candidate(30, top: true), new[] { Candidate(30, top: true), Candidate(31) });
            var onlyTheTaskbar = DoneRules.Front(Candidate(40, cls: "Shell_TrayWnd", top: true),
                new[] { Candidate(40, cls: "Shell_TrayWnd", top: true), Candidate(41, cls: "Progman"),
                        Candidate(42, min: true) });
            // A 100 × 600 window in front is also a sliver, though it is tall.
            var divider = DoneRules.Front(Candidate(50, w: 100, h: 600), new[] { Candidate(50, w: 100, h: 600), Candidate(51) });
            return Unless(chose?.Handle == 7, $"the app in front: {chose?.Handle}")
                // its own window in front: the watch goes down to the first real window
                ?? Unless(chosen?.Handle == 11, $"Settings in front → the first real window down: {chosen?.Handle}")
                // and the desktop in front is Windows', not the user's — down to the window on it
                ?? Unless(desktop?.Handle == 23, $"the desktop in front → the window on top of it: {desktop?.Handle}")
                // an always-on-top window the user is in is watched
                ?? Unless(onTop?.Handle == 30, $"an always-on-top window the user is in: {onTop?.Handle}")
                // only Windows' own and what cannot be watched: no window at all
                ?? Unless(onlyTheTaskbar == null, $"only the taskbar, the desktop, a minimized window: {onlyTheTaskbar?.Handle}")
                ?? Unless(divider?.Handle == 51, $"a sliver in front: {divider?.Handle}"); });

        Add("done?: what it says — the Mac's words, with click for tap; Done says how long it was still; a long title cut with …, no title → the app; Settings' quiet time 15 s, 5 to 120", () => {
            var started = DoneRules.Words(DoneNews.Started, "Export — Premiere Pro", 15, true);
            var done = DoneRules.Words(DoneNews.Done, "Export — Premiere Pro", 15, true);
            var blind = DoneRules.Words(DoneNews.CantSee, "Netflix", 15, true);
            var notShown = DoneRules.Words(DoneNews.NotShown, "Build", 15, true);
            // Every DoneNews value is asked for words, so a value with no words fails here.
            var every = Enum.GetValues<DoneNews>().Select(n => DoneRules.Words(n, "x", 15, true)).ToList();
            var longTitle = DoneRules.Name(new string('a', 90), "app");
            // Quiet(-1) and NaN give 15, not 5: they count as unset, while 2 and 500 are clamped
            // to 5 and 120.
            return Unless(started.Item1 == "Done? is watching Export — Premiere Pro"
                       && started.Item2 == "I'll tell you when it stops changing · click Done? again to stop", $"started: {started}")
                ?? Unless(done.Item1 == "Done? · Export — Premiere Pro" && done.Item2 == "Still for 15 seconds · click to see it", $"done: {done}")
                // words that cannot bring the window forward promise no click
                ?? Unless(DoneRules.Words(DoneNews.Done, "Build", 30, false) is ("Done? · Build", "Still for 30 seconds"), "a band that does not bring it forward promises nothing")
                ?? Unless(blind.Item1 == "Can't see this window" && notShown.Item1 == "Can't see this window"
                       && blind.Item2.StartsWith("Netflix") && notShown.Item2.Contains("minimized"), $"blind: {blind} / {notShown}")
                ?? Unless(DoneRules.Words(DoneNews.Gone, "Build", 15, true) is ("The window is gone", "Build")
                       && DoneRules.Words(DoneNews.TimedOut, "Build", 15, true).Item1 == "Stopped watching after 2 hours", "gone, two hours")
                ?? Unless(every.All(w => w.Item1.Length > 0 && !w.Item1.Contains("tap") && !w.Item2.Contains(" tap ")), "a word for each, never tap: " + Joined(every.Select(w => w.Item1)))
                ?? Unless(longTitle.Length == 60 && longTitle.EndsWith('…'), $"cut: {longTitle.Length}")
                ?? Unless(DoneRules.Name("  Build\n  output ", "x") == "Build output" && DoneRules.Name("", "Blender") == "Blender"
                       && DoneRules.Name(null, null) == "this window", "names")
                ?? Unless(DoneRules.Quiet(null) == 15 && DoneRules.Quiet(2) == 5 && DoneRules.Quiet(500) == 120
                       && DoneRules.Quiet(30) == 30 && DoneRules.Quiet(double.NaN) == 15 && DoneRules.Quiet(-1) == 15, "quiet");
        });

        // the loop, walked one pass at a time: print one, look at it, and say the next moment straight
        // away — nothing waits for the eyes, and Print is never asked for again until the moment ends
        Add("done? loop: nothing armed at rest; the first look at once; the timer armed only once a look has come back (never twice, never by itself); done ends it once — nothing armed after, a stray tick prints nothing", () => {
            var eyes = new FakeEyes();
            var loop = new DoneLoop(eyes, 2000);
            var ends = new List<string>();
            loop.Done += t => ends.Add("done " + t);
            loop.Failed += (t, why) => ends.Add(why);
            loop.Stopped += () => ends.Add("stopped");
            // Neither constructing the loop nor subscribing to it may print or arm anything.
            var ranAtRest = eyes.Armed || eyes.Prints > 0;
            var began = loop.Start(42, "Export", 6);
            // Start prints at once but does not arm; the timer waits for that print's answer.
            var afterStart = (eyes.Prints, eyes.Armed, loop.Title, loop.Said.Item1);  // 1, false, "Export"
            eyes.Deliver(DoneSight.Seen, page);                                       // the answer → "watching", one still look, armed
            var firstArmed = (eyes.Armed, eyes.ArmedMs);
            // four more looks, each after the timer: the picture stops changing and the watch is done
            foreach (var g in new[] { moving, moving, moving, moving }) { eyes.Fire(loop); eyes.Deliver(DoneSight.Seen, g); }
            // Five prints: page, then moving four times, which is three still looks of 2 s each,
            // so the watch is done. The stray Tick below must not make a sixth.
            var before = eyes.Prints;
            loop.Tick();
            return Unless(!ranAtRest && began, "something ran before the watch")
                ?? Unless(afterStart is (1, false, "Export", "Done? is watching Export"), $"the first look: {afterStart}")
                ?? Unless(firstArmed is (true, 2000), $"armed after it: {firstArmed}")
                ?? Unless(ends.SequenceEqual(new[] { "done Export" }), "ends: " + Joined(ends))
                ?? Unless(!eyes.Armed && !loop.IsWatching && loop.Title == null && loop.Window == 42, "still something once done")
                ?? Unless(loop.Said is ("Done? · Export", "Still for 6 seconds · click to see it"), $"said {loop.Said}")
                ?? Unless(eyes.Prints == before && before == 5, $"prints {before}, then {eyes.Prints} after a stray tick");
        });

        Add("done? loop: a print not back in time is skipped — never two at once — and the quiet time starts again; Stop ends it once (Stopped) and its late answer is dropped; a second Stop says nothing; no window → not started", () => {
            var eyes = new FakeEyes();
            var loop = new DoneLoop(eyes, 2000);
            var ends = new List<string>();
            loop.Done += _ => ends.Add("done");
            loop.Failed += (_, why) => ends.Add(why);
            loop.Stopped += () => ends.Add("stopped");
            loop.Start(7, "Render", 6);
            eyes.Deliver(DoneSight.Seen, page);
            eyes.Fire(loop); eyes.Deliver(DoneSight.Seen, moving);   // watching, and printing again
            eyes.Fire(loop); eyes.Deliver(DoneSight.Seen, moving);   // watching, and printing again
            eyes.Fire(loop);
            eyes.Timeout();                                           // this print did not come back in time: skipped, armed again
            eyes.Fire(loop);
            // Timeout leaves the fake printer busy, so the fire just before this is refused a
            // print. Prints stay at 4 while the timer is armed again, which shows there are never
            // two prints at once.
            var afterSkip = (eyes.Prints, eyes.Armed);
            eyes.Finish();
            eyes.Fire(loop); eyes.Deliver(DoneSight.Seen, moving);   // and onwards again
            eyes.Fire(loop);
            eyes.Deliver(DoneSight.Seen, moving);
            // Without the restart this would already be done: one still look before the skip plus
            // two after makes three, and three looks at 2 s each is the 6 s quiet time. Because
            // the skip starts the quiet time over, only two count and nothing has ended.
            var stillWatching = ends.Count == 0 && loop.IsWatching;
            eyes.Fire(loop);                                         // a moment is printing when the user stops…
            // The callback is taken before Stop so it can answer late. The late answer and the
            // second Stop must add nothing: "stopped" appears once and no other message follows.
            var late = eyes.Pending; loop.Stop(); late(DoneSight.Seen, moving); loop.Stop();
            // a window that is not there: nothing starts, nothing is left over
            var noWindow = new DoneLoop(new FakeEyes(), 2000);
            // Window 0 is no window: Start returns false and only says so.
            var refused = noWindow.Start(0, "", 6);
            // stopped between two looks, then started again: the window is watched again
            var restartEyes = new FakeEyes(); var restarted = new DoneLoop(restartEyes, 2000);
            restarted.Start(3, "Copy", 6); restartEyes.Deliver(DoneSight.Seen, page);
            restarted.Stop();
            var notArmed = !restartEyes.Armed;
            // Stop disarmed between looks, so the new Start must print and arm again on its
            // answer. Arm would throw "armed twice" if Stop had left the timer armed.
            restarted.Start(4, "Copy", 6); restartEyes.Deliver(DoneSight.Seen, page);  // the window is watched again
            return Unless(notArmed && restartEyes.Armed && restarted.IsWatching, $"stopped between two looks: armed {!notArmed}")
                ?? Unless(afterSkip is (4, true), $"while printing: {afterSkip}")
                ?? Unless(stillWatching, "done though a look was skipped: " + Joined(ends))
                ?? Unless(ends.SequenceEqual(new[] { "stopped" }) && !eyes.Armed && !loop.IsWatching, "ends: " + Joined(ends))
                ?? Unless(loop.Said is ("Stopped watching", "Render"), $"said {loop.Said}")
                ?? Unless(!refused && noWindow.Said is ("No window in front to watch", _) && !noWindow.IsWatching, $"no window: {noWindow.Said}");
        });

        Add("done? loop: the window closed → gone; minimized three looks → can't see; a blank print while the PC is locked is no look at all (it goes on), unlocked → can't see; two hours → stopped; each said once, nothing armed after", () => {
            (DoneLoop, FakeEyes, List<string>) Watching() {
                var e = new FakeEyes();
                var l = new DoneLoop(e, 2000);
                var ends = new List<string>();
                l.Done += _ => ends.Add("done");
                l.Failed += (_, why) => ends.Add(why);
                l.Stopped += () => ends.Add("stopped");
                l.Start(9, "Build", 6);
                e.Deliver(DoneSight.Seen, page);
                return (l, e, ends);
            }
            var (goneLoop, goneEyes, gone) = Watching();
            // Gone comes from Before, so the loop ends on the fire alone, with no print to
            // deliver. Nothing may be armed afterwards.
            goneEyes.Sight = DoneSight.Gone; goneEyes.Fire(goneLoop);
            var (hiddenLoop, hiddenEyes, hidden) = Watching();
            hiddenEyes.Sight = DoneSight.NotShown;
            // There is no Deliver between these fires, so each NotShown answer from Before must
            // re-arm the timer by itself. Otherwise the second Fire would throw "fired while not
            // armed".
            for (var k = 0; k < 3; k++) hiddenEyes.Fire(hiddenLoop);
            var (lockedLoop, lockedEyes, locked) = Watching();
            // locked: a black print is no look at all, and the watch goes on
            lockedEyes.IsLocked = true;
            // Six black prints at 2 s each would be blind twice over, yet nothing ends while
            // Locked() says true.
            for (var k = 0; k < 6; k++) { lockedEyes.Fire(lockedLoop); lockedEyes.Deliver(DoneSight.Seen, black); }
            var leftAlone = lockedLoop.IsWatching && locked.Count == 0;
            lockedEyes.IsLocked = false;               // unlocked again: black is black, and it is said
            for (var k = 0; k < 3; k++) { lockedEyes.Fire(lockedLoop); lockedEyes.Deliver(DoneSight.Seen, black); }
            var (erredLoop, erredEyes, erred) = Watching();
            var errors = 0;
            erredLoop.Error += _ => errors++;
            erredEyes.Throw = true;                    // Windows on this box: IsHungAppWindow cannot load
            // Before throws on every fire. Each throw is raised through Error, three in all, while
            // the watch ends only once, as can't see. An exception from the eyes counts as a look
            // that cannot see rather than escaping the loop.
            for (var k = 0; k < 3; k++) erredEyes.Fire(erredLoop);
            var (limitedLoop, limitedEyes, limited) = Watching();
            // Now counts from Start at zero. Adding the two-hour limit plus one fire's 2000 ms
            // puts this look past MaxWatch, so the page delivered next ends the watch as timed
            // out.
            limitedEyes.Now += (long)DoneRules.MaxWatch.TotalMilliseconds;
            limitedEyes.Fire(limitedLoop); limitedEyes.Deliver(DoneSight.Seen, page);
            return Unless(gone.SequenceEqual(new[] { "The window is gone" }) && !goneEyes.Armed && goneLoop.News == DoneNews.Gone, "closed: " + Joined(gone))
                ?? Unless(hidden.SequenceEqual(new[] { "Can't see this window" }) && hiddenLoop.News == DoneNews.NotShown && !hiddenEyes.Armed, "minimized: " + Joined(hidden))
                ?? Unless(leftAlone, "locked: " + Joined(locked))
                ?? Unless(locked.SequenceEqual(new[] { "Can't see this window" }) && lockedLoop.News == DoneNews.CantSee && !lockedEyes.Armed, "unlocked, black: " + Joined(locked))
                ?? Unless(limited.SequenceEqual(new[] { "Stopped watching after 2 hours" }) && !limitedEyes.Armed, "two hours: " + Joined(limited))
                // a Windows that errors instead of answering: Can't see, said once, each error handed on
                ?? Unless(erred.SequenceEqual(new[] { "Can't see this window" }) && errors == 3 && !erredEyes.Armed, $"Windows erring: {Joined(erred)}, {errors} error(s)");
        });

        return all;
    }

    /// <summary>
    /// Null means the condition held. Chained with ??, the first failing condition's text is the
    /// one kept and the rest are not evaluated.
    /// </summary>
    private static string? Unless(bool ok, string why) => ok ? null : why;
    private static string Joined<X>(IEnumerable<X> s) => string.Join(" ", s);

    /// <summary>64 × 40 grey cells: the top four rows dark, the rest light.</summary>
    private static byte[] Page() {
        var g = new byte[64 * 40];
        // i / 64 is the row.
        for (var i = 0; i < 64 * 40; i++) { var v = (byte) (i / 64 < 4 ? 90 : 230); g[i] = v; }
        return g;
    }

    /// <summary>
    /// Cloned, so each fixture is its own array and page stays as built.
    /// </summary>
    private static byte[] With(byte[] g, Action<byte[]> change) { var copy = (byte[]) g.Clone(); change(copy); return copy; }

    private static byte[] Pixels(int w, int h, Func<int, int, (int r, int g, int b)> at) {
        var pixels = new byte[w * h * 4];
        for (var py = 0; py < h; py++)
            for (var px = 0; px < w; px++) {
                var (r, g, b) = at(px, py);
                var o = (py * w + px) * 4;
                // Bytes go blue, green, red, alpha, four per pixel, so rows are w × 4 bytes apart.
                pixels[o] = (byte) b; pixels[o + 1] = (byte) g; pixels[o + 2] = (byte) r; pixels[o + 3] = 255;
            }
        return pixels;
    }

    /// <summary>
    /// Defaults give a visible 1200 × 800 window of an ordinary class: not ours, not minimized, not
    /// on top. Each check turns on only the one thing it tests.
    /// </summary>
    private static DoneCandidate Candidate(long handle, string cls = "Chrome_WidgetWin_1", int w = 1200, int h = 800,
                                bool ours = false, bool visible = true, bool min = false, bool cloaked = false,
                                bool tool = false, bool top = false, bool through = false)
        => new(handle, cls, "w" + handle, w, h, ours, visible, min, cloaked, tool, top, through);

    /// <summary>The eyes the loop is tested with, driven by hand: what Before answers, when the picture
    /// is back, when the quiet time is up, and what time it is — nothing printed, no thread, no clock.</summary>
    private sealed class FakeEyes : IDoneEyes {
        public DoneSight Sight;
        /// <summary>
        /// Busy stands for a printer that holds one print at a time. Print refuses while it is set,
        /// Deliver clears it, and Timeout leaves it set until Finish.
        /// </summary>
        public bool IsLocked, Busy, Armed, Throw;
        public long Now;
        public int Prints, ArmedMs;
        public Action<DoneSight, byte[]?>? Pending;

        /// <summary>Like the real eyes: a window that cannot answer the hang question at all (Windows'
        /// IsHungAppWindow is not on every box) is a failure of the call.</summary>
        public DoneSight Before(long window) => Throw ? throw new EntryPointNotFoundException("IsHungAppWindow") : Sight;

        public bool Print(long window, Action<DoneSight, byte[]?> back) {
            if (Busy) return false;
            Prints++; Busy = true; Pending = back;
            return true;
        }

        /// <summary>The print came back: its look and its pixels travel together, as they do from the printer.</summary>
        public void Deliver(DoneSight s, byte[]? g) { var b = Pending ?? throw new InvalidOperationException("nothing printing"); Pending = null; Busy = false; b(s, g); }
        /// <summary>A print that is not back in time: the look is skipped, while the printer stays busy.</summary>
        public void Timeout() { var b = Pending ?? throw new InvalidOperationException("nothing printing"); Pending = null; b(DoneSight.Skipped, null); }
        public void Finish() => Busy = false;

        public bool Locked() => IsLocked;
        /// <summary>
        /// Throwing on a second Arm is how the checks see the timer is never armed twice. Fire
        /// likewise throws when nothing is armed, and moves Now on by ArmedMs before ticking.
        /// </summary>
        public void Arm(int ms) { if (Armed) throw new InvalidOperationException("armed twice"); Armed = true; ArmedMs = ms; }
        public void Disarm() => Armed = false;
        public long NowMs => Now;

        /// <summary>The timer: the time moves on by what was armed and the loop is ticked, only if it was
        /// armed.</summary>
        public void Fire(DoneLoop loop) { if (!Armed) throw new InvalidOperationException("fired while not armed"); Armed = false; Now += ArmedMs; loop.Tick(); }
    }
}
