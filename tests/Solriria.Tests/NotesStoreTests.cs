/*
 * Each test gets its own folder under the temp path, deleted with everything in it by Dispose. A
 * second NotesStore opened on the same folder then shows what was really written to disk.
 */
using Solriria.Core;
using Xunit;

namespace Solriria.Tests;

/// <summary>The notes' two jobs through NotesStore, in a fresh temp folder.</summary>
public class NotesStoreTests : IDisposable
{
    /// <summary>
    /// A new Guid per test instance keeps runs from sharing or clobbering files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "solriria-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void TypedTextIsWrittenAfterTheQuietSecondAndReadBack()
    {
        // Now is pinned so the edit time equals key, which the SaveDueIn checks below are measured
        // from.
        var key = DateTimeOffset.Now;
        var store = new NotesStore(dir) { Now = () => key };
        store.LoadNotes();
        Assert.True(store.Edit("Monday — notary at 10"));

        // The view's timer asks SaveDueIn and writes once it says the quiet is over.
        Assert.NotNull(NotesRules.SaveDueIn(key, key.AddMilliseconds(500)));
        Assert.False(File.Exists(store.NotesPath));
        // At one second the wait is over, and SaveNow is then called by hand, as the view's timer
        // would.
        Assert.Null(NotesRules.SaveDueIn(key, key.AddSeconds(1)));
        Assert.True(store.SaveNow());

        var again = new NotesStore(dir);
        again.LoadNotes();
        Assert.Equal("Monday — notary at 10", again.Text);
        Assert.False(again.Unsaved || again.NotesReadOnly);
    }

    [Fact]
    public void ToDosAreAddedTickedAndCounted()
    {
        var store = new NotesStore(dir);
        store.LoadTodos();
        Assert.True(store.AddTodo("Call the notary"));
        Assert.True(store.AddTodo("Pay the plumber"));
        // Ticking the first of two to-dos leaves one open, which the reload counts and TileLine
        // words in the singular.
        store.Toggle(store.Todos[0].Id);

        var again = new NotesStore(dir);
        again.LoadTodos();
        Assert.Equal(1, again.OpenTodos);
        Assert.Equal("1 to do", NotesRules.TileLine(again.OpenTodos));
    }
}
