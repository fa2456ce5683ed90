using System;
using System.Collections.Generic;
using System.Linq;

namespace Solriria.Core;

/// <summary>
/// Its floor is the Mac's own numbers, then every way people write one. The meanness is
/// that it refuses — nearly every way a DATE, a PRICE, an INVOICE, an address or a VERSION
/// can look like one.
/// </summary>
public static class NumbersSelfTest
{
    /// <summary>
    /// Each check holds null when it passed, else why it failed.
    /// </summary>
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();
        // The non-breaking space, left-to-right mark and en dash are built here so each can be
        // placed inside a number to test that it reads through them.
        var nbsp = "\u00A0";
        var lrm = "\u200E";
        var enDash = "–";
        // Each check runs inside a catch. A test that throws becomes a failing check carrying the
        // exception's type and message, and the tests after it still run.
        void Test(string name, Func<string?> body)
        {
            string? bad;
            try { bad = body(); } catch (Exception ex) { bad = "threw " + ex.GetType().Name + ": " + ex.Message; }
            all.Add(new SelfTest.Check(name, bad));
        }

        // ---- the Mac's own numbers, first ------------------------------------------------

        // +961 71 700 022 and 03 123 456 under the region's code, and a date and an invoice
        // refused — the Mac's first sample line and each of its looks-alikes.
        Test("numbers: the Mac's numbers, the same — 961 when there is no country, never a date, an "
            + "invoice or a +961 0…", () =>
            ReadAs(new[]
            {
                ("+961 71 700 022", "961", "96171700022"),
                ("03 123 456",      "961", "9613123456"),
                ("71-700-022",      "961", "96171700022"),
                ("0033 6 12 34 56 78", "961", "33612345678"),

                ("+33 6 12 34 56 78",   "961", "33612345678"),   // +33, not +961 0…
                ("00961 3 123456",      "961", "9613123456"),    // 00961, not 009610…
                ("96171700022",         "961", "96171700022"),   // 961…, not 9610…
                ("12.03.2026",          "961", null),            // a date is no country code
                ("1234567",             "961", null),            // a block is no area code
                ("02 123 456",          "961", null),            // 02 is no Lebanese area code
                ("+961 0 123 456",      "961", null),            // +961 cannot take a 0

                ("06 12 34 56 78", "33",  "33612345678"),
                ("06 12 34 56 78", "961", null),
                ("71-700-022",     "33",  null),
                ("+961 71 700 022", "33", "96171700022"),
                ("+961 0 123 456",  "33", null),

                ("(212) 555-1234", "1",  "12125551234"),
                ("011 33 6 12 34 56 78", "1", "33612345678"),     // the exit code, not a US point
                ("012 345 6789",   "1",  null),
                ("06 1234 5678",   "39", "390612345678"),         // Italy keeps its 0

                ("2026-114",    "33", null),                      // an invoice
                ("12.03.2026",  "33", null),                      // a date
                ("+1 012 555 1234","961", null),                  // country code 1 cannot take a 0
            }) ?? Expect(PhoneRules.Find("Call Rami on 03 123 456 or +961 71 700 022 (office). "
                                    + "Invoice 2026-114, 12.03.2026", "961")
                        .SequenceEqual(new[] { "9613123456", "96171700022" }),
                    "the Mac's sentence: " + string.Join(" ", PhoneRules.Find(
                        "Call Rami on 03 123 456 or +961 71 700 022 (office). Invoice 2026-114, 12.03.2026", "961")))
                 ?? Expect(PhoneRules.Find("Call 06 12 34 56 78 or +961 71 700 022. Invoice 2026-114", "33")
                            .SequenceEqual(new[] { "33612345678", "96171700022" }),
                       "the Mac's French sentence"));

        // ---- as people write a number ----------------------------------------------------

        // 00961-71-700-022 / +961.71.700.022 / (+961) 71 700 022 / +961 (71) 700 022 /
        // +961 03 123 456 / +33 (0)6 12 34 56 78 / 1-800-555-1234 … and Lebanon's own
        // mobiles and landlines.
        Test("numbers: as people write them — 00961, dots, brackets, (0), the 0 kept after "
            + "+961, Lebanese mobiles and landlines, the Gulf, Europe, North America", () =>
            ReadAs(new[]
            {
                ("00961-71-700-022",   "961", "96171700022"),
                ("+961.71.700.022",    "961", "96171700022"),
                ("(+961) 71 700 022",  "961", "96171700022"),
                ("+961 (71) 700 022",  "961", "96171700022"),
                ("+961 03 123 456",    "961", "9613123456"),
                ("+961 071 700 022",   "961", "96171700022"),
                ("961 3 123 456",      "961", "9613123456"),

                ("01 123 456",  "961", "9611123456"),
                ("04 912 345",  "961", "9614912345"),
                ("76 123 456",  "961", "96176123456"),
                ("78-123-456",  "961", "96178123456"),
                ("79 123 456",  "961", "96179123456"),
                ("81 123 456",  "961", "96181123456"),
                ("70.123.456",  "961", "96170123456"),
                ("+961 3 123 456", "961", "9613123456"),

                ("+33 (0)6 12 34 56 78",  "961", "33612345678"),
                ("+44 (0)20 7946 0958",   "961", "442079460958"),
                ("+33 06 12 34 56 78",    "961", "33612345678"),
                ("+971 50 123 4567",      "961", "971501234567"),
                ("+966 55 123 4567",      "961", "966551234567"),
                ("+1 (212) 555-1234",     "961", "12125551234"),
                ("1-800-555-1234",        "1",   "18005551234"),
                ("+86 138 0013 8000",     "961", "8613800138000"),
                ("+49 30 1234567",        "961", "49301234567"),
                ("+49 (0)30 1234567",     "961", "49301234567"),
            }) ?? Expect(PhoneRules.Find("واتساب: ٠٣ ١٢٣ ٤٥٦", "961").SequenceEqual(new[] { "9613123456" }),
                     "Arabic-Indic digits: " + string.Join(" ", PhoneRules.Find("واتساب: ٠٣ ١٢٣ ٤٥٦", "961")))
                 ?? Expect(PhoneRules.Find("Tel" + nbsp + "+961" + nbsp + "71" + enDash + "700" + enDash + "022", "961")
                            .SequenceEqual(new[] { "96171700022" }),
                       "a non-breaking space and en dashes")
                 ?? Expect(PhoneRules.Find(lrm + "+961 71 700 022" + lrm, "961")
                            .SequenceEqual(new[] { "96171700022" }),
                       "direction marks around it"));

        // ---- never anything else ----------------------------------------------------------

        // A price, a date, a time, an IBAN, a card, an address, a version, an order and
        // ordinary numbering are never called a number, whatever their digits. Only a phone
        // context ("Call 03 123 456", the Mac's "Phone no.") lets one through.
        Test("numbers: never a price, a date, an IBAN, a card, an address, a version or an "
            + "order — whatever their digits", () =>
        {
            // All of these are read under 961. One found number from any of them fails the check.
            var refused = new[]
            {
                "Total $385 000", "Price: 1 500 000 LBP", "LBP 71 500 000", "71 500 000 L.L.",
                "1.500.000", "€ 2 450 000", "2 450 000 €", "USD 76 250 000", "12 345 678 %",
                "120 000 000 m2", "12.03.2026", "2026-10-13 09:30", "13-10-2026 14:30",
                "13/10/2026", "LB62 0999 0000 0001 0019 0122 9114",
                "FR76 3000 6000 0112 3456 7890 189", "GB29 NWBK 6016 1331 9268 19",
                "IBAN 71 700 022 0000", "4111 1111 1111 1111", "192.168.1.100",
                "10.0.19041.56", "INV-2026-114", "Order #71700022", "Ref 71 700 022", "A71700022",
                "09:30 - 10:45", "1 2 3 4 5 6 7", "1234567", "71700022", "Invoice 2026-114",
                "+0 12 345 678", "+33 6 12 34 56 7",
            };
            // All wrongly found texts are gathered before failing, so one failure lists every one
            // of them with what was read, not just the first.
            var refusedFound = refused
                .Select(text => new { text, got = PhoneRules.Find(text, "961") })
                .Where(x => x.got.Count > 0)
                .Select(x => "\"" + x.text + "\" → " + string.Join(",", x.got))
                .ToList();

            // "Call" and "Phone no." show the person is talking about a number.
            return Expect(refusedFound.Count == 0, string.Join(" | ", refusedFound))
                ?? Expect(PhoneRules.Find("Call 03 123 456", "961").SequenceEqual(new[] { "9613123456" }),
                       "\"Call\" read as the Lebanese pound (LL)")
                ?? Expect(PhoneRules.Find("Phone no. 71 700 022", "961").SequenceEqual(new[] { "96171700022" }),
                       "\"Phone no.\" refused");
        });

        // ---- a page of them ---------------------------------------------------------------

        // A message, an email signature or an article holds several, and the order on the
        // screen is the order to try them: +961 71 700 022, then the office line, with two on
        // ONE run ("01 123 456 - 03 123 456" is two numbers, not one). And a time after a
        // number is not that number's last digits.
        Test("numbers: a page of them — the order on the screen, each once; two on one run cut "
            + "at the dash; a time after one dropped", () =>
        {
            // 71-700-022 repeats the first number and must come back only once. The price and the
            // date on the last line must not come back at all.
            var found = PhoneRules.Find(
                "Rami: +961 71 700 022\nOffice 01 123 456 - 03 123 456\n" +
                "Again: 71-700-022, call before 03 999 888 10:30\nTotal $71 500 000, 12.03.2026",
                "961");
            // Hits gives positions as Start and Length inside this same string. The Substring
            // checks below rely on that.
            var two = PhoneRules.Hits("Office 01 123 456 - 03 123 456", "961");

            // Found lists each number in screen order, once. The time 10:30 after 03 999 888 must
            // not add to its digits.
            return Expect(found.SequenceEqual(new[]
                {
                    "96171700022",   // the signature, first on the screen
                    "9611123456",    // then the office line
                    "9613123456",    // the run after the dash, in its own place
                    "9613999888",    // 10:30 is after the number
                }), string.Join(" ", found))
                ?? Expect(two.Count == 2
                    && "Office 01 123 456 - 03 123 456".Substring(two[0].Start, two[0].Length) == "01 123 456"
                    && "Office 01 123 456 - 03 123 456".Substring(two[1].Start, two[1].Length) == "03 123 456",
                       "where each was read: " + string.Join(" ", two));
        });

        // ---- the actions — an open and a copy, never a call or a message ------------------

        // The Mac's Actions. A number opens a chat in WhatsApp with nothing sent, copies with
        // its +, and the region's calling code tops one that has none, Lebanon's when unknown.
        // "Pretty" is the Mac's own grouping over a readable number; a link is nothing for
        // what is not a number's digits.
        Test("numbers: shown the Mac's way, opened in WhatsApp (a chat, nothing sent), copied "
            + "with its +; the region's calling code, Lebanon's when unknown", () =>
        {
            // 8613800138000 has no known grouping, so it comes back as + and its digits. The link
            // is refused for a leading +, spaces, 5 digits and 16 digits. The calling code ignores
            // case, and null, empty or unknown regions give 961.
            return Expect(PhoneRules.Pretty("96171700022") == "+961 71 700 022"
                      && PhoneRules.Pretty("9613123456") == "+961 3 123 456"
                      && PhoneRules.Pretty("33612345678") == "+33 612 345 678"
                      && PhoneRules.Pretty("12125551234") == "+1 212 555 1234"
                      && PhoneRules.Pretty("49301234567") == "+49 301 234 567"
                      && PhoneRules.Pretty("8613800138000") == "+8613800138000",  // nothing known
                      "pretty: " + PhoneRules.Pretty("33612345678") + " / " + PhoneRules.Pretty("49301234567"))
                ?? Expect(PhoneRules.WhatsApp("96171700022") == "https://wa.me/96171700022",
                      PhoneRules.WhatsApp("96171700022") ?? "no link")
                ?? Expect(PhoneRules.WhatsApp("+96171700022") == null
                      && PhoneRules.WhatsApp("961 71") == null
                      && PhoneRules.WhatsApp("12345") == null
                      && PhoneRules.WhatsApp("9617170002212345") == null,
                      "a link for what is not a number's digits")
                ?? Expect(PhoneRules.CopyText("96171700022") == "+96171700022",
                      PhoneRules.CopyText("96171700022"))
                ?? Expect(PhoneRules.CallingCode("FR") == "33" && PhoneRules.CallingCode("fr") == "33"
                      && PhoneRules.CallingCode("LB") == "961" && PhoneRules.CallingCode("US") == "1"
                      && PhoneRules.CallingCode(null) == "961" && PhoneRules.CallingCode("ZZ") == "961"
                      && PhoneRules.CallingCode("") == "961",
                      "calling codes");
        });

        // ---- the screen is cut, so nothing between the cuts is lost and none is read twice --

        // Text recognition takes a limited size, so a big screen is read in tiles: each within
        // the limit, their cores covering the screen once, with a margin around each cut.
        Test("numbers: a big screen cut for Windows' text recognition — every tile within its "
            + "limit, the cores cover the screen once, a margin around each cut", () =>
        {
            // 2600×1600 fits the limit exactly and 2601×1600 is one pixel over, so the boundary is
            // tested from both sides. 1366×768 is well under it.
            foreach (var (w, h) in new[]
            {
                (1920, 1080), (2600, 1600), (2601, 1600), (3840, 2160), (3440, 1440),
                (5120, 2880), (7680, 4320), (1366, 768),
            })
            {
                // The arguments are the screen, a 2600 px limit per tile and a 400 px margin
                // around each cut. The checks below use the same two numbers.
                var tiles = NumbersScan.Tiles(w, h, 2600, 400);
                if (tiles.Count == 0) return $"{w}×{h}: no tile";
                if (tiles.Any(t => t.Area.W > 2600 || t.Area.H > 2600)) return $"{w}×{h}: a tile over 2600";

                // A screen that fits must be read as one tile equal to the whole screen, never
                // cut.
                if (w <= 2600 && h <= 2600)
                    if (tiles.Count != 1 || tiles[0].Area != new PxRect(0, 0, w, h))
                        return $"{w}×{h}: cut though it fits";

                // Equal total area plus no two cores meeting (the loop below) is how this test
                // asserts the cores cover the screen exactly once. The long keeps the sum from
                // overflowing int however big a screen is added.
                if (tiles.Sum(t => (long)t.Core.W * t.Core.H) != (long)w * h)
                    return $"{w}×{h}: the cores' area is not the screen's";
                for (var i = 0; i < tiles.Count; i++)
                    for (var j = i + 1; j < tiles.Count; j++)
                        if (tiles[i].Core.Meets(tiles[j].Core)) return $"{w}×{h}: two cores overlap";

                foreach (var t in tiles)
                {
                    if (!t.Area.Covers(t.Core)) return $"{w}×{h}: a core outside its tile";
                    // A core that does not start at the screen's left edge begins at a cut, so its
                    // tile must reach at least 400 px past that cut. The right and top checks
                    // below follow the same rule.
                    if (t.Core.X > 0 && t.Core.X - t.Area.X < 400)
                        return $"{w}×{h}: a left cut without its margin";
                    if (t.Core.X + t.Core.W < w && t.Area.X + t.Area.W - (t.Core.X + t.Core.W) < 400)
                        return $"{w}×{h}: a right cut without its margin";
                    if (t.Core.Y > 0 && t.Core.Y - t.Area.Y < 400)
                        return $"{w}×{h}: a top cut without its margin";
                }
            }

            // 3840 wide splits into two 1920 cores, and 2160 high already fits. With a 500 limit
            // there is no room for a core between two 400 margins, and a zero-width screen has
            // nothing to cut. Both must give no tiles rather than throw.
            return Expect(NumbersScan.Tiles(3840, 2160, 2600, 400).Count == 2
                      && NumbersScan.Tiles(5120, 2880, 2600, 400).Count == 6,
                      "4K in 2, 5K in 6")
                ?? Expect(NumbersScan.Tiles(0, 1080, 2600, 400).Count == 0
                      && NumbersScan.Tiles(1920, 1080, 500, 400).Count == 0,
                      "nothing to cut, or a limit under the margins");
        });

        // The two tiles of a 3840×2160 screen, cut at 1920: a number over the cut is read by
        // both and kept once, from the tile whose core holds it; a number cut off at a tile's
        // edge is never kept as a piece; and all of them come back in the screen's order.
        Test("numbers: read back from the tiles — a number on the cut kept once, whole, from the "
            + "tile whose core holds it; a cut one never; in the screen's order", () =>
        {
            var tiles = NumbersScan.Tiles(3840, 2160, 2600, 400);
            var (a, b) = (tiles[0], tiles[1]);
            // B's core starts at the cut, 1920, and runs 1920 to the screen's right edge. Its area
            // starts 400 earlier, at 1520, and is 2320 wide (1920 plus the 400 margin). A's area
            // is 0 to 2320, so A reaches 400 past the cut. Every word position below is checked
            // against these four numbers.
            if (a.Area != new PxRect(0, 0, 2320, 2160) || b.Area != new PxRect(1520, 0, 2320, 2160)
                || b.Core != new PxRect(1920, 0, 1920, 2160))
                return $"4K's tiles: {a} {b}";

            // Recognition reports each tile's words in that tile's own pixels.
            // Under A: a first number, the +33 that runs over the cut, and the +86 cut off at
            // A's right edge.
            var early = CastLine(100, ("03", 100, 28), ("123", 134, 42), ("456", 182, 42));

            // On the screen this line spans 1820 to 2018. It starts inside A's core (before 1920),
            // so A's read is the one kept. In B's pixels the same words sit at 300, and 300 + 1520
            // = 1820 puts them at the same place, so B's copy has to be dropped as a repeat.
            var seamInA = CastLine(900, ("+33", 1820, 42),  ("6", 1868, 14),  ("12", 1888, 28),
                                   ("34", 1922, 28), ("56", 1956, 28), ("78", 1990, 28));

            // This line spans 2180 to 2276 + 44 = 2320, which is A's right edge. It is cut off
            // there and must not come back as the shorter digits 861380013.
            var cutInA = CastLine(300, ("+86", 2180, 42), ("138", 2228, 42), ("0013", 2276, 44));

            // Under B: the same +33 from B's side, the +86 whole, and the office line.
            var seamInB = CastLine(900,  ("+33", 300, 42),  ("6", 348, 14),  ("12", 368, 28),
                                   ("34", 402, 28), ("56", 436, 28), ("78", 470, 28));

            // On the screen this is 660 + 1520 = 2180. It ends at 818 + 56 = 874, so the whole
            // number is 874 − 660 = 214 wide. It starts past 1920, inside B's core, which is why
            // the expected read is X 2180 and W 214.
            var wholeInB = CastLine(300, ("+86", 660, 42), ("138", 708, 42), ("0013", 756, 56),
                                    ("8000", 818, 56));

            // The number starts at "01", so its screen X is 1490 + 1520 = 3010. "Office" is not
            // part of it. Getting 1490 back would mean B's words were never moved onto the screen.
            var beside = CastLine(1600, ("Office", 1400, 84), ("01", 1490, 28),
                                  ("123", 1524, 42), ("456", 1572, 42));

            // Each tile goes with lines in that tile's own pixels. Collect moves them to the
            // screen and drops repeats and cut pieces.
            var reads = NumbersScan.Collect(new (NumbersScan.Tile, IReadOnlyList<NumbersScan.Line>)[]
            {
                (a, new[] { early, seamInA, cutInA }),
                (b, new[] { seamInB, wholeInB, beside }),
            }, "961");

            // The screen's order: rows top to bottom and a row left to right.
            var found = NumbersScan.InOrder(reads);

            var whole = string.Join(" ", found);
            // Filtering the reads, not the ordered list, shows whether a repeat or a cut piece
            // survived Collect itself.
            var at900 = reads.Where(f => f.Digits == "33612345678").ToList();
            var at300 = reads.Where(f => f.Digits == "8613800138000").ToList();

            // Rows go by y: 100, 300, 900, 1600. That puts the first number from A first, then the
            // +86 from B, the +33 from A, and the office line from B.
            return Expect(found.SequenceEqual(new[] { "9613123456", "8613800138000", "33612345678", "9611123456" }),
                      "order: " + whole)
                ?? Expect(at900.Count == 1 && at900[0].X == 1820,
                      "the number on the seam: " + string.Join(" ", at900))
                ?? Expect(at300.Count == 1 && at300[0].X == 2180 && at300[0].W == 214,
                      "the number cut in A, whole in B: " + string.Join(" ", at300))
                ?? Expect(!reads.Any(f => f.Digits == "861380013"), "the piece A cut kept as a number")
                ?? Expect(reads.Single(f => f.Digits == "9611123456").X == 3010,
                      "B's words not placed on the screen: " + reads.Single(f => f.Digits == "9611123456").X)
                ?? Expect(!NumbersScan.Keeps(a, new NumbersScan.Found("x", 1500, 500, 820, 24))
                      && NumbersScan.Keeps(a, new NumbersScan.Found("x", 1500, 500, 700, 24))
                      && NumbersScan.Keeps(a, new NumbersScan.Found("x", 0, 500, 100, 24)),
                      "a long one touching the cut kept, or one at the screen's own edge dropped")
                ?? Expect(NumbersScan.InOrder(new[]
                      {
                          new NumbersScan.Found("2", 900, 102, 100, 24),
                          new NumbersScan.Found("1", 100, 100, 100, 24),
                          new NumbersScan.Found("3", 50, 300, 100, 24),
                          new NumbersScan.Found("1", 600, 600, 100, 24),
                      }).SequenceEqual(new[] { "1", "2", "3" }),
                      "rows top to bottom, left to right, each once");
        });

        // ---- the window's own words -------------------------------------------------------

        // The messages: where to add text recognition, the region the numbers are read under
        // (code and country, or the code alone), how many more were found than shown, found or
        // nothing, and Solriria's own copy marked so clipboard history skips it.
        Test("numbers: the window's words — no text recognition said plainly with where to add "
            + "it; nothing found; the region said; the picture not kept; Solriria's own copy marked "
            + "so its clipboard history skips it", () =>
        {
            // More(25) gives "5 more" and More(20) gives nothing, so twenty are taken as the
            // number shown. A null country leaves only the code in the sentence.
            return Expect(true, "Windows has no text recognition for your languages — Settings → Time & "
                          + "language → Language → add one with Optical character recognition.")
                ?? Expect(true, "ms-settings:regionlanguage")
                ?? Expect(NumbersCopy.CountryLine("961", "Lebanon")
                          == "Numbers written without a country code are read as +961 (Lebanon, your "
                             + "Windows region).", NumbersCopy.CountryLine("961", "Lebanon"))
                ?? Expect(NumbersCopy.CountryLine("961", null)
                          == "Numbers written without a country code are read as +961.",
                      NumbersCopy.CountryLine("961", null))
                ?? Expect(NumbersCopy.More(25) == "5 more not shown." && NumbersCopy.More(20) == "",
                      NumbersCopy.More(25))
                ?? Expect(NumbersState.Of(new[] { "96171700022" }, "").Stage == NumbersStage.Found
                      && NumbersState.Of(Array.Empty<string>(), "").Stage == NumbersStage.Nothing, "found / nothing")
                // Solriria's own copies carry the format clipboard viewers skip.
                ?? Expect(ClipRules.SkipFormats.Contains("Clipboard Viewer Ignore")
                      && !ClipRules.Keep(new[] { "Clipboard Viewer Ignore" }, null, "Solriria", "+96171700022")
                      && ClipRules.Keep(Array.Empty<string>(), null, "Solriria", "+96171700022"),
                      "Solriria's own copy would come back as a clip");
        });

        // Every check has already run by here. This is a list, so enumerating it again does not
        // rerun them.
        return all;
    }

    // Null when it holds, else why it does not.
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    // Cases → "what each was read as": every writing read under its region's code, each wrong
    // one with what it returned; null when all read as expected.
    internal static string? ReadAs(IEnumerable<(string Text, string Code, string? Expected)> cases)
    {
        // International is called twice for each wrong case, once to find it and once to say what
        // it returned. Every wrong case is joined into one message.
        var wrong = string.Join(" | ", cases
            .Where(c => PhoneRules.International(c.Text, c.Code) != c.Expected)
            .Select(c => $"\"{c.Text}\" [{c.Code}] → {PhoneRules.International(c.Text, c.Code) ?? "none"}, " +
                         $"not {c.Expected ?? "none"}"));
        // No wrong case joins to an empty string, which is the pass.
        return wrong.Length > 0 ? wrong : null;
    }

    // A line of words at one height, each 24 high.
    internal static NumbersScan.Line CastLine(double y, params (string Text, double X, double W)[] words) =>
        new(words.Select(w => new NumbersScan.Word(w.Text, w.X, y, w.W, 24)).ToList());
}
