// Stands in for Windows.Media.Ocr, Windows' offline text recognition, which Wine lacks. The
// recognition is Debian's tesseract (packages tesseract-ocr and tesseract-ocr-<language>): the
// picture is written as a PNG under /tmp, a small sh script runs tesseract, which writes its words
// and boxes as TSV beside it, and the files are deleted once read. Under Wine the script runs through
// `start /unix`, the files passing through the Z: drive; natively on Linux it is started directly.
using System.Diagnostics;
using System.Globalization;
using Solriria.Stubs;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    private const string Tesseract = "/usr/bin/tesseract", TessData = "/usr/share/tesseract-ocr";
    private readonly string code;   // tesseract's name of the language, such as "eng"

    private OcrEngine(Language language, string code) { RecognizerLanguage = language; this.code = code; }

    public Language RecognizerLanguage { get; }

    /// <summary>The largest side, in pixels, a picture may have.</summary>
    public static uint MaxImageDimension => 2600;

    /// <summary>The languages tesseract has data for (those .NET knows as languages).</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages => Installed().Select(l => l.Language).ToList();

    /// <summary>
    /// An engine for the account's display language when tesseract reads it, else for the first
    /// language tesseract has; null when tesseract or its languages are missing.
    /// </summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        if (!File.Exists(Host.Local(Tesseract))) return null;
        var all = Installed();
        var user = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var (language, code) = all.FirstOrDefault(l => l.Language.LanguageTag.Split('-')[0] == user);
        if (language == null && all.Count > 0) (language, code) = all[0];
        return language == null ? null : new OcrEngine(language, code!);
    }

    // Each tessdata file names a language by its three-letter code, maybe with a script after "_".
    private static List<(Language Language, string Code)> Installed()
    {
        var dir = Host.Local(TessData);
        if (!Directory.Exists(dir)) return new();
        var user = CultureInfo.CurrentUICulture;
        var found = new List<(Language, string)>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.traineddata", SearchOption.AllDirectories).Order())
        {
            var code = Path.GetFileNameWithoutExtension(file);
            if (found.Any(f => f.Item2 == code)) continue;
            // Looked up one by one: listing every culture throws under Wine, where ICU knows some that Windows does not.
            CultureInfo? culture = null;
            try { culture = CultureInfo.GetCultureInfo(code.Split('_')[0]); } catch (CultureNotFoundException) { }
            if (culture is not { Name.Length: > 0 } || culture.ThreeLetterISOLanguageName != code.Split('_')[0]) continue;   // "osd" and the like: data, not a language
            var tag = user.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName && user.Name.Length > 0 ? user.Name : culture.Name;
            found.Add((new Language(tag), code));
        }
        return found;
    }

    /// <summary>Reads the picture's text: its lines, and in each its words with their boxes in the picture's pixels.</summary>
    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
    {
        var unix = "/tmp/solriria-ocr-" + Guid.NewGuid().ToString("N");
        var files = new[] { ".png", ".sh", ".tsv", ".code" }.Select(e => Host.Local(unix + e)).ToArray();
        try
        {
            bitmap.WritePng(files[0]);
            // The exit code lands last, whole (mv), so its file says tesseract is done: Wine's
            // `start /unix` does not wait for the program it starts.
            File.WriteAllText(files[1], $"{Tesseract} {unix}.png {unix} -l {code} tsv 2>/dev/null\n" +
                $"echo $? > {unix}.part && mv {unix}.part {unix}.code\n");
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo("start.exe", ["/unix", "/bin/sh", unix + ".sh"])
                : new ProcessStartInfo("/bin/sh", [unix + ".sh"]);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            using (Process.Start(start)) { }
            var watch = Stopwatch.StartNew();
            while (!File.Exists(files[3]))
            {
                if (watch.ElapsedMilliseconds > 30000) throw new TimeoutException("tesseract gave no answer in 30 s");
                Thread.Sleep(50);
            }
            var exit = File.ReadAllText(files[3]).Trim();
            if (exit != "0") throw new InvalidOperationException("tesseract failed (exit " + exit + ")");
            return Parse(File.ReadAllLines(files[2]));
        }
        finally
        {
            foreach (var f in files) File.Delete(f);
        }
    });

    // TSV rows: level page block par line word left top width height conf text; level 5 is a word.
    private static OcrResult Parse(string[] rows)
    {
        var lines = new List<(string Key, List<OcrWord> Words)>();
        foreach (var row in rows.Skip(1))
        {
            var c = row.Split('\t');
            if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
            var key = string.Join(".", c[1..5]);
            if (lines.Count == 0 || lines[^1].Key != key) lines.Add((key, new()));
            double N(int i) => double.Parse(c[i], CultureInfo.InvariantCulture);
            lines[^1].Words.Add(new OcrWord(c[11].Trim(), new Rect(N(6), N(7), N(8), N(9))));
        }
        return new OcrResult(lines.Select(l => new OcrLine(l.Words)).ToList());
    }
}

/// <summary>What was read: the lines, in reading order.</summary>
public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrLine(IReadOnlyList<OcrWord> words)
{
    public IReadOnlyList<OcrWord> Words { get; } = words;
}

public sealed class OcrWord(string text, Rect boundingRect)
{
    public string Text { get; } = text;
    public Rect BoundingRect { get; } = boundingRect;
}
