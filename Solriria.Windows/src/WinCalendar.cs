using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Solriria.Core;

namespace Solriria.Windows;

// The calendar: one address to an iCal file, read at most every ten minutes
internal sealed class WinCalendar {
    /// <summary>
    /// One client for every instance and every read; a request taking over 20 seconds fails.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(20) };
    static WinCalendar() => http.DefaultRequestHeaders.UserAgent.ParseAdd("Solriria/0.1 (+https://calendar-app.example)");

    public string? Address;
    /// <summary>
    /// 1 while a read is running, 0 otherwise; only changed through Interlocked.
    /// </summary>
    int busy;
    /// <summary>
    /// MinValue means never read, so NextRead is now and the first Tick reads at once.
    /// </summary>
    DateTime last = DateTime.MinValue;

    public event Action? Changed;
    public List<Meeting> Meetings { get; private set; } = new();
    public string Status { get; private set; } = "";

    // when the next read is due (null while there's nothing to read or a read is running)
    public DateTimeOffset? NextRead => Address != null && Volatile.Read(ref busy) != 1
        ? (last == DateTime.MinValue ? DateTimeOffset.Now : new DateTimeOffset(last.AddMinutes(10))) : null;

    // What a webcal:// link means, and only that: the file's HTTPS address, or null for anything else.
    public static Uri? Normalize(string? address) {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var trimmed = address.Trim();
        if (trimmed.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) trimmed = "https://" + trimmed[9..];
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : null;
    }

    // reads at most once every ten minutes, off the UI thread
    public void Tick(bool now = false) {
        // Taken once, so the read can later tell whether Address changed while it ran.
        var addr = Address;
        // Clearing the address empties the list once; Changed is raised only when there was
        // something to remove.
        if (addr == null) { if (Meetings.Count > 0) { Meetings = new(); Status = ""; Changed?.Invoke(); } return; }
        if (!now && DateTime.Now - last < TimeSpan.FromMinutes(10)) return;
        // Only the caller that turns 0 into 1 reads; any other call returns while a read runs.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        last = DateTime.Now;      // this attempt, success or not, so a broken address isn't asked for every minute

        Task.Run(async () => {
            try {
                var uri = Normalize(addr) ?? throw new InvalidOperationException("this is not a web address (https://…)");
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"the calendar answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
                // A length given in the headers is checked before the body is read.
                if (resp.Content.Headers.ContentLength is { } n && n > 20_000_000) throw new InvalidOperationException("the file is over 20 MB");
                var text = await resp.Content.ReadAsStringAsync();
                if (!text.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("this address gives a web page, not an iCal file");
                var now = DateTimeOffset.Now;
                var today = CalendarDay.ReadFrom(now, TimeZoneInfo.Local);
                // Meetings from the start of today until two days from now.
                var meetings = Ics.Read(text, today, now.AddDays(2));
                var next = MeetingRules.Next(meetings, now);
                if (addr != Address) return;           // the address changed while this was reading: don't overwrite what was chosen since
                Meetings = meetings;
                Status = $"Read at {DateTime.Now:HH:mm} · {meetings.Count(m => !m.AllDay)} meeting(s) in the next 2 days" +
                         (next is null ? "" : " · next: " + next.Title + ", " + MeetingRules.When(next, now));
            } catch (Exception e) {
                // A failure for an address that has been replaced does not overwrite the status.
                if (addr == Address) Status = $"Couldn't read it at {DateTime.Now:HH:mm}: {e.Message}";
                Log.Write("calendar: " + e.Message);
            } finally {
                // Released before the reread below, or that Tick would find the flag still set and
                // return.
                Interlocked.Exchange(ref busy, 0);
                if (addr != Address) { Status = ""; last = DateTime.MinValue; Tick(now: true); }   // superseded mid-read: reread this time
                // Runs on a thread-pool thread, so handlers are not on the UI thread.
                Changed?.Invoke();
            }
        });
    }
}
