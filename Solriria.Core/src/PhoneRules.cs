using System.Globalization;
using System.Text.RegularExpressions;

namespace Solriria.Core;

/// <summary>
/// Phone numbers in text read off the screen, each as its international digits ("96171700022"):
/// one written without a country code is read under the region's calling code.
/// <para>
/// A number is a run of digit groups joined by a space, a dash, a dot or brackets, read as a
/// whole. A date, a time, a price, a reference or a digit run glued to letters (an IBAN, an
/// invoice) is not one; a national number must fit its country's plan, and one written as a
/// single block of digits must carry a prefix (+, 00, the country code or the trunk 0).
/// </para>
/// </summary>
public static class PhoneRules
{
    /// <summary>A number read at <c>Start</c>, <c>Length</c> characters of the text.</summary>
    public readonly record struct Hit(int Start, int Length, string Digits);

    /// <summary>ISO 3166 two-letter region → its calling code.</summary>
    public static IReadOnlyDictionary<string, string> CallingCodes { get; } =
        ("AD376 AE971 AF93 AG1 AI1 AL355 AM374 AO244 AQ672 AR54 AS1 AT43 AU61 AW297 AX358 AZ994 BA387 BB1 "
        + "BD880 BE32 BF226 BG359 BH973 BI257 BJ229 BL590 BM1 BN673 BO591 BQ599 BR55 BS1 BT975 BW267 BY375 "
        + "BZ501 CA1 CC61 CD243 CF236 CG242 CH41 CI225 CK682 CL56 CM237 CN86 CO57 CR506 CU53 CV238 CW599 "
        + "CX61 CY357 CZ420 DE49 DJ253 DK45 DM1 DO1 DZ213 EC593 EE372 EG20 EH212 ER291 ES34 ET251 FI358 "
        + "FJ679 FK500 FM691 FO298 FR33 GA241 GB44 GD1 GE995 GF594 GG44 GH233 GI350 GL299 GM220 GN224 GP590 "
        + "GQ240 GR30 GT502 GU1 GW245 GY592 HK852 HN504 HR385 HT509 HU36 ID62 IE353 IL972 IM44 IN91 IO246 "
        + "IQ964 IR98 IS354 IT39 JE44 JM1 JO962 JP81 KE254 KG996 KH855 KI686 KM269 KN1 KP850 KR82 KW965 KY1 "
        + "KZ7 LA856 LB961 LC1 LI423 LK94 LR231 LS266 LT370 LU352 LV371 LY218 MA212 MC377 MD373 ME382 MF590 "
        + "MG261 MH692 MK389 ML223 MM95 MN976 MO853 MP1 MQ596 MR222 MS1 MT356 MU230 MV960 MW265 MX52 MY60 "
        + "MZ258 NA264 NC687 NE227 NF672 NG234 NI505 NL31 NO47 NP977 NR674 NU683 NZ64 OM968 PA507 PE51 "
        + "PF689 PG675 PH63 PK92 PL48 PM508 PN64 PR1 PS970 PT351 PW680 PY595 QA974 RE262 RO40 RS381 RU7 "
        + "RW250 SA966 SB677 SC248 SD249 SE46 SG65 SH290 SI386 SJ47 SK421 SL232 SM378 SN221 SO252 SR597 "
        + "SS211 ST239 SV503 SX1 SY963 SZ268 TC1 TD235 TG228 TH66 TJ992 TK690 TL670 TM993 TN216 TO676 TR90 "
        + "TT1 TV688 TW886 TZ255 UA380 UG256 US1 UY598 UZ998 VA39 VC1 VE58 VG1 VI1 VN84 VU678 WF681 WS685 "
        + "XK383 YE967 YT262 ZA27 ZM260 ZW263")
        .Split(' ').ToDictionary(x => x[..2], x => x[2..]);

    private static readonly HashSet<string> Codes = [.. CallingCodes.Values];

    /// <summary>
    /// A country's plan: its trunk prefix (dropped after the country code), the national
    /// significant numbers it has, and those written at home without the trunk prefix.
    /// Countries not listed take <see cref="Plain"/>.
    /// </summary>
    private sealed record Plan(string Trunk, Regex Number, Regex? Bare);

    private static Plan PlanOf(string trunk, string number, string? bare = null) =>
        new(trunk, new($"^(?:{number})$"), bare == null ? null : new($"^(?:{bare})$"));

    private static readonly Plan Plain = PlanOf("0", "[1-9][0-9]{5,12}");

    private static readonly Dictionary<string, Plan> Plans = new()
    {
        ["961"] = PlanOf("0", "[13-9][0-9]{6}|(?:7[01689]|81)[0-9]{6}", "(?:7[01689]|81)[0-9]{6}"),
        ["1"] = PlanOf("1", "[2-9][0-9]{2}[2-9][0-9]{6}", "[2-9][0-9]{2}[2-9][0-9]{6}"),
        ["33"] = PlanOf("0", "[1-9][0-9]{8}"),
        ["39"] = PlanOf("", "0[0-9]{5,10}|3[0-9]{8,9}", "0[0-9]{5,10}|3[0-9]{8,9}"),
        ["44"] = PlanOf("0", "[1-9][0-9]{8,9}"),
        ["49"] = PlanOf("0", "[1-9][0-9]{5,12}"),
        ["86"] = PlanOf("0", "1[3-9][0-9]{9}|[2-9][0-9]{8,10}"),
        ["966"] = PlanOf("0", "[1-9][0-9]{7,8}"),
        ["971"] = PlanOf("0", "[2-9][0-9]{7,8}"),
    };

    // Dates (13.10.2026, 2026-10-13) and times (09:30) are never part of a number.
    private static readonly Regex DateOrTime = new(
        @"(?<![0-9][./-]?)(?:[0-9]{1,2}([./-])[0-9]{1,2}\1[0-9]{2,4}|[0-9]{4}([./-])[0-9]{1,2}\2[0-9]{1,2})(?![0-9]|[./-][0-9])"
        + @"|(?<![0-9])[0-9]{1,2}:[0-9]{2}(?::[0-9]{2})?(?![0-9])");

    // What may stand between two groups of one number: a space, one dash or dot glued to both
    // groups, brackets. A dash or dot with a space beside it ends the number.
    private static readonly Regex Join = new(@"^\)?(?:\p{Zs}+|[-‐‑–.])?\(?$");

    // Words before or after digits that make them an amount, a reference or a measure.
    private static readonly HashSet<string> Refusing =
    [
        "usd", "eur", "gbp", "lbp", "ll", "aed", "sar", "qar", "kwd", "jod", "egp", "chf", "cad", "aud",
        "jpy", "cny", "inr", "try", "ref", "iban", "invoice", "inv", "order", "account", "acct",
        "m2", "m²", "km", "kg", "sqm",
    ];

    /// <summary>The numbers in <paramref name="text"/>, in order, read under the calling code <paramref name="country"/>.</summary>
    public static List<Hit> Hits(string text, string country)
    {
        // Arabic-Indic digits become ASCII ones, one character for one, so places stay the text's.
        var t = new string(text.Select(c => c is >= '\u0660' and <= '\u0669' ? (char)('0' + c - '\u0660')
            : c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + c - '\u06F0') : c).ToArray());
        t = DateOrTime.Replace(t, m => new string('\u0001', m.Length));

        var groups = Regex.Matches(t, "[0-9]+").ToList();
        var hits = new List<Hit>();
        for (var i = 0; i < groups.Count;)
        {
            var j = i;
            while (j + 1 < groups.Count && Join.IsMatch(Unmarked(t[(groups[j].Index + groups[j].Length)..groups[j + 1].Index]))) j++;
            var digits = string.Concat(groups.Skip(i).Take(j - i + 1).Select(g => g.Value));
            var start = Back(t, groups[i].Index);
            var plus = start >= 0 && t[start] == '+';
            if (!plus) start = groups[i].Index;
            var end = groups[j].Index + groups[j].Length;
            var read = plus ? Abroad(digits) : Read(digits, country, j > i);
            if (read != null && Clear(t, start, end)) hits.Add(new Hit(start, end - start, read));
            i = j + 1;
        }
        return hits;
    }

    /// <summary>Each number in <paramref name="text"/> once, in the order first seen.</summary>
    public static List<string> Find(string text, string country) => Hits(text, country).Select(h => h.Digits).Distinct().ToList();

    /// <summary>The first number <paramref name="text"/> holds as international digits, or null.</summary>
    public static string? International(string text, string code) => Hits(text, code) is [var h, ..] ? h.Digits : null;

    /// <summary>"+961 71 700 022": + and the country code, then the national number grouped by its length; + and the digits when no grouping is known.</summary>
    public static string Pretty(string digits)
    {
        var code = CodeOf(digits);
        if (code == null) return "+" + digits;
        var n = digits[code.Length..];
        int[]? cut = n.Length switch { 7 => [1, 3, 3], 8 => [2, 3, 3], 9 => [3, 3, 3], 10 => [3, 3, 4], _ => null };
        if (cut == null) return "+" + digits;
        var parts = new List<string> { "+" + code };
        var at = 0;
        foreach (var c in cut) { parts.Add(n.Substring(at, c)); at += c; }
        return string.Join(" ", parts);
    }

    /// <summary>The link that opens a WhatsApp chat with the number, nothing sent; null for what is not a number's digits.</summary>
    public static string? WhatsApp(string digits) =>
        digits.Length is >= 7 and <= 15 && digits[0] != '0' && digits.All(char.IsAsciiDigit) ? "https://wa.me/" + digits : null;

    /// <summary>The number as copied: + and its digits.</summary>
    public static string CopyText(string digits) => "+" + digits;

    /// <summary>The calling code of a two-letter region, any case; Lebanon's when it is missing or unknown.</summary>
    public static string CallingCode(string? region) =>
        region != null && CallingCodes.TryGetValue(region.ToUpperInvariant(), out var code) ? code : "961";

    // The calling code the digits start with; codes are prefix-free, so there is at most one.
    private static string? CodeOf(string digits) =>
        digits.All(char.IsAsciiDigit) ? Enumerable.Range(1, Math.Min(3, digits.Length)).Select(n => digits[..n]).FirstOrDefault(Codes.Contains) : null;

    // Digits after a + or an exit code: the country code, then its national number, a stray
    // trunk 0 ("+33 (0)6…", "+961 03…") left out.
    private static string? Abroad(string digits)
    {
        var code = CodeOf(digits);
        if (code == null) return null;
        var plan = Plans.GetValueOrDefault(code, Plain);
        var n = digits[code.Length..];
        if (plan.Trunk.Length > 0 && !plan.Number.IsMatch(n) && n.StartsWith(plan.Trunk)) n = n[plan.Trunk.Length..];
        return plan.Number.IsMatch(n) && code.Length + n.Length <= 15 ? code + n : null;
    }

    // Digits with no +: after an exit code, a national number of the region (one block of digits
    // only with its trunk prefix), or the region's own code written without its +.
    private static string? Read(string digits, string country, bool grouped)
    {
        var plan = Plans.GetValueOrDefault(country, Plain);
        var exit = country == "1" ? "011" : "00";
        if (digits.StartsWith(exit)) return Abroad(digits[exit.Length..]);
        if (plan.Trunk.Length > 0 && digits.StartsWith(plan.Trunk) && plan.Number.IsMatch(digits[plan.Trunk.Length..]))
            return country + digits[plan.Trunk.Length..];
        if (grouped && plan.Bare?.IsMatch(digits) == true) return country + digits;
        return digits.StartsWith(country) ? Abroad(digits) : null;
    }

    // The place of the character before i, direction marks passed over; -1 at the text's start.
    private static int Back(string t, int i)
    {
        i--;
        while (i >= 0 && IsMark(t[i])) i--;
        return i;
    }

    // Whether nothing beside the number makes it a price, a reference or part of a code.
    private static bool Clear(string t, int start, int end)
    {
        var before = Back(t, start);
        if (before >= 0 && t[before] == '(') before = Back(t, before);
        if (before >= 0 && (char.IsLetterOrDigit(t[before]) || Money(t[before]) || t[before] is '#' or '№' or '\u0001'
            || t[before] is '-' or '/' or '_' && before > 0 && char.IsLetterOrDigit(t[before - 1]))) return false;
        while (before >= 0 && (char.IsWhiteSpace(t[before]) || IsMark(t[before]) || t[before] == ':')) before--;
        if (before >= 0 && (Money(t[before]) || t[before] is '#' or '№')) return false;
        var wordStart = before;
        while (wordStart >= 0 && (char.IsLetter(t[wordStart]) || t[wordStart] == '.')) wordStart--;
        if (Refusing.Contains(t[(wordStart + 1)..(before + 1)].Replace(".", "").ToLowerInvariant())) return false;

        var after = end;
        while (after < t.Length && IsMark(t[after])) after++;
        if (after < t.Length && (char.IsLetterOrDigit(t[after]) || Money(t[after]) || t[after] == '%')) return false;
        while (after < t.Length && (char.IsWhiteSpace(t[after]) || IsMark(t[after]))) after++;
        if (after < t.Length && (Money(t[after]) || t[after] == '%')) return false;
        var wordEnd = after;
        while (wordEnd < t.Length && (char.IsLetterOrDigit(t[wordEnd]) || t[wordEnd] is '.' or '²')) wordEnd++;
        return !Refusing.Contains(t[after..wordEnd].Replace(".", "").ToLowerInvariant());
    }

    private static bool Money(char c) => char.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol;

    private static bool IsMark(char c) => char.GetUnicodeCategory(c) == UnicodeCategory.Format;

    private static string Unmarked(string s) => new(s.Where(c => !IsMark(c)).ToArray());
}
