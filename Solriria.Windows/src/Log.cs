namespace Solriria.Windows;

/// <summary>
/// Solriria's own log: solriria.log, with hangup.txt and selftest.txt beside it. Written from
/// any thread; a line that can't be written is dropped, never thrown.
/// </summary>
internal static class Log
{
    static readonly object gate = new();
    /// <summary>Past this size the log starts again, the old one kept as solriria.old.log.</summary>
    const long MaxBytes = 1_000_000;

    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "logs");

    static string File => Path.Combine(Dir, "solriria.log");

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Dir);
                var file = new FileInfo(File);
                if (file.Exists && file.Length > MaxBytes) file.MoveTo(Path.Combine(Dir, "solriria.old.log"), true);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>What End saw and did, one block per attempt, in hangup.txt.</summary>
    public static void HangUp(List<string> report)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Dir);
                System.IO.File.AppendAllLines(Path.Combine(Dir, "hangup.txt"),
                    report.Prepend(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(""));
            }
        }
        catch { }
    }
}
