/*
 * Each test here builds an IslandModel with a fixed clock, a licensed state, a playing track and
 * an Asked recorder as its actions, and lets the test adjust it. It then lays an IslandView out at
 * 520 by 164 on the shared headless UI thread and releases the left mouse button over one chosen
 * control. Each test checks either the host call the recorder logged or, when nothing was logged,
 * the change made to the model itself. Model and Asked are also used by ShelfNotesJobTests, and
 * the session comes from UiChecksTests.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Solriria.Core;
using Solriria.UI;
using Xunit;

namespace Solriria.Tests;

/// <summary>One button per card of the open island, clicked headless: what it asks of the host, or does to the model.</summary>
public sealed class IslandViewTests
{
    /// <summary>
    /// A fixed local time; Clock wraps the same instant with the local offset, so Now and Clock
    /// always agree.
    /// </summary>
    static readonly DateTime Now = new(2026, 10, 10, 12, 0, 0);

    /// <summary>
    /// The defaults are set first and set runs after them, so whatever a test assigns overrides the
    /// defaults.
    /// </summary>
    internal static IslandModel Model(Action<IslandModel> set)
    {
        var m = new IslandModel
        {
            Now = () => Now, Clock = () => new DateTimeOffset(Now), CalendarSet = true, Actions = new Asked(),
            License = new(LicenseRules.State.Licensed),
            Track = new TrackInfo { Title = "Slow Light", Artist = "Nora Vale", Playing = true, Length = TimeSpan.FromMinutes(3) },
        };
        set(m);
        return m;
    }

    /// Builds the island on the model, clicks the element that passes pick, and says what the host was asked.
    static List<string> Click(IslandModel m, Func<Control, bool> pick) => UiChecksTests.Session.Dispatch(() =>
    {
        var island = new IslandView(m);
        // Measure and Arrange give every control its Bounds, which the release point below is
        // taken from; without layout the point would sit at the control's origin.
        island.Measure(new Size(520, 164));
        island.Arrange(new Rect(0, 0, 520, 164));
        // First throws when no control matches, so a missing button fails the test rather than
        // clicking nothing.
        var c = island.GetLogicalDescendants().OfType<Control>().First(pick);
        // Only a release is raised, with no press before it, so these tests pass only where the
        // view acts on the release.
        c.RaiseEvent(new PointerReleasedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), c,
            new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        // Actions was set to an Asked in Model; a test that replaced Actions would fail at this
        // cast.
        return ((Asked)m.Actions!).Did;
    }, default).GetAwaiter().GetResult();

    /// <summary>
    /// Matches on the automation name, the label a screen reader gives the control, not on its
    /// visible text.
    /// </summary>
    static Func<Control, bool> Named(string name) => c => AutomationProperties.GetName(c) == name;

    [Fact]
    public void MusicLensPlaysAndPauses() =>
        Assert.Equal(["PlayPause"], Click(Model(_ => { }), c => c.Classes.Contains("lens")));

    [Fact]
    public void CallEndHangsUp() =>
        Assert.Equal(["HangUp"], Click(Model(m => { m.Call = new CallInfo { App = "Zoom", Since = Now }; m.Card = Card.Call; }), Named("End")));

    [Fact]
    public void TimerPresetStartsIt()
    {
        var m = Model(m => m.Card = Card.Timer);
        // Picking a preset asks nothing of the host; it sets the timer on the model to ten minutes
        // and starts it.
        Assert.Empty(Click(m, Named("10 min")));
        Assert.True(m.TimerRunning && m.TimerLeft == TimeSpan.FromMinutes(10));
    }

    [Fact]
    public void TodayJoinOpensTheLink()
    {
        var link = "https://us02web.zoom.us/j/8812345678";
        // The meeting starts two minutes after now and carries the link, which Join hands to the
        // host unchanged.
        var m = Model(m => { m.Card = Card.Today; m.Meeting = new Meeting("Review", new DateTimeOffset(Now).AddMinutes(2), new DateTimeOffset(Now).AddMinutes(30), "", link, false); });
        Assert.Equal(["Join " + link], Click(m, Named("Join")));
    }

    [Fact]
    public void ShelfClipIsCopiedBack()
    {
        var clip = new ClipItem("Mar Mikhael, Beirut", new DateTimeOffset(Now).AddMinutes(-9), "Outlook");
        // Two clips are listed and the older second one is clicked, found by the TextBlock that
        // shows its text.
        var m = Model(m => { m.Card = Card.Shelf; m.ShelfTab = ShelfTab.Clips; m.Clips = [new ClipItem("F02-A1", new DateTimeOffset(Now), "Explorer"), clip]; });
        Assert.Equal(["CopyClip Mar Mikhael, Beirut"], Click(m, c => c is TextBlock { Text: "Mar Mikhael, Beirut" }));
    }

    [Fact]
    public void AllThisCallOpensTheCallCard()
    {
        var m = Model(m => { m.Card = Card.All; m.Call = new CallInfo { App = "Teams", Since = Now }; });
        // Both the all-tile class and the name are required, so only the tile on the All card is
        // clicked; it asks nothing and moves Shown to the call card.
        Assert.Empty(Click(m, c => c.Classes.Contains("all-tile") && Named("This call")(c)));
        Assert.Equal(Card.Call, m.Shown);
    }

    [Fact]
    public void LicenceLapsedTriesAgain() =>
        Assert.Equal(["RenewNow"], Click(Model(m => m.License = new(LicenseRules.State.Lapsed, 60 * 340)), Named("Try again")));

    /// Remembers what the island asked of its host.
    internal sealed class Asked : IIslandActions
    {
        /// <summary>
        /// Each host call appends one entry, so the list keeps the calls in the order they were
        /// made.
        /// </summary>
        public readonly List<string> Did = [];
        public void PlayPause() => Did.Add("PlayPause");
        public void Next() => Did.Add("Next");
        public void Previous() => Did.Add("Previous");
        public void ToggleMute() => Did.Add("ToggleMute");
        public void HangUp() => Did.Add("HangUp");
        /// <summary>
        /// With no card, concatenating null adds nothing, so the entry reads Open followed by a
        /// trailing space.
        /// </summary>
        public void Open(Card? on = null) => Did.Add("Open " + on);
        public void Join(string link) => Did.Add("Join " + link);
        public void CopyClip(ClipItem item) => Did.Add("CopyClip " + item.Text);
        public void OpenFile(string path) => Did.Add("OpenFile " + path);
        public void RemoveFromShelf(string path) => Did.Add("RemoveFromShelf " + path);
        public void AddFiles(IEnumerable<string> paths) => Did.Add("AddFiles " + string.Join(",", paths));
        public void Settings() => Did.Add("Settings");
        public void ReportProblem() => Did.Add("ReportProblem");
        public void EnterKey() => Did.Add("EnterKey");
        public void Buy() => Did.Add("Buy");
        public void ManageSubscription() => Did.Add("ManageSubscription");
        public void RenewNow() => Did.Add("RenewNow");
        public void OpenTool(Tool tool) => Did.Add("OpenTool " + tool);
        public void SeeDone() => Did.Add("SeeDone");
    }
}
