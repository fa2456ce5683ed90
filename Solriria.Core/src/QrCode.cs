using System.Text;

namespace Solriria.Core;

/// <summary>
/// A QR Code symbol, byte mode, versions 1-10, error correction level M.
/// </summary>
/// <remarks>
/// The alignment positions and the error-correction word counts are tables copied from the
/// standard; everything else is computed.
/// </remarks>
public sealed class QrCode
{
    /// <summary>
    /// The tables below stop at index 10, so versions above 10 have no entries.
    /// </summary>
    public const int MinVersion = 1, MaxVersion = 10;

    /// <summary>
    /// Penalty weights, used only by Penalty: runs, 2x2 blocks, finder-like patterns, and
    /// dark/light balance.
    /// </summary>
    const int N1 = 3, N2 = 3, N3 = 40, N4 = 10;

    public int Version { get; }
    /// <summary>
    /// Version 1 is 21 modules across, and version 10 is 57.
    /// </summary>
    public int Size => Version * 4 + 17;
    public int Mask { get; }

    /// <summary>
    /// Both arrays are row-major, Size by Size; function marks modules that data placement and
    /// masking leave alone.
    /// </summary>
    readonly bool[] dark;
    readonly bool[] function;

    /// <summary>
    /// x is the column and y the row.
    /// </summary>
    public bool this[int x, int y] => dark[y * Size + x];
    public bool IsFunction(int x, int y) => function[y * Size + x];

    // Per version at level M: error-correction words per block, block count, total codewords and
    // alignment pattern centres. Index 0 is unused.
    static readonly int[] EccPerBlock = [0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26];
    static readonly int[] Blocks = [0, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5];
    /// <summary>
    /// The total codewords of a symbol, data and error correction together.
    /// </summary>
    static readonly int[] Raw = [0, 26, 44, 70, 100, 134, 172, 196, 242, 292, 346];
    static readonly int[][] Align =
    [
        [], [], [6, 18], [6, 22], [6, 26], [6, 30], [6, 34],
        [6, 22, 38], [6, 24, 42], [6, 26, 46], [6, 28, 50],
    ];

    public static int RawCodewords(int version) => Raw[version];
    public static int EccCodewordsPerBlock(int version) => EccPerBlock[version];
    public static int BlockCount(int version) => Blocks[version];

    /// <summary>Codewords left for data once the error-correction words are set aside.</summary>
    public static int DataCodewords(int version) => Raw[version] - EccPerBlock[version] * Blocks[version];

    public static IReadOnlyList<int> AlignmentPositions(int version) => Align[version];

    /// <summary>Bits of length field in byte mode: 8 up to version 9, 16 from version 10.</summary>
    public static int CountBits(int version) => version > 9 ? 16 : 8;

    /// <summary>The most bytes a version holds: 8 bits each, minus the 4-bit mode tag and length field.</summary>
    public static int ByteCapacity(int version) => (DataCodewords(version) * 8 - 4 - CountBits(version)) / 8;

    /// <summary>
    /// Version 10 holds (346 - 5 * 26) * 8 = 1728 data bits; less 4 + 16 header bits, that leaves
    /// 213 bytes. Version 1 holds (26 - 10) * 8 - 4 - 8 = 116 bits, or 14 bytes.
    /// </summary>
    public static int MaxBytes => ByteCapacity(MaxVersion);

    /// <summary>
    /// Text goes in as UTF-8, so the limit counts encoded bytes, not characters.
    /// </summary>
    public static QrCode Encode(string text) => Encode(Encoding.UTF8.GetBytes(text), -1);
    public static QrCode Encode(string text, int mask) => Encode(Encoding.UTF8.GetBytes(text), mask);

    public static QrCode Encode(byte[] data, int mask = -1)
    {
        // -1 asks for the mask with the lowest penalty; 0 to 7 forces that mask.
        if (mask < -1 || mask > 7) throw new ArgumentOutOfRangeException(nameof(mask));
        // Versions are tried smallest first, so the first that fits is the smallest symbol.
        for (var v = MinVersion; v <= MaxVersion; v++)
            if (data.Length <= ByteCapacity(v))
                return new QrCode(v, Interleave(Codewords(data, v), v), mask);
        // Callers must check for null; data over MaxBytes does not throw here.
        return null;    // too big for one code at this correction level
    }

    QrCode(int version, byte[] codewords, int mask)
    {
        Version = version;
        dark = new bool[Size * Size];
        function = new bool[Size * Size];
        // Function patterns go in first so DrawCodewords can skip the cells they claim.
        DrawPatterns();
        DrawCodewords(codewords);

        if (mask < 0)
        {
            // Score all eight masks, keep the best.
            var best = int.MaxValue;
            for (var m = 0; m < 8; m++)
            {
                // Each trial writes its own format word before scoring, because those modules
                // count towards the penalty too.
                ApplyMask(m);
                DrawFormat(m);
                var penalty = Penalty();
                if (penalty < best) (best, mask) = (penalty, m);
                ApplyMask(m);               // masking is its own inverse
            }
        }

        // The trial loop leaves the data unmasked, so the chosen mask is applied once more here,
        // along with its format word.
        Mask = mask;
        ApplyMask(mask);
        DrawFormat(mask);
    }

    /// <summary>
    /// The data codewords: mode indicator, byte count, the bytes, a terminator, then the pad
    /// pair repeated out to fill the symbol.
    /// </summary>
    public static byte[] Codewords(byte[] data, int version)
    {
        if (data.Length > ByteCapacity(version)) throw new ArgumentException("too long for this version");
        var bits = DataCodewords(version) * 8;
        var stream = new List<bool>(bits);
        void Put(int value, int count) { for (var i = count - 1; i >= 0; i--) stream.Add((value >> i & 1) != 0); }

        Put(0b0100, 4);                         // byte mode
        Put(data.Length, CountBits(version));   // byte count, 16 bits from version 10 on
        foreach (var b in data) Put(b, 8);
        Put(0, Math.Min(4, bits - stream.Count));              // terminator, where it fits
        Put(0, (8 - stream.Count % 8) % 8);                    // whole codewords from here

        var output = new byte[DataCodewords(version)];
        // output starts all zero, so only set bits are written; bit i lands in byte i / 8, most
        // significant bit first.
        for (var i = 0; i < stream.Count; i++)
            if (stream[i]) output[i >> 3] |= (byte)(0x80 >> (i & 7));
        // Worked example, version 1 with 10 bytes: 4 + 8 + 80 bits plus a 4-bit terminator is 96
        // bits, or 12 codewords, so codewords 12 to 15 become EC, 11, EC, 11.
        for (var i = stream.Count / 8; i < output.Length; i++)
            output[i] = (byte)(((i - stream.Count / 8) & 1) == 0 ? 0xEC : 0x11);    // 236, 17, alternating
        return output;
    }

    /// <summary>The data codewords split into blocks, each topped up with error-correction words.</summary>
    public static byte[] Interleave(byte[] data, int version)
    {
        var blockCount = Blocks[version];
        var ecPerBlock = EccPerBlock[version];
        var raw = Raw[version];
        // The last raw % blockCount blocks carry one extra data word. Version 8 splits 242
        // codewords into 4 blocks with remainder 2, giving two blocks of 60 - 22 = 38 data words
        // and two of 39, 154 in all.
        var shortBlocks = blockCount - raw % blockCount;
        var dataPerBlock = raw / blockCount - ecPerBlock;

        var generator = Generator(ecPerBlock);
        var block = new byte[blockCount][];
        var ecc = new byte[blockCount][];
        for (int i = 0, offset = 0; i < blockCount; i++)
        {
            var len = dataPerBlock + (i >= shortBlocks ? 1 : 0);
            // data must hold at least DataCodewords(version) bytes, as Codewords produces; a
            // shorter array makes this slice throw.
            block[i] = data[offset..(offset + len)];
            offset += len;
            ecc[i] = Remainder(block[i], generator);
        }

        var output = new List<byte>(raw);
        // Running i up to dataPerBlock inclusive takes each long block's extra word last; short
        // blocks drop out through the length check.
        for (var i = 0; i <= dataPerBlock; i++)         // the data, dealt round one at a time
            foreach (var b in block) if (i < b.Length) output.Add(b[i]);
        for (var i = 0; i < ecPerBlock; i++)            // then the error-correction words likewise
            foreach (var e in ecc) output.Add(e[i]);
        return output.ToArray();
    }

    // Arithmetic over GF(2^8), primitive polynomial 0x11D.
    public static int Multiply(int x, int y)
    {
        var z = 0;
        for (var i = 7; i >= 0; i--)
        {
            // Shift left, and if bit 7 was set, XOR 0x11D to clear bit 8. Both inputs must be 0 to
            // 255 for the result to stay a byte.
            z = (z << 1) ^ ((z >> 7) * 0x11D);
            z ^= ((y >> i) & 1) * x;
        }
        return z;
    }

    public static int Exp(int e)
    {
        var r = 1;
        // Negative exponents are folded into 0 to 254 first, because 2 has order 255 here: Exp(-1)
        // equals Exp(254).
        for (var i = 0; i < (e % 255 + 255) % 255; i++) r = Multiply(r, 2);
        return r;
    }

    /// <summary>
    /// The Reed-Solomon generator of a degree: the product of (x - 2^0)...(x - 2^(degree-1)),
    /// leading 1 dropped, highest remaining power first.
    /// </summary>
    public static byte[] Generator(int degree)
    {
        var r = new byte[degree];
        r[degree - 1] = 1;          // i = 0: the factor (x - 1), a pure right-shift
        int root = 1, i;
        // Each pass multiplies the running product by (x - root), with root = 2^i; in this field,
        // subtraction is XOR.
        for (i = 0; i < degree; i++)
        {
            for (var j = 0; j < degree; j++)
            {
                r[j] = (byte)Multiply(r[j], root);
                if (j + 1 < degree) r[j] ^= r[j + 1];
            }
            root = Multiply(root, 2);
        }
        return r;
    }

    /// <summary>The error-correction words for a block: the remainder of data times x^degree mod generator.</summary>
    public static byte[] Remainder(byte[] data, byte[] generator)
    {
        // The register has one cell per generator coefficient, so the remainder is as long as the
        // degree.
        var shiftReg = new byte[generator.Length];
        foreach (var b in data)
        {
            var factor = b ^ shiftReg[0];
            Array.Copy(shiftReg, 1, shiftReg, 0, shiftReg.Length - 1);
            shiftReg[^1] = 0;
            for (var i = 0; i < shiftReg.Length; i++) shiftReg[i] ^= (byte)Multiply(generator[i], factor);
        }
        return shiftReg;
    }

    // Timing lines, the three finder patterns with their separators, and - from version 2 - the
    // alignment blocks. Function modules are drawn first and never masked.
    void Set(int x, int y, bool isDark) { dark[y * Size + x] = isDark; function[y * Size + x] = true; }

    void DrawPatterns()
    {
        var n = Size;
        for (var i = 0; i < n; i++)
        {
            // The timing lines start dark at 0 and alternate; the finder squares drawn next
            // overwrite them near the corners.
            Set(6, i, i % 2 == 0);
            Set(i, 6, i % 2 == 0);
        }
        foreach (var (fx, fy) in new[] { (3, 3), (n - 4, 3), (3, n - 4) })
            for (var dy = -4; dy <= 4; dy++)
                for (var dx = -4; dx <= 4; dx++)
                {
                    var x = fx + dx; var y = fy + dy;
                    if (x < 0 || y < 0 || x >= n || y >= n) continue;
                    // Distance from the centre: 0 and 1 form the dark 3x3 core, 2 is a light ring,
                    // 3 the dark outer ring, and 4 the light separator.
                    var dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    Set(x, y, dist != 2 && dist != 4);    // 1:1:3:1:1 rings around the centre
                }

        var centres = Align[Version];
        for (var i = 0; i < centres.Length; i++)
            for (var j = 0; j < centres.Length; j++)
            {
                // The grid corners overlap the finders and get no block. Version 2 ([6, 18]) draws
                // only (18, 18), and version 1 draws none.
                if (i == 0 && j == 0) continue;
                if (i == 0 && j == centres.Length - 1) continue;
                if (i == centres.Length - 1 && j == 0) continue;
                for (var dy = -2; dy <= 2; dy++)
                    for (var dx = -2; dx <= 2; dx++)
                        Set(centres[i] + dx, centres[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
            }

        DrawFormat(0);      // reserve the format modules; the real word goes in later
        DrawVersion();
    }

    /// <summary>
    /// The 15-bit format word for level M and a mask: (level << 3 | mask), ten BCH bits over the
    /// 10100110111 generator, the whole thing XORed with 101010000010010.
    /// </summary>
    public static int FormatBits(int mask)
    {
        // Level M's two-bit indicator is 00, so the data is just the mask.
        var data = (0b00 << 3) | mask;
        var rem = data;
        // For mask 0, the data and remainder are both 0, so the word is 0x5412 itself.
        for (var i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        return ((data << 10) | rem) ^ 0x5412;
    }

    void DrawFormat(int mask)
    {
        var bits = FormatBits(mask);
        bool Bit(int i) => ((bits >> i) & 1) != 0;

        // The first copy wraps the top-left finder, stepping over row and column 6, where the
        // timing lines run.
        for (var i = 0; i <= 5; i++) Set(8, i, Bit(i));
        Set(8, 7, Bit(6));
        Set(8, 8, Bit(7));
        Set(7, 8, Bit(8));
        for (var i = 9; i < 15; i++) Set(14 - i, 8, Bit(i));

        var n = Size;
        // The second copy is split: bits 0 to 7 along row 8 at the right edge, and bits 8 to 14
        // down column 8 at the bottom.
        for (var i = 0; i < 8; i++) Set(n - 1 - i, 8, Bit(i));
        for (var i = 8; i < 15; i++) Set(8, n - 15 + i, Bit(i));
        Set(8, n - 8, true);    // the always-dark module beside the format bits
    }

    /// <summary>Version 7 up: the 18 version bits, twelve BCH bits over 1111100100101, both corners.</summary>
    public static int VersionBits(int version)
    {
        var rem = version;
        for (var i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
        return (version << 12) | rem;
    }

    void DrawVersion()
    {
        if (Version < 7) return;
        var bits = VersionBits(Version);
        for (var i = 0; i < 18; i++)
        {
            var color = ((bits >> i) & 1) != 0;
            // Bit i goes to column Size - 11 + i % 3, row i / 3, in the top-right block, and to
            // the transposed cell bottom-left.
            var a = Size - 11 + i % 3;
            var b = i / 3;
            Set(a, b, color);
            Set(b, a, color);
        }
    }

    /// <summary>
    /// Codewords into the module matrix in the standard's zigzag: two columns at a time from the
    /// right, bottom to top then top to bottom, skipping the vertical timing line. Cells the
    /// function patterns already claimed are skipped, not overwritten.
    /// </summary>
    void DrawCodewords(byte[] codewords)
    {
        var n = Size;
        var bit = 0;
        // Size is odd, so right starts even; for version 1, the first pair is columns 20 and 19,
        // read upwards.
        for (var right = n - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;          // the timing column is never dug through
            for (var vert = 0; vert < n; vert++)
                for (var pair = 0; pair < 2; pair++)
                {
                    var x = right - pair;
                    var upwards = ((right + 1) & 2) == 0;
                    var y = upwards ? n - 1 - vert : vert;
                    // Once the codewords run out, the remaining cells stay light until masking.
                    if (function[y * n + x] || bit >= codewords.Length * 8) continue;
                    dark[y * n + x] = ((codewords[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                    bit++;
                }
        }
    }

    // The standard's truth table, one predicate per mask.
    public static bool MaskAt(int m, int x, int y) => m switch
    {
        0 => (x + y) % 2 == 0,
        1 => y % 2 == 0,
        2 => x % 3 == 0,
        3 => (x + y) % 3 == 0,
        4 => (x / 3 + y / 2) % 2 == 0,
        5 => (x * y) % 2 + x * y % 3 == 0,
        6 => ((x * y) % 2 + x * y % 3) % 2 == 0,
        7 => ((x + y) % 2 + x * y % 3) % 2 == 0,
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    void ApplyMask(int m)
    {
        var n = Size;
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                if (!function[y * n + x] && MaskAt(m, x, y)) dark[y * n + x] = !dark[y * n + x];
    }

    /// <summary>
    /// The standard's selection score: long runs, 2x2 blocks, the finder-like run patterns, and
    /// the dark/light balance in 5 percent steps. Lowest wins; ties go to the lower-numbered mask.
    /// </summary>
    public int Penalty()
    {
        var n = Size;
        var result = 0;

        // N1: 5 or more of a colour in a row or column scores N1 plus one per extra module.
        for (var axis = 0; axis < 2; axis++)
            for (var i = 0; i < n; i++)
            {
                var runColor = false;
                var runLen = 0;
                // The last seven run lengths, newest at index 0. All zeros means nothing has been
                // recorded yet for this line.
                var history = new int[7];
                for (var j = 0; j < n; j++)
                {
                    bool d = axis == 0 ? dark[i * n + j] : dark[j * n + i];
                    // A run of 5 scores 3 and each further module adds 1, so a run of 7 scores 5.
                    if (d == runColor) { runLen++; if (runLen == 5) result += N1; else if (runLen > 5) result++; }
                    else
                    {
                        AddHistory(runLen, history);
                        // Finder-like patterns are checked only when a light run closes, since the
                        // pattern is bounded by light on both sides.
                        if (!runColor) result += FinderLike(history) * N3;
                        runColor = d; runLen = 1;
                    }
                }
                if (runColor) { AddHistory(runLen, history); runLen = 0; }
                AddHistory(runLen + n, history);      // the implicit light run at the edge
                result += FinderLike(history) * N3;
            }

        // N2: every 2x2 one colour.
        for (var y = 0; y < n - 1; y++)
            for (var x = 0; x < n - 1; x++)
            {
                var c = dark[y * n + x];
                // Overlapping blocks each count: a 3x3 patch of one colour holds four of them, 12
                // points.
                if (c == dark[y * n + x + 1] && c == dark[(y + 1) * n + x] && c == dark[(y + 1) * n + x + 1])
                    result += N2;
            }

        // N4: how far the dark count sits from half, in 5 percent steps, ten points each.
        var darkCount = dark.Count(d => d);
        var total = n * n;
        // k is the distance from half in whole 5 percent steps, rounded up, less one. For version
        // 1's 441 modules, 221 dark gives |4420 - 4410| = 10, so k = 0; 265 dark gives 890, (890 +
        // 440) / 441 = 3, so k = 2 and 20 points.
        var k = (Math.Abs(darkCount * 20 - total * 10) + total - 1) / total - 1;
        result += k * N4;
        return result;

        void AddHistory(int length, int[] history)
        {
            if (history[0] == 0) length += n;             // the light run at the border continues
            Array.Copy(history, 0, history, 1, history.Length - 1);
            history[0] = length;
        }

        // A 1:1:3:1:1 run pattern with four light widths on one side and at least one on the
        // other counts once for each side that qualifies.
        int FinderLike(int[] h) =>
            (h[1] > 0 && h[2] == h[1] && h[3] == h[1] * 3 && h[4] == h[1] && h[5] == h[1]
                && h[0] >= h[1] * 4 && h[6] >= h[1] ? 1 : 0) +
            (h[1] > 0 && h[2] == h[1] && h[3] == h[1] * 3 && h[4] == h[1] && h[5] == h[1]
                && h[6] >= h[1] * 4 && h[0] >= h[1] ? 1 : 0);
    }

    /// <summary>Rows of '#' and '.', one line per module row.</summary>
    public string ToText() => string.Join('\n',
        Enumerable.Range(0, Size).Select(y =>
            new string(Enumerable.Range(0, Size).Select(x => this[x, y] ? '#' : '.').ToArray())));
}
