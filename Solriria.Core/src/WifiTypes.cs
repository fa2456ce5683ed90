using Solriria.Core;

namespace Solriria.Core;

/// <summary>
/// What the operating system says about the network this PC is on.
/// </summary>
public sealed record WifiNow(WifiAsk Ask, string Ssid = "", WifiKind? Kind = null, int Error = 0);

/// <summary>The three switches behind a network's name, each true, false, or not read.</summary>
public sealed record LocationSwitches(bool? Services, bool? Apps, bool? DesktopApps);

/// <summary>What the window is filled with.</summary>
public sealed record WifiScreen(WifiScreenKind Kind, string Ssid, string? Payload, string Line, string? Note = null,
    WifiKind Security = WifiKind.Wpa, bool AskLocation = false, bool Typed = false);

/// <summary>A network's kept password, in the security mode it was kept with.</summary>
public sealed record WifiKept(WifiKind Kind, string Password);
