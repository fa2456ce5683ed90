/*
 * Drives the guest Wi-Fi window's content, building a fresh Child for every screen it is given.
 * Show first clears all form state and then builds one of three faces: a scan code with its notes,
 * a screen explaining why there is no code, or, for NeedPassword, the form. Form exposes its
 * fields through NameBox, PasswordBox and OpenBox and sets Editing. Its buttons and Enter key lead
 * to Save, which checks the input with WifiRules before handing it to IWifiActions. A kept
 * password is read through actions.Reveal only when Show is pressed on an empty field, and it is
 * cleared again as soon as the network name changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// The guest Wi-Fi window's content. Each <see cref="WifiScreen"/> gets a face built afresh: the
/// code to scan, the reason there is none, or the form a network is typed into. Everything it
/// keeps or reads goes through <see cref="IWifiActions"/>.
/// </summary>
public sealed class WifiView : Border
{
    public static readonly Color Ivory = Color.Parse("#F7F5F0");
    public static readonly Color MuteInk = Color.Parse("#6B655B");
    public static readonly Color ErrorInk = UI.Theme.Light.CoralDeep;
    private static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    private static readonly IBrush Mute = new SolidColorBrush(MuteInk);
    private static readonly IBrush Error = new SolidColorBrush(ErrorInk);
    private static readonly IBrush Card = new SolidColorBrush(Colors.White);
    private static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(31, 28, 26, 23));
    /// <summary>
    /// This one character both masks the password and marks that the box is masked. The Show
    /// handler compares PasswordChar against it to decide which way to toggle.
    /// </summary>
    private const char Mask = '•';

    private readonly IWifiActions actions;
    /// <summary>
    /// Set only by Form and cleared by Show. Save uses it as the sign that a form is up and returns
    /// at once when it is null.
    /// </summary>
    private TextBlock? error;
    /// <summary>
    /// True once a kept password has been read into the box for the current name. It keeps the
    /// password from being read twice and lets a name change wipe it.
    /// </summary>
    private bool revealed;

    /// <summary>True while the form is shown, so the host does not ask over it.</summary>
    public bool Editing { get; private set; }
    /// <summary>
    /// These boxes exist only while the form is shown. Show resets them to null.
    /// </summary>
    public TextBox? NameBox { get; private set; }
    public TextBox? PasswordBox { get; private set; }
    public CheckBox? OpenBox { get; private set; }

    public WifiView(IWifiActions actions)
    {
        this.actions = actions;
        Background = new SolidColorBrush(Ivory);
        Padding = new Thickness(16);
    }

    /// <summary>The face for this screen: the code, the form when a password is needed, or why neither.</summary>
    public void Show(WifiScreen s)
    {
        // The state from any earlier form is cleared first, so a Save that arrives after the face
        // has changed finds nulls and does nothing.
        Editing = false;
        NameBox = PasswordBox = null;
        OpenBox = null;
        error = null;
        // A network that needs a password skips the code face and opens the form straight away,
        // with the screen's line under the title.
        if (s.Kind == WifiScreenKind.NeedPassword) { Form(s.Ssid, s.Security, s.Line); return; }
        var face = new StackPanel { Spacing = 12 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The code face needs both the Code kind and a payload. A Code screen without a payload
        // falls to the explanation branch below.
        if (s.Kind == WifiScreenKind.Code && s.Payload is { } payload)
        {
            var qr = new QrView { Code = QrCode.Encode(payload), HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetName(qr, "The code to join " + s.Ssid);
            var inner = new StackPanel { Spacing = 6 };
            inner.Children.Add(qr);
            var name = Words(s.Ssid, 20, Ink, FontWeight.SemiBold, "wifi-name");
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 6, 0, 0);
            inner.Children.Add(name);
            inner.Children.Add(Centred(Words(s.Line, 13, Mute)));
            if (s.Note is { } note) inner.Children.Add(Centred(Words(note, 12, Mute, cls: "wifi-note")));
            face.Children.Add(new Border { Background = Card, BorderBrush = Hairline, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(0, 0, 0, 16), ClipToBounds = true, Child = inner });
            // Location settings take priority. Otherwise a typed network gets a way back to the
            // PC's own network through Refresh.
            if (s.AskLocation) buttons.Children.Add(Action("Open Location settings", actions.OpenLocationSettings));
            else if (s.Typed) buttons.Children.Add(Action("Use this PC's network", actions.Refresh));
            // Edit reopens the form for this network without the screen's line.
            buttons.Children.Add(Action("Edit", () => Form(s.Ssid, s.Security, null)));
        }
        else
        {
            // Only a Company screen shows the network name above the reason.
            if (s.Kind == WifiScreenKind.Company) face.Children.Add(Words(s.Ssid, 20, Ink, FontWeight.SemiBold));
            face.Children.Add(Words(s.Line, 13, Ink, cls: "wifi-why"));
            if (s.AskLocation) buttons.Children.Add(Action("Open Location settings", actions.OpenLocationSettings));
            buttons.Children.Add(Action("Check again", actions.Refresh));
            // Both labels open a blank form that assumes WPA.
            buttons.Children.Add(Action(s.Kind == WifiScreenKind.Company ? "Type another network" : "Type the network",
                () => Form("", WifiKind.Wpa, null)));
        }
        face.Children.Add(buttons);
        Child = face;
    }

    /// <summary>
    /// The form. A kept password is not read: the field stays empty and masked until Show asks
    /// for it once.
    /// </summary>
    private void Form(string ssid, WifiKind security, string? line)
    {
        Editing = true;
        // Each new form starts masked, with nothing revealed.
        revealed = false;
        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(Words(ssid.Length > 0 ? ssid : "Type the network", 20, Ink, FontWeight.SemiBold));
        if (line is not null) form.Children.Add(Words(line, 13, Mute));

        var nameBox = NameBox = Box("Network name", ssid);
        // The password box always starts empty, even when a password is kept. A kept one is shown
        // only through the watermark.
        var passBox = PasswordBox = Box("Password", "");
        passBox.PasswordChar = Mask;
        // The box starts checked when the network is open, and on Save this choice overrides the
        // security passed in.
        var openBox = OpenBox = new CheckBox { Content = "No password", IsChecked = security == WifiKind.Open, Foreground = Ink };
        var show = new Button { Content = "Show", Foreground = Ink, MinWidth = 64, MinHeight = 36, VerticalAlignment = VerticalAlignment.Center };
        show.Classes.Add("wifi-show");
        error = Words("", 12.5, Error, cls: "wifi-error");
        error.IsVisible = false;

        // The hint tracks the trimmed name, so it reads "Kept" only while a password is stored for
        // exactly that name.
        void Kept()
        {
            passBox.Watermark = actions.HasSaved(nameBox.Text?.Trim() ?? "") ? "Kept — type to change it" : "Password";
        }
        Kept();
        // This runs on every property change of the name box, so it first filters for Text.
        nameBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty) return;
            // A revealed password belongs to the network it was kept for.
            if (revealed) { passBox.Text = ""; revealed = false; }
            Kept();
        };
        // Unchecking re-enables the password and Show. The next line sets the same state once now,
        // because the event fires only on later changes.
        openBox.IsCheckedChanged += (_, _) => passBox.IsEnabled = show.IsEnabled = openBox.IsChecked != true;
        passBox.IsEnabled = show.IsEnabled = openBox.IsChecked != true;
        show.Click += (_, _) =>
        {
            // A masked box is being shown, and an unmasked one is being hidden again.
            if (passBox.PasswordChar == Mask)
            {
                var name = nameBox.Text?.Trim() ?? "";
                // The kept password is read only on the first Show, only into an empty box, and
                // only when one is stored for the trimmed name. Text the user typed is never
                // replaced.
                if (!revealed && string.IsNullOrEmpty(passBox.Text) && actions.HasSaved(name))
                {
                    // A null from Reveal leaves the box empty but still counts as revealed, so
                    // Show does not ask again.
                    passBox.Text = actions.Reveal(name) ?? "";
                    revealed = true;
                }
                // Setting the default character turns masking off and shows the text in plain.
                passBox.PasswordChar = default;
                show.Content = "Hide";
            }
            else
            {
                passBox.PasswordChar = Mask;
                show.Content = "Show";
            }
        };
        // Enter saves from either box. The handler is added for the tunnel phase and marks the key
        // handled, so it runs before the text box itself sees the key.
        foreach (var box in new[] { nameBox, passBox })
            box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                Save(security);
            }, RoutingStrategies.Tunnel);

        form.Children.Add(Words("Network name", 12, Mute));
        form.Children.Add(nameBox);
        form.Children.Add(Words("Password", 12, Mute));
        // The middle column is a fixed 8-pixel gap between the password box and Show.
        var pass = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
        pass.Children.Add(passBox);
        Grid.SetColumn(show, 2);
        pass.Children.Add(show);
        form.Children.Add(pass);
        form.Children.Add(openBox);
        form.Children.Add(error);
        var save = Action("Save", () => Save(security));
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 6, 0, 0);
        form.Children.Add(save);
        Child = form;
    }

    /// <summary>
    /// Checks the form through WifiRules, then keeps it. An empty field with a password kept
    /// keeps that one (null is passed), and so does an open network.
    /// </summary>
    private void Save(WifiKind security)
    {
        // Nothing happens unless Form built all the fields. This also captures the error line for
        // use below.
        if (NameBox is null || PasswordBox is null || OpenBox is null || error is not { } line) return;
        var name = NameBox.Text?.Trim() ?? "";
        var typed = PasswordBox.Text ?? "";
        // A checked box means Open. An unchecked box on a network that was Open becomes Wpa. Any
        // other security passes through as it is, so Open with the box cleared saves as Wpa.
        var kind = OpenBox.IsChecked == true ? WifiKind.Open : security == WifiKind.Open ? WifiKind.Wpa : security;
        // An empty field counts as keeping the stored password, but only when one exists for this
        // name.
        var kept = typed.Length == 0 && actions.HasSaved(name);
        // WifiRules.Check returns a reason or null. Only on null is actions.Save called, and its
        // own reason, or null, becomes the result.
        var why = WifiRules.Check(name, typed, kept, kind)
                  ?? actions.Save(name, kind == WifiKind.Open || typed.Length == 0 ? null : typed, kind);
        // A host that took it has already shown the next screen; the line is this form's.
        line.Text = why ?? "";
        // The line is hidden again after a successful save, so an earlier error does not linger.
        line.IsVisible = why is not null;
    }

    private static TextBox Box(string name, string text)
    {
        var box = new TextBox { Text = text, FontSize = 14, Foreground = Ink, MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        // The accessible name is set to the field label, since the box shows only its value.
        AutomationProperties.SetName(box, name);
        return box;
    }

    private static Button Action(string label, Action act)
    {
        var b = new Button
        {
            Content = Words(label, 14, Ink, FontWeight.SemiBold),
            MinHeight = 36, Padding = new Thickness(14, 0),
            CornerRadius = new CornerRadius(8),
            Background = Card, BorderBrush = Hairline, BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        b.Classes.Add("wifi-button");
        // The label is repeated as the accessible name, because the content is a text block and
        // not a plain string.
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => act();
        return b;
    }

    private static TextBlock Centred(TextBlock t)
    {
        // The side margins keep centred, wrapped lines clear of the card edges.
        t.TextAlignment = TextAlignment.Center;
        t.Margin = new Thickness(20, 0);
        return t;
    }

    private static TextBlock Words(string text, double size, IBrush ink, FontWeight weight = FontWeight.Normal, string? cls = null)
    {
        // Every text wraps, so long names and reasons grow downward instead of being cut off.
        var t = new TextBlock { Text = text, FontSize = size, Foreground = ink, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        if (cls is not null) t.Classes.Add(cls);
        return t;
    }
}
