using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Solriria.Core;
using Solriria.UI;

namespace Solriria.Windows;

// The app's one copy of the last 24 hours: a sealed file on disk, fed by the app's reports and by
// the network watch.
internal static class LastDay
{
    private static readonly LastDayStore store = new(File, LastDaySeal.Seal, LastDaySeal.Open, () => DateTimeOffset.Now);
    /// <summary>
    /// Network rows go through store.Add, so they are dropped while recording is off, just like the
    /// app's own reports.
    /// </summary>
    private static readonly LastDayNetwork network = new(r => store.Add(r), () => DateTimeOffset.Now, () => TimeZoneInfo.Local);
    private static int started;

    public static string File => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solriria", "lastday.sealed");

    // Read the old file and watch the network. Only the first call does anything.
    public static void Start(bool running = true)
    {
        // Exchange sets the flag and reads the old value in one step, so two threads calling at
        // once still load and subscribe only once.
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        store.Load();
        // A row reported just before exit would otherwise still be waiting on the save timer when
        // the process ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => store.Flush();
        Run(running);
        Log.Write($"last 24 h: {store.Rows.Count} row(s) kept" + (running ? "" : " (not recording: Simple)"));
    }

    public static IReadOnlyList<LastDayRow> Rows => store.Rows;
    public static event Action Changed { add => store.Changed += value; remove => store.Changed -= value; }

    public static void Add(LastDayKind kind, string title, string line, DateTimeOffset at)
        => store.Add(new LastDayRow(at, kind, title, line));
    public static void Add(LastDayText t) => store.Add(t.At(DateTimeOffset.Now));

    // Forgets every row and the file.
    public static void Clear() { store.Clear(); Log.Write("last 24 h: cleared"); }

    // Writes a row still waiting for the debounced save.
    public static void Flush() => store.Flush();

    // Turns recording and the network watch on or off together.
    public static void Run(bool on)
    {
        store.Running = on;
        network.Watch(on);
    }
}

// The rows are sealed with this account's key before they reach the disk: a music title is private.
internal static class LastDaySeal
{
    /// <summary>
    /// Changing these bytes leaves every existing file unopenable; Load then logs the failure and
    /// the day starts empty.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Solriria.lastday");
    /// <summary>
    /// CurrentUser scope: only this Windows account can open what is sealed here.
    /// </summary>
    public static byte[] Seal(byte[] clear) => System.Security.Cryptography.ProtectedData.Protect(clear, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    public static byte[] Open(byte[] sealedBytes) => System.Security.Cryptography.ProtectedData.Unprotect(sealedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

// The rows, written whole a moment after each change and kept on hand for the window. What a row is,
// how old rows go and when to write are LastDayBook's; what is left here is the file, the locks and
// the timers. The seal is a parameter, so the probe can run every path in a scratch folder.
// Missing or unreadable gives an empty day.
internal sealed class LastDayStore : IDisposable
{
    private readonly LastDayBook book = new();
    private readonly object fileGate = new();
    private readonly object loadGate = new();
    private readonly string path;
    private readonly Func<byte[], byte[]> seal;
    private readonly Func<byte[], byte[]> open;
    private readonly Func<DateTimeOffset> now;
    private readonly Timer saveTimer, expiryTimer;
    private volatile bool running = true;
    private bool loaded;

    public event Action? Changed;

    public LastDayStore(string path, Func<byte[], byte[]> seal, Func<byte[], byte[]> open, Func<DateTimeOffset> now)
    {
        this.path = path;
        this.seal = seal;
        this.open = open;
        this.now = now;
        saveTimer = new Timer(_ => Save(), null, Timeout.Infinite, Timeout.Infinite);
        expiryTimer = new Timer(_ => Expire(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public bool Running { get => running; set => running = value; }
    /// <summary>
    /// Reading the rows loads the file first, so a read before Start still sees what is on disk.
    /// </summary>
    public IReadOnlyList<LastDayRow> Rows { get { Load(); return book.Rows; } }

    // Reads the file the first time only.
    public void Load()
    {
        lock (loadGate)
        {
            if (loaded) return;
            // Set before the read, so a file that fails to open is not tried again; the day simply
            // starts empty.
            loaded = true;
            byte[]? clean = null;
            try
            {
                if (File.Exists(path)) clean = open(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                Log.Write($"last 24 h: the file could not be opened ({e.GetType().Name}); it starts empty");
            }
            // Only when the book reports something to write is a save armed; a clean read writes
            // nothing.
            if (book.Load(clean, now())) ArmSave();
        }
        // Outside loadGate, so every caller re-arms the expiry timer, even when the file was
        // already read.
        ArmExpiry();
    }

    public void Add(LastDayRow row)
    {
        // While off, a row is dropped, not queued for later.
        if (!running) return;
        // The file is read first, so the new row joins the day already on disk.
        Load();
        var c = book.Add(row, now());
        if (c.ArmSave) ArmSave();
        if (c.Changed) { ArmExpiry(); Told(); }
    }

    public void Clear()
    {
        Load();
        lock (fileGate)
        {
            // Inside fileGate, so no queued save starts after the delete. A save already waiting
            // on the gate still runs, but only against the cleared book.
            saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            book.Clear();
            // The .tmp goes too: a write that failed partway can leave one holding sealed rows.
            foreach (var p in new[] { path, path + ".tmp" })
                try { if (File.Exists(p)) File.Delete(p); }
                catch (Exception e) { Log.Write($"last 24 h: clear: {e.GetType().Name} {e.Message}"); }
        }
        // With no rows left, nothing is due to expire.
        expiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
        Told();
    }

    /// <summary>
    /// Runs on the caller's thread; fileGate keeps it from overlapping a timer-driven save.
    /// </summary>
    public void Flush() => Save();

    // A burst of reports is one write; every new report holds the write off a little longer.
    private void ArmSave() => saveTimer.Change(LastDayRules.SaveAfter, Timeout.InfiniteTimeSpan);

    // Written whole to a .tmp and moved over, so nothing torn is ever read. A failed write waits a
    // minute and tries again.
    private void Save()
    {
        lock (fileGate)
        {
            // Null means there is nothing to write, and the file is left as it is.
            var write = book.TakeSave(now());
            if (write == null) return;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var sealedBytes = seal(write);
                var tmp = path + ".tmp";
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    f.Write(sealedBytes);
                    // Forced to disk before the move, so a crash cannot swap a good file for an
                    // unwritten one.
                    f.Flush(true);
                }
                // The old file is replaced in one step; a reader sees either the old or the new,
                // never a mix.
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception e)
            {
                Log.Write($"last 24 h: not written ({e.GetType().Name}: {e.Message}); again in a minute");
                // The book decides whether a retry is due; if it says no, nothing is re-armed.
                if (book.Failed()) saveTimer.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            }
        }
    }

    // Woken when the next row is due to go, at least a second from now.
    private void ArmExpiry()
    {
        var n = now();
        if (book.ExpiryWake(n) is not { } at) { expiryTimer.Change(Timeout.Infinite, Timeout.Infinite); return; }
        var due = at - n;
        // A wake time already passed would fire at once and loop; for example, due 3 s ago becomes
        // 1 s from now.
        expiryTimer.Change(due < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : due, Timeout.InfiniteTimeSpan);
    }

    // Drops every row past a day.
    private void Expire()
    {
        var c = book.Prune(now());
        if (c.ArmSave) ArmSave();
        if (c.Changed) Told();
        // Re-armed even when nothing went, so the next row's age still wakes the timer.
        ArmExpiry();
    }

    /// <summary>
    /// A handler that throws would otherwise escape into a timer callback, where an unhandled
    /// exception ends the process.
    /// </summary>
    private void Told() { try { Changed?.Invoke(); } catch (Exception e) { Log.Write($"last 24 h: {e.GetType().Name} {e.Message}"); } }
    public void Dispose() { saveTimer.Dispose(); expiryTimer.Dispose(); }
}

// The link's own blips: a brief drop happens a dozen times a day, and reporting each one would
// bury every real note. A change that lasts is reported; a blip, forth and back, is left out (what
// counts as a blip is NetFlap's). Observe only — no file, no change of the network.
internal sealed class LastDayNetwork
{
    private readonly Action<LastDayRow> add;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeZoneInfo> zone;
    private readonly NetFlap flap = new();
    private readonly Timer settle;
    private readonly object gate = new();
    private bool on;

    public LastDayNetwork(Action<LastDayRow> add, Func<DateTimeOffset> now, Func<TimeZoneInfo> zone)
    {
        this.add = add;
        this.now = now;
        this.zone = zone;
        settle = new Timer(_ => Settle(), null, Timeout.Infinite, Timeout.Infinite);
    }

    // Set from LastDay.Run.
    public void Watch(bool want)
    {
        lock (gate)
        {
            // Repeating the same state must not subscribe the handler twice.
            if (want == on) return;
            on = want;
            if (want)
            {
                // Settled to what is up now, before the event is taken.
                try { flap.Start(Online(), now()); }
                catch (Exception e) { Log.Write($"last 24 h: the network not read ({e.GetType().Name})"); flap.Start(true, now()); }
                // Subscribed only after the start state is set, so the first event is compared
                // against a known baseline.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += Changed;
            }
            else
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= Changed;
                // Settle also checks on, for a timer callback that has already fired.
                settle.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }

    private void Changed(object? sender, EventArgs e)
    {
        bool isOnline;
        // The interfaces are read outside the gate, so a slow query never holds it.
        try { isOnline = Online(); }
        catch (Exception x) { Log.Write($"last 24 h: the network not read ({x.GetType().Name})"); return; }
        lock (gate)
        {
            // An event can still arrive just after the handler is removed.
            if (!on) return;
            var n = now();
            // Every event restarts the settle wait from what NetFlap returns, so a run of changes
            // gives one settle.
            var wait = flap.Seen(isOnline, n) - n;
            settle.Change(Wait(wait), Timeout.InfiniteTimeSpan);
        }
    }

    private void Settle()
    {
        LastDayRow? row;
        lock (gate)
        {
            if (!on) return;
            var n = now();
            row = flap.Settled(n, zone());
            // NetFlap may still be waiting on a later change; if so, wake again then.
            if (flap.Due is { } due) settle.Change(Wait(due - n), Timeout.InfiniteTimeSpan);
        }
        // Added outside the gate, so the store's lock and Changed handlers never run while it is
        // held.
        if (row != null) add(row);
    }

    // A fast loop of events must still reach Settle so the drop turns a row.
    private static TimeSpan Wait(TimeSpan d) => d < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : d;

    // "Online" is decided by LastDayRules from each interface's state, type and gateway.
    public static bool Online() => LastDayRules.Online(Facts());

    public static List<NetFacts> Facts()
    {
        var facts = new List<NetFacts>();
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            bool gateway;
            try { gateway = ni.GetIPProperties().GatewayAddresses.Any(g => g.Address is { } a && !a.Equals(System.Net.IPAddress.Any) && !a.Equals(System.Net.IPAddress.IPv6Any)); }
            catch (System.Net.NetworkInformation.NetworkInformationException) { gateway = false; }
            facts.Add(new NetFacts(
                Up: ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                LoopbackOrTunnel: ni.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel,
                HasGateway: gateway));
        }
        return facts;
    }
}

// Self-checks: the rows are sealed for this account, written whole, read back, gone a day later and
// cleared, all in a scratch folder; the network path is taken and let go.
internal static class LastDayProbe
{
    public static string File()
    {
        // A fresh folder for every run, so runs never see each other's files; the finally removes
        // it.
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solriria-lastday-" + Guid.NewGuid().ToString("N"));
        var path = System.IO.Path.Combine(folder, "lastday.sealed");
        // One fixed clock for every store, so the debounce and the day's end are tested without
        // waiting.
        var now = DateTimeOffset.Now;
        try
        {
            byte[] bytes;
            int read;
            using (var store = new LastDayStore(path, LastDaySeal.Seal, LastDaySeal.Open, () => now))
            {
                store.Add(LastDayRules.Song("Probe title 7Q", "Probe artist 7Q", "Solriria").At(now.AddMinutes(-1)));
                store.Add(LastDayRules.CallEnded("Zoom", TimeSpan.FromMinutes(12)).At(now.AddSeconds(-30)));
                // Nothing may reach the disk before the debounce; Flush writes it at once.
                if (System.IO.File.Exists(path)) throw new Exception("written at once (the save is debounced)");
                store.Flush();
            }
            bytes = System.IO.File.ReadAllBytes(path);
            // Decoded both as UTF-8 and as UTF-16, so a word left in clear is caught in either
            // encoding.
            var both = System.Text.Encoding.UTF8.GetString(bytes) + System.Text.Encoding.Unicode.GetString(bytes);
            if (both.Contains("7Q") || both.Contains("Zoom") || both.Contains("\"kind\""))
                throw new Exception("a word of a row is in the file in clear");
            if (System.IO.File.Exists(path + ".tmp")) throw new Exception("a .tmp left beside the file");
            using (var store = new LastDayStore(path, LastDaySeal.Seal, LastDaySeal.Open, () => now))
            {
                var rows = store.Rows;
                read = rows.Count;
                // The older song must come first, and the call must read back in its formatted
                // line.
                if (rows.Count != 2 || rows[0].Title != "Probe title 7Q" || rows[1].Line != "Zoom · 12 min")
                    throw new Exception($"read back {rows.Count} row(s): {string.Join(", ", rows.Select(r => r.Title))}");
            }
            // A clock 25 h ahead: every row is past a day and must be dropped as it is read.
            using (var store = new LastDayStore(path, LastDaySeal.Seal, LastDaySeal.Open, () => now.AddHours(25)))
            {
                if (store.Rows.Count != 0) throw new Exception("a day later, the rows are still read");
            }
            using (var store = new LastDayStore(path, LastDaySeal.Seal, LastDaySeal.Open, () => now))
            {
                store.Clear();
                if (System.IO.File.Exists(path) || store.Rows.Count != 0) throw new Exception("Clear left the file or a row");
            }
            return $"sealed for this account ({bytes.Length} bytes, no word in clear), written whole, read back ({read} rows), gone a day later, cleared";
        }
        finally { try { Directory.Delete(folder, recursive: true); } catch { } }
    }

    // Taken and let go at once — nothing left running.
    public static string Network()
    {
        var facts = LastDayNetwork.Facts();
        System.Net.NetworkInformation.NetworkAddressChangedEventHandler handler = (_, _) => { };
        // Added and removed at once, to show the event can be taken without leaving a handler
        // behind.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += handler;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= handler;
        var up = facts.Count(f => f.Up && !f.LoopbackOrTunnel);
        return $"{facts.Count} interface(s), {up} up, {facts.Count(f => f.Up && !f.LoopbackOrTunnel && f.HasGateway)} with a gateway — online {LastDayRules.Online(facts)}; the address-change event taken and let go";
    }
}
