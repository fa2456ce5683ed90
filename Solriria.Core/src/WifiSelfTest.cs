using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Solriria.Core;

public static class WifiSelfTest
{
    public static IEnumerable<SelfTest.Check> Run()
    {
        var all = new List<SelfTest.Check>();

        // Each check yields null on success or a reason. A throw becomes its reason, so one
        // failing check never stops the rest.
        void Case(string name, Func<string?> body)
        {
            string? why;
            try { why = body(); } catch (Exception ex) { why = $"threw {ex.GetType().Name}: {ex.Message}"; }
            all.Add(new SelfTest.Check(name, why));
        }

        // The standard's own numbers: Annex A's generators of 7 and 10 codewords, Annex I's worked
        // example (the data of "01234567" at 1-M and its ten error-correction codewords), Annex C's
        // format bits of level M with every mask and Annex D's version bits of versions 7–10, which
        // the read-back below re-reads.
        Case("qr: the standard's own numbers — Annex A's generators (7 and 10 codewords), Annex I's error correction for 01234567 at 1-M, the format bits of level M with masks 0–7, the version bits of 7–10", () =>
        {
            int[] gen7 = { 87, 229, 146, 149, 238, 102, 21 };
            int[] gen10 = { 251, 67, 46, 61, 118, 70, 64, 94, 32, 45 };
            var g7 = QrCode.Generator(7);
            var g10 = QrCode.Generator(10);
            string? why;
            // The tables list the generators as exponents, so they are mapped through QrCode.Exp
            // before comparing with the coefficients.
            if ((why = Expect(g7.Select(b => (int)b).SequenceEqual(gen7.Select(QrCode.Exp)), "generator 7: " + Hex(g7))) is not null) return why;
            if ((why = Expect(g10.Select(b => (int)b).SequenceEqual(gen10.Select(QrCode.Exp)), "generator 10: " + Hex(g10))) is not null) return why;
            // These are the standard's data codewords, not Encode's output, so Remainder is
            // checked on its own. The tail 236, 17, … is the alternating padding.
            var data = new byte[] { 16, 32, 12, 86, 97, 128, 236, 17, 236, 17, 236, 17, 236, 17, 236, 17 };
            var ecc = new byte[] { 165, 36, 212, 193, 237, 54, 199, 135, 44, 85 };                          // Annex I, "01234567" at 1-M
            var remainder = QrCode.Remainder(data, g10);
            if ((why = Expect(remainder.SequenceEqual(ecc), "Annex I's error correction: " + Hex(remainder))) is not null) return why;
            int[] format = { 21522, 20773, 24188, 23371, 17913, 16590, 20375, 19104 };                      // Annex C
            if ((why = Expect(Enumerable.Range(0, 8).All(m => QrCode.FormatBits(m) == format[m]), "format bits: "
                + string.Join(" ", Enumerable.Range(0, 8).Select(m => QrCode.FormatBits(m).ToString("X4"))))) is not null) return why;
            // These are 18-bit codes. The version sits in the top six bits, so 31892 = 0x07C94
            // shifts down by 12 to 7.
            int[] version = { 31892, 34236, 39577, 42195 };                                                 // Annex D
            if ((why = Expect(Enumerable.Range(7, 4).All(v => QrCode.VersionBits(v) == version[v - 7]), "version bits: "
                + string.Join(" ", Enumerable.Range(7, 4).Select(v => QrCode.VersionBits(v).ToString("X5"))))) is not null) return why;
            return null;
        });

        // Level M's tables. The standard's Table 7 — the bytes each of versions 1-10 holds at 1-M:
        // 14, 26, 42, 62, 84, 106, 122, 152, 180, 213 — is exactly what Encode puts in the smallest
        // version that fits; every version's free modules (read off the module array) are its
        // codewords × 8 + the remainder bits — seven on versions 2-6, none on the others; and the
        // alignment patterns sit where Annex E puts them: dark centre, light ring, dark border.
        Case("qr: level M's tables — bytes held by versions 1–10 (14 … 213, the standard's Table 7); each version's free modules = its codewords × 8 + the remainder bits; the alignment patterns where Annex E puts them", () =>
        {
            int[] expected = { 14, 26, 42, 62, 84, 106, 122, 152, 180, 213 };
            var capacity = Enumerable.Range(1, 10).Select(QrCode.ByteCapacity).ToArray();
            if (!capacity.SequenceEqual(expected)) return "capacity: " + string.Join(" ", capacity);
            for (int v = 1; v <= 10; v++)
            {
                var q = QrCode.Encode(new byte[QrCode.ByteCapacity(v)], 0);
                if (q.Version != v) return $"{QrCode.ByteCapacity(v)} bytes in version {q.Version}, not {v}";
                int free = 0;
                for (int y = 0; y < q.Size; y++) for (int x = 0; x < q.Size; x++) if (!q.IsFunction(x, y)) free++;
                // Free modules should come to RawCodewords × 8 plus remainder bits. Version 1, for
                // instance, has 26 codewords, so 208 modules and no remainder bits.
                int remainder = v is >= 2 and <= 6 ? 7 : 0;
                if (free != QrCode.RawCodewords(v) * 8 + remainder)
                    return $"version {v}: {free} free modules, not {QrCode.RawCodewords(v)} × 8 + {remainder}";
                // The three alignment positions that would overlap a finder are skipped. Each
                // remaining one needs a dark centre, a light module next to it, a dark module two
                // away, and a corner that is marked as a function module.
                foreach (int cx in QrCode.AlignmentPositions(v)) foreach (int cy in QrCode.AlignmentPositions(v))
                    if ((cx != 6 || cy != 6) && (cx != 6 || cy != q.Size - 7) && (cx != q.Size - 7 || cy != 6)
                        && (!q[cx, cy] || q[cx + 1, cy] || !q[cx + 2, cy] || !q.IsFunction(cx - 2, cy - 2)))
                        return $"version {v}: no alignment pattern at {cx},{cy}";
            }
            // 14/15 and 180/181 are the capacity boundaries of versions 1–2 and 9–10. One byte
            // past the maximum draws nothing and returns null.
            return Expect(QrCode.Encode(new byte[214], -1) is null && QrCode.MaxBytes == 213, "214 bytes drawn, or the most is not 213")
                ?? Expect(QrCode.Encode(new byte[14], -1).Version == 1 && QrCode.Encode(new byte[15], -1).Version == 2
                    && QrCode.Encode(new byte[181], -1).Version == 10, "not the smallest version that holds it");
        });

        // The whole code, and its every mask, decoded back: random payloads of every length a version
        // 1-10 carries, at every mask — finders, timing, the dark module, format, version blocks,
        // codewords in their zigzag, each block's Reed–Solomon, the bytes, the terminator and the
        // padding — from the module array alone. Then a Wi-Fi payload with escapes, read the same way
        // down to the bytes.
        Case("qr: every version 1–10 with every mask 0–7, read back from the modules alone — the finders, the timing, the dark module, both format copies (level M, the mask), the version blocks, the codewords in their zigzag, each block's Reed–Solomon, the bytes and the padding — the payload", () =>
        {
            // A fixed seed makes a failing version and mask reproduce on every run.
            var r = new Random(18004);
            for (int v = 1; v <= 10; v++) for (int mask = 0; mask < 8; mask++)
            {
                // Next returns 0 up to one less than the gap between capacities, so length lands
                // in (capacity(v − 1), capacity(v)] and only version v fits. Version 1 always gets
                // its full 14 bytes.
                int length = QrCode.ByteCapacity(v) - r.Next(0, v == 1 ? 1 : QrCode.ByteCapacity(v) - QrCode.ByteCapacity(v - 1));
                var payload = new byte[length];
                r.NextBytes(payload);
                var q = QrCode.Encode(payload, mask);
                if (q.Version != v || q.Mask != mask) return $"{length} bytes, mask {mask}: version {q.Version}, mask {q.Mask}";
                if (ReadBack(q, payload) is { } bad) return $"version {v}, mask {mask}: {bad}";
            }
            string text = WifiRules.Payload("Marlow Guest", "Beirut;2026:\"ok\"", WifiKind.Wpa);
            return ReadBack(QrCode.Encode(text), Encoding.UTF8.GetBytes(text));
        });

        // The same symbol as Project Nayuki's reference encoder, module for module: one segment in
        // byte mode, level M that could not be raised, the mask the penalty picks — a home network's
        // payload at version 3, 120 bytes at version 7, and the most there is, 213 bytes, at version 10.
        Case("qr: the same symbol as Project Nayuki's reference encoder (qrcodegen, byte mode, level M, versions 1–10, no level boost), module for module — so the mask is the one the penalty picks (versions 3, 7 and 10)", () =>
        {
            // These pins are SHA-256 hashes of ToText. A change to ToText's format changes them as
            // surely as a change to the modules.
            const string pinned = "fb0f9760c1d5f2b1e0255a00def6b84a075be51a7395a2c587f937826fc88456";
            var q = QrCode.Encode("WIFI:T:WPA;S:Home;P:secret;;");
            string? why;
            if ((why = Expect(q.Version == 3 && q.Mask == 5 && Hash(q) == pinned,
                $"Home: version {q.Version}, mask {q.Mask}, {Hash(q)}")) is not null) return why;
            // "0123456789abcdef" repeated eight times is 128 characters, cut to 120. That is past
            // version 6's 106 bytes and within version 7's 122.
            var q7 = QrCode.Encode(Encoding.ASCII.GetBytes(
                string.Concat(Enumerable.Repeat("0123456789abcdef", 8)).Substring(0, 120)), -1);
            if ((why = Expect(q7.Version == 7 && q7.Mask == 2
                && Hash(q7) == "293c724b35d97d51af4007d0f639343bd9aa33234a8fe5d268af06670d73557f",
                $"120 bytes: version {q7.Version}, mask {q7.Mask}, {Hash(q7)}")) is not null) return why;
            var q10 = QrCode.Encode(Enumerable.Range(0, 213).Select(i => (byte)(i * 7 % 256)).ToArray(), -1);
            if ((why = Expect(q10.Version == 10 && q10.Mask == 2
                && Hash(q10) == "5cd5798d6da8fdf5656a6fe2b0034a674fe86e70a45e40c5dde134cfe6257ac2",
                $"213 bytes: version {q10.Version}, mask {q10.Mask}, {Hash(q10)}")) is not null) return why;
            // And no mask scores a lower penalty than the one chosen.
            return Expect(Enumerable.Range(0, 8).All(m =>
                    QrCode.Encode("WIFI:T:WPA;S:Home;P:secret;;", m).Penalty() >= QrCode.Encode("WIFI:T:WPA;S:Home;P:secret;;", 5).Penalty()),
                "a mask with a lower penalty than the one chosen");
        });

        // The payload. The standard's form exactly — WIFI:T:<kind>;S:<name>;P:<password>;; — with \ ; , : "
        // escaped, an open network nopass and no password, WEP for the old case — and the name and
        // password carried as UTF-8.
        Case("wifi: the payload — WIFI:T:WPA;S:…;P:…;;, with \\ ; , : \" escaped by a backslash; an open network nopass and no password; WEP; the name and password as UTF-8", () =>
        {
            string? why;
            var named = WifiRules.Payload("My;Net,ok", "a\\b:c\"d", WifiKind.Wpa);
            var cafe = WifiRules.Payload("Café", "é", WifiKind.Wpa);
            var cafeCode = QrCode.Encode(cafe);
            if ((why = Expect(WifiRules.Payload("Home", "secret", WifiKind.Wpa) == "WIFI:T:WPA;S:Home;P:secret;;",
                WifiRules.Payload("Home", "secret", WifiKind.Wpa))) is not null) return why;
            if ((why = Expect(named == "WIFI:T:WPA;S:My\\;Net\\,ok;P:a\\\\b\\:c\\\"d;;", named)) is not null) return why;
            if ((why = Expect(WifiRules.Payload("Cafe", "x", WifiKind.Open) == "WIFI:T:nopass;S:Cafe;;",
                WifiRules.Payload("Cafe", "x", WifiKind.Open))) is not null) return why;
            if ((why = Expect(WifiRules.Payload("Old", "12345", WifiKind.Wep) == "WIFI:T:WEP;S:Old;P:12345;;",
                WifiRules.Payload("Old", "12345", WifiKind.Wep))) is not null) return why;
            // "Café" and "é" each hold one é of two UTF-8 bytes, so the payload is two bytes
            // longer than its character count.
            if ((why = Expect(Encoding.UTF8.GetByteCount(cafe) == cafe.Length + 2 && ReadBack(cafeCode,
                Encoding.UTF8.GetBytes(cafe)) is null, "UTF-8: " + cafe)) is not null) return why;
            // Every kind's word must map back to that kind. "WPA2" is not one of the words and
            // yields null.
            return Expect(Enum.GetValues<WifiKind>().All(k => WifiRules.FromWord(WifiRules.Word(k)) == k)
                && WifiRules.FromWord("WPA2") is null, "the kinds' words");
        });

        // Windows' security → the code's. Open and OWE → a nopass code, WEP (open or shared key) →
        // WEP, the WPA personal suites → WPA, and everything else — 802.1X, EAP, an auth or cipher
        // not known — → no code.
        Case("wifi: Windows' security → the code's — open → none, OWE → none, WEP (open or shared key) → WEP, WPA/WPA2/WPA3 personal → WPA; 802.1X (WPA, WPA2, WPA3 enterprise) and anything else → no code", () =>
        {
            (int auth, int cipher, WifiKind? kind)[] cases =
            {
                (1, 0, WifiKind.Open),
                (10, 4, WifiKind.Open),
                (1, 1, WifiKind.Wep),
                (1, 257, WifiKind.Wep),
                (2, 5, WifiKind.Wep),
                (4, 2, WifiKind.Wpa),
                (7, 4, WifiKind.Wpa),
                (9, 4, WifiKind.Wpa),
                (5, 2, WifiKind.Wpa),
                (3, 2, null),
                (6, 4, null),
                (8, 9, null),
                (11, 4, null),
                (unchecked((int)0x80000001), 4, null),
            };
            foreach (var (auth, cipher, kind) in cases)
                if (WifiRules.FromWindows(auth, cipher) != kind)
                    return $"auth {auth}, cipher {cipher}: {WifiRules.FromWindows(auth, cipher)?.ToString() ?? "none"}, not {kind?.ToString() ?? "none"}";
            // 255 and 254 can never occur in UTF-8, so a name with them must come back null rather
            // than with replacement characters.
            return Expect(WifiRules.SsidText(Encoding.UTF8.GetBytes("Café ☕")) == "Café ☕", "a UTF-8 name")
                ?? Expect(WifiRules.SsidText(new byte[] { 72, 255, 254 }) is null, "bytes that aren't text read as text");
        });

        // What the window shows. The network Windows names: its kept password makes the code, none
        // kept asks for one ("Show" appears in the line), open makes the code at once, a company
        // network gets none — and the security Windows reports wins over the kind kept. When Location
        // is off, the network typed last decides, with a note why, or the line says where to turn
        // Location on; just saved, that network; off Wi-Fi, the one typed last or a line saying so;
        // a failure says its code.
        Case("wifi: what the window shows — the network Windows names first: its kept password → the code, none kept → asked once, open → the code at once, a company network → no code; Windows can't say → the network typed last, with why; just saved → that one", () =>
        {
            var kept = new Dictionary<string, WifiKept>
            {
                ["Home"] = new WifiKept(WifiKind.Wpa, "secret"),
                ["Guest"] = new WifiKept(WifiKind.Wpa, "welcome!"),
                ["Cafe"] = new WifiKept(WifiKind.Open, null),
            };
            WifiKept? Kept(string s) => kept.TryGetValue(s, out var k) ? k : null;

            var onKept = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wpa, 0),
                "Guest", Kept, false, null, 22631);
            var onUnknown = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Office", WifiKind.Wpa, 0),
                null, Kept, false, null, 22631);
            var onOpen = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Airport", WifiKind.Open, 0),
                null, Kept, false, null, 22631);
            // Here Windows' reported kind wins over the kept one. Home is kept as WPA, but
            // reported open it gets a nopass code, and reported WEP it gets WEP with the kept
            // password.
            var onOweKeptOpen = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Open, 0),
                null, Kept, false, null, 22631);
            var onWepKeptWpa = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wep, 0),
                null, Kept, false, null, 22631);
            // A reported kind of null means a company network, and it wins over the typed "Guest"
            // because the connected network comes first.
            var onEnterprise = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Corp", null, 0),
                "Guest", Kept, false, null, 22631);
            // With Location off the name is empty, so the typed network is used and a note says
            // why.
            var locationOff = WifiRules.Decide(new WifiNow(WifiAsk.LocationOff, "", null, 5),
                "Guest", Kept, false, null, 22631);
            var unknownInBoth = WifiRules.Decide(new WifiNow(WifiAsk.LocationOff, "", null, 5),
                null, Kept, false, null, 22631);
            // Just saving a network shows that one, even while connected to another, and marks it
            // as typed.
            var justSaved = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wpa, 0),
                "Guest", Kept, true, null, 22631);
            var justSavedHere = WifiRules.Decide(new WifiNow(WifiAsk.Connected, "Home", WifiKind.Wpa, 0),
                "Home", Kept, true, null, 22631);
            var offWifi = WifiRules.Decide(new WifiNow(WifiAsk.NotConnected, "", null, 0),
                null, Kept, false, null, 22631);
            // Off Wi-Fi, a typed network still gives its code, with a note that the PC isn't on
            // Wi-Fi.
            var typedOffWifi = WifiRules.Decide(new WifiNow(WifiAsk.NotConnected, "", null, 0),
                "Cafe", Kept, false, null, 22631);
            var failed = WifiRules.Decide(new WifiNow(WifiAsk.Failed, "", null, 1168),
                null, Kept, false, null, 22631);
            return Expect(onKept is { Kind: WifiScreenKind.Code, Ssid: "Home", Payload: "WIFI:T:WPA;S:Home;P:secret;;", Note: null, Line: "Point a phone's camera at the code to join.", Typed: false }, $"Home: {onKept}")
                ?? Expect(onUnknown is { Kind: WifiScreenKind.NeedPassword, Ssid: "Office", Payload: null, Security: WifiKind.Wpa } && onUnknown.Line.Contains("Show"), $"Office: {onUnknown}")
                ?? Expect(onOpen is { Kind: WifiScreenKind.Code, Payload: "WIFI:T:nopass;S:Airport;;" }, $"open: {onOpen}")
                ?? Expect((onOweKeptOpen.Payload, onWepKeptWpa.Payload) == ("WIFI:T:nopass;S:Home;;", "WIFI:T:WEP;S:Home;P:secret;;"),
                    $"Windows' kind wins: {onOweKeptOpen.Payload} {onWepKeptWpa.Payload}")
                ?? Expect(onEnterprise is { Kind: WifiScreenKind.Company, Payload: null } && onEnterprise.Line.Contains("802.1X"), $"company: {onEnterprise}")
                ?? Expect(locationOff is { Kind: WifiScreenKind.Code, Ssid: "Guest", AskLocation: true, Typed: true } && locationOff.Note!.Contains("Location"), $"typed, Location off: {locationOff}")
                ?? Expect(unknownInBoth is { Kind: WifiScreenKind.Unknown, Payload: null, AskLocation: true } && unknownInBoth.Line.Contains("Privacy & security → Location"), $"nothing typed, Location off: {unknownInBoth}")
                ?? Expect(justSaved is { Kind: WifiScreenKind.Code, Ssid: "Guest", Payload: "WIFI:T:WPA;S:Guest;P:welcome!;;", Typed: true, AskLocation: false }, $"just saved: {justSaved}")
                ?? Expect(justSavedHere is { Kind: WifiScreenKind.Code, Ssid: "Home", Typed: false }, $"just saved, the network this PC is on: {justSavedHere}")
                ?? Expect(offWifi is { Kind: WifiScreenKind.Unknown, AskLocation: false } && offWifi.Line.Contains("isn't on a Wi-Fi network"), $"not on Wi-Fi: {offWifi}")
                ?? Expect(typedOffWifi is { Kind: WifiScreenKind.Code, Payload: "WIFI:T:nopass;S:Cafe;;" } && typedOffWifi.Note!.Contains("isn't on Wi-Fi"), $"on a cable, Cafe typed: {typedOffWifi}")
                ?? Expect(failed is { Kind: WifiScreenKind.Unknown } && failed.Line.Contains("1168"), $"failed: {failed}");
        });

        // Location refused — Windows 11 24H2 — names the settings page and only the switches that
        // read as off (all three when they can't be read); Windows 10 gets its own page; and when all
        // three are on and it's still refused, that is said rather than blamed on a switch.
        Case("wifi: Location refused (Windows 11 24H2) — the page, and only the switches read as off (all three when unread); Windows 10's page; all on and still refused → said, not blamed on a switch", () =>
        {
            // The three switches are, in order, Location services, Let apps and Let desktop apps,
            // and the line names only the ones that are false.
            var desktopOff = WifiRules.LocationLine(new LocationSwitches(true, true, false), 26100);
            var servicesAndDesktopOff = WifiRules.LocationLine(new LocationSwitches(false, true, false), 26100);
            var unknown = WifiRules.LocationLine(null, 26100);
            var allOn = WifiRules.LocationLine(new LocationSwitches(true, true, true), 26100);
            var windows10 = WifiRules.LocationLine(null, 19045);
            return Expect(desktopOff.Contains("Settings → Privacy & security → Location") && desktopOff.Contains("turn on Let desktop apps access your location —") && !desktopOff.Contains("Location services"), desktopOff)
                ?? Expect(servicesAndDesktopOff.Contains("turn on Location services and Let desktop apps access your location"), servicesAndDesktopOff)
                ?? Expect(unknown.Contains("Location services, Let apps access your location and Let desktop apps access your location"), unknown)
                ?? Expect(allOn.Contains("still didn't") && !allOn.Contains("turn on"), allOn)
                ?? Expect(windows10.Contains("Settings → Privacy → Location"), windows10)
                ?? Expect(WifiRules.LocationPage == "ms-settings:privacy-location", "ms-settings:privacy-location");
        });

        // The guards: what can be kept — a name of 1 to 32 UTF-8 bytes, a password unless the network
        // is open (or one's already kept), the whole within one code.
        Case("wifi: what can be kept — a name of 1 to 32 bytes, a password unless the network is open (or one already kept), the whole within one code", () =>
        {
            string? why;
            // A name of blanks counts as empty.
            if ((why = Expect(WifiRules.Check("  ", "x", false, WifiKind.Wpa) == "Type the network's name.", "an empty name")) is not null) return why;
            // 17 é characters are 34 UTF-8 bytes. The limit counts bytes, and the message quotes
            // the count.
            if ((why = Expect(WifiRules.Check(new string('é', 17), "secret", false, WifiKind.Wpa)?.Contains("34") == true, "a 34-byte name")) is not null) return why;
            // 32 bytes is the boundary. 32 is accepted and 33 is refused.
            if ((why = Expect(WifiRules.Check(new string('a', 32), "secret", false, WifiKind.Wpa) is null, "a 32-byte name refused")) is not null) return why;
            if ((why = Expect(WifiRules.Check(new string('a', 33), "secret", false, WifiKind.Wpa)?.Contains("33") == true, "a 33-byte name kept")) is not null) return why;
            if ((why = Expect(WifiRules.Check("Home", "", false, WifiKind.Wpa)?.Contains("No password") == true, "no password, none kept")) is not null) return why;
            // A null password is accepted when one is already kept.
            if ((why = Expect(WifiRules.Check("Home", null, true, WifiKind.Wpa) is null, "the kept password not kept")) is not null) return why;
            if ((why = Expect(WifiRules.Check("Cafe", null, false, WifiKind.Open) is null, "an open network asked for a password")) is not null) return why;
            // A 32-byte name and a 180-byte password make a payload over 213 bytes, which no code
            // holds.
            if ((why = Expect(WifiRules.Check(new string('a', 32), new string('b', 180), false, WifiKind.Wpa)?.Contains("213") == true, "too long for a code")) is not null) return why;
            // The payload works out as 13 for "WIFI:T:WPA;S:", plus 64, plus 3 for ";P:", plus
            // 126, plus 2 for ";;", giving 208, which is within the 213 bytes of version 10.
            return Expect(WifiRules.Check(new string(';', 32), new string(',', 63), false, WifiKind.Wpa) is null, // all escaped — the name 64 characters, the passphrase 126: the payload 208
                "the longest WPA name and passphrase, all escaped, refused");
        });

        return all;
    }

    // Reads the symbol back from its modules alone — the finders, the timing, the dark module, both
    // format copies, the version blocks, the codewords in their zigzag, each block's Reed–Solomon,
    // the bytes, the terminator and the padding. Null when it holds the payload, else what is wrong.
    private static string? ReadBack(QrCode q, byte[] payload)
    {
        int n = q.Size, version = q.Version;
        foreach (var (x0, y0) in new[] { (0, 0), (n - 7, 0), (0, n - 7) })
            for (int dy = -1; dy <= 7; dy++) for (int dx = -1; dx <= 7; dx++)
            {
                int x = x0 + dx, y = y0 + dy;
                if (x < 0 || y < 0 || x >= n || y >= n) continue;
                bool inside = dx >= 0 && dx <= 6 && dy >= 0 && dy <= 6;
                // This is the distance from the finder's centre. Rings 0 and 1 form the dark 3×3
                // square, ring 2 is light and ring 3 is the dark border. Cells with dx or dy of −1
                // or 7 are the light separator, and those falling off the symbol are skipped.
                int ring = Math.Max(Math.Abs(dx - 3), Math.Abs(dy - 3));
                bool expect = inside && ring != 2; // dark: the little square and the ring
                if (q[x, y] != expect) return $"finder at {x0},{y0}: module {x},{y}";
            }
        // Row and column 6 between the finders alternate, dark on even indices.
        for (int i = 8; i < n - 8; i++)
            if (q[i, 6] != (i % 2 == 0) || q[6, i] != (i % 2 == 0)) return $"timing at {i}";
        if (!q[8, n - 8]) return "no dark module";
        int copyA = FormatA(), copyB = FormatB();
        if (copyA != copyB) return "the two format copies differ";
        // FirstOrDefault returns −1 when the bits match none of level M's eight format codes.
        int read = Enumerable.Range(0, 8).FirstOrDefault(m => QrCode.FormatBits(m) == copyA, -1);
        if (read < 0 || read != q.Mask) return $"format bits {copyA:X4}: mask {read}, drawn {q.Mask}";
        // Undoing the format mask 0x5412 leaves the two error-correction level bits at the top,
        // and level M's are 00. Mask 0 at level M is 21522 = 0x5412, which XORs to 0.
        if ((copyA ^ 0x5412) >> 13 != 0) return "not level M";
        if (version >= 7)
            for (int i = 0; i < 18; i++)
            {
                bool dark = ((QrCode.VersionBits(version) >> i) & 1) != 0;
                // Each of the 18 version bits appears in both 6×3 blocks, at (n − 11 + i % 3, i /
                // 3) and at its transpose, so both must agree with VersionBits.
                if (q[n - 11 + i % 3, i / 3] != dark || q[i / 3, n - 11 + i % 3] != dark) return $"version bit {i}";
            }

        var stream = new List<bool>();
        // Modules are read in two-column strips from the right edge, skipping the timing column 6.
        // The direction alternates: for version 1, right = 20 gives (21 & 2) == 0, so that first
        // strip runs upward from the bottom row.
        for (int right = n - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;
            for (int vert = 0; vert < n; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    int y = ((right + 1) & 2) == 0 ? n - 1 - vert : vert;
                    // Function modules carry no data. Each data module is unmasked with the mask
                    // read from the format bits, which was just checked against q.Mask.
                    if (!q.IsFunction(x, y)) stream.Add(q[x, y] ^ QrCode.MaskAt(read, x, y));
                }
        }
        int raw = QrCode.RawCodewords(version);
        // Bits beyond the last codeword are remainder bits and must read light after unmasking.
        if (stream.Skip(raw * 8).Any(b => b)) return "a remainder bit is dark";
        var bytesIn = new byte[raw];
        // Bits are packed most significant first, so stream bit 0 is 0x80 of byte 0.
        for (int i = 0; i < raw * 8; i++) if (stream[i]) bytesIn[i >> 3] |= (byte)(0x80 >> (i & 7));

        int blocks = QrCode.BlockCount(version), ecPer = QrCode.EccCodewordsPerBlock(version);
        // Blocks come short-first; a short block holds raw / blocks − ecPer data codewords and a
        // long one holds one more. Version 8 at M, for instance, has 242 codewords in 4 blocks
        // with 22 error-correction codewords each: 242 % 4 = 2 short blocks of 38, then 2 long
        // ones of 39.
        int shortBlocks = blocks - raw % blocks, shortData = raw / blocks - ecPer;
        var data = Enumerable.Range(0, blocks).Select(_ => new List<byte>()).ToArray();
        var ecc = Enumerable.Range(0, blocks).Select(_ => new List<byte>()).ToArray();
        int at = 0;
        // Data codewords are interleaved column by column across the blocks. The last column, i ==
        // shortData, exists only in the long blocks, so every other block is skipped there.
        for (int i = 0; i <= shortData; i++)
            for (int b = 0; b < blocks; b++)
                if (i < shortData + (b >= shortBlocks ? 1 : 0)) data[b].Add(bytesIn[at++]);
        for (int i = 0; i < ecPer; i++)
            for (int b = 0; b < blocks; b++) ecc[b].Add(bytesIn[at++]);
        var gen = QrCode.Generator(ecPer);
        for (int b = 0; b < blocks; b++)
            if (!QrCode.Remainder(data[b].ToArray(), gen).SequenceEqual(ecc[b])) return $"block {b}: its Reed–Solomon codewords don't match";

        var all = data.SelectMany(d => d).ToArray();
        int pos = 0;
        int ReadBits(int count) { int v = 0; for (int i = 0; i < count; i++) { v = v << 1 | (all[pos >> 3] >> (7 - (pos & 7)) & 1); pos++; } return v; }
        byte ReadByte() => (byte)ReadBits(8);
        // The width of the character count depends on the version, so QrCode.CountBits decides it
        // and not a constant.
        int ReadCount() => ReadBits(QrCode.CountBits(version));
        // 0100 is the byte-mode indicator.
        if (ReadBits(4) != 4 /* byte mode */) return "not byte mode";
        int count = ReadCount();
        var bytesRead = Enumerable.Range(0, count).Select(_ => ReadByte()).ToArray();
        // The terminator is up to four zero bits, fewer when fewer bits are left. At exact
        // capacity that can be none, and ReadBits(0) returns 0.
        int left = all.Length * 8 - pos;
        if (ReadBits(Math.Min(4, left)) != 0) return "no terminator";
        while (pos % 8 != 0) if (ReadBits(1) != 0) return "a dark bit before the padding";
        // Pad codewords alternate 0xEC, 0x11, starting with 0xEC at the first whole byte after the
        // terminator.
        for (int i = pos / 8, alt = 0; i < all.Length; i++, alt++)
            if (all[i] != (alt % 2 == 0 ? 0xEC : 0x11)) return $"padding codeword {i}: {all[i]:X2}";
        return bytesRead.SequenceEqual(payload) ? null : $"read {bytesRead.Length} bytes that are not the {payload.Length} encoded";

        int FormatA()
        {
            int bits = 0;
            // This is the copy around the top-left finder. Bits 0–5 run down column 8, row 6
            // (timing) is skipped, then come (8,7), (8,8) and (7,8), and bits 9–14 run along row 8
            // from column 5 to column 0, skipping column 6.
            for (int i = 0; i <= 5; i++) bits |= (q[8, i] ? 1 : 0) << i;
            bits |= (q[8, 7] ? 1 : 0) << 6; bits |= (q[8, 8] ? 1 : 0) << 7; bits |= (q[7, 8] ? 1 : 0) << 8;
            for (int i = 9; i < 15; i++) bits |= (q[14 - i, 8] ? 1 : 0) << i;
            return bits;
        }
        int FormatB()
        {
            int bits = 0;
            // This is the split copy. Bits 0–7 run along row 8 from the right edge, and bits 8–14
            // run down column 8 from n − 7 to n − 1, just below the dark module at n − 8.
            for (int i = 0; i < 8; i++) bits |= (q[n - 1 - i, 8] ? 1 : 0) << i;
            for (int i = 8; i < 15; i++) bits |= (q[8, n - 15 + i] ? 1 : 0) << i;
            return bits;
        }
    }

    /// <summary>
    /// Null means the condition held, which lets checks chain with ??.
    /// </summary>
    internal static string? Expect(bool ok, string why) => ok ? null : why;
    internal static string Hex(IEnumerable<byte> b) => string.Join(" ", b.Select(x => x.ToString("X2")));
    internal static string Hash(QrCode q) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(q.ToText()))).ToLowerInvariant();
}
