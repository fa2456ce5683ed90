// Stands in for Interop.UIAutomationClient (UI Automation's COM interop), which is not served and
// which Wine lacks. The tree is the desktop and, as its children, the visible top-level windows as
// user32 lists them, with their titles and process ids and no controls inside. A window offers the
// Window pattern (Close posts WM_CLOSE); every other pattern is null, as UI Automation says for an
// element that lacks it. Elements are read live, so a window that has gone throws on reading.
using System.Runtime.InteropServices;
using System.Text;

namespace Interop.UIAutomationClient;

/// <summary>
/// Builds elements from window handles on demand: the root wraps the desktop window, and the walker
/// and FindAll list the visible top-level windows afresh on each call, so sibling order follows
/// user32's list at that moment. Descendants scope and the control view stop at those windows,
/// where UI Automation would go on into the controls inside them.
/// </summary>
public enum TreeScope { TreeScope_None = 0, TreeScope_Element = 1, TreeScope_Children = 2, TreeScope_Descendants = 4, TreeScope_Subtree = 7 }

public interface IUIAutomationCondition { }

public interface IUIAutomationElementArray
{
    int Length { get; }
    IUIAutomationElement GetElement(int index);
}

public interface IUIAutomationElement
{
    IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);
    int CurrentProcessId { get; }
    string CurrentName { get; }
    int CurrentControlType { get; }
    string CurrentHelpText { get; }
    string CurrentAutomationId { get; }
    /// <summary>The pattern object for a UIA_*PatternId, or null when the element lacks it.</summary>
    object? GetCurrentPattern(int patternId);
}

public interface IUIAutomationTreeWalker
{
    IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element);
    IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element);
    IUIAutomationElement? GetParentElement(IUIAutomationElement element);
}

public interface IUIAutomationWindowPattern { void Close(); }
public interface IUIAutomationInvokePattern { void Invoke(); }
public interface IUIAutomationLegacyIAccessiblePattern
{
    string CurrentDefaultAction { get; }
    void DoDefaultAction();
}

public interface IUIAutomation
{
    IUIAutomationElement GetRootElement();
    IUIAutomationCondition CreateTrueCondition();
    IUIAutomationTreeWalker ControlViewWalker { get; }
}

public interface IUIAutomation2 : IUIAutomation { }

/// <summary>The automation object: the desktop and its top-level windows.</summary>
public sealed class CUIAutomation8 : IUIAutomation2, IUIAutomationTreeWalker
{
    public IUIAutomationElement GetRootElement() => new Element(GetDesktopWindow(), true);
    public IUIAutomationCondition CreateTrueCondition() => new TrueCondition();
    public IUIAutomationTreeWalker ControlViewWalker => this;

    public IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element)
        => ((Element)element).Root ? Element.Windows().FirstOrDefault() : null;

    public IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element)
    {
        var e = (Element)element;
        return e.Root ? null : Element.Windows().SkipWhile(w => w.Handle != e.Handle).Skip(1).FirstOrDefault();
    }

    public IUIAutomationElement? GetParentElement(IUIAutomationElement element)
        => ((Element)element).Root ? null : GetRootElement();

    private sealed class TrueCondition : IUIAutomationCondition { }

    private sealed class ElementArray(List<Element> elements) : IUIAutomationElementArray
    {
        public int Length => elements.Count;
        public IUIAutomationElement GetElement(int index) => elements[index];
    }

    private sealed class Element(nint handle, bool root = false) : IUIAutomationElement, IUIAutomationWindowPattern
    {
        private const int WindowPatternId = 10009, WindowControlTypeId = 50032, PaneControlTypeId = 50033;
        public nint Handle => handle;
        public bool Root => root;

        public static List<Element> Windows()
        {
            var found = new List<Element>();
            EnumWindows((h, _) => { if (IsWindowVisible(h)) found.Add(new Element(h)); return true; }, 0);
            return found;
        }

        /// <summary>
        /// The condition is ignored in this stub, so every element in scope comes back, whereas UI
        /// Automation returns only those that match it.
        /// </summary>
        public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition)
        {
            var all = new List<Element>();
            if ((scope & TreeScope.TreeScope_Element) != 0) all.Add(this);
            if (root && (scope & (TreeScope.TreeScope_Children | TreeScope.TreeScope_Descendants)) != 0) all.AddRange(Windows());
            return new ElementArray(all);
        }

        public int CurrentProcessId { get { Alive(); GetWindowThreadProcessId(handle, out var pid); return (int)pid; } }

        public string CurrentName
        {
            get
            {
                if (root) return "Desktop";
                Alive();
                var sb = new StringBuilder(GetWindowTextLength(handle) + 1);
                GetWindowText(handle, sb, sb.Capacity);
                return sb.ToString();
            }
        }

        public int CurrentControlType => root ? PaneControlTypeId : WindowControlTypeId;
        public string CurrentHelpText => "";
        public string CurrentAutomationId => "";
        public object? GetCurrentPattern(int patternId) => !root && patternId == WindowPatternId ? this : null;

        public void Close() { Alive(); PostMessage(handle, 0x0010, 0, 0); }   // WM_CLOSE

        // UIA_E_ELEMENTNOTAVAILABLE, as UI Automation throws for an element that has gone.
        private void Alive() { if (!IsWindow(handle)) throw new COMException("the window is gone", unchecked((int)0x80040201)); }
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint param);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint param);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetDesktopWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")] private static extern int GetWindowText(nint hwnd, StringBuilder text, int count);
    [DllImport("user32.dll", EntryPoint = "PostMessageW")] private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
