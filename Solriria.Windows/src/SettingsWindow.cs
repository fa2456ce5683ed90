/*
 * Builds the settings window as one scrolling column of sections for mode, licence, calendar,
 * startup, the welcome screen and help, and writes each choice to prefs at the moment it is made.
 * The licence and calendar sections repaint through Licence() and Status(). Those methods run once
 * while the window is built and again whenever WinLicense or WinCalendar raises Changed; each
 * handler is posted to the UI thread and removed when the window closes. A saved calendar address
 * is never put back into its field: a masked placeholder stands in for it until the field gets
 * focus. Report gathers the logs and an about file into a zip on the Desktop, selects it in
 * Explorer and opens a mail draft.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;
using Solriria.UI;

namespace Solriria.Windows;

/// The choices Solriria remembers on this Windows.
sealed class SettingsWindow : Window
{
    readonly Prefs prefs;
    readonly WinCalendar calendar;
    readonly WinLicense licence;
    /// <summary>
    /// Called after the calendar address is saved or removed, so the window's owner can react to
    /// the new address.
    /// </summary>
    readonly Action changed;
    readonly TextBlock calStatus;
    readonly TextBox calBox;
    readonly TextBlock licStatus, licNote, licAnswer;
    readonly TextBox keyBox;
    /// <summary>
    /// Kept as fields so Licence() can show and hide them again after construction, each time the
    /// licence changes.
    /// </summary>
    readonly Button buy, manage, renew, activate;

    public SettingsWindow(Prefs prefs, WinCalendar calendar, WinLicense licence, Action changed, Action welcome)
    {
        this.prefs = prefs;
        this.calendar = calendar;
        this.licence = licence;
        this.changed = changed;
        Title = "Solriria Settings";
        Width = 560;
        Height = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#F7F5F0"));
        FontFamily = UI.Theme.Brand;
        // If the icon asset cannot be opened, the error is swallowed and the window opens without
        // an icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Solriria/Assets/tray.png"))); } catch { /* no icon is fine */ }

        var panel = new StackPanel { Margin = new Thickness(28, 24), Spacing = 10 };
        panel.Children.Add(H("Settings", 26));

        panel.Children.Add(Section("Solriria"));
        // There is no Save button for the mode: each switch writes it and saves prefs at once.
        panel.Children.Add(new ModeSwitch(prefs.Mode, m => { prefs.Mode = m; prefs.Save(); }));

        panel.Children.Add(Section("Licence"));
        licStatus = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = UI.Theme.Light.InkBrush, TextWrapping = TextWrapping.Wrap };
        licNote = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(UI.Theme.Light.CoralDeep), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(licStatus);
        panel.Children.Add(licNote);
        buy = new Button { Content = "Buy Solriria · $1.99 a month or $14.99 once" };
        buy.Click += (_, _) => WinLicense.Buy();
        manage = new Button { Content = "Manage or cancel the subscription" };
        manage.Click += (_, _) => WinLicense.Manage();
        renew = new Button { Content = "Renew now" };
        // While licence.Renewing is true, Licence() shows this button as "Asking…" and disables
        // it.
        renew.Click += (_, _) => licence.Renew(true);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { buy, manage, renew } });
        keyBox = new TextBox { Watermark = "SOLRIRIA-…", TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"), FontSize = 12 };
        panel.Children.Add(keyBox);
        activate = new Button { Content = "Activate" };
        licAnswer = new TextBlock { FontSize = 12, Foreground = UI.Theme.Light.MuteBrush, TextWrapping = TextWrapping.Wrap };
        // The answer from Activate goes to licAnswer. The key box is cleared only when the verdict
        // becomes Licensed or Lapsed, so a rejected key stays in the box to be corrected.
        // Licence() then repaints the section.
        activate.Click += (_, _) =>
        {
            licAnswer.Text = licence.Activate(keyBox.Text ?? "");
            if (licence.Verdict.State is LicenseRules.State.Licensed or LicenseRules.State.Lapsed) keyBox.Text = "";
            Licence();
        };
        panel.Children.Add(activate);
        panel.Children.Add(licAnswer);
        panel.Children.Add(P("The key is on the page you see after paying, and in the e-mail. It is checked on this PC, and the same key works on a Mac. A key bought once sends nothing anywhere; a monthly key goes to app-maker.example once a month to fetch the next one — the key, nothing else."));
        // Post queues the repaint on the UI thread, so the controls are touched there whichever
        // thread raises Changed. Removing the handler on Closed stops a closed window from being
        // repainted.
        Action onLicence = () => Avalonia.Threading.Dispatcher.UIThread.Post(Licence);
        licence.Changed += onLicence;
        Closed += (_, _) => licence.Changed -= onLicence;
        Licence();

        panel.Children.Add(Section("Your calendar"));
        panel.Children.Add(P("Paste your calendar's private iCal address. Solriria reads that file every 10 minutes to show your next meeting and its Join button — no sign-in, nothing else is sent. The address is kept sealed for this Windows account."));
        // When a sealed address exists, the box shows the masked placeholder instead of the
        // address.
        calBox = new TextBox { Watermark = "https://calendar.google.com/calendar/ical/…/basic.ics", PasswordChar = prefs.CalendarSealed != null ? '•' : '\0', Text = prefs.CalendarSealed != null ? sealedHidden : "" };
        // The first focus clears the placeholder and removes the mask so a new address can be
        // typed. Once other text is in the box, focus leaves it alone.
        calBox.GotFocus += (_, _) => { if (calBox.Text == sealedHidden) { calBox.Text = ""; calBox.PasswordChar = '\0'; } };
        panel.Children.Add(calBox);
        calStatus = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(UI.Theme.Light.CoralDeep), TextWrapping = TextWrapping.Wrap };
        var calRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var saveCal = new Button { Content = "Save" };
        saveCal.Click += (_, _) => SaveCalendar();
        var clearCal = new Button { Content = "Remove" };
        // Remove clears the stored and live address and the box, then polls at once. Status() then
        // reads "No calendar yet." because Address is null.
        clearCal.Click += (_, _) => { prefs.Calendar = null; prefs.Save(); calendar.Address = null; calBox.Text = ""; calBox.PasswordChar = '\0'; calendar.Tick(now: true); changed(); Status(); };
        calRow.Children.Add(saveCal);
        calRow.Children.Add(clearCal);
        panel.Children.Add(calRow);
        panel.Children.Add(calStatus);
        panel.Children.Add(P("Google Calendar: Settings → your calendar → “Secret address in iCal format”.\nOutlook: Settings → Calendar → Shared calendars → Publish a calendar → the ICS link."));
        Action onCalendar = () => Avalonia.Threading.Dispatcher.UIThread.Post(Status);
        calendar.Changed += onCalendar;
        Closed += (_, _) => calendar.Changed -= onCalendar;
        Status();

        panel.Children.Add(Section("General"));
        // SafeIsOn shows the box unchecked if the startup state cannot be read.
        var start = new CheckBox { Content = "Start with Windows", IsChecked = SafeIsOn() };
        // After each attempt the box is reset to the state read back, so a failed change is only
        // logged and the tick reverts.
        start.IsCheckedChanged += (_, _) =>
        {
            try { Startup.Set(start.IsChecked == true); }
            catch (Exception e) { Log.Write($"start with Windows: {e.Message}"); }
            start.IsChecked = SafeIsOn();
        };
        panel.Children.Add(start);

        panel.Children.Add(Section("Discover"));
        panel.Children.Add(P(FirstRun.Line));
        var reshow = new Button { Content = "Show the welcome again" };
        reshow.Click += (_, _) => welcome();
        panel.Children.Add(reshow);

        panel.Children.Add(Section("Help"));
        var report = new Button { Content = "Report a problem…" };
        report.Click += (_, _) => Report.Make();
        var openlog = new Button { Content = "Open the logs folder" };
        // The folder is created first so Explorer always opens an existing path. The quotes keep a
        // path with spaces in one argument.
        openlog.Click += (_, _) => { Directory.CreateDirectory(Log.Dir); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Log.Dir + "\"") { UseShellExecute = true }); };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { report, openlog } });
        panel.Children.Add(P("Report a problem puts a zip of Solriria's own logs on your Desktop (what started, the errors, the buttons End saw — never your clipboard or calendar) and opens an e-mail to support@app-maker.example: attach the zip and say what happened. Nothing is sent by itself."));
        panel.Children.Add(P($"Solriria for Windows {typeof(Program).Assembly.GetName().Version?.ToString(3)} · app-maker.example"));

        Content = new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// SaveCalendar treats this text as "unchanged", so it must never be a real address.
    /// </summary>
    const string sealedHidden = "saved-address-hidden";

    /// <summary>
    /// Saves the trimmed text as typed, not the form Normalize returns. Normalize is only used to
    /// reject text it returns null for. The placeholder returns early and an invalid address stops
    /// with a message; neither touches prefs.
    /// </summary>
    void SaveCalendar()
    {
        string adr = (calBox.Text ?? "").Trim();
        if (adr == sealedHidden) return;              // the field still holds the stored address
        if (WinCalendar.Normalize(adr) == null)
        {
            calStatus.Text = "That is not a web address — it starts with https:// or webcal://";
            return;
        }
        prefs.Calendar = adr;
        prefs.Save();
        calendar.Address = adr;
        calBox.PasswordChar = '•';
        calStatus.Text = "Reading…";
        // Status() later replaces "Reading…" when calendar.Changed fires.
        calendar.Tick(now: true);                  // proves it works
        changed();
    }

    /// <summary>
    /// Lapsed and Subscribed show Renew, Manage and the key entry. Trial and Licensed show only the
    /// status lines. Every other state shows Buy and the key entry.
    /// </summary>
    void Licence()
    {
        var v = licence.Verdict;
        // Lapsed and Subscribed show Renew and Manage instead of Buy. Trial and Licensed show
        // neither Buy nor the key entry.
        bool appeal = v.State is LicenseRules.State.Lapsed or LicenseRules.State.Subscribed;
        licStatus.Text = LicenseRules.StatusLine(v);
        licNote.Text = licence.RenewNote ?? "";
        // The note line is hidden whenever RenewNote is null, rather than left as an empty line.
        licNote.IsVisible = licence.RenewNote != null;
        renew.IsVisible = manage.IsVisible = appeal;
        renew.Content = licence.Renewing ? "Asking…" : "Renew now";
        renew.IsEnabled = !licence.Renewing;
        buy.IsVisible = !appeal && v.State is not (LicenseRules.State.Trial or LicenseRules.State.Licensed);
        keyBox.IsVisible = activate.IsVisible = licAnswer.IsVisible = v.State is not (LicenseRules.State.Trial or LicenseRules.State.Licensed);
    }

    /// <summary>
    /// With no address, the status says so. With an address but an empty calendar.Status, it says
    /// "Reading…". Otherwise it shows the calendar's own status.
    /// </summary>
    void Status() => calStatus.Text = calendar.Address == null
        ? "No calendar yet."
        : calendar.Status.Length > 0 ? calendar.Status : "Reading…";

    /// <summary>
    /// Reading the startup state may throw, and this reports off instead.
    /// </summary>
    static bool SafeIsOn()
    {
        try { return Startup.IsOn; } catch { return false; }
    }

    static TextBlock H(string s, double size) => new() { Text = s, FontSize = size, FontWeight = FontWeight.SemiBold, Foreground = UI.Theme.Light.InkBrush, FontFamily = UI.Theme.Brand };
    /// <summary>
    /// The top margin of 14 spaces each section heading from the section before it.
    /// </summary>
    static TextBlock Section(string s) => new() { Text = s, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = UI.Theme.Light.InkBrush, Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// The fixed LineHeight of 18 keeps wrapped help text evenly spaced.
    /// </summary>
    static TextBlock P(string s) => new() { Text = s, FontSize = 12.5, Foreground = UI.Theme.Light.MuteBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
}

/// The report, from the Settings window.
static class Report
{
    /// <summary>
    /// Used as the recipient of the mailto draft.
    /// </summary>
    public const string Address = "support@app-maker.example";

    /// One zip of Solriria's own logs — never the clipboard, never the calendar — with an
    /// about file and the self-test lines, put on the Desktop. Then an e-mail draft to
    /// support: attach it and say what happened. Nothing is sent by Solriria.
    public static void Make()
    {
        // Any failure while zipping or launching is only written to the log; the user sees no
        // message.
        try
        {
            // The name is precise to the minute, so a second report in the same minute has the
            // same name. Opening in Create mode then throws, and the catch below logs it.
            string zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"Solriria report {DateTime.Now:yyyy-MM-dd HHmm}.zip");
            var about = new System.Collections.Generic.List<string>
            {
                $"Solriria for Windows {typeof(Program).Assembly.GetName().Version}",
                $"Windows {Environment.OSVersion.Version} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}",
                $"Made {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}",
                "",
            };
            // The self-test lines follow the blank line that ends the header.
            about.AddRange(WinSelfTest.Lines());
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var writer = new System.IO.StreamWriter(archive.CreateEntry("about.txt").Open()))
                    foreach (string l in about) writer.WriteLine(l);
                // Only these two log files are copied, and any that is missing is skipped.
                foreach (string file in new[] { "solriria.log", "hangup.txt" })
                {
                    string src = Path.Combine(Log.Dir, file);
                    if (!File.Exists(src)) continue;
                    var entry = archive.CreateEntry(file);
                    // FileShare.ReadWrite lets the copy open a log that is still open for writing.
                    using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var output = entry.Open();
                    input.CopyTo(output);
                }
            }

            // /select opens the Desktop folder with the new zip highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{zip}\"") { UseShellExecute = true });

            // Both parts are escaped so spaces, newlines and quotes survive inside the mailto URI.
            // The body ends with the first two about lines, the app version and the Windows
            // version.
            string subject = Uri.EscapeDataString("Solriria for Windows — a problem");
            string body = Uri.EscapeDataString($"What happened:\n\n\nWhat I expected:\n\n\n— Please attach \"{Path.GetFileName(zip)}\" from your Desktop.\n{about[0]} · {about[1]}");
            Process.Start(new ProcessStartInfo($"mailto:{Address}?subject={subject}&body={body}") { UseShellExecute = true });
            // Logged only after the zip is written and both launches have returned.
            Log.Write($"report made: {zip}");
        }
        catch (Exception e)
        {
            Log.Write($"report: {e.Message}");
        }
    }
}
