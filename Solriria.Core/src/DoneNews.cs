namespace Solriria.Core;

/// <summary>
/// What the person hears about one watching, and when.
/// </summary>
public enum DoneNews
{
    /// <summary>Asked about while it was going. Only it says "I am watching".</summary>
    Started,
    /// <summary>Not at the point, or nothing of it left to speak of.</summary>
    NoWindow,
    /// <summary>Looked at again, still how it was.</summary>
    Unchanged,
    /// <summary>
    /// DoneNews.Done is 3 while DoneStep.Done is 2, so map between them by name.
    /// </summary>
    Done,
    /// <summary>Stopped being able to see it.</summary>
    CantSee,
    /// <summary>Could not see it: minimized or not on this desktop. The watch has ended.</summary>
    NotShown,
    /// <summary>It is not there any more.</summary>
    Gone,
    /// <summary>
    /// TimedOut is 7 here and 5 in DoneStep.
    /// </summary>
    TimedOut,
    /// <summary>They stopped it. They always know what happened straight away.</summary>
    Stopped,
}
