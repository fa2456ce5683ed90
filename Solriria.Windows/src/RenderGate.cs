using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Solriria.Core;

namespace Solriria.Windows;

/// <summary>
/// Stops a window from being drawn by removing the Compositor from its
/// RenderLoop, and starts it again by adding it back.
///
/// The (IRenderLoop, CompositionTarget) overloads are internal to Avalonia, so
/// they are called by reflection; if their shape changes, the gate stops
/// working and the window keeps drawing.
///
/// Drawing off the UI thread is not a gate we can pass: with it enabled, a frame
/// may already be in flight when the clock stops, and the UI thread waits for it
/// while it paints. So drawing this way is refused outright, and a gate whose
/// call throws is failed once and then leaves the window drawing.
/// </summary>
[UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "Avalonia's members are kept by the DynamicDependency attributes; lost, the gate keeps drawing and the self-test fails.")]
[UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "As above.")]

internal sealed class RenderGate
{
    /// <summary>
    /// Null while the gate works; otherwise the last failure's exception type and message.
    /// </summary>
    public string? Broken { get; private set; }

    /// <summary>Whether the compositor is currently subscribed to the render
    /// loop.</summary>
    public bool Drawing { get; private set; } = true;

    private readonly object loop;

    private readonly object server;

    private readonly MethodInfo? add;

    private readonly MethodInfo? remove;

    private const BindingFlags Inner = BindingFlags.Instance | BindingFlags.NonPublic;

    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Compositor))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.PublicProperties,
        "Avalonia.Rendering.RenderLoop", "Avalonia.Base")]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods, "Avalonia.Rendering.IRenderLoop", "Avalonia.Base")]
    public RenderGate()
    {
        try
        {
            var compositor = Compositor.TryGetDefaultCompositor()
                ?? throw new InvalidOperationException("no compositor");
            loop = typeof(Compositor).GetProperty("Loop", Inner)?.GetValue(compositor)
                ?? throw new MissingMemberException("Compositor.Loop");
            server = typeof(Compositor).GetProperty("Server", Inner)?.GetValue(compositor)
                ?? throw new MissingMemberException("Compositor.Server");
            add = Find(loop.GetType(), "Add", server.GetType());
            remove = Find(loop.GetType(), "Remove", server.GetType());

            // A missing or unreadable RunsInBackground counts as off-thread, so only an explicit
            // false lets the gate work.
            bool offThread = loop.GetType().GetProperty("RunsInBackground")?.GetValue(loop) is not false;
            // A missing or unreadable property counts as no synchronous commits on the UI thread.
            bool commitsOnUiThread = typeof(Compositor).GetProperty("UseUiThreadForSynchronousCommits", Inner)
                ?.GetValue(compositor) is true;
            if (!ReposRules.DrawingMayStop(offThread, commitsOnUiThread))
                throw new InvalidOperationException("drawn off the UI thread: a paint while stopped would wait for the clock");
        }
        catch (Exception e)
        {
            Broken = $"{e.GetType().Name}: {e.Message}";
            // With both methods null, Draw and Pause return at once and Drawing stays true, so the
            // window keeps drawing.
            add = remove = null;
        }
    }

    /// <summary>
    /// Takes the first public one-parameter overload that accepts the server's type; a miss throws
    /// into the constructor's catch.
    /// </summary>
    private static MethodInfo Find(Type t, string name, Type arg) =>
        t.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(m => m.Name == name && m.GetParameters() is [var p]
                                 && p.ParameterType.IsAssignableFrom(arg))
        ?? throw new MissingMemberException(t.Name + "." + name);

    /// <summary>The window is showing, so it must be drawn. Idempotent. Says
    /// nothing: drawing is the window's normal state, and only stopping it is
    /// news.</summary>
    public void Draw()
    {
        if (Drawing || add is null)
            return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted call runs the Drawing check again on the UI thread, so several posts add
            // the compositor once.
            Dispatcher.UIThread.Post(Draw);
            return;
        }
        try
        {
            add.Invoke(loop, new[] { server });
            // Set only after the call returns, so a throwing Add leaves Drawing false.
            Drawing = true;
        }
        catch (Exception e)
        {
            Fail("start", e);
        }
    }

    /// <summary>Stops drawing the window. Only on the UI thread, and not once
    /// the gate is broken.</summary>
    public void Pause()
    {
        // A failed Pause sets Broken and bars later Pauses, but Draw still checks only add, so a
        // failed start can be retried.
        if (!Drawing || Broken is not null || remove is null)
            return;
        // Unlike Draw, a Pause from another thread is dropped, not posted, so the window keeps
        // drawing.
        if (!Dispatcher.UIThread.CheckAccess())
            return;
        try
        {
            remove.Invoke(loop, new[] { server });
            Drawing = false;
        }
        catch (Exception e)
        {
            Fail("stop", e);
            // Better a window that keeps drawing than one whose state is in
            // doubt.
            try { add?.Invoke(loop, new[] { server }); } catch { }
        }
    }

    private void Fail(string what, Exception e)
    {
        // Reflection wraps the callee's exception, so the inner one is logged to name the real
        // cause.
        if (e is TargetInvocationException and { InnerException: { } inner })
            e = inner;
        Broken = $"{what}: {e.GetType().Name}: {e.Message}";
        Log.Write("drawing: Avalonia's clock did not " + Broken + "; it keeps drawing");
    }

    /// <summary>What the drawing is built on, and which clock drives it.</summary>
    public static string Describe()
    {
        string kind;
        // A null graphics service is reported as software drawing.
        try { kind = Service(typeof(Avalonia.Platform.IPlatformGraphics)) is { } g ? g.GetType().Name : "software"; }
        catch (Exception e) { kind = "unreadable (" + e.GetType().Name + ")"; }
        return "renderer " + kind + ", clock " + (Clock()?.GetType().Name ?? "unreadable");
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicProperties,
        "Avalonia.Rendering.RenderLoop", "Avalonia.Base")]
    private static object? Clock()
    {
        try
        {
            // With no default compositor the lookup yields null, which Describe reports as
            // unreadable.
            var loop = typeof(Compositor).GetProperty("Loop", BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(Compositor.TryGetDefaultCompositor());
            return loop?.GetType().GetProperty("Timer", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(loop);
        }
        catch { return null; }
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(AvaloniaLocator))]
    private static object? Service(Type t)
    {
        var loc = typeof(AvaloniaLocator).GetProperty("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                  ?? throw new MissingMemberException("AvaloniaLocator.Current");
        return (loc.GetType().GetMethod("GetService", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    new[] { typeof(Type) })
                ?? throw new MissingMemberException("AvaloniaLocator.GetService"))
            .Invoke(loc, new object[] { t });
    }

    /// <summary>How many subscribers the render timer has, read from its
    /// private counter; null if it cannot be read.</summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, "Avalonia.Rendering.DefaultRenderTimer", "Avalonia.Base")]
    public static int? ClockSubscribers()
    {
        var clock = Clock();
        // GetField does not return private fields declared on a base type, so each base class is
        // searched in turn.
        for (Type? t = clock?.GetType(); t is not null; t = t.BaseType)
            if (t.GetField("_subscriberCount", Inner) is { } f)
                return f.GetValue(clock) as int?;
        return null;
    }
}
