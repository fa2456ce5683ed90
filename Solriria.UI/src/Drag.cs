using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Solriria.UI;

/// Files dragged into the app — onto the window (the media it should hold), context-blind:
/// the caller only acts when the app is on a screen that would take them.
public static class Drag
{
    public static List<string> Paths(DragEventArgs e)
    {
        var paths = new List<string>();
        // The storage items first; the file-names format only when they give no local path.
        if (e.Data.GetFiles() is { } items)
            foreach (var item in items)
                if (item.TryGetLocalPath() is { } p) paths.Add(p);
        // File names are read only when no storage item gave a local path. Items without a local
        // path are skipped, and when both formats are present the names are ignored.
        if (paths.Count == 0 && e.Data.GetFileNames() is { } names) paths.AddRange(names);
        return paths;
    }

    public static bool HasFiles(DragEventArgs e) => e.Data.Contains(DataFormats.Files) || e.Data.Contains(DataFormats.FileNames);

    /// Wires a control as a drop target for files; entered fires when one hovers over it.
    /// accepts decides, at the moment of the drag, whether a drop belongs here; a drop it
    /// refuses is ignored.
    public static void Into(Control c, Action<List<string>> dropped, Action? entered = null, Func<bool>? accepts = null)
    {
        // This is checked on every enter, over and drop, so accepts is asked at that moment. With
        // no accepts given, every file drag is taken.
        bool Take(DragEventArgs e) => HasFiles(e) && (accepts?.Invoke() ?? true);
        DragDrop.SetAllowDrop(c, true);
        c.AddHandler(DragDrop.DragEnterEvent, (_, e) => {
            e.DragEffects = Take(e) ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None;
            if (Take(e)) entered?.Invoke();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        c.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = Take(e) ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The drop is rechecked here, and an empty path list never reaches dropped.
        c.AddHandler(DragDrop.DropEvent, (_, e) => { if (!Take(e)) return; if (Paths(e) is { Count: > 0 } p) dropped(p); },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// Wires a tile as a drag source (pressed and moved past a threshold) and an
    /// open-on-double-click target.
    public static void Out(Control tile, string path, Action open)
    {
        Point? down = null; bool started = false;
        tile.PointerPressed += (_, e) => { if (e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) { down = e.GetPosition(tile); started = false; } };
        tile.PointerReleased += (_, _) => down = null;
        tile.PointerMoved += async (_, e) => {
            // started keeps one press to one drag while DoDragDrop is awaited and further moves
            // keep arriving.
            if (down is not { } d || started || !e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) return;
            var here = e.GetPosition(tile);
            // The distance is summed along both axes: 4 right and 2 down makes 6, which starts the
            // drag.
            if (Math.Abs(here.X - d.X) + Math.Abs(here.Y - d.Y) < 6) return;
            started = true;
            var data = new DataObject();
            data.Set(DataFormats.FileNames, new[] { path });
            try { await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); } catch { }
            // Cleared once the drag ends or fails, so the next drag needs a new press.
            down = null;
        };
        tile.DoubleTapped += (_, _) => open();
    }
}
