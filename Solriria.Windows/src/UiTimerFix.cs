using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Solriria.Core;

namespace Solriria.Windows;

// Takes over the window procedure of the message window of Avalonia's Win32 dispatcher. On each of
// its WM_TIMER messages, Windows' timer is armed again for the time that Avalonia's due-time still has left.
[UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Avalonia's members are kept by the DynamicDependency attributes; lost, the fix is not installed and the self-test fails.")]
internal sealed class UiTimerFix {
    // the id of the timer that Avalonia's Win32 dispatcher sets on its message window
    static readonly IntPtr DispatcherTimerId = new(1);
    /// <summary>
    /// Win32 message and window-long values; they must match the platform's headers exactly.
    /// </summary>
    const uint WM_TIMER = 0x113;
    const int GWLP_WNDPROC = -4;
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")] static extern IntPtr CallWindowProc(IntPtr prev, IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SetTimer(IntPtr h, IntPtr id, uint ms, IntPtr proc);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate IntPtr WndProc(IntPtr h, uint msg, IntPtr w, IntPtr l);

    readonly Dispatcher? dispatcher;                 // set only once everything below was found
    readonly FieldInfo? due;                         // Dispatcher._osTimerSetTo
    readonly Func<long>? now;                        // Dispatcher.Now
    /// <summary>
    /// Nonzero only after a successful install: it is the window procedure every message is handed
    /// on to.
    /// </summary>
    IntPtr previous;
    WndProc? proc;                                   // kept alive while it's installed, or the GC takes it back
    /// <summary>
    /// Starts as null, so a due-time of null seen after a message does not arm anything.
    /// </summary>
    long? armedFor;                                  // the due-time that was last seen

    /// <summary>Window handling WM_TIMER for it: its message window.</summary>
    public IntPtr Window { get; }
    /// <summary>Why it couldn't be done, or null.</summary>
    public string? Broken { get; private set; }
    /// <summary>Listening, and the dispatcher's own window is the one being listened to.</summary>
    public bool Installed { get => previous != 0; }

    /// <summary>The one that was installed last.</summary>
    public static UiTimerFix? Current { get; private set; }
    /// <summary>Timers seen, times the timer was armed again, and timers kept from Avalonia: counts for the log.</summary>
    public long Timers { get; private set; }
    public long Rearmed { get; private set; }
    public long Swallowed { get; private set; }
    /// <summary>Off: the install and the count of timers stand, but the timer is never armed again.</summary>
    public bool Correct { get; set; } = true;

    /// <summary>Looked for through reflection, once, so a different Avalonia is found out about: _impl, _osTimerSetTo and Now
    /// in Dispatcher, _messageWindow in Win32DispatcherImpl.</summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Dispatcher))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, "Avalonia.Win32.Win32DispatcherImpl", "Avalonia.Win32")]
    public UiTimerFix(Dispatcher d) {
        try {
            var impl = typeof(Dispatcher).GetField("_impl", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(d)
                ?? throw new MissingMemberException("Dispatcher._impl");
            // Compared by name because the type is internal to Avalonia and cannot be referenced
            // directly.
            if (impl.GetType().Name != "Win32DispatcherImpl") throw new InvalidOperationException("not Avalonia's Win32 dispatcher (" + impl.GetType().Name + ")");
            Window = impl.GetType().GetField("_messageWindow", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(impl) is IntPtr w && w != 0 ? w
                : throw new MissingMemberException("Win32DispatcherImpl._messageWindow");
            due = typeof(Dispatcher).GetField("_osTimerSetTo", BindingFlags.Instance | BindingFlags.NonPublic);
            // Checking the type here is what lets Arm cast the field's value to long? without
            // another check.
            if (due?.FieldType != typeof(long?)) throw new MissingMemberException("Dispatcher._osTimerSetTo");
            // Avalonia's own clock, the one the queue's due-time is taken on
            MethodInfo? nowHook = typeof(Dispatcher).GetProperty("Now", BindingFlags.Instance | BindingFlags.NonPublic)?.GetMethod
                ?? throw new MissingMemberException("Dispatcher.Now");
            // Bound to this dispatcher instance, so calling now() reads that dispatcher's clock.
            now = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), d, nowHook);
            now();                                              // and working, because the length is computed with it every time
            // Assigned last, so a non-null dispatcher means every member above was found.
            dispatcher = d;
        } catch (Exception e) {
            Broken = e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>From the UI thread, or it says so in Broken.</summary>
    public bool Install() {
        // Repeated calls are harmless: they report the current state and never replace the
        // procedure twice.
        if (Broken != null || Installed) return Installed;
        if (dispatcher?.CheckAccess() != true) { Broken = "not on the UI thread"; return false; }
        try {
            // Stored in a field so the delegate lives as long as Windows holds its function
            // pointer.
            proc = Proc;
            var prev = SetWindowLongPtr(Window, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(proc));
            // SetWindowLongPtr returns 0 on failure; a window always has a procedure, so 0 cannot
            // be a real previous one.
            if (prev == 0) { Broken = "SetWindowLongPtr refused: " + Marshal.GetLastWin32Error(); proc = null; return false; }
            previous = prev;
            Current = this;
            return true;
        } catch (Exception e) {
            Broken = e.GetType().Name + ": " + e.Message;
            proc = null;
            return false;
        }
    }

    IntPtr Proc(IntPtr h, uint msg, IntPtr w, IntPtr l) {
        // nothing may leave this, or the exception runs into Windows' own message handling
        try { if (msg == WM_TIMER && w == DispatcherTimerId && Early()) return 0; } catch { }
        var r = CallWindowProc(previous, h, msg, w, l);
        // Handling a message can move Avalonia's due-time, so the timer is checked again after
        // every message.
        try { After(); } catch { }
        return r;
    }

    public bool Early() {
        // Counted before Arm, so WM_TIMER is still counted while Correct is off.
        Timers++;
        if (!Arm(always: true)) return false;
        Swallowed++;
        return true;
    }
    // after each message: arm again only when the due-time has changed
    public void After() => Arm(always: false);

    bool Arm(bool always) {
        // With any of these missing or off, Early returns false and every WM_TIMER reaches
        // Avalonia.
        if (!Correct || Broken != null || dispatcher == null || due == null || now == null) return false;
        long? want;
        try {
            want = (long?)due.GetValue(dispatcher);
            if (!always && want == armedFor) return false;
            // Recorded before SetTimer, so After does not retry the same due-time.
            armedFor = want;
            if (ReposRules.TimerRearmMs(want, now()) is { } delay) {
                // SetTimer with an id already set on this window replaces that timer, so
                // Avalonia's timer is re-armed rather than doubled.
                if (SetTimer(Window, DispatcherTimerId, (uint)delay, 0) == 0) { Broken = "SetTimer refused"; return false; }
                Rearmed++;
                return true;
            }
            return false;
        } catch (Exception e) {
            // Reflection can wrap the real error; the inner one is what goes into Broken.
            if (e is TargetInvocationException t && t.InnerException is { } inner) e = inner;
            Broken = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    public string Describe() => Broken is { } why ? "Avalonia's timer left as it is (" + why + ")"
        : !Installed ? "Avalonia's timer not listened to yet"
        : "Avalonia's timer armed for the time left: " + Timers + " WM_TIMER so far (" + Swallowed + " early), Windows' timer armed again " + Rearmed + " times";
}
