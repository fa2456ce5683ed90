using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Solriria.Core;
using Avalonia.Threading;
using Microsoft.Win32;

namespace Solriria.Windows;

/// <summary>
/// The app's licence: a trial that starts at the first launch, then a key the buyer enters.
/// The trial start and the key (sealed with DPAPI for this Windows account) are kept under
/// HKCU\Software\Solriria. A key with an end day is renewed from the site over HTTPS.
/// </summary>
internal sealed class WinLicense
{
    /// <summary>
    /// Until Start runs Refresh, this reads as Licensed. Refresh notifies only when its verdict
    /// differs from the current one.
    /// </summary>
    public LicenseRules.Verdict Verdict { get; private set; } =
        new(LicenseRules.State.Licensed, 0, 0);

    public string? RenewNote { get; private set; }
    public bool Renewing { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// If this changes, keys already stored no longer unseal.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Solriria.licence");
    private const string RegPath = @"Software\Solriria";

    private DateTimeOffset trialStart = DateTimeOffset.UtcNow;
    private string? key;
    private DateTimeOffset? lastAsked;

    public void Start()
    {
        string? s = Read("TrialStart");
        // Uses the round-trip format with the invariant culture, matching the Write below. A value
        // that doesn't parse starts a new trial.
        if (s != null && DateTimeOffset.TryParse(s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset t))
            trialStart = t;
        else
        {
            // No stored start means the first launch.
            trialStart = DateTimeOffset.UtcNow;
            Write("TrialStart", trialStart.ToString("o",
                System.Globalization.CultureInfo.InvariantCulture));
        }
        key = Unseal(Read("Key"));
        Refresh();
    }

    /// <summary>
    /// This is null when no key is stored or this build has no real key to check against.
    /// </summary>
    private LicenseRules.Key? CheckedKey
        => key is { } k && LicenseRules.RealKey is { } rk ? LicenseRules.Checked(k, rk) : null;

    public void Refresh()
    {
        LicenseRules.Key? k = CheckedKey;
        LicenseRules.Verdict v = LicenseRules.Judge(trialStart, DateTimeOffset.UtcNow, k, LicenseRules.Enforced);
        if (v != Verdict)
        {
            Verdict = v;
            // Only a change is logged.
            Log.Write("licence: " + LicenseRules.StatusLine(v));
            Changed?.Invoke();
        }
        // A key with an end day that is due for renewal asks the site for the next one.
        if (k?.LastDay is { } last && LicenseRules.RenewDue(last, LicenseRules.Day(DateTimeOffset.UtcNow)))
            Renew(false);
    }

    // ----- renewal ----------------------------------------------------------------------

    // `force` skips the six-hour wait between asks; it is used right after a key is entered.
    public void Renew(bool force)
    {
        // Nothing is done without a key, while a request is running, or when licensing isn't
        // enforced.
        if (key is null || Renewing || !LicenseRules.Enforced) return;
        if (CheckedKey is not { LastDay: not null }) return; // only keys with an end day renew
        if (!force && lastAsked is { } lastAt
            && DateTimeOffset.UtcNow - lastAt < TimeSpan.FromHours(6)) return;

        // Set before the request, so a failed ask also waits six hours unless it is forced.
        lastAsked = DateTimeOffset.UtcNow;
        Renewing = true;
        Changed?.Invoke();
        // The request sends the key held at this moment, even if Activate stores another
        // meanwhile.
        string k = key;
        Task.Run(() => RenewAsync(k)); // off the caller's thread
    }

    private async Task RenewAsync(string k)
    {
        string? next = null, renewNote = null;
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            using StringContent body = new("{\"key\":\"" + JsonEncodedText.Encode(k) + "\"}",
                Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.PostAsync(LicenseRules.RenewUrl, body);
            // Only a 4xx answer sets a note. A 5xx answer or a network failure keeps the earlier
            // note and waits for the next ask.
            int status = (int)resp.StatusCode;
            // A default JsonElement is Undefined, so S returns null for a body that didn't parse.
            JsonElement doc = default;
            try { doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement; }
            catch { } // judged by the status
            if (status == 200 && S(ref doc, "key") is { } fresh
                && LicenseRules.RealKey is { } rk
                && LicenseRules.Checked(fresh, rk) is { LastDay: not null })
                next = fresh; // a replacement only counts if the checker would accept it
            else if (status is >= 400 and < 500)
                renewNote = S(ref doc, "error")
                     ?? $"The site would not renew this key ({status}).";
        }
        catch (Exception e) { Log.Write("licence renew: " + e.Message); }

        // The results are applied on the UI thread, where Changed handlers and Refresh run.
        Dispatcher.UIThread.Post(() =>
        {
            Renewing = false;
            if (next != null)
            {
                Store(next);
                RenewNote = null;
            }
            else if (renewNote != null) RenewNote = renewNote;
            Changed?.Invoke();
            // If the stored key is still due, Refresh calls Renew again, but lastAsked holds that
            // back for six hours.
            Refresh();
        });
    }

    private void Store(string k)
    {
        // A failed registry write is only logged, and the key is still kept for this session.
        Write("Key", Seal(k));
        key = k;
    }

    // The optional string a field carries, or null when it's absent or not text.
    private static string? S(ref JsonElement r, string name)
        => r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ----- activation -------------------------------------------------------------------

    // Returns a message for the window to show either way.
    public string Activate(string raw)
    {
        // Decode checks only the shape. Checked below decides validity against the real key.
        if (LicenseRules.Decode(raw) is null) return "That doesn't look like an Solriria key (it starts with SOLRIRIA-).";
        if (LicenseRules.RealKey is not { } rk) return "Licences aren't switched on in this build yet.";
        LicenseRules.Key? k = LicenseRules.Checked(raw, rk);
        if (k is null) return "This key isn't valid. Copy it again from the page after your purchase.";
        // Stored without whitespace, so a paste that broke across lines keeps the same shape.
        Store(new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray()));
        RenewNote = null;
        Refresh();
        // Raised even when Refresh didn't change the verdict, so the window picks up the cleared
        // RenewNote.
        Changed?.Invoke();
        if (k.LastDay is not { } last) return "Thank you — Solriria is yours.";
        // A key whose end day has already passed asks for its successor at once, skipping the
        // six-hour wait.
        if (LicenseRules.Day(DateTimeOffset.UtcNow) > last)
        {
            Renew(true);
            return "This month's key has ended — asking the site for the next one…";
        }
        return "Thank you — this month runs through " + LicenseRules.DayText(last) + ", then Solriria renews itself.";
    }

    public static void Buy() => OpenUrl(LicenseRules.BuyUrl);
    public static void Manage() => OpenUrl(LicenseRules.ManageUrl);

    private static void OpenUrl(string url)
    {
        // Shell execution opens the link with the system's default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open " + url + ": " + e.Message); }
    }

    // ----- storage ----------------------------------------------------------------------

    private static string? Read(string name)
    {
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RegPath);
            // A value of another registry type reads as null.
            return k?.GetValue(name) as string;
        }
        catch (Exception e) { Log.Write("licence read: " + e.Message); return null; }
    }

    private static void Write(string name, string value)
    {
        try
        {
            using RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)!;
            k.SetValue(name, value);
        }
        catch (Exception e) { Log.Write("licence write: " + e.Message); }
    }

    // DPAPI seals the key to this Windows account. A value that won't unseal (another
    // account's value, a hand edit) just means "no key".
    public static string Seal(string s)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy,
            DataProtectionScope.CurrentUser));

    public static string? Unseal(string? b64)
    {
        if (string.IsNullOrEmpty(b64)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception e) { Log.Write("licence key unreadable: " + e.Message); return null; }
    }
}
