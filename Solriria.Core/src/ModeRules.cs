using System;
using System.Collections.Generic;

namespace Solriria.Core;

/// Simple reduces Solriria to what is playing and what is live — and behind the
/// words it switches off the things that run on their own.
///
/// The mode is read and written through one key, so every view that can
/// change it agrees on where it is stored.
public static class ModeRules
{
    /// <summary>
    /// Storage key under which Write's value is saved and from which Read's input comes.
    /// </summary>
    public const string Key = "solriria.mode";
    public const string Title = "Solriria";

    /// <summary>
    /// Only the exact, case-sensitive "simple" gives Simple; null, empty or any other text reads as
    /// Full. Write produces only "simple" or "full", so a written value reads back as the same
    /// mode.
    /// </summary>
    public static SolririaMode Read(string? value) => value == "simple" ? SolririaMode.Simple : SolririaMode.Full;
    public static string Write(SolririaMode mode) => mode == SolririaMode.Simple ? "simple" : "full";

    /// <summary>
    /// Listed in this order; Simple comes first.
    /// </summary>
    public static readonly (SolririaMode Mode, string Label)[] Choices =
    [
        (SolririaMode.Simple, "Simple"),
        (SolririaMode.Full, "Full"),
    ];

    /// The line under it.
    public static string Line(SolririaMode mode) => mode == SolririaMode.Simple
        ? "What's playing and what's live — calls, timers. Nothing else."
        : "Everything: Today, Shelf, and every tool under All.";

    /// The words shown for a mode: all of them in Full, none otherwise.
    public static IReadOnlyList<T> Words<T>(SolririaMode mode, IReadOnlyList<T> full)
        => mode == SolririaMode.Full ? full : Array.Empty<T>();

    // --- what runs behind the words, when Simple owns the switches -----------

    /// Everything Solriria keeps watching or saving that is not in direct response
    /// to being opened: clipboard history, the shelf, the calendar, the done
    /// watch, the prompter, the last 24 hours.
    public enum Extra { ClipboardWatch, ShelfDrop, Calendar, DoneWatch, Prompter, LastDay }

    /// Whether Simple switches this off. The calendar stays on in either mode.
    public static bool BehindTheWords(Extra x)
        => x is >= Extra.ClipboardWatch and <= Extra.ShelfDrop or >= Extra.DoneWatch and <= Extra.LastDay;

    /// Whether optional switches of this kind may run right now.
    /// `ownSwitch` is the extra's own setting and has to be on; in Simple the
    /// extra must also not be one that `BehindTheWords` switches off.
    public static bool MayRun(Extra x, SolririaMode mode, bool ownSwitch) => ownSwitch && (mode == SolririaMode.Full || !BehindTheWords(x));

    // ---/live: which single thing the card opens ------------------------------

    public enum LiveCard { Call, Meeting, Timer, Music, Nothing }

    /// What there is to see, in the same order the card looks. One thing shows:
    /// with none of them it is the empty screen, and with more than one it is
    /// the first in this order.
    public static LiveCard Opens(bool call, bool meeting, bool timer, bool playing)
        => call ? LiveCard.Call : meeting ? LiveCard.Meeting : timer ? LiveCard.Timer : playing ? LiveCard.Music : LiveCard.Nothing;
}
