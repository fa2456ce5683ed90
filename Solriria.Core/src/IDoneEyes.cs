using System;

namespace Solriria.Core;

/// <summary>
/// The screen the watching looks at, behind an interface so the
/// watcher can be tested without a screen.
/// </summary>
public interface IDoneEyes
{
    /// <summary>
    /// NowMs is long but Arm takes int, so a span between two readings must fit, at most
    /// 2,147,483,647.
    /// </summary>
    long NowMs { get; }
    /// <summary>Before a print: whether the window is gone, not shown, not answering (Skipped), or there to be seen.</summary>
    DoneSight Before(long window);
    /// <summary>
    /// Picture and what it said come from the same capture, and the
    /// hand-off happens before it is kept.
    /// </summary>
    bool Print(long window, Action<DoneSight, byte[]> back);
    bool Locked();
    void Arm(int ms);
    void Disarm();
}
