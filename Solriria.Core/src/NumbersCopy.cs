namespace Solriria.Core;

/// The texts of the Numbers window.
public static class NumbersCopy
{
    public const string Title = "Numbers on screen";
    public const string Reading = "Reading your screen…";
    public const string Nothing = "No phone number on this screen.";
    public const string NoOcr =
        "Windows has no text recognition for your languages — Settings → Time & language → Language" +
        " → add one with Optical character recognition.";
    public const string LanguageSettings = "Open language settings";
    /// <summary>
    /// An ms-settings URI that opens Windows Settings on the region and language page.
    /// </summary>
    public const string LanguageSettingsLink = "ms-settings:regionlanguage";
    public const string Kept = "Read once, on this PC. The picture of the screen was not kept.";
    public const string WhatsApp = "WhatsApp";
    public const string Copy = "Copy";
    public const string Copied = "Copied";
    /// Shown when the clipboard could not be written.
    public const string NotCopied = "Not copied";
    /// <summary>
    /// The longer text, for a tooltip beside the short NotCopied.
    /// </summary>
    public const string NotCopiedTip = "Not copied: another app is using the clipboard — try again";
    /// The most numbers shown; how many more there are is said (`More`).
    public const int Max = 20;
    /// The clipboard format that keeps a copy out of clipboard viewers and history.
    public const string QuietMark = "Clipboard Viewer Ignore";

    public static string Failed(string why) => $"Solriria couldn't read the screen: {why}";
    /// <summary>
    /// For example, 23 numbers give "3 more not shown."; 20 or fewer give an empty string.
    /// </summary>
    public static string More(int total) => total <= Max ? "" : $"{total - Max} more not shown.";

    /// How a number without a country code is read: as +`code`, naming the
    /// Windows region when there is one.
    public static string CountryLine(string code, string? regionName) =>
        regionName is { Length: > 0 }
            ? $"Numbers written without a country code are read as +{code} ({regionName}, your Windows region)."
            : $"Numbers written without a country code are read as +{code}.";

    public static string WhatsAppTip(string digits) => $"Opens a WhatsApp chat with {PhoneRules.Pretty(digits)} — nothing is sent";
    public static string CopyTip(string digits) => $"Copies {PhoneRules.CopyText(digits)}";
}
