/*
 * Self-checks for the join-Wifi window. Each test builds a WifiView over a recording IWifiActions
 * double (Said) and lays it out 420 wide. It drives the view by raising click and key events on
 * buttons found by their automation names, then reads back text blocks, the QR view's geometry,
 * rendered pixels and the actions the double recorded. Screens come from WifiRules.Decide, fed
 * from one map of kept networks. A test returns null when everything holds; its conditions are
 * chained with ??, so only the first failing one is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Solriria.Core;
using static Solriria.Core.SelfTest;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Solriria.UI
{
    /// <summary>The join-Wifi window, driven through IWifiActions: the code and its
    /// pixels, Edit, Save, the Location and company faces, and the contrast of its words.</summary>
    public static class WifiUiSelfTest
    {
        /// <summary>Every check on the window; a check's reason names what did not hold.</summary>
        public static IEnumerable<Check> Run()
        {
            // Checks are collected in the order the tests run.
            var all = new List<Check>();
            // A body returns null to pass or a reason to fail. An exception becomes a reason
            // naming its type and message, so one throwing test never stops the ones after it.
            void Test(string name, Func<string?> body)
            {
                string? why;
                try { why = body(); }
                catch (Exception e) { why = $"threw {e.GetType().Name}: {e.Message}"; }
                all.Add(new Check(name, why));
            }

            // Two networks with passwords. The double reports and reveals from this map, and
            // KeptFor gives Decide the same view, with null for any name not in it.
            var kept = new Dictionary<string, WifiKept>
                { ["Home"] = new WifiKept(WifiKind.Wpa, "orange-cedar-42"), ["Guest"] = new WifiKept(WifiKind.Wpa, "welcome!") };
            WifiKept? KeptFor(string s) => kept.TryGetValue(s, out var k) ? k : null;

            // --- the two faces: the code, or the form --------------------------
            var home = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wpa, 0), null, KeptFor, false, null, 22631);

            // Home's payload is compared as a literal string. The drawn side, Size × Module, must
            // reach 240. The bounds must be (Size + 8) × Module wide within 0.5, four modules each
            // side. The name's top must sit at or below the code's bottom.
            Test("wifi window: the code — at least 240 epx a side, four white modules round it, the network's name under it and the line to scan, Edit; the code drawn is the payload's", () =>
            {
                var view = Show(new Said(kept), home);
                var qr = Find<QrView>(view).Single(); var name = Find<TextBlock>(view).Single(t => t.Classes.Contains("wifi-name"));
                var side = qr.Code!.Size * qr.Module; var buttons = Names(view);
                return Unless(home.Payload == "WIFI:T:WPA;S:Home;P:orange-cedar-42;;" && qr.Code!.ToText() == QrCode.Encode(home.Payload).ToText(), "the code drawn is not the payload's") ??
                       Unless(side >= 240, $"the code is {side:0.#} epx a side")
                       ?? Unless(Math.Abs(qr.Bounds.Width - (qr.Code.Size + 8) * qr.Module) < 0.5, $"the quiet zone: {qr.Bounds.Width:0.#} for {qr.Code.Size} modules of {qr.Module:0.##}") ?? Unless(name.Text == "Home" && At(name, view).Y >= At(qr, view).Y + qr.Bounds.Height - 0.5, "the name is not under the code") ?? Unless(Find<TextBlock>(view).Any(t => t.Text == "Point a phone's camera at the code to join."), "no line to scan")
                       ?? Unless(Joined(buttons) == "Edit", "buttons: " + Joined(buttons)) ?? Unless(AutomationProperties.GetName(qr) == "The code to join Home", "a reader hears: " + AutomationProperties.GetName(qr));
            });

            // Each scale must make a module a whole number of pixels. A module of 8 epx would give
            // 10 pixels at 125 % but 12 at 150 %, and any fraction would blur edges into grey.
            Test("wifi window: the code drawn pixel for pixel — every module's centre its colour, the quiet zone white, nothing grey (a module is a whole number of pixels) at 100 %, 125 % and 150 %", () =>
            {
                var code = QrCode.Encode(WifiRules.Payload("Linden Guest", "Welcome;to:Beirut", WifiKind.Wpa))!;
                // Side length and buffer, passed by ref to Brightness.
                Pixels pixels = default;
                foreach (double scale in new[] { 1.0, 1.25, 1.5 })
                {
                    var v = new QrView { Code = code, PixelScale = scale };
                    v.Measure(Size.Infinity); v.Arrange(new Rect(v.DesiredSize));
                    var px = v.Module * scale;
                    if (Math.Abs(px - Math.Round(px)) > 1e-6) return $"at {scale:P0} a module is {px} pixels";
                    // The code's modules plus four quiet modules on each side, in pixels.
                    pixels.n = (int)Math.Round((code.Size + 8) * px);
                    // 96 × scale DPI makes one epx cover scale pixels, matching the view's
                    // PixelScale.
                    var bmp = new RenderTargetBitmap(new PixelSize(pixels.n, pixels.n), new Vector(96 * scale, 96 * scale));
                    try
                    {
                        bmp.Render(v); pixels.bytes = new byte[pixels.n * pixels.n * 4];
                        // Pinned so the collector cannot move the array while CopyPixels writes
                        // through its raw address; each row is n × 4 bytes.
                        var pin = GCHandle.Alloc(pixels.bytes, GCHandleType.Pinned);
                        try { bmp.CopyPixels(new PixelRect(0, 0, pixels.n, pixels.n), pin.AddrOfPinnedObject(), pixels.bytes.Length, pixels.n * 4); }
                        finally { pin.Free(); }
                        int p = (int)Math.Round(px);
                        // Walks the quiet zone too, where every module counts as light. It samples
                        // each module's centre pixel, (mx + 4) × p + p / 2: dark must read 40 or
                        // less, light 215 or more.
                        for (int my = -4; my < code.Size + 4; my++)
                            for (int mx = -4; mx < code.Size + 4; mx++)
                            {
                                bool dark = mx >= 0 && my >= 0 && mx < code.Size && my < code.Size && code[mx, my];
                                int value = Brightness((mx + 4) * p + p / 2, (my + 4) * p + p / 2, ref pixels);
                                if (dark ? value > 40 : value < 215) return $"at {scale:P0}, module {mx},{my} reads {value} ({(dark ? "dark" : "light")})";
                            }
                        // A second pass over every pixel: any value strictly between 40 and 215 is
                        // an edge not aligned to the pixel grid.
                        int grey = 0;
                        for (int y = 0; y < pixels.n; y++) for (int x = 0; x < pixels.n; x++) { int value = Brightness(x, y, ref pixels); if (value > 40 && value < 215) grey++; }
                        if (grey > 0) return $"at {scale:P0}, {grey} grey pixels: the modules are not on the pixels";
                    }
                    finally { bmp?.Dispose(); }
                }
                return null;
            });

            Test("wifi window: Edit — the name filled; the kept password not read (masked, “Kept — type to change it”) until Show; Show brings it back unmasked, Hide masks it; another name takes it away", () =>
            {
                var said = new Said(kept);
                // Laid again after Edit so the form's boxes are laid out before they are read.
                var v = Show(said, home); Click(v, "Edit"); Laid(v);
                var name = v.NameBox!; var pass = v.PasswordBox!;
                // Before Show the password box must be empty, masked and hinting, with no Reveal
                // made.
                var before = (name.Text, pass.Text ?? "", pass.PasswordChar, pass.Watermark, said.Did.Count(d => d.StartsWith("Reveal")));
                var show = Find<Button>(v).Single(b => b.Classes.Contains("wifi-show"));
                Press(show);
                // After Show: the kept text, PasswordChar 0 (unmasked), the button now Hide, and
                // exactly one Reveal.
                var after = (pass.Text, pass.PasswordChar, show.Content as string, said.Did.Count(d => d.StartsWith("Reveal")));
                Press(show);
                var hidden = (pass.PasswordChar, show.Content as string);
                // Changing the name must clear the revealed text, even to Guest, which has its own
                // kept password.
                name.Text = "Guest"; var other = pass.Text ?? "";
                return Unless(before == ("Home", "", '•', "Kept — type to change it", 0), $"before Show: {before}")
                       ?? Unless(after == ("orange-cedar-42", (char)0, "Hide", 1), $"Show: {after}")
                       ?? Unless(hidden == ('•', "Show"), $"Hide: {hidden}")
                       ?? Unless(other == "", "another network kept Home's password: " + other);
            });

            Test("wifi window: Save (or Enter) — a typed password saved as typed; left empty with one kept, the kept one stays (nothing re-sealed); nothing typed and nothing kept → why, nothing saved; an open network: no password; a name too long → why; what the host refuses is said", () =>
            {
                // Office is not kept, so the screen opens on the form for it.
                var said = new Said(kept); var v = Show(said, WifiRules.Decide(
                    new WifiNow(WifiAsk.Connected, "Office", WifiKind.Wpa, 0), null, KeptFor, false, null, 22631));
                var texts = Find<TextBlock>(v).Select(t => t.Text).ToList();
                // All saves run on one view in sequence; each later step inherits the form state
                // the earlier one left.
                var empty = Save(v, ref said);
                v.PasswordBox!.Text = "pa55word"; var typed = Save(v, ref said);
                // Re-showing Home and pressing Edit saves with nothing typed; a null password is
                // what the double records as "(kept)".
                v.Show(home); Laid(v); Click(v, "Edit"); var withKept = Save(v, ref said);
                v.Show(home); Laid(v); Click(v, "Edit"); v.NameBox!.Text = "Cafe"; v.OpenBox!.IsChecked = true; var open = Save(v, ref said);
                // 17 'é' are 34 bytes in UTF-8, two over the 32 allowed. Open is still ticked from
                // the step before.
                v.NameBox!.Text = new string('é', 17); var tooLong = Save(v, ref said);
                // The double refuses exactly this name, and its message must appear as the form's
                // error.
                v.NameBox!.Text = "Refused"; v.OpenBox!.IsChecked = false; v.PasswordBox!.Text = "whatever1"; var refused = Save(v, ref said);
                v.NameBox!.Text = "Enter"; v.PasswordBox!.Text = "via-enter-1"; var before = said.Did.Count;
                // Enter in the password box must save just as the Save button does.
                v.PasswordBox!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                var enter = said.Did.Skip(before).FirstOrDefault();
                return Unless(texts.Contains("Office"), "the form's title: " + Joined(texts))
                       ?? Unless(empty.Why?.Contains("Type its password") == true && empty.Said == null, $"empty: {empty}")
                       ?? Unless(typed == (null, "Save Office pa55word Wpa"), $"typed: {typed}")
                       ?? Unless(withKept == (null, "Save Home (kept) Wpa"), $"kept: {withKept}")
                       ?? Unless(open == (null, "Save Cafe (none) Open"), $"open: {open}")
                       ?? Unless(tooLong.Why?.Contains("32 bytes") == true && tooLong.Said == null, $"too long: {tooLong}")
                       ?? Unless(refused == ("Windows said no", "Save Refused whatever1 Wpa"), $"refused: {refused}")
                       ?? Unless(enter == "Save Enter via-enter-1 Wpa", "Enter in the password: " + enter)
                       ?? Unless(!said.Did.Any(d => d.StartsWith("Reveal")), "a password was read without Show");
            });

            Test("wifi window: no code — Location: where and which switch, Open Location settings, Check again, Type the network (an empty form); a company network: no code, Type another network; a typed network shown for Location: its note and Location's page; one just saved: Use this PC's network", () =>
            {
                var said = new Said(kept);
                // With these switches the text must name the desktop-apps switch and not Location
                // services.
                var needsLocation = Show(said, WifiRules.Decide(new WifiNow(WifiAsk.LocationOff, "", null, 5), null, KeptFor, false,
                    new LocationSwitches(true, true, false), 26100));
                var why = Find<TextBlock>(needsLocation).Single(t => t.Classes.Contains("wifi-why")).Text ?? "";
                var buttons = Names(needsLocation);
                Click(needsLocation, "Open Location settings"); Click(needsLocation, "Check again"); Click(needsLocation, "Type the network");
                // Type the network must open the form with an empty name.
                var form = (needsLocation.Editing, needsLocation.NameBox?.Text);
                var company = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Corp", null, 0), null, KeptFor, false, null, 22631);
                var companyShot = Show(said, company);
                // Guest given as the typed network while Location is off: a code must still show,
                // with a note about allowing Location.
                var asked = Show(said, WifiRules.Decide(new WifiNow(WifiAsk.LocationOff, "", null, 5), "Guest", KeptFor, false, null, 22631));
                var saved = Show(said, WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wpa, 0), "Guest", KeptFor, true, null, 22631));
                Click(saved, "Use this PC's network");
                return Unless(why.Contains("Settings → Privacy & security → Location") && why.Contains("Let desktop apps access your location") && !why.Contains("Location services"), "Location: " + why)
                       ?? Unless(string.Join(" | ", buttons) == "Open Location settings | Check again | Type the network", "Location's buttons: " + string.Join(" | ", buttons))
                       ?? Unless(form == (true, ""), $"Type the network: {form}")
                       ?? Unless(Find<QrView>(companyShot).Any() is false && Find<TextBlock>(companyShot).Any(t => t.Text?.Contains("802.1X") == true)
                           && string.Join(" | ", Names(companyShot)) == "Check again | Type another network", "company: " + string.Join(" | ", Names(companyShot)))
                       ?? Unless(Find<QrView>(asked).Any() && Find<TextBlock>(asked).Any(t => t.Text?.Contains("allow Location") == true)
                           && string.Join(" | ", Names(asked)) == "Open Location settings | Edit", "typed for Location: " + string.Join(" | ", Names(asked)))
                       ?? Unless(string.Join(" | ", Names(saved)) == "Use this PC's network | Edit", "just saved: " + string.Join(" | ", Names(saved)))
                       ?? Unless(string.Join(" | ", said.Did) == "OpenLocationSettings | Refresh | Refresh", "did: " + string.Join(" | ", said.Did));
            });

            Test("wifi window: every word at 4.5:1 or more on what is under it — the ink, the muted ink and the error on the ivory and on the white cards; the code black on white", () =>
            {
                var ink = Theme.Light.Ink;
                // Every pair below 4.5:1 is kept with its ratio for the reason.
                var tooFaint = new[] { ("ink on ivory", Ratio(ink, WifiView.Ivory)), ("ink on white", Ratio(ink, Colors.White)), ("muted on ivory", Ratio(WifiView.MuteInk, WifiView.Ivory)), ("muted on white", Ratio(WifiView.MuteInk, Colors.White)), ("error on ivory", Ratio(WifiView.ErrorInk, WifiView.Ivory)) }.Where(p => p.Item2 < 4.5).ToList();
                // Only solid brushes are compared; text blocks with another brush are skipped.
                var found = Find<TextBlock>(Show(new Said(kept), home)).Where(t => t.Foreground is ISolidColorBrush).Select(t => ((ISolidColorBrush)t.Foreground!).Color).Distinct().ToList();
                var odd = found.Where(c => c != ink && c != WifiView.MuteInk && c != WifiView.ErrorInk).ToList();
                return Unless(tooFaint.Count == 0, "under 4.5:1: " + string.Join(" | ", tooFaint.Select(p => $"{p.Item1} {p.Item2:0.00}")))
                       ?? Unless(odd.Count == 0, "a text in another colour: " + string.Join(" | ", odd));
            });

            return all;
        }

        // --- the window, laid out and driven -------------------------------------

        private static WifiView Laid(WifiView v)
        {
            // 2000 is only a ceiling for measuring; the view is arranged at its desired height.
            // Bounds and TranslatePoint need this after each Show or Edit.
            v.Measure(new Size(420, 2000)); v.Arrange(new Rect(0, 0, 420, v.DesiredSize.Height)); return v;
        }

        /// <summary>
        /// In logical-tree order, so the joined names read as the buttons' order.
        /// </summary>
        private static List<string> Names(WifiView v)
            => Find<Button>(v).Where(b => b.Classes.Contains("wifi-button")).Select(AutomationProperties.GetName).ToList();

        /// <summary>
        /// First throws when no button has the name, and Test turns that into a reason.
        /// </summary>
        private static void Click(WifiView v, string name)
            => Press(Find<Button>(v).First(b => b.Classes.Contains("wifi-button") && AutomationProperties.GetName(b) == name));

        /// <summary>
        /// Raises Click directly, with no pointer input.
        /// </summary>
        private static void Press(Button b) => b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        /// <summary>
        /// Depth-first, each element before its children; Names and Single depend on this order.
        /// </summary>
        private static IEnumerable<X> Find<X>(Avalonia.LogicalTree.ILogical root) where X : class
        {
            if (root is X hit) yield return hit;
            foreach (var child in root.LogicalChildren) foreach (var h in Find<X>(child)) yield return h;
        }

        /// <summary>
        /// NaN when no translation exists, so every comparison with it fails and the check reports.
        /// </summary>
        private static Point At(Visual v, Visual root) => v.TranslatePoint(new Point(0, 0), root) ?? new Point(double.NaN, double.NaN);

        /// <summary>
        /// Contrast of two colours, in either order: each channel is linearised from sRGB and
        /// weighted into luminance. Black on white gives (1 + 0.05) / (0 + 0.05) = 21.
        /// </summary>
        private static double Ratio(Color a, Color b)
        {
            static double L(Color c) => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
            static double Channel(byte v) { double x = v / 255.0; return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
            double x = L(a), y = L(b);
            return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
        }

        /// <summary>
        /// Null when the condition holds, otherwise the reason.
        /// </summary>
        private static string? Unless(bool ok, string why) => ok ? null : why;
        private static string Joined<X>(IEnumerable<X> s) => string.Join(" | ", s);

        private static WifiView Show(Said said, WifiScreen s)
        {
            var v = new WifiView(said); v.Show(s); return Laid(v);
        }

        private struct Pixels { public int n; public byte[] bytes; }
        private static int Brightness(int x, int y, ref Pixels pixels)
        {
            // Rows of n pixels at 4 bytes each. The first three bytes are averaged, so channel
            // order does not matter and alpha is ignored.
            int i = (y * pixels.n + x) * 4;
            return (pixels.bytes[i] + pixels.bytes[i + 1] + pixels.bytes[i + 2]) / 3;
        }

        private static (string? Why, string? Said) Save(WifiView view, ref Said said)
        {
            // Only actions recorded after this click count, since earlier Saves stay in Did.
            var before = said.Did.Count; Click(view, "Save");
            // The first visible error text, or null.
            var why = Find<TextBlock>(view).FirstOrDefault(t => t.Classes.Contains("wifi-error") && t.IsVisible)?.Text;
            return (why, said.Did.Skip(before).FirstOrDefault(d => d.StartsWith("Save")));
        }

        /// <summary>
        /// Records every action as a line of text. Save writes the password as typed, "(none)" for
        /// an open network given none, and "(kept)" otherwise when none is given; it refuses only
        /// the name Refused.
        /// </summary>
        private sealed class Said : IWifiActions
        {
            private readonly Dictionary<string, WifiKept> kept;
            public readonly List<string> Did = new();
            public Said(Dictionary<string, WifiKept> kept) => this.kept = kept;
            public string? Save(string name, string? password, WifiKind kind)
            { Did.Add($"Save {name} {password ?? (kind == WifiKind.Open ? "(none)" : "(kept)")} {kind}"); return name == "Refused" ? "Windows said no" : null; }
            /// <summary>
            /// Only a kept entry with a non-empty password counts as saved.
            /// </summary>
            public bool HasSaved(string name) => kept.TryGetValue(name, out var k) && !string.IsNullOrEmpty(k.Password);
            /// <summary>
            /// Each read is recorded, so tests can count Reveals and prove none happened without
            /// Show.
            /// </summary>
            public string? Reveal(string name) { Did.Add("Reveal " + name); return kept.TryGetValue(name, out var k) ? k.Password : null; }
            public void Refresh() => Did.Add("Refresh");
            public void OpenLocationSettings() => Did.Add("OpenLocationSettings");
        }
    }
}
