using System.Text;

namespace Solriria.Core;

/// <summary>
/// Guest Wi-Fi → a QR code, decided without a window being open.
/// <para>
/// The code is the standard network one (<c>WIFI:T:WPA;S:name;P:password;;</c>, with
/// <c>\ ; , : "</c> escaped in the name and the password) and every phone camera reads it.
/// </para>
/// <para>
/// Windows says which Wi-Fi this PC is on only while Location is allowed for desktop apps,
/// and a 802.1X network (enterprise sign-in) has no password to put in any code.
/// </para>
/// <para>
/// So: the network this PC is on, when Windows will say what it is; otherwise the one typed,
/// coded with the password kept for it.
/// </para>
/// </summary>
public static class WifiRules
{
    /// <summary>The window's title.</summary>
    public const string Title = "Guest Wi-Fi";

    /// <summary>The line shown with a code.</summary>
    public const string Scan = "Point a phone's camera at the code to join.";

    /// <summary>Opened from the screen when the operating system will not say which network this is.</summary>
    public const string LocationPage = "ms-settings:privacy-location";

    /// <summary>A Wi-Fi network's name is at most this many bytes.</summary>
    public const int MaxSsidBytes = 32;

    /// <summary>Text, made safe to put between <c>T:</c> and <c>P:</c> of the code.</summary>
    public static string Escape(string s)
    {
        // The extra 8 leaves room for a few escapes before the builder has to grow.
        var b = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            // The backslash is escaped too, so an escaped character can always be told apart from
            // a literal one: "a;b\c" becomes "a\;b\\c".
            if (c is '\\' or ';' or ',' or ':' or '"')
                b.Append('\\');
            b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>The word the code uses for a security mode.</summary>
    public static string Word(WifiKind k) => k switch
    {
        WifiKind.Open => "nopass",
        WifiKind.Wep => "WEP",
        _ => "WPA",
    };

    /// <summary>The security mode a word of the code names; null when it names none.</summary>
    public static WifiKind? FromWord(string w) => w switch
    {
        "nopass" => WifiKind.Open,
        "WEP" => WifiKind.Wep,
        "WPA" => WifiKind.Wpa,
        _ => null,
    };

    /// <summary>The text a phone's camera reads.</summary>
    public static string Payload(string ssid, string password, WifiKind kind) =>
        kind == WifiKind.Open
            ? "WIFI:T:nopass;S:" + Escape(ssid) + ";;"
            : $"WIFI:T:{Word(kind)};S:{Escape(ssid)};P:{Escape(password)};;";

    /// <summary>
    /// The security mode a wireless LAN network's authentication and cipher algorithms name
    /// — <c>DOT11_AUTH_ALGORITHM</c> and <c>DOT11_CIPHER_ALGORITHM</c> — or <c>null</c> for
    /// an enterprise (802.1X) network, which has no password to put in a code.
    /// </summary>
    public static WifiKind? FromWindows(int auth, int cipher)
    {
        // With auth 1, any of these cipher values makes the network WEP rather than open.
        var wep = cipher is 1 or 5 or 0x101;
        // Any auth value not listed returns null, which Decide shows the same way as an 802.1X
        // network.
        return auth switch
        {
            1 => wep ? WifiKind.Wep : WifiKind.Open,
            2 => WifiKind.Wep,
            4 or 5 or 7 or 9 => WifiKind.Wpa,
            10 => WifiKind.Open,
            _ => null,
        };
    }

    /// <summary>The network's name read from its bytes; null when they are not valid UTF-8.</summary>
    public static string? SsidText(byte[] raw)
    {
        try
        {
            // Throw on invalid bytes rather than substituting replacement characters, so a name
            // that is not text comes back null. An empty array gives "".
            return new UTF8Encoding(false, true).GetString(raw);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>What to say when a network's name or password cannot be put in a code; null when it can.</summary>
    public static string? Check(string name, string password, bool kept, WifiKind kind)
    {
        // The trimmed name is the one measured here and coded on the later lines. A name of only
        // spaces asks for a name.
        name = name.Trim();
        if (name.Length == 0)
            return "Type the network's name.";
        // Counted in UTF-8 bytes, not characters: "Café" is 4 characters but 5 bytes.
        var bytes = Encoding.UTF8.GetByteCount(name);
        if (bytes > MaxSsidBytes)
            return $"A Wi-Fi network's name is {MaxSsidBytes} bytes at most; this one is {bytes}.";
        // An empty field is allowed when a password is already kept. An open network never needs
        // one.
        if (kind != WifiKind.Open && String.IsNullOrEmpty(password) && !kept)
            return "Type its password, or tick “No password” for an open network.";
        // A null password skips this check. The whole payload is measured after escaping, so each
        // escaped character adds a byte.
        if (password != null && Encoding.UTF8.GetByteCount(Payload(name, password, kind)) > QrCode.MaxBytes)
            return $"This name and password are too long for one code ({QrCode.MaxBytes} bytes at most).";
        return null;
    }

    /// <summary>
    /// The screen to show.
    /// <para>
    /// <paramref name="typed"/> is the network typed in the field. <paramref name="kept"/>
    /// returns a network's kept password and security mode, or null. <paramref name="typedFirst"/>
    /// takes the typed network, when its password is kept, over the network this PC is on.
    /// </para>
    /// </summary>
    public static WifiScreen Decide(WifiNow now, string typed, Func<string, WifiKept?> kept,
        bool typedFirst = false, LocationSwitches? location = null, int windowsBuild = 22631)
    {
        WifiScreen? ScreenForTyped(string? note)
        {
            // Null, so the caller falls back, when nothing is typed, nothing is kept, or a secured
            // network's kept password is empty.
            if (String.IsNullOrWhiteSpace(typed) || kept(typed) is not { } k
                || k.Kind != WifiKind.Open && String.IsNullOrEmpty(k.Password))
                return null;
            return WifiRules.Code(typed, k.Kind, k.Password ?? "", note) with { Typed = true };
        }

        // When the typed network is the current one, the current-network path decides, so the
        // screen is not marked Typed.
        if (now.Ask == WifiAsk.Connected && now.Ssid == typed) typedFirst = false;
        // The typed network wins only when ScreenForTyped gives a screen. Otherwise the current network is
        // used.
        if (typedFirst && ScreenForTyped(null) is { } typedScreen) return typedScreen;
        if (now.Ask == WifiAsk.Connected && now.Ssid.Length > 0)
        {
            if (now.Kind is not { } kind)
            {
                const string why = "A company network (802.1X): everyone signs in with their own account, "
                                 + "so there is no password to put in a code.";
                return new WifiScreen(WifiScreenKind.Company, now.Ssid, null, why, null);
            }
            if (kind == WifiKind.Open) return Code(now.Ssid, kind, "", null);
            // An empty kept password does not count; the screen asks for it.
            if (kept(now.Ssid) is { Password: { Length: > 0 } p }) return Code(now.Ssid, kind, p, null);
            return new WifiScreen(WifiScreenKind.NeedPassword, now.Ssid, null,
                "Type its password once. Solriria keeps it sealed for this Windows account, on this PC, "
              + "and shows it again only if you press Show.", null, kind);
        }

        var (why2, asked) = Why(now, location, windowsBuild);
        var askLocation = now.Ask == WifiAsk.LocationOff;
        // AskLocation is set only when Location is off, on the typed code or the Unknown screen
        // alike.
        return (ScreenForTyped(asked) ?? new WifiScreen(WifiScreenKind.Unknown, "", null, why2)) with { AskLocation = askLocation };
    }

    /// <summary>The code for a network, and what to say when it does not fit.</summary>
    internal static WifiScreen Code(string ssid, WifiKind kind, string password, string? note)
    {
        var payload = Payload(ssid, password, kind);
        // A null from QrCode.Encode is shown as the payload being too long.
        return QrCode.Encode(payload) is not null
            ? new WifiScreen(WifiScreenKind.Code, ssid, payload, Scan, note, kind)
            : new WifiScreen(WifiScreenKind.Unknown, ssid, null,
                $"The name and password of {ssid} are too long for one code ({QrCode.MaxBytes} bytes at most).");
    }

    // ——— when Windows will not say which network this PC is on ———

    static (string Line, string? Asked) Why(WifiNow now, LocationSwitches? location, int build) => now.Ask switch
    {
        WifiAsk.LocationOff => (LocationLine(location, build), "The network you typed. To follow the one this PC is on, allow Location for desktop apps."),
        WifiAsk.NotConnected => ("This PC isn't on a Wi-Fi network right now. Type the network to share.", "The network you typed — this PC isn't on Wi-Fi now."),
        WifiAsk.NoAdapter => ("This PC has no Wi-Fi. Type the network to share — your router's, for example.", "The network you typed."),
        WifiAsk.NotText => ("Windows gives this network's name as bytes that aren't text. Type it as your phones show it.", "The network you typed."),
        _ => ($"Windows didn't say which network this PC is on (error {now.Error}). Type it.", "The network you typed — Windows didn't say which one this PC is on."),
    };

    /// <summary>The switches that have to be on, as a message naming this Windows build's pages.</summary>
    public static string LocationLine(LocationSwitches? s, int windowsBuild)
    {
        var page = windowsBuild >= 22000 ? "Settings → Privacy & security → Location" : "Settings → Privacy → Location";
        var off = new List<string>();
        // A null record or an unread switch counts as off, so it is named.
        if (s is not { Services: true }) off.Add("Location services");
        if (s is not { Apps: true }) off.Add("Let apps access your location");
        if (s is not { DesktopApps: true }) off.Add("Let desktop apps access your location");
        // Only when every switch was read as on. With s null, all three are listed.
        if (s is not null && off.Count == 0)
            return "Location is allowed in " + page + ", and Windows still didn't give the network's name (your organisation may manage it). Type the network instead.";
        // off holds 1 to 3 entries here, so the default arm always has exactly three.
        var list = off.Count switch { 1 => off[0], 2 => off[0] + " and " + off[1], _ => $"{off[0]}, {off[1]} and {off[2]}" };
        return $"Windows tells an app which Wi-Fi this PC is on only with Location allowed.\nIn {page}, turn on {list} — or type the network.";
    }
}
