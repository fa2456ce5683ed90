namespace Solriria.Core;

/// <summary>
/// How a wifi network is secured.
/// </summary>
public enum WifiKind
{
    /// <summary>
    /// Open is value 0, so an unset WifiKind reads as Open, with no security.
    /// </summary>
    Open,
    Wep,
    /// <summary>
    /// Wpa is 2, and a kind added after it leaves Open and Wep at 0 and 1.
    /// </summary>
    Wpa,
}

/// <summary>
/// What a wifi question came back with. The connected case is the
/// proof, not the absence: the two are not the same.
/// </summary>
public enum WifiAsk
{
    /// <summary>Already connected, and said so as a fact.</summary>
    Connected,
    /// <summary>Not connected, and said so as a fact.</summary>
    NotConnected,
    /// <summary>The device could not be listed for it. Not the passwords.</summary>
    NoAdapter,
    /// <summary>Location turned off. The passwords do not depend on this.</summary>
    LocationOff,
    /// <summary>
    /// Did not come back as the network's text at all, so nothing beyond
    /// the question came back.
    /// </summary>
    NotText,
    /// <summary>
    /// Failed is 5 and last, while Connected is 0, so an unset WifiAsk reads as Connected without
    /// any proof behind it.
    /// </summary>
    Failed,
}

/// <summary>
/// What the Guest Wi-Fi window shows.
/// </summary>
public enum WifiScreenKind
{
    /// <summary>The network's QR code.</summary>
    Code,
    /// <summary>The network this PC is on, with no password kept for it: it asks for one.</summary>
    NeedPassword,
    /// <summary>A company (802.1X) network: no password to put in a code.</summary>
    Company,
    /// <summary>
    /// No code: Windows did not say which network this is and none typed is kept, or the name
    /// and password are too long for one code.
    /// </summary>
    Unknown,
}
