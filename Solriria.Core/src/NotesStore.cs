using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solriria.Core;

/// <summary>
/// The notes on disk: notes.txt (UTF-8, no BOM, written whole through a .tmp beside it), a ring of its earlier
/// versions, and the to-do list in todo.json. A file it can't read, or that another program holds, is read-only
/// and never written over; a save that fails keeps the text unsaved and says so.
/// </summary>
public sealed class NotesStore
{
    const int Ring = 20;
    static readonly UTF8Encoding Utf8 = new(false, true);

    // What notes.txt held when last read or written; null when there was no file.
    byte[]? onDisk;
    List<TodoItem> todos = [];

    public NotesStore(string dir) => Dir = dir;

    /// <summary>The user's own notes, under their local application data.</summary>
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "Notes");

    public string Dir { get; }
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;
    public string NotesPath => Path.Combine(Dir, "notes.txt");
    public string TodoPath => Path.Combine(Dir, "todo.json");
    public string VersionsDir => Path.Combine(Dir, "versions");

    // ---------------------------------------------------------------- notes

    public string Text { get; private set; } = "";
    public bool NotesReadOnly { get; private set; }

    /// <summary>Why the notes are read-only or not saved; null when all is well.</summary>
    public string? NotesProblem { get; private set; }

    /// <summary>What the last save found worth saying (an edit made outside Solriria, kept); null otherwise.</summary>
    public string? NotesNote { get; private set; }

    /// <summary>A text typed and not yet written.</summary>
    public bool Unsaved { get; private set; }
    public DateTimeOffset? SavedAt { get; private set; }

    /// <summary>Reads notes.txt — unless a text typed here is still unsaved, which the file never replaces.</summary>
    public void LoadNotes()
    {
        if (Unsaved) return;
        NotesReadOnly = false;
        NotesProblem = NotesNote = null;
        Text = "";
        onDisk = null;
        if (!File.Exists(NotesPath)) return;
        try { onDisk = File.ReadAllBytes(NotesPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            NotesReadOnly = true;
            NotesProblem = "notes.txt is held by another program, so it is read-only here and nothing is written to it.";
            return;
        }
        if (Decode(onDisk) is { } text) { Text = text; return; }
        // An old ANSI file: shown the way old Notepad wrote it, to copy from, and left as it is.
        NotesReadOnly = true;
        Text = CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(onDisk);
        NotesProblem = "notes.txt is not UTF-8 text, so it is shown read-only, to copy from, and never written over.";
    }

    /// <summary>A key. False when nothing changed or the notes are read-only.</summary>
    public bool Edit(string text)
    {
        if (NotesReadOnly || text == Text) return false;
        Text = text;
        Unsaved = true;
        return true;
    }

    /// <summary>Writes what is unsaved. True when nothing is left unsaved (a read-only file with nothing typed too).</summary>
    public bool SaveNow()
    {
        if (NotesReadOnly || !Unsaved) return !Unsaved;
        try
        {
            Directory.CreateDirectory(Dir);
            // Read first: what another program wrote is kept in the ring, and a file it holds fails here, before
            // anything is written.
            var there = File.Exists(NotesPath) ? File.ReadAllBytes(NotesPath) : null;
            var outside = there is not null && (onDisk is null || !there.AsSpan().SequenceEqual(onDisk));
            if (there is not null && (outside || NotesRules.ShouldSnapshot(LastVersion(), Now()))) Keep(there);
            var bytes = Utf8.GetBytes(Text);
            Write(NotesPath, bytes);
            onDisk = bytes;
            Unsaved = false;
            SavedAt = Now();
            NotesProblem = null;
            NotesNote = outside ? "notes.txt was changed outside Solriria; that text is kept in Earlier versions." : null;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            NotesProblem = "Not saved: " + e.Message + " What you typed stays here and is tried again.";
            return false;
        }
    }

    public int CountVersions() => Directory.Exists(VersionsDir)
        ? Directory.GetFiles(VersionsDir).Count(f => NotesRules.VersionTime(Path.GetFileName(f)) is not null)
        : 0;

    DateTimeOffset? LastVersion() => Directory.Exists(VersionsDir)
        ? Directory.GetFiles(VersionsDir).Max(f => NotesRules.VersionTime(Path.GetFileName(f)))
        : null;

    /// <summary>Keeps the text on disk in the ring, then prunes the ring to its newest 20.</summary>
    void Keep(byte[] text)
    {
        Directory.CreateDirectory(VersionsDir);
        var names = Directory.GetFiles(VersionsDir).Select(f => Path.GetFileName(f)).ToHashSet();
        var name = NotesRules.NextVersionName(Now(), names.Contains);
        Write(Path.Combine(VersionsDir, name), text);
        foreach (var old in NotesRules.Prune(names.Append(name), Ring)) File.Delete(Path.Combine(VersionsDir, old));
    }

    /// <summary>UTF-8 (BOM or none) or UTF-16 with its BOM, as Notepad writes them; null for anything else.</summary>
    static string? Decode(byte[] b)
    {
        try
        {
            if (b is [0xFF, 0xFE, ..]) return new UnicodeEncoding(false, false, true).GetString(b, 2, b.Length - 2);
            if (b is [0xFE, 0xFF, ..]) return new UnicodeEncoding(true, false, true).GetString(b, 2, b.Length - 2);
            var bom = b is [0xEF, 0xBB, 0xBF, ..] ? 3 : 0;
            return Utf8.GetString(b, bom, b.Length - bom);
        }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>Written whole to a .tmp beside it, then moved over it, so a half-written file is never what is left.</summary>
    static void Write(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        catch
        {
            try { File.Delete(tmp); } catch (Exception) { }
            throw;
        }
    }

    // ---------------------------------------------------------------- to-do

    /// <summary>Open ones first, oldest first; then the done ones, the latest done first.</summary>
    public IReadOnlyList<TodoItem> Todos => todos;
    public int OpenTodos => NotesRules.Open(todos);
    public bool TodoReadOnly { get; private set; }
    public string? TodoProblem { get; private set; }

    /// <summary>The list changed: read, added to, ticked or removed from.</summary>
    public event Action? TodosChanged;

    /// <summary>Reads todo.json; one it can't read or that another program holds leaves the list read-only and empty.</summary>
    public void LoadTodos()
    {
        TodoReadOnly = false;
        TodoProblem = null;
        todos = [];
        try
        {
            if (File.Exists(TodoPath))
            {
                var read = JsonSerializer.Deserialize(File.ReadAllText(TodoPath), TodoJson.Default.ListTodoItem);
                // A to-do with no id or no text refuses the whole file, rather than letting one through half read.
                if (read is null || read.Any(x => x is null || string.IsNullOrEmpty(x.Id) || NotesRules.Clean(x.Text) is null))
                    throw new JsonException("not a to-do list");
                todos = NotesRules.Sorted(NotesRules.Pruned(read, Now()));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TodoReadOnly = true;
            TodoProblem = "todo.json is held by another program, so the list is read-only and nothing is written to it.";
        }
        catch (JsonException)
        {
            TodoReadOnly = true;
            TodoProblem = "todo.json can't be read as a to-do list, so it is left as it is and nothing is added to it.";
        }
        TodosChanged?.Invoke();
    }

    /// <summary>Adds a to-do, cleaned to one line. False for a blank one or a read-only list.</summary>
    public bool AddTodo(string? text)
    {
        if (TodoReadOnly || NotesRules.Clean(text) is not { } line) return false;
        todos.Add(new TodoItem { Id = Guid.NewGuid().ToString("N"), Text = line, At = Now() });
        Changed();
        return true;
    }

    /// <summary>Ticks a to-do, or unticks it.</summary>
    public void Toggle(string id)
    {
        if (TodoReadOnly || todos.Find(x => x.Id == id) is not { } item) return;
        item.Done = !item.Done;
        item.DoneAt = item.Done ? Now() : null;
        Changed();
    }

    public void Remove(string id)
    {
        if (TodoReadOnly || todos.RemoveAll(x => x.Id == id) == 0) return;
        Changed();
    }

    void Changed()
    {
        todos = NotesRules.Sorted(NotesRules.Pruned(todos, Now()));
        try
        {
            Directory.CreateDirectory(Dir);
            Write(TodoPath, JsonSerializer.SerializeToUtf8Bytes(todos, TodoJson.Default.ListTodoItem));
            TodoProblem = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TodoProblem = "todo.json not saved: " + e.Message;
        }
        TodosChanged?.Invoke();
    }
}

/// <summary>todo.json's shape, made at build time: camelCase names, indented.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<TodoItem>))]
internal sealed partial class TodoJson : JsonSerializerContext
{
}
