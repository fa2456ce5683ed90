namespace Solriria.Core;

/// <summary>
/// How a live change moves the island, kept in terms of the state model and not
/// the window.
/// </summary>
public static class LiveRules
{
    /// <summary>
    /// Whether the change expands the island. A song starting or changing does not;
    /// every other change does.
    /// </summary>
    public static bool Expands(LiveChange c) => c is not (LiveChange.MusicStarted or LiveChange.TrackChanged);
}

/// <summary>
/// The first-run note: one calm sentence, once, after the launch has settled, and
/// never again once welcomed.
/// </summary>
public static class FirstRun
{
    /// <summary>After the shell is up, the launch has settled.</summary>
    public const int AfterMs = 1500;

    /// <summary>How long the note stays.</summary>
    public const int StaysMs = 10000;

    /// <summary>
    /// Line joins Title and Hint with one space, so a change to either shows in both the two-part
    /// note and the one-line form.
    /// </summary>
    public const string Title = "Solriria lives here.";
    public const string Hint = "Point at the top of your screen to open it.";

    /// <summary>The whole note on one line.</summary>
    public static string Line => Title + " " + Hint;

    /// <summary>
    /// Due once, when not yet welcomed, once the launch has settled and nothing
    /// blocks it.
    /// </summary>
    public static bool Due(bool welcomed, long sinceStartMs, bool blocked)
        => !welcomed && sinceStartMs >= AfterMs && !blocked;
}
