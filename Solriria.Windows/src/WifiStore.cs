using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Solriria.Core;

namespace Solriria.Windows;

// The networks this machine has kept, and the passwords of the
// ones there is one for.
//
// The passwords are sealed with DPAPI for the current user, and
// never written in clear.
internal sealed class WifiStore
{
    // What is kept of each network
    public List<WifiSaved> Networks { get; set; } = new();

    // The network last kept
    public string? Typed { get; set; }

    static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Solriria", "wifi.json");

    public static WifiStore Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
            {
                // A file that holds the JSON null deserializes to null and becomes an empty store.
                return FromJson(System.IO.File.ReadAllText(File)) ?? new WifiStore();
            }
        }
        catch (Exception e)
        {
            // Unreadable: none kept, and the log says why
            Log.Write("wifi: the networks kept could not be read (" + e.GetType().Name + ")");
        }
        return new WifiStore();
    }

    public void Save()
    {
        // Written to a temp file next to it, then moved over it
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, ToJson());
        // The temp file is fully written before the move replaces the old one, so a write that
        // fails part way leaves the previous file in place.
        System.IO.File.Move(temp, File, true);
    }

    public string ToJson()
        => JsonSerializer.Serialize(this, WifiJson.Default.WifiStore);

    public static WifiStore? FromJson(string json)
        => JsonSerializer.Deserialize(json, WifiJson.Default.WifiStore);

    /// <summary>
    /// == is ordinal and case-sensitive, so "Cafe" and "cafe" are two separate entries.
    /// </summary>
    WifiSaved? Find(string name) => Networks.FirstOrDefault(n => n.Name == name);

    // What is kept of a network, or null
    public WifiKept? Kept(string name)
    {
        var network = Find(name);
        if (network is null)
        {
            return null;
        }
        if (WifiRules.FromWord(network.Kind) is not { } chosen)
        {
            return null;
        }
        // A kind word that FromWord does not know makes the whole entry null, even when a password
        // is sealed.
        return new WifiKept(chosen, Unseal(name, network.PasswordSealed));
    }

    // Whether a network is kept with a password in it
    public bool HasPassword(string name)
    {
        var network = Find(name);
        // An open network never counts as having a password, even if a sealed one is still in the
        // file.
        return network?.PasswordSealed is not null
            && WifiRules.FromWord(network.Kind) is not WifiKind.Open;
    }

    public void Keep(string name, string? password, WifiKind kind)
    {
        var network = Find(name);
        if (network is null)
        {
            Networks.Add(network = new WifiSaved { Name = name });
        }
        network.Kind = WifiRules.Word(kind);
        // Keeping a network as Open drops its password. A null password for any other kind keeps
        // the one already sealed, so changing only the kind does not erase it.
        if (kind == WifiKind.Open)
        {
            network.PasswordSealed = null;
        }
        else if (password is not null)
        {
            network.PasswordSealed = Seal(name, password);
        }
        // Set on every Keep, so it names the last network kept, with or without a password.
        Typed = name;
    }

    // Sealed with DPAPI, against the name the network is asked
    // under — a password does not open under another network's
    // name, so a renamed request fails rather than joining the
    // wrong one
    static byte[] Entropy(string name) => Encoding.UTF8.GetBytes("Solriria.wifi\n" + name);

    /// <summary>
    /// Only this base64 text reaches the JSON. With CurrentUser scope it opens only for the same
    /// user.
    /// </summary>
    public static string Seal(string name, string password)
        => Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(name), DataProtectionScope.CurrentUser));

    public static string? Unseal(string name, string? sealedText)
    {
        // Null and empty both mean no password is kept.
        if (string.IsNullOrEmpty(sealedText))
        {
            return null;
        }
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(sealedText), Entropy(name), DataProtectionScope.CurrentUser));
        }
        catch (Exception e)
        {
            // Not opened: treated as none kept, and logged
            Log.Write("wifi: a kept password could not be opened (" + e.GetType().Name + ")");
            // A wrong name, another user or bad base64 all end here as null, so callers cannot
            // tell them from having no password.
            return null;
        }
    }

    // Self-test: sealed, opened again, refused under another name,
    // and not in the file in clear
    public static string Probe()
    {
        var sealedPassword = Seal("Solriria self-test", "Welcome;to:Beirut — 2026");
        if (sealedPassword.Contains("Welcome") || sealedPassword.Contains("Beirut"))
        {
            throw new Exception("not sealed");
        }
        if (Unseal("Solriria self-test", sealedPassword) != "Welcome;to:Beirut — 2026")
        {
            throw new Exception("not the same once opened");
        }
        // This relies on Unprotect throwing when the entropy differs, which Unseal turns into
        // null.
        if (Unseal("Another network", sealedPassword) is not null)
        {
            throw new Exception("opened under another network's name");
        }

        var kept = new WifiStore();
        kept.Keep("Solriria self-test", "Welcome;to:Beirut — 2026", WifiKind.Wpa);
        // Cafe is kept last, so Typed must read "Cafe" once the JSON is read back.
        kept.Keep("Cafe", null, WifiKind.Open);

        var json = kept.ToJson();
        if (json.Contains("Welcome") || json.Contains("Beirut"))
        {
            throw new Exception("the password is written in clear");
        }

        var again = FromJson(json) ?? throw new Exception("read back as nothing");
        if (again.Kept("Solriria self-test") != new WifiKept(WifiKind.Wpa, "Welcome;to:Beirut — 2026")
            || again.Kept("Cafe") != new WifiKept(WifiKind.Open, null)
            || again.Typed != "Cafe")
        {
            throw new Exception("not the same once read back");
        }
        if (!again.HasPassword("Solriria self-test") || again.HasPassword("Cafe"))
        {
            throw new Exception("which network has a password kept");
        }

        return "sealed, opened, the same; refused under another name; the file without it in clear";
    }
}

// What one network is kept as
internal sealed class WifiSaved
{
    public string Name { get; set; } = "";
    // As WifiRules spells the kind
    public string Kind { get; set; } = "WPA";
    // With DPAPI, against the name — kept next to its name
    public string? PasswordSealed { get; set; }
}
