using System.Diagnostics;
using Solriria.Core;
using Interop.UIAutomationClient;

namespace Solriria.Windows;

/// <summary>
/// Ends a call through its own window: UI Automation reads the app's windows, finds the
/// leave control by its words and presses it, then presses a confirming button if one
/// appears. For Zoom, when no such control is found, the meeting window is closed instead.
/// </summary>
internal static class WinHangUp
{
    /// <summary>
    /// Pattern ids and control-type ids as UI Automation numbers them.
    /// </summary>
    private const int InvokeId = 10000, WindowId = 10009, LegacyId = 10018;
    private const int Button = 50000, Hyperlink = 50005, ListItem = 50007, MenuItem = 50011, SplitButton = 50031;
    /// <summary>
    /// These kinds can be pressed directly, and Search records their names in the report's list of
    /// buttons seen.
    /// </summary>
    private static readonly HashSet<int> Pressable = new() { Button, Hyperlink, ListItem, MenuItem, SplitButton };

    public static HangUpOutcome Run(CallApp app)
    {
        List<string> report = new() { "app " + app.Name };
        // Every exit goes through Done, so the report always ends with the outcome and is logged
        // exactly once.
        HangUpOutcome Done(HangUpOutcome outcome) { report.Add("outcome " + outcome); Log.HangUp(report); return outcome; }

        try
        {
            IUIAutomation2 auto = new CUIAutomation8();
            HashSet<int> pids = Pids(app);
            // With no running process there is nothing to inspect, which counts as no control
            // rather than as no call.
            if (pids.Count == 0) { report.Add("no process found"); return Done(HangUpOutcome.NotFound); }

            List<(IUIAutomationElement el, string name)> windows = Windows(auto, pids);
            report.Add("windows: " + string.Join(" | ", windows.Select(w => w.name)));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            List<string> seen = new();

            // The call's own window is tried first.
            var order = CallRules.CallWindowFirst(windows.Select(w => w.name).ToList());
            foreach (int i in order)
            {
                // The 4-second budget is checked only between windows. One Search can still take
                // its own 1.2 s, so the loop can overrun by about that much.
                if (clock.ElapsedMilliseconds > 4000) { report.Add("out of time"); break; }
                var hit = Search(auto, windows[i].el, false, seen);
                if (hit != null && Press(auto, hit.Value.el, hit.Value.pressable))
                {
                    report.Add($"pressed \"{hit.Value.name}\" in \"{windows[i].name}\"");
                    // This gives a confirmation prompt time to appear before Confirm looks for it.
                    Thread.Sleep(900);
                    // The app may ask to confirm leaving.
                    if (Confirm(auto, pids, report)) report.Add("then the confirm button");
                    return Done(HangUpOutcome.Pressed);
                }
            }

            // Only the first 120 distinct names go into the report, and the list itself stops
            // growing at 400.
            report.Add("buttons seen: " + string.Join(" · ", seen.Distinct().Take(120)));

            if (app.Name == "Zoom")
            {
                int[] meetings = CallRules.MeetingWindows(windows.Select(w => w.name).ToList());
                // If the app has windows but none is a meeting window, there is no call. If it has
                // no windows at all, there is no control.
                if (meetings.Length == 0) return windows.Count > 0 ? Done(HangUpOutcome.NoMeeting) : Done(HangUpOutcome.NotFound);
                if (windows[meetings[0]].el.GetCurrentPattern(WindowId) is IUIAutomationWindowPattern wp)
                {
                    wp.Close();
                    report.Add("closed the meeting window");
                    Thread.Sleep(900);
                    // When no confirm button is found, the windows are read again. The call counts
                    // as ended only if no meeting window remains.
                    return Confirm(auto, pids, report)
                        ? Done(HangUpOutcome.Pressed)
                        : Done(CallRules.MeetingWindows(Windows(auto, pids).Select(x => x.name).ToList()).Length == 0
                            ? HangUpOutcome.Pressed : HangUpOutcome.Asks);
                }
            }
            return Done(HangUpOutcome.NotFound);
        }
        catch (Exception e) { report.Add("error: " + e.Message); return Done(HangUpOutcome.NotFound); }
    }

    private static HashSet<int> Pids(CallApp app)
    {
        HashSet<int> pids = new();
        foreach (string name in app.Processes)
            foreach (Process p in Process.GetProcessesByName(name)) { pids.Add(p.Id); p.Dispose(); }
        return pids;
    }

    // Top-level windows (children of the desktop) that belong to the app's processes.
    private static List<(IUIAutomationElement el, string name)> Windows(IUIAutomation auto, HashSet<int> pids)
    {
        List<(IUIAutomationElement, string)> found = new();
        IUIAutomationElementArray all = auto.GetRootElement().FindAll(TreeScope.TreeScope_Children, auto.CreateTrueCondition());
        for (int i = 0; i < all.Length; i++)
        {
            IUIAutomationElement el = all.GetElement(i);
            // A window that closes or fails while being read is skipped.
            try { if (pids.Contains(el.CurrentProcessId)) found.Add((el, el.CurrentName ?? "")); } catch { }
        }
        return found;
    }

    // Finds the best-ranked leave control under a window by its name, then its help text,
    // then its automation id; at most 3000 elements and 1.2 seconds. confirmOnly skips ids.
    private static (IUIAutomationElement el, string name, bool pressable)? Search(IUIAutomation auto,
        IUIAutomationElement root, bool confirmOnly, List<string> seen)
    {
        IUIAutomationTreeWalker walk = auto.ControlViewWalker;
        Queue<IUIAutomationElement> queue = new();
        queue.Enqueue(root);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The lower rank wins. On a tie the earlier element stays, and in this breadth-first walk
        // that is the shallower one.
        int visited = 0; int best = int.MaxValue;
        (IUIAutomationElement el, string name, bool pressable)? found = null;
        while (queue.Count > 0 && visited < 3000 && clock.ElapsedMilliseconds < 1200)
        {
            var el = queue.Dequeue(); visited++;
            try
            {
                int type = el.CurrentControlType;
                string name = el.CurrentName ?? "", help = el.CurrentHelpText ?? "", id = el.CurrentAutomationId ?? "";
                if (Pressable.Contains(type) && name.Length > 0 && seen.Count < 400) seen.Add(name);
                // The first source that yields a rank decides. Once the name ranks, help text and
                // id are not consulted, even if they would rank better.
                int? rank = CallRules.Rank(name, confirmOnly) ?? CallRules.Rank(help, confirmOnly)
                         ?? (confirmOnly ? null : CallRules.RankIdentifier(id));
                if (rank is int r && r < best)
                {
                    best = r;
                    // When the element has no name, its automation id stands in for it in the
                    // report.
                    found = (el, name.Length > 0 ? name : id, Pressable.Contains(type));
                }
                // If reading an element throws before this point, its whole subtree is left out.
                for (IUIAutomationElement? child = walk.GetFirstChildElement(el); child != null;
                     child = walk.GetNextSiblingElement(child)) queue.Enqueue(child);
            }
            catch { }
        }
        return found;
    }

    // Presses the found control or, when it isn't a pressable kind, the nearest button
    // among its two parents.
    private static bool Press(IUIAutomation auto, IUIAutomationElement el, bool pressable)
    {
        IUIAutomationTreeWalker walk = auto.ControlViewWalker;
        IUIAutomationElement? target = el;
        // A pressable control is tried alone. Otherwise the element and up to two parents are
        // tried.
        for (int level = 0; level < (pressable ? 1 : 3) && target != null; level++)
        {
            try
            {
                // The found element is tried whatever its kind. Its parents are pressed only if
                // they are buttons or split buttons.
                if ((level == 0 || target.CurrentControlType == Button || target.CurrentControlType == SplitButton)
                    && target.GetCurrentPattern(InvokeId) is IUIAutomationInvokePattern inv)
                { inv.Invoke(); return true; }
                // The legacy default action is the fallback when Invoke isn't offered, and it is
                // used only when that action has a name.
                if ((level == 0 || target.CurrentControlType == Button || target.CurrentControlType == SplitButton)
                    && target.GetCurrentPattern(LegacyId) is IUIAutomationLegacyIAccessiblePattern legacy
                    && (legacy.CurrentDefaultAction ?? "").Length > 0)
                { legacy.DoDefaultAction(); return true; }
            }
            catch { }
            // The walk moves to the parent even after a failed attempt.
            target = walk.GetParentElement(target);
        }
        return false;
    }

    // Looks through the app's windows for a confirming button and presses it.
    private static bool Confirm(IUIAutomation auto, HashSet<int> pids, List<string> report)
    {
        List<string> seen = new();
        // The windows are read afresh, because a prompt may have opened as a new window.
        foreach ((IUIAutomationElement el, string name) in Windows(auto, pids))
        {
            var hit = Search(auto, el, true, seen);
            if (hit != null && Press(auto, hit.Value.el, hit.Value.pressable))
            { report.Add($"confirmed \"{hit.Value.name}\" in \"{name}\""); return true; }
        }
        return false;
    }

    // Brings a meeting client's own window to the front and returns whether it ended up
    // in front.
    public static bool BringToFront(CallApp app)
    {
        try
        {
            foreach (string name in app.Processes)
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Only the first process that has a main window is tried, and its result is
                    // returned even when it is false.
                    IntPtr window = p.MainWindowHandle; uint pid = (uint)p.Id; p.Dispose();
                    if (window == IntPtr.Zero) continue;
                    // A minimized window is restored first.
                    if (Native.IsIconic(window)) Native.ShowWindow(window, Native.SW_RESTORE);
                    Native.SetForegroundWindow(window);
                    // Success is judged by whose window is now in front, not by what
                    // SetForegroundWindow returns.
                    Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out uint front);
                    return front == pid;
                }
        }
        catch (Exception e) { Log.Write("front: " + e.Message); }
        return false;
    }

    // Reads the desktop's name, as a cheap check that UI Automation works.
    public static string Probe()
        => ((IUIAutomation2)new CUIAutomation8()).GetRootElement().CurrentName ?? "";
}
