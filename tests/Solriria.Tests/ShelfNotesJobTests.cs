/*
 * Shelves one path and lays the island out on the shared headless session. It finds that path's
 * tile by its tooltip and raises a double tap on it, built from a left press with a click count of
 * two. The Asked recorder must then hold exactly one OpenFile entry for that path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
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
        var m = IslandViewTests.Model(m => { m.Card = Card.Shelf; m.ShelfTab = ShelfTab.Shelf; m.Shelf = [path]; });
        UiChecksTests.Session.Dispatch(() =>
        {
            var island = new IslandView(m);
            island.Measure(new Size(520, 164));
            island.Arrange(new Rect(0, 0, 520, 164));
            // The tooltip is the full path, which picks out this tile among the island's controls.
            var tile = island.GetLogicalDescendants().OfType<Control>().First(c => ToolTip.GetTip(c) as string == path);
            var press = new PointerPressedEventArgs(tile, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), tile, default, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 2);
            // DoubleTapped is raised straight on the tile, so no gesture recognition takes part.
            tile.RaiseEvent(new TappedEventArgs(Gestures.DoubleTappedEvent, press));
        }, default).GetAwaiter().GetResult();
        // The recorder is read only after the dispatched work has finished.
        Assert.Equal(["OpenFile " + path], ((IslandViewTests.Asked)m.Actions!).Did);
    }
}
