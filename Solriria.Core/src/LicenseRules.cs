using System;
using System.Globalization;
using System.Linq;

namespace Solriria.Core;

/// What a licence key can mean, and how that decides whether the app opens.
///
/// Three things grant the app.
///
///   BUY        A one-time key with no end date. It works for as long as you
///              want.
///   SUBSCRIBE  A key that runs until a date. After that date it stops
///              opening. It carries the subscription it belongs to.
///   FREE DAY   A day from the first launch, nothing asked.
public static class LicenseRules
{
    /// <summary>
    /// Matched without regard to case, after all whitespace is removed, so "solriria-" pasted with
    /// line breaks still decodes.
    /// </summary>
    public const string Prefix = "SOLRIRIA-";
    /// The one page your key is bought and managed from.
    public const string Site = "https://licence.example";
    /// Opened when the free day has gone and no key is saved.
    public static string BuyUrl => Site + "/#price";
    public static string RenewUrl => Site + "/api/renew";
    /// Where a subscriber goes to cancel, change card, or see real dates.
    public static string ManageUrl => $"{Site}/manage/";
    /// <summary>
    /// Renewing is offered from three days before the last day onward: with LastDay 20000, RenewDue
    /// is true from day 19997 on.
    /// </summary>
    public const int GraceDays = 3;

    /// <summary>
    /// LastDay is set only for Subscribed and Lapsed, HoursLeft only for Trial; every other state
    /// leaves them at zero.
    /// </summary>
    public readonly record struct Verdict(State State, int LastDay = 0, int HoursLeft = 0)
    {
        /// <summary>
        /// Open is never locked, so a build without enforcement always runs.
        /// </summary>
        public bool Locked => State is State.Expired or State.Lapsed;
    }

    /// One clock, in whole days, for everything dated on the site.
    public static int Day(DateTimeOffset t) => (int) Math.Floor(t.ToUnixTimeSeconds() / 86_400.0);

    /// The free day, from the first launch.
    public static readonly TimeSpan Trial = TimeSpan.FromDays(1);

    /// Hours left of the free day, rounded up, never below zero.
    public static int HoursLeft(DateTimeOffset start, DateTimeOffset now)
    {
        // Negative once the day has passed, and longer than a day if the clock reads earlier than
        // the first launch. Rounding up means 61 minutes left shows 2 h and one minute left shows
        // 1 h.
        TimeSpan left = Trial - (now - start);
        return Math.Max(0, (int) Math.Ceiling(left.TotalHours));
    }

    /// `enforced` off leaves the app open whatever the key says; production
    /// passes `LicenseRules.Enforced`, which stays off while there is no real
    /// key to check against.
    public static Verdict Judge(DateTimeOffset trialStart, DateTimeOffset now, Key? key, bool enforced)
    {
        // Checked first, so with enforcement off neither the key nor the free day is looked at.
        if (!enforced)
        {
            return new Verdict(State.Open);
        }
        // Only version-2 keys carry a LastDay, and Decode always gives them one, so this branch is
        // exactly the subscription case.
        if (key is { LastDay: int until })
        {
            // Inclusive: the last day still opens, and the UTC day after it lapses.
            if (Day(now) <= until)
            {
                return new Verdict(State.Subscribed, LastDay: until);
            }
            return new Verdict(State.Lapsed, LastDay: until);
        }
        // A key without LastDay never runs out.
        if (key is not null)
        {
            return new Verdict(State.Licensed);
        }

        // The free day counts only when no key checked out.
        int hours = HoursLeft(trialStart, now);
        return hours > 0 ? new Verdict(State.Trial, HoursLeft: hours) : new Verdict(State.Expired);
    }

    /// Whether a subscription is close enough to its last day to offer
    /// renewing. The act of renewing is someone pressing buy, which is a
    /// purchase and stays outside the app.
    public static bool RenewDue(int lastDay, int today) => today >= lastDay - GraceDays;

    public enum State { Licensed, Subscribed, Trial, Expired, Lapsed, Open }

    /// <summary>
    /// Payload is the whole record minus the last 64 bytes, version byte included, so the signature
    /// covers the version and every field.
    /// </summary>
    public sealed record Key(byte Version, int? LastDay, string? Subscription, byte[] Payload, byte[] Signature);

    /// `null` means "not a key", which is the same answer the app gives to a
    /// wrong one: the free day. There is no message a stranger could read that
    /// says why a key failed, because the reason is the forgery and the forger
    /// should not be told.
    public static Key? Decode(string? key)
    {
        if (key is null)
        {
            return null;
        }
        string body = new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!body.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Keys use the URL-safe alphabet without padding; this maps it back and pads to a multiple
        // of 4. A length of 1 mod 4 cannot decode and ends as null.
        string text = body[Prefix.Length..].Replace('-', '+').Replace('_', '/');
        while (text.Length % 4 != 0)
        {
            text += '=';
        }

        // The text length is always at least the decoded length, so decoding never fails for lack
        // of room; n is the real byte count.
        byte[] raw = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, raw, out int n))
        {
            return null;
        }
        byte[] record = raw[..n];
        // At least one byte beyond the signature is needed for record[0] to exist.
        if (n <= 64)
        {
            return null;
        }
        byte[] payload = record[..^64];
        byte[] signature = record[^64..];
        switch (record[0])
        {
            case 1:
                // Version 1 is exactly a 21-byte payload plus the 64-byte signature.
                if (n != 85)
                {
                    return null;
                }
                return new Key(1, null, null, payload, signature);

            case 2:
                // Payload of 15 to 93 bytes, which leaves 6 to 84 bytes for the subscription text
                // that starts at byte 9.
                if (n is < 79 or > 157)
                {
                    return null;
                }
                // Big-endian day number in bytes 5 to 8: 00 00 4E 20 is day 20000.
                int ends = record[5] << 24 | record[6] << 16 | record[7] << 8 | record[8];
                // Each byte becomes the character with the same code; the check that follows
                // accepts only ASCII letters, digits and underscore.
                string sub = new(record[9..^64].Select(x => (char) x).ToArray());
                if (!sub.StartsWith("sub_") || !sub.All(c => c < 128 && (char.IsAsciiLetterOrDigit(c) || c == '_')))
                {
                    return null;
                }
                return new Key(2, ends, sub, payload, signature);

            default:
                return null;
        }
    }

    /// A decoded key whose signature checks against `publicKey`, or `null`.
    public static Key? Checked(string? key, byte[] publicKey)
    {
        Key? decoded = Decode(key);
        // Anything Decode rejects never reaches verification; a failed signature gives the same
        // null as a malformed key.
        if (decoded is null || !Ed25519.Verify(publicKey, decoded.Payload, decoded.Signature))
        {
            return null;
        }
        return decoded;
    }

    /// The shipped key as bytes, or `null` when it is not a 32-byte key.
    public static byte[]? RealKey
    {
        get
        {
            try
            {
                // Bad base64 throws FormatException, which is caught here and gives null.
                byte[] bytes = Convert.FromBase64String(PublicKey);
                return bytes.Length == 32 ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// Enforcement switches on together with a real key, and not before.
    public static bool Enforced => RealKey is not null;

    /// Rebuild a key from a payload and the signature for it.
    public static string Encode(byte[] payload, byte[] signature)
        => Prefix + Convert.ToBase64String(payload.Concat(signature).ToArray())
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// What ships.
    public const string PublicKey = "1MwNL7FZTBiqt0yO6uV1nnoFty4qA2Mq492F3vxDt40=";

    /// "28 Jun 2027", in the invariant culture, for the status line.
    public static string DayText(int day)
        => DateTimeOffset.FromUnixTimeSeconds(day * 86_400L)
            .UtcDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// The settings line, in the app's own words.
    public static string StatusLine(Verdict v) => v.State switch
    {
        State.Licensed => "Yours — bought once. Thank you.",
        State.Subscribed => "Subscribed · this month runs through " + DayText(v.LastDay),
        State.Trial => v.HoursLeft <= 1 ? "Free day · less than an hour left" : $"Free day · {v.HoursLeft} h left",
        State.Expired => "Your free day is over.",
        State.Lapsed => "Your subscription has ended.",
        _ => "Licences aren't switched on in this build.",
    };
}
