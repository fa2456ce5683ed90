namespace Solriria.Core;

/// <summary>A program using a microphone. <paramref name="Shown"/> is what the tab offers
/// him; made from just the id and whether it is packaged, it is the id.</summary>
public sealed record MicUser(string Id, bool Packaged, string Shown = "")
{
    /// <summary>
    /// A call with two arguments binds here instead of the primary constructor with its optional
    /// Shown. So Shown becomes the id, not "".
    /// </summary>
    public MicUser(string id, bool packaged) : this(id, packaged, id) { }
}

/// <summary>One app a meeting can happen in — a .exe, or the web app running in a browser.</summary>
public sealed record CallApp(string Name, string[] Processes, bool Browser);
