namespace Solriria.Core;

/// What the Numbers window shows: the stage, the numbers found, the line
/// saying how numbers without a country code are read, and `Why` the screen
/// could not be read, set only in `Failed`.
public sealed record NumbersState(NumbersStage Stage, IReadOnlyList<string> Numbers, string CountryLine, string? Why = null)
{
    public static NumbersState Reading(string countryLine) => new(NumbersStage.Reading, [], countryLine);
    /// <summary>
    /// The screen is not read at all, so there is no country line to show.
    /// </summary>
    public static NumbersState NoOcr() => new(NumbersStage.NoOcr, [], "");
    public static NumbersState Failed(string why, string countryLine) => new(NumbersStage.Failed, [], countryLine, why);
    /// <summary>
    /// An empty list is the Nothing stage, never Found with no numbers.
    /// </summary>
    public static NumbersState Of(IReadOnlyList<string> numbers, string countryLine) =>
        new(numbers.Count > 0 ? NumbersStage.Found : NumbersStage.Nothing, numbers, countryLine);
}
