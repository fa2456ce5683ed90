/*
 * Shows a dark three-line prompter panel that pages through a text one line at a time.
 * PrompterState keeps the split lines, the current position, a capture status and the unspent
 * wheel scroll, and raises Changed whenever what is shown would differ. PrompterOverlay builds its
 * header, line rows, empty placeholder and note once, subscribes Paint to Changed, and redraws
 * every part, including its own height, from the state on each event. Its buttons and mouse wheel
 * only call back into the state, so every change takes the path state, then Changed, then Paint.
 * Splitting, clamping, stepping, counter text, notes and heights all come from PrompterRules.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Solriria.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace Solriria.UI;

/// <summary>What the overlay shows: the text, its lines and the current position.</summary>
public sealed class PrompterState
{
    public string Text { get; private set; } = "";
    public IReadOnlyList<string> Lines { get; private set; } = Array.Empty<string>();
    public int Position { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>
    /// Setting this through the Capture property fires Changed, because the overlay's note and
    /// height depend on it.
    /// </summary>
    private PrompterRules.Capture capture;
    /// <summary>
    /// Wheel scroll left over after whole steps are taken, carried into the next wheel event.
    /// </summary>
    private double wheelRest;

    public event Action? Changed;

    public bool Empty => Lines.Count == 0;

    public PrompterRules.Capture Capture
    {
        get => capture;
        // Repeated assignments of the same value raise no event, so the overlay is not repainted
        // for nothing.
        set { if (value == capture) return; capture = value; Changed?.Invoke(); }
    }

    /// <summary>
    /// Replaces the text and re-splits it. The old position is clamped against the new line count
    /// so it never points past a shorter text. Changed always fires here, even when the text is
    /// unchanged.
    /// </summary>
    public void SetText(string text, string? problem = null)
    {
        Text = text ?? "";
        Lines = PrompterRules.Lines(Text, PrompterRules.MaxChars);
        Position = PrompterRules.Clamp(Position, Lines.Count);
        Problem = problem;
        // Leftover scroll belongs to the old text, so it is dropped rather than moving the new
        // one.
        wheelRest = 0;
        Changed?.Invoke();
    }

    public void Step(int by)
    {
        var to = PrompterRules.Step(Position, by, Lines.Count);
        // Hitting either end yields the same position, and then no event fires.
        if (to == Position) return;
        Position = to;
        Changed?.Invoke();
    }

    /// <summary>
    /// Adds this delta to the stored remainder. PrompterRules.Wheel returns whole steps plus what
    /// is left, and only whole steps move the position.
    /// </summary>
    public void Wheel(double deltaY)
    {
        var (steps, rest) = PrompterRules.Wheel(wheelRest, deltaY);
        wheelRest = rest;
        if (steps != 0) Step(steps);
    }

    /// <summary>Start of the text.</summary>
    public void Rewind()
    {
        // Cleared even when already at the start, so a half-finished scroll does not carry over.
        wheelRest = 0;
        if (Position == 0) return;
        Position = 0;
        Changed?.Invoke();
    }
}

public sealed class PrompterOverlay : Border
{
    private readonly PrompterState s;
    /// <summary>
    /// Built once in the constructor; Paint only changes their text and visibility.
    /// </summary>
    private readonly TextBlock above, current, below, counter, note, empty, emptyLine;
    private readonly Control rows, blank;
    private readonly Btn back, forward;

    // Glyph paths on a 24px box, drawn filled rather than stroked.
    public const string ChevronLeft  = "M15.41 7.41 14 6l-6 6 6 6 1.41-1.41L10.83 12z";
    public const string ChevronRight = "M10 6 8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z";
    public const string Pencil       = "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04a1 1 0 0 0 0-1.41l-2.34-2.34a1 1 0 0 0-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";
    public const string Cross        = "M19 6.41 17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";

    public PrompterOverlay(PrompterState state, Action edit, Action close)
    {
        s = state;

        Width = PrompterRules.Width;
        Background = UI.Theme.ShellBrush;
        CornerRadius = new CornerRadius(0, 0, 8, 8);
        ClipToBounds = true;
        VerticalAlignment = VerticalAlignment.Top;

        // Both chevrons only step the shared state; the new position reaches the screen through
        // Changed and Paint.
        back = new Btn(Glyph(ChevronLeft, 20, null), "Previous line", () => s.Step(-1), "prompter-back");
        forward = new Btn(Glyph(ChevronRight, 20, null), "Next line", () => s.Step(1), "prompter-forward");
        counter = Line("", 12, UI.Theme.T3);
        counter.Classes.Add("prompter-counter");
        counter.Margin = new Thickness(6, 0, 0, 0);
        // Tabular figures keep the counter the same width as its digits change.
        counter.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };

        var transport = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 0) };
        transport.Children.Add(back);
        transport.Children.Add(forward);
        transport.Children.Add(counter);

        var editMark = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        editMark.Children.Add(Glyph(Pencil, 14, UI.Theme.T1));
        editMark.Children.Add(Line("Edit", 14, UI.Theme.T1));
        var chip = new Border
        {
            Height = 32,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(4),
            Background = UI.Theme.Well,
            Child = editMark,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var editButton = new Btn(chip, "Edit the text", edit, "prompter-edit");
        var closeButton = new Btn(Glyph(Cross, 18, null), "Close the prompter", close, "prompter-close");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 4, 0) };
        actions.Children.Add(editButton);
        actions.Children.Add(closeButton);

        // The empty middle star column pushes the actions to the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = 40 };
        header.Children.Add(transport);
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);

        above = Row("prompter-above");
        current = Row("prompter-current");
        below = Row("prompter-below");

        // Each row is held in a Viewbox so a longer draft shrinks to fit rather than being cut off
        // on the left. StretchDirection.DownOnly keeps a row from ever being scaled *up* past its
        // 28px band — short text still renders at the exact pinned type size — and the column's fixed
        // slot keeps the panel's height constant whatever the draft says.
        var rows = new StackPanel();
        rows.Children.Add(Fit(above));
        rows.Children.Add(Fit(current));
        rows.Children.Add(Fit(below));
        // The local of the same name is copied into the field so Paint can toggle it.
        this.rows = rows;

        empty = Line("Write your text first", 20, UI.Theme.T1);
        empty.Classes.Add("prompter-empty");
        emptyLine = Line("", 14, UI.Theme.T2);
        emptyLine.Classes.Add("prompter-empty-line");
        var blankPanel = new StackPanel();
        // The blank panel copies the three row bands, its first left empty, so swapping it for the
        // rows keeps the body height unchanged.
        blankPanel.Children.Add(new Border { Height = PrompterRules.Row });
        blankPanel.Children.Add(new Border { Height = PrompterRules.Row, Child = Center(empty) });
        blankPanel.Children.Add(new Border { Height = PrompterRules.Row, Child = Center(emptyLine) });
        blank = blankPanel;

        // Both children share one cell, and Paint makes exactly one of them visible.
        var body = new Panel { Margin = new Thickness(20, 4, 20, 12) };
        body.Children.Add(rows);
        body.Children.Add(blank);

        note = Line("", 12, UI.Theme.T2);
        note.Classes.Add("prompter-note");
        note.HorizontalAlignment = HorizontalAlignment.Center;
        note.VerticalAlignment = VerticalAlignment.Top;
        note.Height = PrompterRules.NoteRow;

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(body);
        content.Children.Add(note);

        // The prompter is dark on every theme variant.
        var dark = new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Dark, Child = content };
        Child = dark;

        // handledEventsToo lets the wheel step lines even when a child has already handled the
        // event, and marking it handled stops it from bubbling to any scrolling parent.
        AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            s.Wheel(e.Delta.Y);
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        s.Changed += Paint;
        // One paint now, so the first frame matches the state before any event fires.
        Paint();
    }

    /// <summary>
    /// Depends only on whether the capture status has a note, which is why the note row adds
    /// height.
    /// </summary>
    public double PanelHeight => PrompterRules.Height(PrompterRules.Note(s.Capture) != null);

    private void Paint()
    {
        // A missing neighbour, such as the line above the first, shows as an empty row.
        string At(int? i) => i is { } x ? s.Lines[x] : "";
        var around = PrompterRules.Around(s.Position, s.Lines.Count);

        above.Text = At(around.Above);
        current.Text = At(around.Current);
        below.Text = At(around.Below);
        counter.Text = PrompterRules.Counter(s.Position, s.Lines.Count);

        rows.IsVisible = !s.Empty;
        blank.IsVisible = s.Empty;
        // A reported problem takes the place of the default hint.
        emptyLine.Text = s.Problem ?? "Three lines at a time, here under your webcam";

        // With no lines the transport controls are hidden entirely, not just disabled.
        back.IsVisible = forward.IsVisible = counter.IsVisible = !s.Empty;
        // The arrows are greyed out whenever the current line has no neighbour on that side.
        back.Enabled = around.Above is not null;
        forward.Enabled = around.Below is not null;

        note.Text = PrompterRules.Note(s.Capture) ?? "";
        // An empty note is hidden so it takes no room.
        note.IsVisible = note.Text.Length > 0;

        // Reassigned on every paint so the panel grows or shrinks when the note appears or goes
        // away.
        Height = PanelHeight;
    }

    private static TextBlock Row(string role)
    {
        // Only the middle row is bright and semibold; the rows above and below are dimmer.
        bool current = role == "prompter-current";
        var t = Line("", 20, current ? UI.Theme.T1 : UI.Theme.T2, current ? FontWeight.SemiBold : FontWeight.Normal);
        t.Classes.Add("prompter-line");
        t.Classes.Add(role);
        return t;
    }

    /// <summary>A row's own 28px band, inside which the text shrinks to fit but never grows.</summary>
    private static Control Fit(TextBlock t)
    {
        // The band's height stays fixed whatever the Viewbox does inside it.
        var band = new Border { Height = PrompterRules.Row };
        band.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = t,
        };
        return band;
    }

    private static Control Center(TextBlock t)
    {
        // Changes the given TextBlock itself and returns it, so no wrapper is added.
        t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }

    internal static TextBlock Line(string text, double size, IBrush fg, FontWeight weight = FontWeight.Normal) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = fg,
            FontWeight = weight,
            FontFamily = UI.Theme.Font,
            // Line heights are pinned so the overlay's heights come out exact.
            LineHeight = size == 12 ? 16
                       : size == 14 ? 20
                       : size == 20 ? 28
                       : double.NaN,
            VerticalAlignment = VerticalAlignment.Center,
            // One row per line; a longer line shrinks in its Viewbox instead of wrapping.
            TextWrapping = TextWrapping.NoWrap,
        };

    /// <summary>A chevron or a pencil drawn at any size.</summary>
    internal static Control Glyph(string data, double size, IBrush? fill = null) =>
        new Path
        {
            Data = Geometry.Parse(data),
            Fill = fill ?? UI.Theme.T2,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// A Border that acts as a button: a left click released inside it runs the action, and hover
    /// and disabled looks are done by hand.
    /// </summary>
    public sealed class Btn : Border
    {
        private readonly Border face;
        private readonly Action act;
        private readonly IBrush? rest;
        private readonly bool fill;
        private bool enabled = true;

        public Btn(Control content, string name, Action act, string role)
        {
            this.act = act;

            // A control that brings its own surface — the Edit chip — is the button. Anything else is
            // laid on a transparent square of the same hit target.
            face = content as Border ?? new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(4),
                Child = content,
            };
            rest = face.Background;
            // A face with no background of its own shows hover by fading in the Well brush. One
            // that already has a surface, like the chip, dims its opacity instead.
            fill = rest is null;
            if (fill)
            {
                face.Background = Brushes.Transparent;
                face.Transitions = new Transitions { new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(Motion.HoverMs) } };
            }

            MinWidth = 40;
            MinHeight = 40;
            Background = Brushes.Transparent; // makes the whole square a hit target
            VerticalAlignment = VerticalAlignment.Center;
            Child = face;
            Cursor = new Cursor(StandardCursorType.Hand);
            Classes.Add("prompter-button");
            Classes.Add(role);

            AutomationProperties.SetName(this, name);
            ToolTip.SetTip(this, name);

            PointerEntered += (_, _) => { if (enabled) { if (fill) face.Background = UI.Theme.Well; else Opacity = 0.86; } };
            // A button that is disabled drops back to its dim opacity, not full.
            PointerExited += (_, _) => { if (fill) face.Background = Brushes.Transparent; else Opacity = enabled ? 1 : 0.45; };
            PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left || !enabled) return;
                var p = e.GetPosition(this);
                // Releasing outside the bounds cancels the click, so pressing and then dragging
                // off the button does nothing.
                if (p.X < 0 || p.Y < 0 || p.X > Bounds.Width || p.Y > Bounds.Height) return;
                // Handled stops the release from reaching parent controls as well.
                e.Handled = true;
                act();
            };
        }

        /// <summary>
        /// Can be set while the pointer is over the button. Disabling clears any hover fill, so the
        /// button is not left highlighted.
        /// </summary>
        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                Opacity = value ? 1 : 0.45;
                Cursor = value ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
                if (!value && fill) face.Background = Brushes.Transparent;
            }
        }
    }
}
