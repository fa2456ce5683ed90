using System.Text;

namespace Solriria.Core;

// The prompter — the teleprompter that sits over the top of the screen, just under the webcam, so the
// speaker reads with his eyes near the lens, like on the news. His text, in lines of 40 characters at most,
// three rows at once — the line behind, his current line in the middle, the line to come.
//
// His line breaks are kept as he wrote them: each of his lines is wrapped on its own, and a blank line he
// left shows no row.
//
// He steps with ‹ › a line at a time, held at the first and the last, and the place is kept on a line when
// the text beneath gets shorter.
//
// The wheel over the panel: a notch up, back a line; a notch down, forward one — and a touchpad's small steps
// add up to whole lines, the leftover carried to the next turn. The panel counts the lines and says how far: 5 of 12.
//
// Out of screen sharing, and said when it is not: where Windows takes the panel out of the picture nothing is
// said; where it only blacks it out, or leaves it seen, he is told what the picture will show.
public static class PrompterRules
{
    public const int MaxChars = 40;   // the widest line the panel shows — measured by characters, never cut off

    /// <summary>
    /// Height(false) is 40 + 12 + 2 × 28 + 12 + 20 = 140 points, with Bottom counted twice; the
    /// note adds 22, for 162.
    /// </summary>
    public const double Width = 520;      // the panel, in points
    public const double TopRow = 40;      // the line he reads, taller than the rows either side
    public const double Row = 28;
    public const double Rows = 3;         // one behind, his, and the one to come
    public const double Bottom = 12;      // under the rows: the count
    public const double Pad = 20;
    public const double NoteRow = 22;     // the note, when out of sharing could not be switched on
    public const double Hit = 40;         // the smallest target for a step

    public const string Empty = "Write your text first";

    public const uint ExcludeFromCapture = 0x00000011;   // WDA_EXCLUDEFROMCAPTURE (Win10 2004+)
    public const uint Monitor = 0x00000001;             // WDA_MONITOR: a solid black rectangle (Win8+)

    // The height: three rows, the count and the padding — and the note, when it says something.
    public static double Height(bool note) => TopRow + (note ? NoteRow : 0) + Bottom + (Rows - 1) * Row + Bottom + Pad;

    // His text, in lines of maxChars at most (never under 2): each of his lines wrapped on its own, words never
    // cut, blank lines and runs of spaces dropped, and none empty. A word wider than a line — a link, a code —
    // is cut where the line ends, never between the two halves of a surrogate pair.
    public static List<string> Lines(string? text, int maxChars = MaxChars)
    {
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return lines;
        // held at 2 so a cut is never 0, even when the last character the line holds is a high
        // surrogate; at 1 that cut would be 0 and the loop below would never end.
        var width = Math.Max(2, maxChars);
        // \r\n goes first so a Windows break is one break, not a break and an empty paragraph; a
        // lone \r breaks too.
        foreach (var para in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in Words(para))
            {
                var rest = word;
                // a word the line is wider than: cut at the last character the line holds, and on with the rest
                while (rest.Length > width)
                {
                    // what the line already holds goes out before the pieces, so his words stay in
                    // order.
                    if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); }
                    var cut = char.IsHighSurrogate(rest[width - 1]) ? width - 1 : width;   // never between the halves of a surrogate pair
                    lines.Add(rest[..cut]);
                    rest = rest[cut..];
                }
                // by here the rest always fits a line; the 1 is the space that would join it.
                // "cover: the" ends at 34, so "numbers," would make 34 + 1 + 8 = 43 and goes to
                // the next line.
                if (line.Length > 0 && line.Length + 1 + rest.Length > width)
                {
                    lines.Add(line.ToString()); line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(rest);
            }
            // a line never carries into the next of his lines, which is how his breaks are kept.
            if (line.Length > 0) lines.Add(line.ToString());
        }
        return lines;
    }

    // the words of a line of his, split on white space — but a no-break space, a narrow no-break space or a
    // figure space stays inside the word, so what he wrote as one is not split in two
    private static IEnumerable<string> Words(string para)
    {
        var start = -1;
        for (var i = 0; i <= para.Length; i++)
        {
            // the end counts as a space so the last word is given too; it is tested first, so
            // para[i] is never read past the end.
            var space = i == para.Length || (char.IsWhiteSpace(para[i]) && para[i] is not ('\u00A0' or '\u202F' or '\u2007'));
            if (!space) { if (start < 0) start = i; continue; }
            if (start >= 0) { yield return para[start..i]; start = -1; }
        }
    }

    public static bool IsEmpty(string? text) => string.IsNullOrWhiteSpace(text);

    // a place kept on the text: no line before the first, none past the last, and 0 with no text — so on a text
    // that has since got shorter the place holds as far as it can
    public static int Clamp(int position, int count) => count > 0 ? Math.Clamp(position, 0, count - 1) : 0;

    // one line forward or back, held at the first and the last
    public static int Step(int position, int by, int count) => Clamp(Clamp(position, count) + by, count);

    // the three rows — his current line, with the line behind above it and the line to come below.
    // none above the first line, none below the last, and all three empty with no text.
    public readonly record struct Shown(int? Above, int? Current, int? Below);

    public static Shown Around(int position, int count)
    {
        // no text at all: all three rows null.
        if (count <= 0) return default;
        // a place out of range shows the nearest end.
        var p = Clamp(position, count);
        return new Shown(p > 0 ? p - 1 : null, p, p < count - 1 ? p + 1 : null);
    }

    // the count the panel shows under the rows: the line he is on, and how many there are
    public static string Counter(int position, int count) =>
        count > 0 ? $"{Clamp(position, count) + 1} of {count}" : "";

    // a notch up, back a line; a notch down, forward one — and a touchpad's small steps add up to whole lines,
    // the leftover carried to the next turn.
    public static (int Moved, double Leftover) Wheel(double rest, double deltaY)
    {
        var total = rest + deltaY;
        // Truncate, toward zero, so the leftover keeps the sign of the turn: -1.25 moves one line
        // forward and leaves -0.25. Floor would give -2 and move a line on a quarter notch.
        var whole = Math.Truncate(total);
        // turned round: a positive deltaY, up, moves back.
        return (-(int)whole, total - whole);
    }

    // top centre of the screen, flush to its top edge, at the given scale (0 or less read as 1): its place and
    // its size in pixels. The note, when there is one, adds its row to the height.
    public static (int X, int Y, int W, int H) Place(int screenX, int screenY, int screenW, double scale, bool note)
    {
        // a scale of 0 or less would give a panel of no size or less.
        var s = scale > 0 ? scale : 1.0;
        var w = (int)Math.Round(Width * s);
        var h = (int)Math.Round(Height(note) * s);
        // integer halves, so an odd pixel goes right. screenX is added so a screen left of the
        // main one, at a negative X, centres on itself: -1920 + (1920 - 520) / 2 = -1220.
        return (screenX + (screenW - w) / 2, screenY, w, h);
    }

    // the counter under the text view: his words, and the lines his text makes as the panel wraps them
    public static string Count(string? text)
    {
        var words = string.IsNullOrWhiteSpace(text) ? 0 : (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var lines = Lines(text).Count;
        return words == 0 ? "Nothing written yet"
                          : $"{words} {(words == 1 ? "word" : "words")} · {lines} {(lines == 1 ? "line" : "lines")} under the webcam";
    }

    // was the panel taken out of screen sharing: excluded; only blacked out (WDA_MONITOR); or seen
    public enum Capture { Excluded, Black, Seen }

    // decided from the affinity read back after each try: WDA_EXCLUDEFROMCAPTURE read back is excluded;
    // WDA_MONITOR read back after either try is a black box; anything else is seen
    public static Capture CaptureFrom(uint? afterExclude, uint? afterMonitor) =>
        afterExclude == ExcludeFromCapture ? Capture.Excluded
      : (afterExclude == Monitor || afterMonitor == Monitor) ? Capture.Black           // taken as WDA_MONITOR: a black box in his place
      : Capture.Seen;

    // what he is told when the panel was not taken out of his screen share
    public static string? Note(Capture c) => c switch
    {
        Capture.Black => "Shows as a black box when you share your screen",
        Capture.Seen => "Seen when you share your screen",
        _ => null,
    };
}

// the text on the disk, so what was written before is waiting the next time it opens — a plain text file in
// the user's local application data. no file yet reads as nothing; written whole, as UTF-8 with no byte-order mark.
public static class PrompterStore
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "prompter.txt");

    // nothing there yet: empty, with no problem; unreadable: empty, and the problem says why
    public static string Load(string path, out string? problem)
    {
        problem = null;
        // the catch takes any exception, so Load itself never throws.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception ex) { problem = "Couldn't read your text: " + ex.Message; return ""; }
    }

    // written to a .tmp beside it and moved over it, so a half-written file is never what is left.
    // UTF-8 without a byte-order mark
    public static void Save(string path, string text)
    {
        // on a first save the folder may not be there yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var next = path + ".tmp";
        // if this write fails, prompter.txt is left as it was; a .tmp left by such a failure is
        // written over on the next save.
        File.WriteAllText(next, text ?? "", new UTF8Encoding(false));
        // overwrite is true, so an existing prompter.txt is replaced in the one move.
        File.Move(next, path, true);
    }
}
