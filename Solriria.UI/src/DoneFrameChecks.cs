/*
 * Builds the self-tests for the done detector. Each check renders made-up windows with DoneFrames,
 * turns them gray, and passes them to DoneRules or a DoneTracker. It yields null when every
 * expectation holds, or else the first failing reason with the measured numbers. Test turns each
 * outcome into a Check, including a thrown exception, so Run returns both checks even if one of
 * them throws.
 */
using Solriria.Core;
using static Solriria.Core.SelfTest;
using Avalonia.Media;
using Brushes = Avalonia.Media.Brushes;

namespace Solriria.UI;

/// done? watching a window — when has this window finished what it set out to? It
/// finishes and then stays put; it finishes and then keeps blinking; it never finishes:
/// an export at half way to the end, a caret's frame, a build's lines — drawn.
public static class DoneFrameChecks
{
    public static IEnumerable<Check> Run()
    {
        var all = new List<Check>();
        Test("done? on drawn windows: an export's bar from 30 % to 35 % is a move; a caret's " +
            "blink is not; a black window and an empty white one are blank, a dark terminal " +
            "with text and the export are not",
            () => { byte[] export30 = DoneFrames.Gray(DoneFrames.Export(0.30, "30%", false)),
                        export35 = DoneFrames.Gray(DoneFrames.Export(0.35, "35%", false)),
                        export35c = DoneFrames.Gray(DoneFrames.Export(0.35, "35%", true));
                    byte[] black = DoneFrames.Gray(DoneFrames.Plain(Brushes.Black)),
                           white = DoneFrames.Gray(DoneFrames.Plain(Brushes.White));
                    byte[] terminal = DoneFrames.Gray(DoneFrames.Terminal(8));
                    // The two frames differ only in the bar's width: 560 × 0.30 = 168 against 560
                    // × 0.35 = 196 pixels, and in the percentage text.
                    int moved = DoneRules.Changed(export30, export35);
                    // Here the frames differ only in the 1-pixel caret's fill, so the changed
                    // count must stay under the threshold.
                    int beat = DoneRules.Changed(export35, export35c);
                    // Each Expect gives null on a pass, so ?? returns the first failing reason, or
                    // null when all hold.
                    return Expect(moved >= DoneRules.MovedCells, $"the bar moved {moved} cells")
                        ?? Expect(beat < DoneRules.MovedCells, $"the caret moved {beat} cells")
                        ?? Expect(DoneRules.Blank(black) && DoneRules.Blank(white),
                            $"black {black.Min()}…{black.Max()}, white {white.Min()}…{white.Max()}")
                        ?? Expect(!DoneRules.Blank(terminal) && !DoneRules.Blank(export30),
                            $"terminal {terminal.Min()}…{terminal.Max()}, export {export30.Min()}…{export30.Max()}"); },
            ref all);

        Test("done? on drawn windows, watched: the export moves 30 → 35 %, then stays at 100 % " +
            "with its caret blinking → done after the quiet time, not a look sooner; a terminal " +
            "still from the start is said unchanged once; black all along → can't see",
            () => { var done = new DoneTracker(6);
                    // Six frames go through one tracker, in order. After the third frame, only the
                    // caret changes, so the expected steps are five Watching and then Done on the
                    // sixth look.
                    var export = new[] { DoneFrames.Export(0.30, "30%", false), DoneFrames.Export(0.35, "35%", true),
                        DoneFrames.Export(1, "100%", false), DoneFrames.Export(1, "100%", true),
                        DoneFrames.Export(1, "100%", false), DoneFrames.Export(1, "100%", true) }
                        .Select(f => done.Look(DoneSight.Seen, DoneFrames.Gray(f), 2, TimeSpan.Zero)).ToList();
                    // A fresh tracker keeps the export's history out of this run.
                    var still = new DoneTracker(6);
                    byte[] term = DoneFrames.Gray(DoneFrames.Terminal(8));
                    // The same gray array is shown eight times, and exactly one of those looks may
                    // report Unchanged.
                    var terminal = Enumerable.Range(0, 8)
                        .Select(_ => still.Look(DoneSight.Seen, term, 2, TimeSpan.Zero)).ToList();
                    var dark = new DoneTracker(6);
                    byte[] black = DoneFrames.Gray(DoneFrames.Plain(Brushes.Black));
                    // After three black looks, the last step must be Blind and the tracker's
                    // news for it must be CantSee.
                    var blind = Enumerable.Range(0, DoneRules.BlindLooks).Select(_ => dark.Look(DoneSight.Seen, black, 2, TimeSpan.Zero)).ToList();
                    // The exact step sequence is compared, so reporting Done one look early or
                    // late fails.
                    return Expect(export.SequenceEqual([DoneStep.Watching, DoneStep.Watching,
                            DoneStep.Watching, DoneStep.Watching, DoneStep.Watching, DoneStep.Done]),
                        $"the export: {string.Join(" ", export)}")
                        ?? Expect(terminal.Count(s => s == DoneStep.Unchanged) == 1 && !terminal.Contains(DoneStep.Done),
                            $"the terminal: {string.Join(" ", terminal)}")
                        ?? Expect(blind.Last() == DoneStep.Blind && dark.News(DoneStep.Blind) == DoneNews.CantSee,
                            $"black: {string.Join(" ", blind)}"); },
            ref all);
        return all;
    }

    private static void Test(string name, Func<string> body, ref List<Check> all)
    {
        string message;
        // A throwing body becomes this check's failure message instead of ending Run.
        try { message = body(); }
        catch (Exception e) { message = "threw " + e.GetType().Name + ": " + e.Message; }
        // A null message records a pass.
        all.Add(new Check(name, message));
    }

    /// <summary>
    /// Returns the reason only when the condition fails, which lets the bodies chain calls with ??.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;
}
