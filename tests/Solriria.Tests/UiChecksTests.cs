/*
 * Starts one headless Avalonia session with the Fluent theme and real Skia drawing, and runs
 * UiSelfTest.Run once on its UI thread. Each distinct check name becomes its own theory case,
 * which fails with every failure message recorded under that name. Two checks that measure text in
 * fonts absent here go to a skipped theory instead. A separate test drives the Wi-Fi form through
 * WifiHost, which plays the part of the window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Solriria.Core;
using Solriria.UI;
using Xunit;

namespace Solriria.Tests;

/// <summary>
/// The UI's own check suites, run headless on Avalonia's UI thread, one case per check.
/// UiSelfTest.Run() runs its own checks and then every other UI suite.
/// </summary>
public sealed class UiChecksTests
{
    public sealed class App : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());
    }

    /// <summary>
    /// The session is started with this type and builds its app from this method; with headless
    /// drawing off, text is measured by Skia with the fonts actually installed.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// One session for the whole test run, also used by IslandViewTests and ShelfNotesJobTests;
    /// Dispatch runs work on its UI thread.
    /// </summary>
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(UiChecksTests));
    /// <summary>
    /// Lazy, so the whole suite runs once, at the first read of Names, and every case reads the
    /// same list.
    /// </summary>
    static readonly Lazy<List<SelfTest.Check>> Checks = new(() => Session.Dispatch(UiSelfTest.Run, default).GetAwaiter().GetResult());

    /// <summary>Checks whose measured widths depend on Segoe UI or Outfit, which this machine lacks.</summary>
    static readonly string[] FontBound =
    [
        "prompter panel: nothing cut — every line of a long speech shows whole at 20 px, and a line of capitals is drawn smaller to fit, never an ellipsis; every word at 4.5:1 or more on black",
        "numbers window: the house rules — 40-epx targets, nothing cut, every word ≥ 4.5:1 on what is under it, Outfit at 12–16 px",
    ];

    /// <summary>
    /// Distinct because several checks can share a name; the font-bound names are removed so they
    /// appear only in FontNames.
    /// </summary>
    public static IEnumerable<object[]> Names => Checks.Value.Select(c => c.Name).Distinct().Except(FontBound).Select(n => new object[] { n });
    public static IEnumerable<object[]> FontNames => FontBound.Select(n => new object[] { n });

    [Theory, MemberData(nameof(Names))]
    public void Check(string name)
    {
        // Gathers the failures of every check with this name, so the case passes only when none of
        // them failed.
        var failures = Checks.Value.Where(c => c.Name == name && c.Failure is not null).Select(c => c.Failure).ToList();
        Assert.True(failures.Count == 0, string.Join("; ", failures));
    }

    [Theory(Skip = "measures text in Segoe UI / Outfit, which are not installed on Linux"), MemberData(nameof(FontNames))]
    public void FontBoundCheck(string name) => Check(name);

    /// <summary>The Wi-Fi job: a network typed into the form is kept, and its code comes up.</summary>
    [Fact]
    public void WifiFormSavesAndShowsTheCode() => Session.Dispatch(() =>
    {
        var host = new WifiHost();
        var view = host.View = new WifiView(host);
        // Opens the form in the not-connected state with no network name, looking up saved
        // networks through host.Kept.
        view.Show(WifiRules.Decide(new WifiNow(WifiAsk.NotConnected), "", host.Kept));
        Press(view, "Type the network");
        // The boxes are filled directly, and the password contains a semicolon and a colon, which
        // the payload must carry.
        view.NameBox!.Text = "Linden Guest";
        view.PasswordBox!.Text = "Welcome;to:Beirut";
        Press(view, "Save");
        var qr = view.GetLogicalDescendants().OfType<QrView>().Single();
        Assert.Equal(("Linden Guest", "Welcome;to:Beirut", WifiKind.Wpa), host.Saved);
        // The QR code is compared by re-encoding the expected payload and matching the two texts.
        Assert.Equal(QrCode.Encode(WifiRules.Payload("Linden Guest", "Welcome;to:Beirut", WifiKind.Wpa)).ToText(), qr.Code!.ToText());
        // Editing is false because Save showed the next screen through the host.
        Assert.False(view.Editing);
    }, default).GetAwaiter().GetResult();

    /// <summary>
    /// Finds a button by automation name and raises its Click event directly, with no pointer
    /// involved.
    /// </summary>
    static void Press(WifiView v, string name) => v.GetLogicalDescendants().OfType<Button>()
        .First(b => AutomationProperties.GetName(b) == name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Keeps what is saved and answers with the next screen, as the Wi-Fi window does.</summary>
    sealed class WifiHost : IWifiActions
    {
        readonly Dictionary<string, WifiKept> kept = [];
        public WifiView? View;
        public (string, string?, WifiKind)? Saved;
        public WifiKept? Kept(string name) => kept.GetValueOrDefault(name);
        public string? Save(string name, string? password, WifiKind kind)
        {
            Saved = (name, password, kind);
            // A missing password is stored as an empty string, so Reveal gives an empty string
            // rather than null for such a network.
            kept[name] = new WifiKept(kind, password ?? "");
            // Saving shows the next screen at once, which needs View set before the first Save, as
            // the test does.
            View!.Show(WifiRules.Decide(new WifiNow(WifiAsk.NotConnected), name, Kept, true));
            return null;
        }
        public bool HasSaved(string name) => kept.ContainsKey(name);
        public string? Reveal(string name) => kept.GetValueOrDefault(name)?.Password;
        /// <summary>
        /// Refreshing and opening location settings do nothing here, since the test never reaches
        /// them.
        /// </summary>
        public void Refresh() { }
        public void OpenLocationSettings() { }
    }
}
