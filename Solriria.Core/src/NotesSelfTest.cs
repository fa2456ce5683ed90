/*
 * Runs the notes and to-do rules, and the NotesStore on disk, as named self-test checks that pass
 * with null or fail with a message. Run executes every check eagerly through a local Step, which
 * turns an exception into that check's failure, so later checks still run. The pure checks call
 * NotesRules against a fixed instant. The disk checks each go through InTemp, which gives the body
 * a fresh temporary folder and removes it afterwards. Each check chains Expect calls with ??, so
 * the first expectation that fails is the message reported.
 */
using System.Linq;
using System.Text;

namespace Solriria.Core;

/// <summary>
/// The notes' contract, as plain checks: when a save is due (and only 1 s after the last key — never more than 1
/// behind); a version is named by when it was kept (UTC, so the names sort as they were kept), a taken name moves
/// on, the ring keeps the newest 20 at most one every 2 minutes and deletes only its own files; the to-do list
/// (open first oldest first, done last the latest done first, gone after 7 days, a blank line no one, clamped,
/// counted on the tile) — and all of it on disk, in a fresh folder that isn't the user's: kept whatever they typed,
/// one version a write at most, the ring at 20, what's written is the text (UTF-8, no BOM), never over what
/// another app wrote (a key, a save or a close), never over a text that's kept but not yet written, the to-do
/// file the build-time serializer's, read back as written, and never over what it can't read.
/// </summary>
public static class NotesSelfTest
{
    /// <summary>
    /// The returned list holds one Check per Step, in the order the steps appear below, and is
    /// complete before Run returns.
    /// </summary>
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();
        // Step catches any exception from a body and records its type name and message as the
        // reason, so one broken check can't hide the results of the checks after it.
        void Step(string name, Func<string?> body)
        {
            string? why;
            try { why = body(); }
            catch (Exception e) { why = "threw " + e.GetType().Name + ": " + e.Message; }
            // A null reason records a pass under the step's name.
            all.Add(new(name, why));
        }
        // The offset of three hours means a version name built from the local clock instead of UTC
        // would not match the expected name.
        var t0 = new DateTimeOffset(2026, 10, 13, 12, 0, 5, TimeSpan.FromHours(3));

        Step("notes: written one second after the last key, never before; each key pushes it back; a clock set back " +
             "waits a second at most", () =>
        {
            // The last of three keys falls at 0.9 s. The wait is measured only from that last key,
            // so at 1 s the save is still 900 ms off, and at 1.9 s it is due and SaveDueIn gives
            // null.
            var lastKey = t0.AddMilliseconds(900);
            var atOne = NotesRules.SaveDueIn(lastKey, t0.AddSeconds(1));
            var atOneNine = NotesRules.SaveDueIn(lastKey, t0.AddMilliseconds(1900));

            // SaveDueIn returns the time still to wait, or null once SaveAfter has passed. A key
            // at 0 checked at 0.4 s leaves 600 ms, and at exactly 1 s the save is already due. A
            // now one hour before the key must give the full SaveAfter rather than a wait of over
            // an hour.
            return Expect(NotesRules.SaveDueIn(t0, t0.AddMilliseconds(400)) == TimeSpan.FromMilliseconds(600),
                   $"0.4 s after the key: {NotesRules.SaveDueIn(t0, t0.AddMilliseconds(400))}")
                ?? Expect(NotesRules.SaveDueIn(t0, t0.AddSeconds(1)) == null, $"1 s after the key: {NotesRules.SaveDueIn(t0, t0.AddSeconds(1))}")
                ?? Expect(atOne == TimeSpan.FromMilliseconds(900) && atOneNine == null,
                       $"keys at 0, 0.4, 0.9 s: at 1 s {atOne}, at 1.9 s {atOneNine}")
                ?? Expect(NotesRules.SaveDueIn(t0, t0.AddHours(-1)) == NotesRules.SaveAfter,
                       $"the clock set back an hour: waits {NotesRules.SaveDueIn(t0, t0.AddHours(-1))}")
                ?? Expect(NotesRules.SaveAfter == TimeSpan.FromSeconds(1), $"the delay {NotesRules.SaveAfter}");
        });

        // Version naming, the minimum spacing between versions and pruning of the ring, all
        // checked without touching disk.
        Step("notes: a version is named by when it was kept (UTC), so the names sort as they were kept; a taken " +
             "name moves a second on; the ring keeps the newest 20, at most one every 2 minutes, and deletes only " +
             "its own files", () =>
        {
            var name = NotesRules.VersionName(t0);
            // Twenty-five names seven minutes apart, oldest first, so the first five are the ones
            // a limit of 20 must drop.
            var made = Enumerable.Range(0, 20 + 5).Select(i => NotesRules.VersionName(t0.AddMinutes(i * 7))).ToList();
            // The names are put in a hash-based order before pruning so the result can't come from
            // the input order, and three names of other shapes are mixed in. Prune must return
            // exactly the five oldest versions and none of the foreign names.
            var deleted = NotesRules.Prune([.. made.OrderBy(n => n.GetHashCode() ^ 1540483477), "readme.txt", "mine.txt", "20261013-0900.txt"], 20);

            // VersionTime accepts only the exact version shape: a month of 13, a name without
            // seconds, or another extension all give null. With the name taken, NextVersionName
            // must give the name one second later. ShouldSnapshot is true with no earlier version,
            // false at 119 s, true at 120 s, and true when the last version lies in the future.
            return Expect(name == "20261013-090005.txt", name)                                  // 12:00:05 +03:00 → 09:00:05 UTC
                ?? Expect(NotesRules.VersionTime(name) is { } w && w == t0, $"read back {NotesRules.VersionTime(name)}")
                ?? Expect(NotesRules.VersionTime("readme.txt") is null && NotesRules.VersionTime("20261313-090005.txt") is null
                    && NotesRules.VersionTime("20261013-0900.txt") is null && NotesRules.VersionTime("20261013-090005.md") is null,
                    "a name not the ring's taken for a version")
                ?? Expect(NotesRules.NextVersionName(t0, n => n == name) == "20261013-090006.txt", "a taken name not moved a second on")
                ?? Expect(deleted.Count == 5 && deleted.OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(made.Take(5)),
                       "deleted: " + string.Join(" ", deleted))
                ?? Expect(NotesRules.Prune(made.Take(20), 20).Count == 0, "twenty pruned")
                ?? Expect(NotesRules.ShouldSnapshot(null, t0) && !NotesRules.ShouldSnapshot(t0, t0.AddSeconds(119))
                    && NotesRules.ShouldSnapshot(t0, t0.AddSeconds(120)) && NotesRules.ShouldSnapshot(t0, t0.AddHours(-1)),
                    "one version every 2 minutes");
        });

        Step("to-do: open ones first, oldest first; done ones under them, the latest done first; gone 7 days " +
             "after done; a blank line is no to-do; a pasted paragraph is one line, 500 characters at most; the " +
             "tile says “3 to do”", () =>
        {
            // Builds a to-do whose creation and done times are minutes from t0. A null doneMin
            // makes it open with no DoneAt.
            TodoItem Item(string id, int atMin, int? doneMin) => new()
            {
                Id = id, Text = id, At = t0.AddMinutes(atMin), Done = doneMin is not null,
                DoneAt = doneMin is null ? null : t0.AddMinutes(doneMin.Value),
            };
            // Traced: the open ones, b at -60 and a at 0, come first, oldest first, giving "ba".
            // The done ones follow by DoneAt, newest first: d at 120, c at 60, then e, giving
            // "badce".
            var items = new[] { Item("a", 0, null), Item("c", -120, 60), Item("b", -60, null), Item("d", -30, 120), Item("e", -20_000, -11520) };
            var order = string.Join("", NotesRules.Sorted(items).Select(x => x.Id));
            // Pruned with now at t0 must drop only e, whose DoneAt is past the 7-day limit.
            var after7 = string.Join("", NotesRules.Sorted(NotesRules.Pruned(items, t0)).Select(x => x.Id));
            var bigEmoji = new string('x', 499) + "😀"; // 501 chars: the cut at 500 falls inside the emoji

            // Clean trims the text, turns each run of spaces, tabs and line breaks into one space,
            // and gives null for blank or null input. It caps the text at 500 characters, so the
            // emoji case must come back as the 499 x's alone. TileLine gives null at zero, so the
            // tile then shows no count.
            return Expect(order == "badce", "order " + order)
                ?? Expect(after7 == "badc", "after 7 days: " + after7)      // e was done 11,520 min (8 days) ago
                ?? Expect(NotesRules.Open(items) == 2, $"open {NotesRules.Open(items)}")
                ?? Expect(NotesRules.Clean("  \t\r\n") is null && NotesRules.Clean(null) is null, "a blank line added")
                ?? Expect(NotesRules.Clean("  Call\r\n the   notary\t") == "Call the notary",
                       "“" + NotesRules.Clean("  Call\r\n the   notary\t") + "”")
                ?? Expect(NotesRules.Clean(new('x', 600))?.Length == 500, "not cut at 500")
                ?? Expect(NotesRules.Clean(bigEmoji) == new string('x', 499), "half a character kept at the cut")
                ?? Expect(NotesRules.TileLine(3) == "3 to do" && NotesRules.TileLine(1) == "1 to do" && NotesRules.TileLine(0) is null,
                       "tile " + NotesRules.TileLine(3) + " / " + NotesRules.TileLine(0));
        });

        // Walks one store through a first open, a save, version spacing, the ring limit, a
        // read-back, leftover temp files and a failed write that later succeeds.
        Step("notes on disk: written atomically (no temp file left) and read back the same; the text on disk " +
             "joins the ring at most every 2 minutes; 20 versions kept, the newest the text before the last save",
            () => InTemp(dir =>
            {
                // The Now lambda captures this variable, so each reassignment below moves the
                // store's clock for all later calls.
                var now = t0;
                var store = new NotesStore(dir) { Now = () => now };
                store.LoadNotes();
                var text = "Beyrouth — été ☕\r\nsecond line";
                // With no notes file yet, loading must give empty text, writable, with no problem
                // reported.
                var firstOpen = store.Text == "" && !store.NotesReadOnly && store.NotesProblem is null;

                // Edit returns whether the key was taken. The file must still not exist until
                // SaveNow writes it.
                var armed = store.Edit(text);
                var beforeSave = !File.Exists(store.NotesPath);
                var saved = store.SaveNow();
                var onDisk = File.ReadAllBytes(store.NotesPath);
                // The first save has no earlier text on disk, so the ring must stay empty.
                var versionsAfterFirstSave = store.CountVersions();

                // Ten seconds on, the text already on disk becomes one version. At 20 s that
                // version is under 2 minutes old, so no second version is added and the count
                // stays at 1.
                now = now.AddSeconds(10);
                store.Edit("b");
                store.SaveNow();
                var versionsAfter10s = store.CountVersions();

                now = now.AddSeconds(10);
                store.Edit("c");
                store.SaveNow();
                var versionsAfter20s = store.CountVersions();

                // Each save here comes more than 2 minutes after the previous version, so each
                // keeps the text it replaces. With 31 versions made in all, the ring must be
                // pruned to 20, and the newest must hold "v28", the text the final save replaced.
                for (var i = 0; i < 30; i++)             // 3 min apart: 30 saves
                {
                    now = now.AddMinutes(3);
                    store.Edit("v" + i);
                    store.SaveNow();
                }
                // Ordinal order on the names is time order, so the last name is the newest
                // version.
                var newestVersion = Directory.GetFiles(store.VersionsDir).OrderBy(f => f, StringComparer.Ordinal).Last();
                // A second store on the same folder must read what the first wrote and report
                // nothing unsaved.
                var read = new NotesStore(dir);
                read.LoadNotes();

                // Any .tmp file under the folder at this point means a save left its temporary
                // file behind.
                var left = Directory.GetFiles(dir, "*.tmp", SearchOption.AllDirectories);

                // A folder where the temp file goes: the save fails, says so, and keeps the text unsaved. Once the
                // folder is gone, it's written.
                Directory.CreateDirectory(store.NotesPath + ".tmp");
                now = now.AddMinutes(3);
                store.Edit("half");
                // The failure must show in every place at once: SaveNow returns false, the problem
                // starts with "Not saved", the text stays marked unsaved, and the file still holds
                // "v29".
                var failed = !store.SaveNow() && store.NotesProblem is { } p && p.StartsWith("Not saved")
                             && store.Unsaved && File.ReadAllText(store.NotesPath) == "v29";
                Directory.Delete(store.NotesPath + ".tmp");
                // Once the blocking folder is removed, the next save must succeed, clear the
                // problem and write the text.
                var retried = store.SaveNow() && store.NotesProblem is null && File.ReadAllText(store.NotesPath) == "half";

                return Expect(firstOpen, "a first opening is not empty and writable")
                    ?? Expect(armed && beforeSave && saved, $"a key: armed {armed}, written before the save {!beforeSave}, saved {saved}")
                    ?? Expect(onDisk.SequenceEqual(new UTF8Encoding(false).GetBytes(text)), "not UTF-8 without BOM, or not the text")
                    ?? Expect(versionsAfterFirstSave == 0, "a version of nothing")
                    ?? Expect(versionsAfter10s == 1 && versionsAfter20s == 1,
                           $"versions after 10 s: {versionsAfter10s}, 20 s: {versionsAfter20s}")
                    ?? Expect(store.CountVersions() == 20, $"{store.CountVersions()} versions kept")
                    ?? Expect(File.ReadAllText(newestVersion) == "v28", "the newest version is “" + File.ReadAllText(newestVersion) + "”")
                    ?? Expect(read.Text == "v29" && !read.Unsaved, "read back “" + read.Text + "”")
                    ?? Expect(left.Length == 0, "left: " + string.Join(" ", left.Select(Path.GetFileName)))
                    ?? Expect(failed, $"a failed write: problem “{store.NotesProblem}”, file “{File.ReadAllText(store.NotesPath)}”")
                    ?? Expect(retried, "not written once it could be");
            }));

        // A file that isn't valid UTF-8 must open read-only and never be changed, while a UTF-16
        // file with a byte-order mark must read as ordinary text.
        Step("notes on disk: a file it can't read as text (an old ANSI file) opens read-only, says so, and is " +
             "never written over — not by a key, a save or a close; Notepad's UTF-16 opens as text", () =>
            InTemp(dir =>
            {
                // The store is created before its folder exists, so the folder is made by hand
                // before the file is planted.
                var store = new NotesStore(dir);
                Directory.CreateDirectory(dir);

                // "Café 10€\r\n" in Windows-1252: not valid UTF-8.
                var ansi = new byte[] { 0x43, 0x61, 0x66, 0xE9, 0x20, 0x31, 0x30, 0x80, 0x0D, 0x0A };
                File.WriteAllBytes(store.NotesPath, ansi);

                store.LoadNotes();
                // Loading the bytes that are not valid UTF-8 must leave the store read-only, with
                // "read-only" in the problem text.
                var readOnly = store.NotesReadOnly && store.NotesProblem is { } p && p.Contains("read-only");
                // A key on a read-only text must be refused and must leave the shown text as it
                // was.
                var armedTyping = store.Edit("written over");       // a key
                // With nothing typed, SaveNow must report success without writing anything, so
                // closing doesn't fail.
                var closedClean = store.SaveNow();                  // a close, nothing typed
                var intact = File.ReadAllBytes(store.NotesPath).SequenceEqual(ansi);

                var dir16 = Path.Combine(dir, "u16");
                Directory.CreateDirectory(dir16);
                var utf16 = new NotesStore(dir16);
                // FF FE is the little-endian UTF-16 byte-order mark, and Encoding.Unicode writes
                // little-endian UTF-16, so the store must decode this file as text.
                File.WriteAllBytes(utf16.NotesPath, new byte[] { 0xFF, 0xFE }
                    .Concat(Encoding.Unicode.GetBytes("Réunion à 10 h")).ToArray());
                utf16.LoadNotes();

                // Besides the notes file itself, no versions folder and no temp file may appear
                // beside it.
                return Expect(readOnly, $"read-only {store.NotesReadOnly}, said: {store.NotesProblem}")
                    ?? Expect(store.Text == "Café 10€\r\n", "shown as “" + store.Text + "” (old Notepad's ANSI, to copy from)")
                    ?? Expect(!armedTyping && store.Text != "written over", "a key changed a read-only text")
                    ?? Expect(closedClean && !store.Unsaved, "closing a read-only file with nothing typed is refused")
                    ?? Expect(intact, "the file was written over")
                    ?? Expect(!Directory.Exists(store.VersionsDir) && !File.Exists(store.NotesPath + ".tmp"), "something was written beside it")
                    ?? Expect(!utf16.NotesReadOnly && utf16.Text == "Réunion à 10 h", $"UTF-16: read-only {utf16.NotesReadOnly}, “{utf16.Text}”");
            }));

        // Checks that text written by another program reaches the ring before the store overwrites
        // it, and that unsaved typing survives a reload.
        Step("notes on disk: an edit made outside Solriria is kept in the ring before it is written over (even " +
             "within the 2 minutes); a text typed and not yet written is never replaced by the file", () =>
            InTemp(dir =>
            {
                var now = t0;
                var mine = new NotesStore(dir) { Now = () => now };
                mine.LoadNotes();
                mine.Edit("mine");
                mine.SaveNow();

                now = now.AddSeconds(10);                       // well within the 2 minutes: kept anyway
                // Writing past the store makes the file differ from what the store last wrote.
                File.WriteAllText(mine.NotesPath, "theirs");
                mine.Edit("mine, more");
                mine.SaveNow();
                // The outside text must be in the ring even though under 2 minutes have passed,
                // and NotesNote must be set to tell the user.
                var keptOutside = Versions(mine).Contains("theirs");
                var thereWasOne = mine.NotesNote is not null;
                var ours = File.ReadAllText(mine.NotesPath) == "mine, more";

                now = now.AddSeconds(10);                       // a text typed, not yet written …
                mine.Edit("typed, not saved");
                File.WriteAllText(mine.NotesPath, "theirs again"); // … and another app writes first
                // Reloading while typed text is unsaved must keep the typed text, not take the
                // file's content.
                mine.LoadNotes();
                var stayed = mine.Text == "typed, not saved" && mine.Unsaved;
                // This save must first keep "theirs again" in the ring and then write the typed
                // text.
                mine.SaveNow();
                var saidWhy = mine.NotesNote is not null;
                var keptTyped = File.ReadAllText(mine.NotesPath) == "typed, not saved";

                now = now.AddSeconds(10);                       // an ordinary save afterwards says nothing
                mine.Edit("typed, then more");
                mine.SaveNow();
                // NotesNote must clear on a save that finds only what the store itself wrote.
                var noSecondNote = mine.NotesNote is null;

                return Expect(keptOutside && thereWasOne, $"the outside edit kept {keptOutside}, said {thereWasOne}")
                    ?? Expect(ours, "the text not written")
                    ?? Expect(stayed, "the typed text replaced by the file: “" + mine.Text + "”")
                    ?? Expect(Versions(mine).Contains("theirs again"), "the second outside edit, within 2 minutes, not kept")
                    ?? Expect(saidWhy && noSecondNote, $"the outside edit said {saidWhy}, still said after an ordinary save {!noSecondNote}")
                    ?? Expect(keptTyped && File.ReadAllText(mine.NotesPath) == "typed, then more", "the typed text not written");
            }));

        // Drives the to-do list through adds, a tick, a removal, a read-back, age pruning on load
        // and two files it must refuse.
        Step("to-do on disk: written by the build-time serializer and read back the same (ids, order, ticks); the " +
             "tile's count follows each change; done ones over 7 days go; a file it can't read is read-only, said, " +
             "and left untouched", () =>
            InTemp(dir =>
            {
                var now = t0;
                var store = new NotesStore(dir) { Now = () => now };
                var told = 0;
                store.TodosChanged += () => told++;
                store.LoadTodos();

                // The clock moves between adds so each to-do gets its own At, which the sort order
                // depends on.
                store.AddTodo("Call the notary");
                now = now.AddMinutes(1);
                store.AddTodo("Pay the plumber");
                now = now.AddMinutes(1);
                var blank = store.AddTodo("   ");                 // a pasted blank: no to-do
                store.AddTodo("Book the venue");
                now = now.AddMinutes(1);
                // The open count is recorded after the adds, after the tick and after the removal,
                // and must read 3, 2, then 1.
                var counts = new List<int> { store.OpenTodos };

                // Toggle marks the to-do done with DoneAt set to the current now, which the later
                // check compares exactly.
                store.Toggle(store.Todos.First(x => x.Text == "Call the notary").Id);
                counts.Add(store.OpenTodos);
                store.Remove(store.Todos.First(x => x.Text == "Pay the plumber").Id);
                counts.Add(store.OpenTodos);

                var written = File.ReadAllText(store.TodoPath);

                var read = new NotesStore(dir) { Now = () => now };
                read.LoadTodos();

                // A file written elsewhere, one to-do done 8 days ago and one still open: the done one goes.
                var oldWeek = new NotesStore(Path.Combine(dir, "old")) { Now = () => now };
                Directory.CreateDirectory(oldWeek.Dir);
                // Camel-case property names as the serializer reads them. The done entry's doneAt
                // is more than 7 days before now, so loading must prune it, while the open one
                // stays however old it is.
                File.WriteAllText(oldWeek.TodoPath,
                    "[{\"id\":\"1\",\"text\":\"Old\",\"done\":true,\"at\":\"2026-09-01T10:00:00+03:00\",\"doneAt\":\"2026-10-05T10:00:00+03:00\"},"
                    + "{\"id\":\"2\",\"text\":\"Still to do\",\"done\":false,\"at\":\"2026-09-01T10:00:00+03:00\"}]");
                oldWeek.LoadTodos();

                // Garbage: read-only, said, nothing written over it, an add a no-op.
                var bad = new NotesStore(Path.Combine(dir, "bad"));
                Directory.CreateDirectory(bad.Dir);
                File.WriteAllText(bad.TodoPath, "{ not json");
                bad.LoadTodos();
                // Adding to a list that couldn't be read must return false and change nothing.
                var addedWhenBad = bad.AddTodo("x");

                // A to-do with no text: the file is refused whole and read-only, rather than one entry let through
                // with no text at all.
                var shaped = new NotesStore(Path.Combine(dir, "shape"));
                Directory.CreateDirectory(shaped.Dir);
                // A null text must make the whole file read-only rather than load an entry with no
                // text.
                File.WriteAllText(shaped.TodoPath, "[{\"id\":\"1\",\"text\":null}]");
                shaped.LoadTodos();

                // The serialized file must contain the exact form "\"text\": \"Book the venue\"",
                // with a space after the colon. After the changes, the list must be the open "Book
                // the venue" followed by the done "Call the notary".
                return Expect(!blank, "a blank to-do added")
                    ?? Expect(counts.SequenceEqual([3, 2, 1]), "open: " + string.Join(" ", counts))
                    ?? Expect(told == 6, $"told the tile {told} times (load, 3 adds, a tick, a removal)")
                    ?? Expect(string.Join(",", store.Todos.Select(x => x.Text)) == "Book the venue,Call the notary"
                          && store.Todos[1].Done && store.Todos[1].DoneAt == now, "order " + Listed(store))
                    ?? Expect(Listed(read) == Listed(store) && read.OpenTodos == 1 && !read.TodoReadOnly, "read back " + Listed(read))
                    ?? Expect(written.Contains("\"text\": \"Book the venue\"") && written.Contains("\"doneAt\""),
                           "not the serializer's JSON: " + written)
                    ?? Expect(oldWeek.Todos.Count == 1 && oldWeek.Todos[0].Text == "Still to do", "done 8 days ago kept: " + Listed(oldWeek))
                    ?? Expect(bad.TodoReadOnly && bad.TodoProblem?.Contains("todo.json") == true && !addedWhenBad
                          && bad.Todos.Count == 0, $"garbage: read-only {bad.TodoReadOnly}, said {bad.TodoProblem}, added {addedWhenBad}")
                    ?? Expect(File.ReadAllText(bad.TodoPath) == "{ not json", "garbage written over")
                    ?? Expect(shaped.TodoReadOnly, "a to-do without text read as a list");
            }));

        Step("notes on disk: a notes.txt another app holds open, shared with nobody, opens read-only and stays " +
             "untouched; a to-do file so held, the same", () =>
            InTemp(dir =>
            {
                var store = new NotesStore(dir);
                Directory.CreateDirectory(dir);
                File.WriteAllText(store.NotesPath, "kept");
                File.WriteAllText(store.TodoPath, "[]");
                // FileShare.None holds both files exclusively for the whole using block, so the
                // loads, the key, the add and the save all run against locked files. The contents
                // are read only after the streams close.
                bool noteReadOnly, noteTyping, todoReadOnly, todoAdding;
                using (var heldNotes = new FileStream(store.NotesPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (var heldTodos = new FileStream(store.TodoPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    store.LoadNotes();
                    store.LoadTodos();
                    noteReadOnly = store.NotesReadOnly;
                    noteTyping = store.Edit("over");
                    todoReadOnly = store.TodoReadOnly;
                    todoAdding = store.AddTodo("over");
                    store.SaveNow();
                }
                // Both held files must have opened read-only, refused the key and the add, and
                // kept their content.
                return Expect(noteReadOnly && !noteTyping,
                           $"a held notes.txt: read-only {noteReadOnly}, a key taken {noteTyping}, said “{store.NotesProblem}”")
                    ?? Expect(todoReadOnly && !todoAdding, $"a held todo.json: read-only {todoReadOnly}, added {todoAdding}")
                    ?? Expect(File.ReadAllText(store.NotesPath) == "kept" && File.ReadAllText(store.TodoPath) == "[]",
                           "a held file was written over");
            }));

        return all;
    }

    /// <summary>
    /// Reads the contents of each file in the versions folder, or returns an empty array when the
    /// folder was never made.
    /// </summary>
    static string[] Versions(NotesStore s) => Directory.Exists(s.VersionsDir)
        ? Directory.GetFiles(s.VersionsDir).Select(File.ReadAllText).ToArray()
        : [];

    /// <summary>Runs the body in a fresh folder — and never the user's own.</summary>
    static string? InTemp(Func<string, string?> body)
    {
        // A new GUID in the folder name gives every call its own folder under the temp path.
        var dir = Path.Combine(Path.GetTempPath(), "solriria-notes-" + Guid.NewGuid().ToString("N"));
        // The folder is deleted recursively even when the body throws. Any error from the delete
        // is swallowed, so cleanup can't replace the check's own result.
        try { return body(dir); }
        finally { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Null on success lets expectations chain with ??, stopping at the first message.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;

    /// <summary>The list in one line: the id, text and done of each to-do.</summary>
    internal static string Listed(NotesStore x) => string.Join(" | ", x.Todos.Select(i => $"{i.Id}:{i.Text}:{i.Done}"));
}
