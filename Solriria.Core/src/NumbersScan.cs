namespace Solriria.Core;

using System.Text;

/// Cuts a screen into overlapping tiles for text recognition, turns the words
/// read from each tile into phone numbers, and keeps each number from the one
/// tile that owns it. All of it is a pure function.
public static class NumbersScan
{
    /// How far, in pixels, a tile is widened past each edge it shares with a
    /// neighbour, so a number on a seam is whole in at least one tile.
    public const int Margin = 400;

    private const double Touch = 2; // pixels, for the box's own error

    /// Rectangles, in global pixels, that tile a `w` × `h` screen. Each axis is
    /// cut into as few equal parts as keeps every part, grown by
    /// <paramref name="margin"/> past each inner edge, no longer than `max`.
    /// Nothing is returned for an empty screen or when `max` cannot hold a
    /// part grown on both sides.
    public static List<Tile> Tiles(int w, int h, int max, int margin = Margin)
    {
        // A middle part grown on both sides needs more than 2·margin pixels; below that, Steps
        // would never find a count that fits.
        if (w <= 0 || h <= 0 || max <= 2 * margin + 1) return [];
        // For example, w = 3000, max = 1500, margin = 400 gives five columns of 600, the widest
        // grown one being 1400.
        var columns = Cuts(w, Steps(w, max, margin));
        var rows = Cuts(h, Steps(h, max, margin));
        var all = new List<Tile>();
        foreach (var (y, y2) in rows)
            foreach (var (x, x2) in columns)
            {
                // The margin is added only on inner edges, so screen edges stay put and every Area
                // stays within the screen.
                var l = Math.Max(0, x - (x > 0 ? margin : 0));
                var t = Math.Max(0, y - (y > 0 ? margin : 0));
                var r = Math.Min(w, x2 + (x2 < w ? margin : 0));
                var b = Math.Min(h, y2 + (y2 < h ? margin : 0));
                // Core is the ungrown cut, so the Cores tile the screen without overlap.
                all.Add(new Tile(new PxRect(l, t, r - l, b - t), new PxRect(x, y, x2 - x, y2 - y)));
            }
        return all;
    }

    private static int Steps(int len, int max, int margin)
    {
        var n = 1;
        // Tries 1, 2, 3… parts until every grown part fits; the check at the top guarantees this
        // ends by n = len.
        while (Cuts(len, n).Any(c => Math.Min(len, c.hi + (c.hi < len ? margin : 0))
                                   - Math.Max(0, c.lo - (c.lo > 0 ? margin : 0)) > max)) n++;
        return n;
    }

    private static List<(int lo, int hi)> Cuts(int len, int n) =>
        Enumerable.Range(0, n).Select(i => (len * i / n, len * (i + 1) / n)).ToList();

    /// One tile: `Area` is the rectangle that is read, `Core` the share of the
    /// screen the tile owns; `Area` is `Core` grown by the margin past each
    /// edge it shares with a neighbour.
    public readonly record struct Tile(PxRect Area, PxRect Core);

    /// One recognised word and its bounding box, in the tile's own pixels.
    public readonly record struct Word(string Text, double X, double Y, double W, double H);

    /// One recognised line of words.
    public sealed record Line(IReadOnlyList<Word> Words);

    /// A number the reader found: its digits and the bounding box, in global
    /// pixels, of the words it was read from (`X`, `Y` the top-left corner).
    public readonly record struct Found(string Digits, double X, double Y, double W, double H);

    /// Reads the lines of every tile: each line's words are joined with a
    /// space, `PhoneRules.Hits` is run over the text, and each hit gets the
    /// bounding box of the words it covers, moved into global pixels. Only the
    /// numbers the tile keeps (`Keeps`) are returned.
    public static List<Found> Collect(
        IEnumerable<(Tile Tile, IReadOnlyList<Line> Lines)> reads, string country)
    {
        var all = new List<Found>();
        foreach (var (tile, lines) in reads)
            foreach (var l in lines)
            {
                if (l.Words.Count == 0) continue;
                // each word's span in the joined text, so a hit can be mapped
                // back onto the words it covers
                var sb = new StringBuilder();
                var spans = new List<(int lo, int hi, Word w)>();
                foreach (var w in l.Words)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    // The span is half-open and leaves out the joining space, so a hit reaching
                    // only into that space covers no extra word.
                    spans.Add((sb.Length, sb.Length + w.Text.Length, w));
                    sb.Append(w.Text);
                }
                var text = sb.ToString();
                var hits = PhoneRules.Hits(text, country);
                foreach (var h in hits)
                {
                    var under = spans.Where(s => s.lo < h.Start + h.Length && s.hi > h.Start).Select(s => s.w).ToList();
                    // A hit lying only on joining spaces has no word under it and no box.
                    if (under.Count == 0) continue;
                    var left = under.Min(w => w.X); var top = under.Min(w => w.Y);
                    var right = under.Max(w => w.X + w.W); var bottom = under.Max(w => w.Y + w.H);
                    // Word boxes are in tile pixels; the Area origin moves them into global ones.
                    var f = new Found(h.Digits, tile.Area.X + left, tile.Area.Y + top, right - left, bottom - top);
                    if (Keeps(tile, f)) all.Add(f);
                }
            }
        return all;
    }

    /// Whether a number found in this tile is this tile's to give: its centre
    /// lies in the tile's `Core`, and its box does not touch an edge of `Area`
    /// that the tile was grown past, where it may have been cut off.
    public static bool Keeps(Tile t, Found f)
    {
        var (cx, cy) = (f.X + f.W / 2, f.Y + f.H / 2);
        // Core is half-open, so a centre on a seam between two tiles belongs to exactly one of
        // them.
        if (!(t.Core.X <= cx && cx < t.Core.X + t.Core.W
            && t.Core.Y <= cy && cy < t.Core.Y + t.Core.H)) return false;
        // an edge `Tiles` grew the tile by: a number touching it may be cut
        var area = t.Area;
        // Edges where Area equals Core are screen edges; nothing lies past them, so they are not
        // checked.
        if (area.X != t.Core.X && f.X <= area.X + Touch) return false;
        if (area.Y != t.Core.Y && f.Y <= area.Y + Touch) return false;
        if (area.X + area.W != t.Core.X + t.Core.W && f.X + f.W >= area.X + area.W - Touch) return false;
        if (area.Y + area.H != t.Core.Y + t.Core.H && f.Y + f.H >= area.Y + area.H - Touch) return false;
        return true;
    }

    /// The digits of the found numbers in reading order — by line, then left to
    /// right within a line — each distinct number once.
    public static List<string> InOrder(IEnumerable<Found> found)
    {
        var sorted = found.OrderBy(f => f.Y).ThenBy(f => f.X).ToList();
        var lines = new List<List<Found>>();
        foreach (var f in sorted)
            // a box starting above the middle of the line's first box is on
            // that line
            if (lines.Count > 0 && f.Y < lines[^1][0].Y + lines[^1][0].H / 2) lines[^1].Add(f);
            else lines.Add([f]);
        // Distinct keeps the first place a number appears, so a repeated number stays where it is
        // first read.
        return lines.SelectMany(r => r.OrderBy(f => f.X)).Select(f => f.Digits).Distinct().ToList();
    }
}
