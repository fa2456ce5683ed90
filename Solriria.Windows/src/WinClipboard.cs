using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Solriria.Core;

namespace Solriria.Windows;

// Reading the clipboard for the listener to call when it is told something went to it. Everything
// is read while Windows holds it open for this window.
static class WinClipboard {
    /// <summary>
    /// Zero until Listen has run; registered ids are always 0xC000 or above.
    /// </summary>
    static uint excludeFormat, historyFormat;

    // Whether Windows can be asked about the clipboard at all. Called once, on the same window the
    // reads then run on.
    public static bool Listen(IntPtr hwnd) {
        // The same name always gives the same id to every process, so these match the formats
        // other applications set.
        excludeFormat = Native.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
        historyFormat = Native.RegisterClipboardFormat("CanIncludeInClipboardHistory");
        return Native.AddClipboardFormatListener(hwnd);
    }

    public static bool Stop(IntPtr hwnd) => Native.RemoveClipboardFormatListener(hwnd);

    // The text on the clipboard, or null when there is none to keep.
    public static ClipItem? Read(IntPtr hwnd) {
        string? text = null;
        bool? history = null;
        var names = new List<string>();
        var app = ForegroundApp();

        // another program may be holding it: five tries, twenty milliseconds apart
        for (var trial = 0; ; trial++) {
            // Tries 0 to 4: five opens with four 20 ms pauses, about 80 ms at most before giving
            // up.
            if (Native.OpenClipboard(hwnd)) break;
            if (trial == 4) return null;
            Thread.Sleep(20);
        }
        // CloseClipboard runs only once the clipboard was opened, and runs even when a read
        // throws.
        try {
            for (var format = Native.EnumClipboardFormats(0); format != 0; format = Native.EnumClipboardFormats(format)) {
                if (format == excludeFormat) {
                    // Added under its known name, so the branch below does not look it up again.
                    names.Add("ExcludeClipboardContentFromMonitorProcessing");
                } else if (format >= 0xC000) {              // registered formats are the only ones listable by name
                    var name = new StringBuilder(128);
                    if (Native.GetClipboardFormatName(format, name, 128) > 0) names.Add(name.ToString());
                }
                // A nonzero value allows clipboard history and zero forbids it; null when the
                // format is absent or cannot be read.
                if (format == historyFormat) history = ReadDword(format) is { } d ? d != 0 : null;
            }

            var data = Native.GetClipboardData(13);   // CF_UNICODETEXT
            if (data != IntPtr.Zero) {
                var ptr = Native.GlobalLock(data);
                if (ptr != IntPtr.Zero) {
                    try {
                        // the block can run past the text, so stop at the NUL the text ends on
                        var n = (int)Math.Min(Native.GlobalSize(data) / 2, 500_001UL);
                        // Only the text before the first NUL is kept.
                        text = Marshal.PtrToStringUni(ptr, n)?.Split('\0')[0];
                    } finally { Native.GlobalUnlock(data); }
                }
            }
        } finally { Native.CloseClipboard(); }

        if (!ClipRules.Keep(names, history, app, text)) return null;
        return new ClipItem(text!, DateTimeOffset.Now, Pretty(app));
    }

    static int? ReadDword(uint format) {
        var data = Native.GetClipboardData(format);
        if (data == IntPtr.Zero) return null;
        var ptr = Native.GlobalLock(data);
        if (ptr == IntPtr.Zero) return null;
        try { return Marshal.ReadInt32(ptr); }
        finally { Native.GlobalUnlock(data); }
    }

    static string? ForegroundApp() {
        try {
            // Any failure, such as the process having already exited, gives null instead of
            // throwing.
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        } catch { return null; }
    }

    // Some fixed names, and for the rest the process name with its first letter capitalised.
    static string Pretty(string? app) => app switch {
        null or "" => "",
        "chrome" => "Chrome", "msedge" => "Edge", "firefox" => "Firefox", "explorer" => "Explorer",
        "WINWORD" => "Word", "EXCEL" => "Excel", "OUTLOOK" or "olk" => "Outlook",
        "ms-teams" => "Teams", "notepad" => "Notepad",
        _ => char.ToUpperInvariant(app[0]) + app[1..],
    };
}
