using Solriria.Core;

namespace Solriria.UI;

/// Why the island rests as a tab at the top edge, if it does: nothing, or the one live thing.
public enum Rest { None, Music, Timer, Mic, Meeting, TimeUp, Call }

/// What the band at the top edge says for a moment.
public enum PeekKind { Track, Call, TimerRang, Meeting, Note, Shelf, Welcome, Done }

/// The moments All's tools are grouped under.
public enum Moment { Day, Call, Screen, Around }

/// The tools All opens.
public enum Tool { Prompter, Done, Numbers, Battery, Wifi, Calendar, Notes, LastDay }

/// What the island's buttons ask the host to do.
public interface IIslandActions
{
    void PlayPause();
    void Next();
    void Previous();
    void ToggleMute();
    void HangUp();
    /// <summary>Opens the island, on a card if one is named.</summary>
    void Open(Card? on = null);
    void Join(string link);
    void CopyClip(ClipItem item);
    void OpenFile(string path);
    void RemoveFromShelf(string path);
    void AddFiles(IEnumerable<string> paths);
    void Settings();
    void ReportProblem();
    void EnterKey();
    void Buy();
    void ManageSubscription();
    void RenewNow();
    void OpenTool(Tool tool);
    void SeeDone();
}

/// What the Wi-Fi window asks of its host.
public interface IWifiActions
{
    /// <summary>Keeps a network; a null password keeps the one already kept. Null when kept, else why not.</summary>
    string? Save(string name, string? password, WifiKind kind);
    bool HasSaved(string name);
    /// <summary>The kept password, read only when asked to show it.</summary>
    string? Reveal(string name);
    /// <summary>Asks Windows again which network this PC is on.</summary>
    void Refresh();
    void OpenLocationSettings();
}
