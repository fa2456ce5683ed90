// Stands in for Windows.Globalization.Language, of which the app reads the tag of the language
// text recognition reads in.
namespace Windows.Globalization;

public sealed class Language(string languageTag)
{
    /// <summary>The BCP-47 tag, such as "en-US".</summary>
    public string LanguageTag { get; } = languageTag;
}
