using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Solriria.Core;
using Solriria.UI;
using Xunit;

namespace Solriria.Tests;

/// <summary>The shelf's Files tab, headless: a double click on a shelved file's tile asks the host to open it.</summary>
public sealed class ShelfNotesJobTests
{
    [Fact]
    public void ShelfTileDoubleClickOpensTheFile()
    {
        const string path = @"C:\users\root\Documents\report.txt";
        var did = new List<string>();
        var m = new IslandModel
        {
            Now = () => DateTime.Now, Clock = () => DateTimeOffset.Now, License = new(LicenseRules.State.Licensed),
            Actions = new Opened(did), Card = Card.Shelf, ShelfTab = ShelfTab.Shelf, Shelf = [path],
        };
        UiChecksTests.Session.Dispatch(() =>
        {
            var island = new IslandView(m);
            island.Measure(new Size(520, 164));
            island.Arrange(new Rect(0, 0, 520, 164));
            var tile = island.GetLogicalDescendants().OfType<Control>().First(c => ToolTip.GetTip(c) as string == path);
            var press = new PointerPressedEventArgs(tile, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), tile, default, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 2);
            tile.RaiseEvent(new TappedEventArgs(Gestures.DoubleTappedEvent, press));
        }, default).GetAwaiter().GetResult();
        Assert.Equal(["OpenFile " + path], did);
    }

    /// Says only which file the island asked to open; nothing else is expected of it here.
    sealed class Opened(List<string> did) : IIslandActions
    {
        public void OpenFile(string path) => did.Add("OpenFile " + path);
        public void PlayPause() { } public void Next() { } public void Previous() { } public void ToggleMute() { } public void HangUp() { }
        public void Open(Card? on = null) { } public void Join(string link) { } public void CopyClip(ClipItem item) { }
        public void RemoveFromShelf(string path) { } public void AddFiles(IEnumerable<string> paths) { } public void Settings() { }
        public void ReportProblem() { } public void EnterKey() { } public void Buy() { } public void ManageSubscription() { }
        public void RenewNow() { } public void OpenTool(Tool tool) { } public void SeeDone() { }
    }
}
