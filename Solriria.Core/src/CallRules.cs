using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Solriria.Core;

/// Rules for finding and hanging up calls, kept apart from the code that touches Windows.
/// Buttons are matched by their labels and identifiers.
public static class CallRules
{
    /// Microphone store keys: a path with '#' for its separators for unpackaged apps, of which
    /// the file name is kept, and a package family name for packaged ones.
    public static MicUser? FromKey(string keyName, bool nonPackaged)
    {
        if (string.IsNullOrWhiteSpace(keyName)) return null;

        if (!nonPackaged)
        {
            // The Id is lowercased to match the lowercase prefixes in Known. The shown name keeps
            // its case.
            return new(keyName.Trim().ToLowerInvariant(), true, keyName.Trim());
        }

        var hash = keyName.LastIndexOf('#');
        // With no '#', the whole key is taken as the file name.
        var path = hash < 0 ? keyName : keyName[(hash + 1)..];
        var file = path.Trim();

        // A key ending in '#' leaves nothing after it, so there is no user.
        return file.Length == 0 ? null : new(file.ToLowerInvariant(), false, file);
    }

    /// In use: it has started and not yet stopped. The start time stays after use ends,
    /// so it alone does not tell.
    public static bool InUse(long start, long stop) => start > 0 && stop == 0;

    private static readonly (string[] Exes, string[] Packages, CallApp App)[] Known =
    {
        (new[] { "zoom.exe" }, Array.Empty<string>(),              new("Zoom",       new[] { "Zoom" },                                false)),
        (new[] { "ms-teams.exe", "teams.exe" },
         new[] { "msteams_" },                                              new("Teams",      new[] { "ms-teams", "Teams" },                   false)),
        (new[] { "whatsapp.exe", "whatsapp.root.exe" },
         new[] { "5319275a.whatsappdesktop_" },                              new("WhatsApp",   new[] { "WhatsApp", "WhatsApp.Root" },           false)),
        (new[] { "slack.exe" }, new[] { "91750d7e.slack_" },                new("Slack",      new[] { "slack" },                               false)),
        (new[] { "discord.exe" }, Array.Empty<string>(),                    new("Discord",    new[] { "Discord" },                             false)),
        (new[] { "ciscocollabhost.exe", "webexmta.exe", "atmgr.exe", "webex.exe" },
         Array.Empty<string>(),                                             new("Webex",      new[] { "CiscoCollabHost", "webexmta", "atmgr", "Webex" }, false)),
        (new[] { "skype.exe" }, new[] { "microsoft.skypeapp_" },            new("Skype",      new[] { "Skype" },                               false)),
        (new[] { "telegram.exe" }, new[] { "telegrammessengerllp.telegramdesktop_" }, new("Telegram", new[] { "Telegram" }, false)),
        (new[] { "signal.exe" }, Array.Empty<string>(),                     new("Signal",     new[] { "Signal" },                              false)),
        (Array.Empty<string>(), new[] { "microsoft.yourphone_" },           new("Phone Link", new[] { "PhoneExperienceHost" },                 false)),
        (new[] { "chrome.exe" }, Array.Empty<string>(),                     new("Chrome",     new[] { "chrome" },                              true)),
        (new[] { "msedge.exe" }, Array.Empty<string>(),                     new("Edge",       new[] { "msedge" },                              true)),
        (new[] { "firefox.exe" }, Array.Empty<string>(),                    new("Firefox",    new[] { "firefox" },                             true)),
        (new[] { "brave.exe" }, Array.Empty<string>(),                      new("Brave",      new[] { "brave" },                               true)),
        (new[] { "opera.exe" }, Array.Empty<string>(),                      new("Opera",      new[] { "opera" },                               true)),
        (new[] { "vivaldi.exe" }, Array.Empty<string>(),                    new("Vivaldi",    new[] { "vivaldi" },                             true)),
        (Array.Empty<string>(), new[] { "thebrowsercompany.arc_" },         new("Arc",        new[] { "Arc" },                                 true)),
    };

    /// Labels of buttons that leave a call, in English, French and Arabic; an earlier one ranks higher.
    public static readonly string[] Words =
    {
        "end call", "hang up", "leave call", "leave meeting", "leave", "end", "disconnect",
        "raccrocher", "terminer l'appel", "mettre fin à l'appel", "quitter l'appel", "quitter la réunion", "quitter",
        "إنهاء المكالمة", "إنهاء", "مغادرة",
    };

    /// Labels ranked when only a confirmation's button is wanted.
    public static readonly string[] Confirm =
    {
        "leave meeting", "just leave the call", "leave the call",
        "quitter la réunion", "quitter simplement l'appel",
    };

    /// Labels that would end the call for every participant; a button with any of them is never ranked.
    public static readonly string[] ForEveryone =
    {
        "for all", "for everyone", "pour tous", "pour tout le monde", "end meeting", "terminer la réunion", "للجميع",
    };

    /// An identifier covers every language, so where there is one for the button these lists do
    /// not apply.
    private static readonly string[] IdWords =
    {
        "endcall", "callend", "hangup", "leavecall", "endthecall", "callhangup",
    };

    /// <summary>
    /// These are substrings looked for in a lowercased Zoom window title.
    /// </summary>
    public static readonly string[] MeetingHints =
    {
        "meeting", "réunion", "webinar", "webinaire", "اجتماع",
    };

    /// The rank a button's label earns, lower being better, or none; a label that ends the meeting
    /// for everyone gets none. `confirmOnly` ranks against Confirm instead of Words.
    public static int? Rank(string? label, bool confirmOnly = false)
    {
        var text = Normalize(label ?? "");

        // Phrases that would end the meeting for everyone are matched anywhere in the label, so
        // "leave meeting for all" gets no rank. Words, by contrast, must equal the whole label.
        if (text.Length == 0 || ForEveryone.Any(text.Contains)) return null;

        // Only an exact match ranks. "End call (Ctrl+E)" normalizes to "end call" and gets rank 0,
        // but "end call now" gets none.
        var rank = Array.IndexOf(confirmOnly ? Confirm : Words, text);
        return rank < 0 ? null : rank;
    }

    /// `msteams-calling-widget-hangup-call-btn` → "msteamscallingwidgethangupcallbtn". Letters only.
    public static int? RankIdentifier(string id)
    {
        // Only a to z survive, so accented letters, digits and separators all fall away.
        var letters = new string(id.ToLowerInvariant().Where(ch => ch is >= 'a' and <= 'z').ToArray());

        // These exclusions are checked before IdWords, so an identifier containing "hangup" and
        // "forall" still gets no rank.
        if (letters.Length == 0 || new[] { "forall", "everyone", "endmeeting" }.Any(letters.Contains))
        {
            return null;
        }

        // After every word, so a button whose words are known outranks its bare identifier.
        return IdWords.Any(letters.Contains) ? Words.Length : null;
    }

    /// Window indexes, those whose titles hint at a call or meeting first, then the rest, each in their order.
    public static int[] CallWindowFirst(IReadOnlyList<string> titles)
    {
        var hints = new[] { "call", "appel", "مكالمة", "meeting", "réunion", "zoom" };
        // The hints are substrings of the lowercased title, so any title containing "call" counts.
        bool Hinted(string t) => hints.Any(t.ToLowerInvariant().Contains);

        var indexes = Enumerable.Range(0, titles.Count).ToArray();
        // This is a stable split: ["Inbox", "Zoom Meeting", "Chat"] gives [1, 0, 2].
        return indexes.Where(i => Hinted(titles[i])).Concat(indexes.Where(i => !Hinted(titles[i]))).ToArray();
    }

    /// Indexes of Zoom windows whose titles hint at a meeting, leaving out scheduling windows.
    public static int[] MeetingWindows(IReadOnlyList<string> titles) =>
        Enumerable.Range(0, titles.Count)
            .Where(i =>
            {
                var title = titles[i].ToLowerInvariant();
                // "Zoom Meeting" is kept, while "Schedule Meeting - Zoom" is left out.
                return title.Contains("zoom")
                    && MeetingHints.Any(title.Contains)
                    && !title.Contains("schedule");
            })
            .ToArray();

    /// A label in lower case without icon glyphs, control or format characters, cut before any
    /// parenthesis and trimmed of punctuation and space.
    public static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);

        // Runes keep a surrogate pair together, so an emoji is dropped as a whole instead of
        // leaving half a pair behind.
        foreach (var rune in s.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // OtherSymbol and PrivateUse drop emoji and icon-font glyphs that screen readers
            // expose in labels.
            var dropped = category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
                       || category is UnicodeCategory.OtherSymbol or UnicodeCategory.OtherNotAssigned;
            if (!dropped) sb.Append(rune.ToString());
        }

        // A curly apostrophe becomes a straight one, so "l’appel" matches "l'appel" in Words.
        var text = sb.ToString().ToLowerInvariant().Replace('’', '\'');

        // Whatever follows a parenthesis, such as a shortcut, is not part of the words.
        var paren = text.IndexOf('(');
        if (paren >= 0) text = text[..paren];

        // Punctuation and space come off both ends, and double spaces collapse.
        text = text.Trim().Trim(PunctuationAndSpace(text));
        while (text.Contains("  ")) text = text.Replace("  ", " ");

        return text;
    }

    /// <summary>
    /// The set to trim is built from the text itself and applies only at the ends. "…end call."
    /// becomes "end call", and the inner apostrophe of "l'appel" stays.
    /// </summary>
    private static char[] PunctuationAndSpace(string t) =>
        t.Where(ch => char.IsWhiteSpace(ch) || char.IsPunctuation(ch)).Distinct().ToArray();

    /// The notice to show after a hang-up attempt, or none when the button was pressed.
    public static (string, string)? Pill(HangUpOutcome o, string app, bool front)
    {
        switch (o)
        {
            case HangUpOutcome.Pressed: return null;
            case HangUpOutcome.Asks: return (app + " is asking how to leave", "Answer there — Solriria never ends a meeting for everyone");
            case HangUpOutcome.NoMeeting: return ("No meeting open in " + app, "It's only holding the microphone — nothing to hang up");
            // Any outcome other than those above reports that no button was found.
            default: return ("No hang-up button found in " + app, front ? "It's in front — end the call there" : "Open " + app + " to end the call");
        }
    }

    /// The name to show for what holds the microphone: a known app's own name, else one made
    /// from its package or file name.
    public static string Name(MicUser u)
    {
        if (Identify(u) is { } known) return known.Name;

        var name = u.Shown.Length > 0 ? u.Shown : u.Id;

        if (u.Packaged)
        {
            // A package family name: drop the publisher hash and the publisher prefix.
            var underscore = name.IndexOf('_');
            // "pub.notes_x1" becomes "pub.notes" here, then "notes" below, and "Notes" when
            // returned.
            if (underscore > 0) name = name[..underscore];
            var dot = name.LastIndexOf('.');
            // A name ending in a dot is left whole, since nothing follows it.
            if (dot >= 0 && dot < name.Length - 1) name = name[(dot + 1)..];
        }
        else if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        // Only the first character is raised. An empty name falls back to "An app".
        return name.Length == 0 ? "An app" : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Known is searched in order and the first entry that matches wins. When none matches,
    /// FirstOrDefault gives the default tuple, whose App is null. Package prefixes are compared
    /// ordinally and executable names exactly, so both rely on FromKey having lowercased the Id.
    /// </summary>
    public static CallApp? Identify(MicUser u) =>
        Known.FirstOrDefault(entry => u.Packaged
            ? entry.Packages.Any(p => u.Id.StartsWith(p, StringComparison.Ordinal))
            : entry.Exes.Contains(u.Id)).App;

    /// Of whatever is on the microphone, which call to offer: the first known app that is not a
    /// browser wins, and a browser is offered only when no such app is there.
    public static (MicUser User, CallApp App)? Pick(IEnumerable<MicUser> onMic)
    {
        (MicUser, CallApp)? browser = null;

        foreach (var user in onMic)
        {
            // Apps absent from Known are never offered.
            if (Identify(user) is not { } app) continue;
            if (!app.Browser) return (user, app);
            // Only the first browser on the microphone is kept. A later known app that is not a
            // browser still replaces it.
            browser ??= (user, app);
        }

        return browser;
    }
}
