using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solriria.Core;

namespace Solriria.Windows;

/// <summary>
/// The settings file, prefs.json. The calendar address is a secret: it is kept sealed with DPAPI
/// for this Windows account and never written in clear.
/// </summary>
internal sealed class Prefs
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Solriria.calendar");
    List<string> shelf = new();

    static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "prefs.json");

    /// <summary>Said once per switch, with the new mode.</summary>
    public event Action<SolririaMode>? ModeChanged;

    /// <summary>The mode as written under ModeRules.Key; null (not written) until one is chosen.</summary>
    [JsonPropertyName(ModeRules.Key)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModeText { get; set; }

    [JsonIgnore]
    public SolririaMode Mode
    {
        get => ModeRules.Read(ModeText);
        set
        {
            if (value == Mode) return;
            ModeText = ModeRules.Write(value);
            ModeChanged?.Invoke(value);
        }
    }

    /// <summary>The welcome was shown once.</summary>
    public bool Welcomed { get; set; }

    /// <summary>The paths on the shelf, newest first.</summary>
    public List<string> Shelf { get => shelf; set => shelf = value ?? new(); }

    /// <summary>The calendar's address, sealed.</summary>
    public string? CalendarSealed { get; set; }

    /// <summary>The calendar's address in clear: opened from CalendarSealed, sealed when set.</summary>
    [JsonIgnore]
    public string? Calendar
    {
        get => Unseal(CalendarSealed);
        set => CalendarSealed = value is null ? null : Seal(value);
    }

    public static Prefs Load()
    {
        try
        {
            if (System.IO.File.Exists(File)) return FromJson(System.IO.File.ReadAllText(File)) ?? new Prefs();
        }
        catch (Exception e) { Log.Write("settings: unreadable, defaults used (" + e.GetType().Name + ")"); }
        return new Prefs();
    }

    public void Save()
    {
        try
        {
            // Written whole beside it, then moved over it.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            var temp = File + ".tmp";
            System.IO.File.WriteAllText(temp, ToJson());
            System.IO.File.Move(temp, File, true);
        }
        catch (Exception e) { Log.Write("settings: not saved (" + e.Message + ")"); }
    }

    public string ToJson() => JsonSerializer.Serialize(this, PrefsJson.Default.Prefs);

    public static Prefs? FromJson(string json) => JsonSerializer.Deserialize(json, PrefsJson.Default.Prefs);

    public static string Seal(string clear)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(clear), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>The address, or null when there is none or it won't open for this account.</summary>
    public static string? Unseal(string? sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedText), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception e) { Log.Write("calendar address unreadable: " + e.GetType().Name); return null; }
    }
}
