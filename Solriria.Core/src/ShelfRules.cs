namespace Solriria.Core;

/// <summary>The shelf of files and folders dropped on the island, newest on top.</summary>
public static class ShelfRules
{
    private static readonly (string Kind, string[] Extensions)[] Kinds =
    [
        ("image", [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff", ".svg", ".ico"]),
        ("video", [".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm"]),
        ("audio", [".mp3", ".wav", ".m4a", ".flac", ".aac", ".ogg"]),
        ("pdf", [".pdf"]),
        ("doc", [".doc", ".docx", ".odt", ".rtf", ".txt", ".md"]),
        ("sheet", [".xls", ".xlsx", ".xlsm", ".csv", ".ods"]),
        ("slides", [".ppt", ".pptx", ".odp", ".key"]),
        ("archive", [".zip", ".rar", ".7z", ".tar", ".gz"]),
    ];

    /// <summary>The shelf with the path on top and Added true; a path already there (case-blind) leaves it as it was, Added false.</summary>
    public static (List<string> Shelf, bool Added) Add(IEnumerable<string> shelf, string path)
    {
        var list = shelf.ToList();
        return list.Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)) ? (list, false) : ([path, .. list], true);
    }

    /// <summary>"folder", "image", "sheet", "pdf"… by the extension; "file" when it is not known. A path
    /// without an extension that is not a file is a folder.</summary>
    public static string Kind(string path)
    {
        var name = Name(path);
        var dot = name.LastIndexOf('.');
        if (Directory.Exists(path) || dot <= 0 && !File.Exists(path)) return "folder";
        var ext = dot > 0 ? name[dot..] : "";
        return Kinds.FirstOrDefault(k => k.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)).Kind ?? "file";
    }

    /// <summary>The file or folder name, with either slash: "C:\Renders\" is "Renders".</summary>
    public static string Name(string path) => LastDayRules.FileName(path);

    /// <summary>The name cut to max characters in its middle with "…", its end and extension kept.</summary>
    public static string Middle(string name, int max)
    {
        if (name.Length <= max) return name;
        var dot = name.LastIndexOf('.');
        var room = max - 1;
        var tail = Math.Min(room, Math.Max(room / 2, dot > 0 ? name.Length - dot : 0));
        return name[..(room - tail)] + "…" + name[^tail..];
    }
}
