using System.Linq;
using static Solriria.Core.PrompterRules;

namespace Solriria.Core;

// The prompter, proven away from the window: his text in lines of 40 characters at most — his line breaks kept,
// blank lines and runs of spaces dropped, words never cut, nothing lost or added, a link with no spaces in it cut
// where the line ends, none of them empty, and no text at all leaving none; the three rows — the line behind, his
// current one in the middle and the line to come, none above the first, none below the last, and all three empty with
// no text; ‹ › one line forward or back, held at the first and the last; the wheel, one notch one line and a touchpad's
// small steps adding up, the leftover kept; the panel's size and place at each scale, flush to the top of the screen;
// the counter under his text in the editor; what is told when out of screen sharing could not hide it; and the text
// on the disk, written whole and read back the same.
public static class PrompterSelfTest
{
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();
        // each check stands alone: a throw becomes that check's failure, with the exception's type
        // and message, and the checks after it still run.
        void Check(string name, Func<string?> body)
        {
            string? msg;
            try { msg = body(); }
            catch (Exception ex) { msg = "threw " + ex.GetType().Name + ": " + ex.Message; }
            // a null message is a pass.
            all.Add(new SelfTest.Check(name, msg));
        }

        Check("prompter: his text in lines of 40 characters at most — words never cut, his line breaks kept, blank lines and runs of spaces dropped", () =>
        {
            // "Good morning … for" is exactly 40, "joining … notice." 38; the empty and the
            // spaces-only paragraphs give nothing; the tab splits like a space; "…cover: the" ends
            // at 34, so "numbers," goes on. That makes 2 + 2 + 1 = 5 lines.
            var text = "Good morning everyone, and thank you for joining us today on such short notice.\r\n\r\n   \r\nWe have three things to cover:\tthe numbers,  the site, and the keys.\nQuestions at the end.";
            var lines = PrompterRules.Lines(text, 40);
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // joined and split again, the lines must give his words in order, so nothing was cut,
            // lost or added.
            var rebuilt = string.Join(" ", lines).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // the first condition that fails gives the message; those after it are never looked
            // at.
            return Expect(lines.All(x => x.Length <= 40 && x.Length > 0), "a line over 40 or empty: " + Summary(lines))
                ?? Expect(rebuilt.SequenceEqual(words), "a word cut, lost or changed: " + Summary(lines))
                ?? Expect(lines.All(x => x == x.Trim() && !x.Contains("  ") && !x.Contains('\t')), "spaces kept: " + Summary(lines))
                ?? Expect(lines.Contains("We have three things to cover: the") && lines[^1] == "Questions at the end.", "his line breaks not kept: " + Summary(lines))
                ?? Expect(lines.Count == 5, $"{lines.Count} lines: {Summary(lines)}")
                ?? Expect(PrompterRules.Lines("a\n\nb", 40).SequenceEqual(new[] { "a", "b" }), "a blank line kept")
                // a no-break space keeps its words together on one line
                ?? Expect(PrompterRules.Lines("We meet at the office in Mar Mikhael at 10\u00A0h, then lunch", 40)[1].StartsWith("10\u00A0h,"), "a no-break space split its words: " + Summary(PrompterRules.Lines("We meet at the office in Mar Mikhael at 10\u00A0h, then lunch", 40)));
        });

        Check("prompter: a word longer than a line (a link) is cut where the line ends, never inside a character", () =>
        {
            // the link is 67 characters: "Join here" stands alone, then 40 of the link, then the
            // 27 left with " now" after them.
            var link = "https://us02web.zoom.us/j/8812345678?pwd=abcdefghijklmnopqrstuvwxyz";
            var lines = PrompterRules.Lines("Join here " + link + " now", 40);
            var astral = PrompterRules.Lines(new string('a', 39) + "😀b", 40);           // a character the text holds as a pair — cut before it
            // the emoji's high half would be the 40th character, so the first line ends at 39 and
            // the pair starts the next with "b".
            return Expect(lines.Count == 3 && lines[0] == "Join here" && lines[1] + lines[2] == link + " now" && lines[1].Length == 40, Summary(lines))
                ?? Expect(lines.All(x => x.Length <= 40), "a line over 40: " + Summary(lines))
                ?? Expect(astral.Count == 2 && astral[0].Length == 39 && astral[1] == "😀b", "the emoji cut in half: " + Summary(astral))
                ?? Expect(PrompterRules.Lines("abc", 1).SequenceEqual(new[] { "ab", "c" }), "a width under 2 not held at 2");
        });

        Check("prompter: no text — nothing, white space, blank lines — is no line, and the panel says so", () =>
        {
            // null, empty, and only breaks, spaces and a tab.
            return Expect(PrompterRules.Lines(null, 40).Count == 0 && PrompterRules.Lines("", 40).Count == 0 && PrompterRules.Lines(" \r\n\t\n ", 40).Count == 0, "a line from nothing")
                ?? Expect(PrompterRules.IsEmpty(null) && PrompterRules.IsEmpty(" \n\t") && !PrompterRules.IsEmpty("Hi"), "empty, or not")
                ?? Expect(PrompterRules.Around(0, 0) == default && PrompterRules.Counter(5, 0) == "", "rows or a counter with no text")
                ?? Expect(Empty == "Write your text first", Empty);
        });

        Check("prompter: three rows — the line before, the current one always in the middle, the next; none above the first, none below the last", () =>
        {
            var first = PrompterRules.Around(0, 5);
            var middle = PrompterRules.Around(2, 5);
            var last = PrompterRules.Around(4, 5);
            var one = PrompterRules.Around(0, 1);
            // 9 and, below, -3 lie past the ends; they show as the last and the first line.
            var outOfRange = PrompterRules.Around(9, 5);
            return Expect(first == new PrompterRules.Shown(null, 0, 1), $"first {first}")
                ?? Expect(middle == new PrompterRules.Shown(1, 2, 3), $"middle {middle}")
                ?? Expect(last == new PrompterRules.Shown(3, 4, null), $"last {last}")
                ?? Expect(one == new PrompterRules.Shown(null, 0, null), $"one line {one}")
                ?? Expect(outOfRange == new PrompterRules.Shown(3, 4, null) && PrompterRules.Around(-3, 5) == new PrompterRules.Shown(null, 0, 1), "out of range not held");
        });

        Check("prompter: ‹ › one line, held at the first and the last; the place kept on a line when the text gets shorter; the counter", () =>
        {
            // a place past the end counts as the last line: 40 of 12 reads "12 of 12".
            return Expect(PrompterRules.Step(0, 1, 5) == 1 && PrompterRules.Step(3, -1, 5) == 2, "one line")
                ?? Expect(PrompterRules.Step(0, -1, 5) == 0 && PrompterRules.Step(4, 1, 5) == 4, "past an end")
                ?? Expect(PrompterRules.Clamp(9, 3) == 2 && PrompterRules.Clamp(-1, 3) == 0 && PrompterRules.Clamp(4, 0) == 0, "not held on a line")
                ?? Expect(PrompterRules.Step(0, 1, 0) == 0, "a step with no text")
                ?? Expect(PrompterRules.Counter(2, 12) == "3 of 12" && PrompterRules.Counter(40, 12) == "12 of 12", PrompterRules.Counter(2, 12));
        });

        Check("prompter: the wheel — a notch up goes back a line, down forward; a touchpad's small steps add up to whole lines, nothing lost or counted twice", () =>
        {
            var (one, oneLeft) = PrompterRules.Wheel(0, 1);                   // a notch up: back one line
            var (two, twoLeft) = PrompterRules.Wheel(0, -2);                  // two notches down: forward two lines
            var fine = 0;
            var rest = 0.0;
            for (var i = 0; i < 10; i++)                                      // ten quarter notches down: two whole lines and half a notch left
            {
                var (moved, left) = PrompterRules.Wheel(rest, -0.25);
                // the leftover is fed into the next turn, as the panel does.
                fine += moved; rest = left;
            }
            var (carried, carriedLeft) = PrompterRules.Wheel(rest, 0.5);      // and half a notch back up: no line, nothing left
            // whole notches leave exactly 0; quarters add up exactly as well, but the halves are
            // compared within 1e-9 all the same.
            return Expect(one == -1 && oneLeft == 0, $"a notch up → {one}")
                ?? Expect(two == 2 && twoLeft == 0, $"two notches down → {two}")
                ?? Expect(fine == 2 && Math.Abs(rest + 0.5) < 1e-9, $"ten quarter notches → {fine} lines, {rest} left")
                ?? Expect(carried == 0 && Math.Abs(carriedLeft) < 1e-9, $"half back → {carried}, {carriedLeft}");
        });

        Check("prompter: the panel at the top centre of the main screen, flush to the edge, 520 epx wide, at every scale and on a screen to the left", () =>
        {
            var (x100, y100, w100, h100) = PrompterRules.Place(0, 0, 1920, 1.0, false);
            var (x150, y150, w150, h150) = PrompterRules.Place(0, 0, 2880, 1.5, false);
            var (xL, yL, wL, hL) = PrompterRules.Place(-1920, 0, 1920, 1.0, true);
            // at 100 %, (1920 - 520) / 2 = 700 and 140 high; at 150 %, 780 by 210 at 1050; on the
            // screen to the left, -1220, and 162 with the note.
            return Expect(x100 == (1920 - 520) / 2 && y100 == 0 && w100 == 520 && h100 == 140, $"100 % {PrompterRules.Place(0, 0, 1920, 1.0, false)}")
                ?? Expect(x150 == (2880 - 780) / 2 && y150 == 0 && w150 == 780 && h150 == 210, $"150 % {PrompterRules.Place(0, 0, 2880, 1.5, false)}")
                ?? Expect(xL == -1920 + (1920 - 520) / 2 && yL == 0 && wL == 520 && hL == 162, $"left screen, with the note {PrompterRules.Place(-1920, 0, 1920, 1.0, true)}")
                ?? Expect(PrompterRules.Hit >= 40, "a target under 40");
        });

        Check("prompter: the editor's count — words, and the lines they make under the webcam", () =>
        {
            // 31 words = 14 + 13 + 4, over the same 5 lines as the first check.
            return Expect(PrompterRules.Count("") == "Nothing written yet", PrompterRules.Count(""))
                ?? Expect(PrompterRules.Count("Hello") == "1 word · 1 line under the webcam", PrompterRules.Count("Hello"))
                ?? Expect(PrompterRules.Count("Good morning everyone, and thank you for joining us today on such short notice.\r\n\r\n   \r\nWe have three things to cover:\tthe numbers,  the site, and the keys.\nQuestions at the end.") == "31 words · 5 lines under the webcam", PrompterRules.Count("Good morning everyone, and thank you for joining us today on such short notice.\r\n\r\n   \r\nWe have three things to cover:\tthe numbers,  the site, and the keys.\nQuestions at the end."));
        });

        Check("prompter: out of screen sharing — WDA_EXCLUDEFROMCAPTURE read back is excluded, nothing said; WDA_MONITOR (or the first taken as it) a black box, said; both refused, his text seen, said", () =>
        {
            // refused reads back as null or 0, and only WDA_MONITOR read back after the second try
            // still makes a black box.
            return Expect(PrompterRules.Note(PrompterRules.Capture.Excluded) is null, "excluded, and a note")
                ?? Expect(PrompterRules.Note(PrompterRules.Capture.Black) == "Shows as a black box when you share your screen", "black")
                ?? Expect(PrompterRules.Note(PrompterRules.Capture.Seen) == "Seen when you share your screen", "seen")
                ?? Expect(PrompterRules.CaptureFrom(PrompterRules.ExcludeFromCapture, null) == PrompterRules.Capture.Excluded, "excluded, read back, not excluded")
                ?? Expect(PrompterRules.CaptureFrom(PrompterRules.Monitor, null) == PrompterRules.Capture.Black, "an older Windows that took it as WDA_MONITOR, not black")
                ?? Expect(PrompterRules.CaptureFrom(null, PrompterRules.Monitor) == PrompterRules.Capture.Black
                        && PrompterRules.CaptureFrom(0, PrompterRules.Monitor) == PrompterRules.Capture.Black, "refused, then WDA_MONITOR: not black")
                ?? Expect(PrompterRules.CaptureFrom(null, null) == PrompterRules.Capture.Seen
                        && PrompterRules.CaptureFrom(0, 0) == PrompterRules.Capture.Seen, "both refused, and not said seen");
        });

        Check("prompter: prompter.txt written whole (a .tmp moved over it) — read back the same (accents, his line breaks), replaced whole, no .tmp left; none yet reads as empty", () =>
        {
            // a new folder each run, so a file from an earlier run cannot stand in for "no file
            // yet".
            var dir = Path.Combine(Path.GetTempPath(), "solriria-selftest-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, "Solriria", "prompter.txt");                     // so the folder that is made holds only this round
            // the folder is removed whatever the outcome, and a failure to remove it is swallowed
            // so it never changes the check's result.
            try
            {
                // neither the file nor its folder exists yet.
                var before = PrompterStore.Load(path, out var startProblem);
                // mixed \r\n and \n, which must come back exactly as written.
                PrompterStore.Save(path, "Bonjour à tous — « merci »\r\nLine two\nThird");
                var first = PrompterStore.Load(path, out var firstProblem);
                // shorter than the first text, so any of the old tail left behind would show.
                PrompterStore.Save(path, "short");
                var second = PrompterStore.Load(path, out var secondProblem);
                var left = Directory.GetFiles(Path.GetDirectoryName(path)!);           // the .tmp would still be here
                // the three bytes of a UTF-8 byte-order mark.
                var bom = File.ReadAllBytes(path).Take(3).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF });
                return Expect(before == "" && startProblem is null, "no file yet: not empty, or a problem")
                    ?? Expect(first == "Bonjour à tous — « merci »\r\nLine two\nThird" && firstProblem is null, "not the same once read back: " + first)
                    ?? Expect(second == "short", "not replaced whole: " + second)
                    ?? Expect(left.Length == 1 && left[0] == path, "left behind: " + string.Join(", ", left.Select(Path.GetFileName)))
                    ?? Expect(!bom, "a byte-order mark written")
                    ?? Expect(PrompterStore.DefaultPath.EndsWith(Path.Combine("Solriria", "prompter.txt")), PrompterStore.DefaultPath);
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        });

        return all;
    }

    internal static string? Expect(bool ok, string why) => ok ? null : why;
    internal static string Summary(IEnumerable<string> s) => string.Join(" | ", s);
}
