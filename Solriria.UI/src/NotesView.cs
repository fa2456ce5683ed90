/*
 * Shows a to-do list and a free-text notes area over a NotesStore, which holds all the data; the
 * view reads store state when it paints and passes edits through to the store. Typing in the notes
 * box calls store.Edit and starts the Debounce timer. SaveTick then asks NotesRules.SaveDueIn,
 * measured from lastEdit, whether to wait longer or to call SaveNow and repaint. Painting is split
 * in two: PaintTodos rebuilds every list row from scratch, and PaintNotes syncs the text, the
 * read-only state, the problem boxes and the status line. Flush and RefuseClose let the window
 * save, or hold back a close, when it wants to shut.
 */
using Solriria.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solriria.UI;

/// <summary>
/// The notes tab. A small to-do list on top, whose open items show on the tile; below it a
/// plain notes area.
///
/// It holds no notes of its own. <see cref="NotesStore"/> is the whole of them.
/// </summary>
public sealed class NotesView : Border
{
    public static readonly Color Ivory = Color.Parse("#F7F5F0");
    private static readonly IBrush IvoryBrush = new SolidColorBrush(Ivory);
    private static readonly IBrush CardBrush = new SolidColorBrush(Colors.White);
    private static readonly IBrush Hairline = new SolidColorBrush(Color.Parse("#E6E1D8"));
    private static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    private static readonly IBrush Mute = UI.Theme.Light.MuteBrush;
    public static readonly Color Soft = Color.Parse("#625C53");
    private static readonly IBrush SoftBrush = new SolidColorBrush(Soft);
    private static readonly IBrush Coral = new SolidColorBrush(UI.Theme.Light.CoralDeep);
    /// <summary>
    /// Hover and Press are the same dark color at alpha 16 and 28 out of 255, about 6% and 11%, so
    /// a pressed plain button reads darker than a hovered one.
    /// </summary>
    private static readonly IBrush Hover = new SolidColorBrush(Color.FromArgb(16, 28, 26, 23));
    private static readonly IBrush Press = new SolidColorBrush(Color.FromArgb(28, 28, 26, 23));
    private static readonly IBrush Clear = new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// SVG path data for the check mark that Tick draws inside a done item's filled circle.
    /// </summary>
    private const string Check = "M9 16.2 4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4z";

    private readonly NotesStore store;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Kept as fields because PaintTodos and PaintNotes update their text, visibility and enabled
    /// state long after the constructor built them.
    /// </summary>
    private readonly TextBlock count, todoProblem, notesProblem, status, caption;
    private readonly Button todoReveal, notesReveal, versions, add;
    private readonly Border todoProblemBox, notesProblemBox;
    private readonly StackPanel list;
    private readonly TextBox addBox, notesBox;

    /// <summary>
    /// Time of the most recent edit the store accepted; SaveTick measures the quiet period from
    /// here, and the constructor sets it when the store starts out unsaved.
    /// </summary>
    private DateTimeOffset lastEdit;
    /// <summary>
    /// painting is true only while PaintNotes writes store text into the box, so Typed can ignore
    /// that change. closeRefused is set by RefuseClose and cleared by the next accepted edit.
    /// </summary>
    private bool painting, closeRefused;
    /// <summary>
    /// Backing field for Reveal; a null value hides every button that would open a file or folder.
    /// </summary>
    private Action<string>? reveal;

    /// <summary>
    /// Starts at NotesRules.SaveAfter. SaveTick may shorten Interval to the remaining wait, and
    /// Typed resets it to SaveAfter before restarting it from stopped.
    /// </summary>
    internal readonly DispatcherTimer Debounce = new() { Interval = NotesRules.SaveAfter };

    /// <summary>
    /// The now parameter falls back to the wall clock; every timing decision reads time through it.
    /// The constructor builds the whole tree, then paints once, so the controls show store state
    /// before any input arrives.
    /// </summary>
    public NotesView(NotesStore store, Func<DateTimeOffset>? now = null)
    {
        this.store = store;
        this.now = now ?? (() => DateTimeOffset.Now);
        TextElement.SetFontFamily(this, UI.Theme.Brand);
        TextElement.SetFontSize(this, 14);
        TextElement.SetForeground(this, Ink);
        // Added to this control's own Styles, so the rules reach the plain buttons and bare text
        // boxes inside it.
        Styles.AddRange(Quiet());

        // Each tick goes through SaveTick, which decides between saving and waiting longer.
        Debounce.Tick += (_, _) => SaveTick();

        count = new TextBlock { FontSize = 13, Foreground = SoftBrush, VerticalAlignment = VerticalAlignment.Bottom,
                                Margin = new Thickness(0, 0, 2, 4) };
        count.Classes.Add("notes-count");

        Grid head = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Margin = new Thickness(4, 0, 4, 14) };
        head.Children.Add(new TextBlock { Text = "Notes", FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = Ink });
        Grid.SetColumn(count, 1);
        head.Children.Add(count);

        (todoProblemBox, todoProblem, todoReveal) = ProblemBox(() => Reveal?.Invoke(store.TodoPath));

        addBox = new TextBox { Watermark = "Add a to-do", MaxLength = 500,
                               VerticalAlignment = VerticalAlignment.Center };
        Bare(addBox, "todo-add");
        AutomationProperties.SetName(addBox, "Add a to-do");
        // Tunnel routing sees Enter before the TextBox does; marking it handled stops the box from
        // acting on it, and Add runs instead.
        addBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Add();
        }, RoutingStrategies.Tunnel);

        add = Plain(Word("Add", Coral, 13, FontWeight.SemiBold), "Add", Add);
        add.Padding = new Thickness(12, 0);
        add.Height = 32;
        add.Classes.Add("todo-add-button");
        addBox.PropertyChanged += (_, e) =>
        {
            // Keeps the Add button in step with the typed text: it is enabled only when the to-do
            // file is writable and NotesRules.Clean returns a value for the text.
            if (e.Property == TextBox.TextProperty) add.IsEnabled = !store.TodoReadOnly && NotesRules.Clean(addBox.Text) != null;
        };

        Grid adding = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                              MinHeight = 46, Margin = new Thickness(8, 0, 6, 0) };
        // A plus where the tick will be, so the box reads as the first row of the list.
        Border plus = new() { Width = 36, Height = 36,
                              Child = UI.Theme.Icon("M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z", 18, Mute) };
        adding.Children.Add(plus);
        Grid.SetColumn(addBox, 1);
        adding.Children.Add(addBox);
        Grid.SetColumn(add, 2);
        adding.Children.Add(add);

        list = new StackPanel();
        list.Classes.Add("todo-list");

        // The list scrolls once it is taller than 236 pixels; horizontal scrolling is off so long
        // items wrap.
        ScrollViewer scroll = new() { Content = list, MaxHeight = 236,
                                      HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        StackPanel todo = new();
        todo.Children.Add(todoProblemBox);
        todo.Children.Add(adding);
        todo.Children.Add(Rule(0));
        todo.Children.Add(scroll);

        Border todoCard = Card(todo);
        todoCard.Classes.Add("todo-card");

        caption = new TextBlock { Text = "Done items go 7 days after you tick them.", FontSize = 12,
                                  Foreground = SoftBrush, Margin = new Thickness(4, 6, 4, 0) };

        (notesProblemBox, notesProblem, notesReveal) = ProblemBox(() => Reveal?.Invoke(store.NotesPath));

        notesBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                 VerticalContentAlignment = VerticalAlignment.Top,
                                 Watermark = "Anything to keep — it's saved as you type.",
                                 LineHeight = 21 };
        Bare(notesBox, "notes-text");
        AutomationProperties.SetName(notesBox, "Notes");
        ScrollViewer.SetVerticalScrollBarVisibility(notesBox, ScrollBarVisibility.Auto);
        // Every change to Text goes through Typed, including the ones PaintNotes makes; the
        // painting flag filters those out.
        notesBox.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Typed(); };

        DockPanel writing = new();
        DockPanel.SetDock(notesProblemBox, Dock.Top);
        writing.Children.Add(notesProblemBox);
        writing.Children.Add(new Border { Padding = new Thickness(16, 12, 10, 12), Child = notesBox });

        Border notesCard = Card(writing);
        notesCard.Classes.Add("notes-card");

        status = new TextBlock { FontSize = 12, LineHeight = 16, TextWrapping = TextWrapping.Wrap,
                                 VerticalAlignment = VerticalAlignment.Center, Foreground = SoftBrush,
                                 Margin = new Thickness(0, 0, 8, 0) };
        status.Classes.Add("notes-status");
        versions = Plain(Word("Earlier versions", Coral, 12, FontWeight.SemiBold), "Earlier versions",
                         () => Reveal?.Invoke(store.VersionsDir));
        versions.Padding = new Thickness(8, 0);
        versions.Height = 32;
        versions.Classes.Add("notes-versions");

        // Six rows: heading, label, to-do card, caption, the notes card in the star row that takes
        // the leftover height, then the footer.
        Grid root = new() { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
                            Margin = new Thickness(20, 18, 20, 12) };
        void Row(Control c, int row)
        {
            Grid.SetRow(c, row);
            root.Children.Add(c);
        }
        Row(head, 0);
        Row(Label("To do"), 1);
        Row(todoCard, 2);
        Row(caption, 3);
        notesCard.Margin = new Thickness(0, 18, 0, 0);
        Row(notesCard, 4);
        Grid footer = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                              Margin = new Thickness(4, 6, 0, 0) };
        footer.Children.Add(status);
        Grid.SetColumn(versions, 1);
        footer.Children.Add(versions);
        Row(footer, 5);

        Background = IvoryBrush;
        Child = root;
        Paint();

        // What was typed before this, and never written out, goes out now: a close a moment
        // after opening must not be able to lose it.
        if (store.Unsaved)
        {
            // Timing starts as if an edit had just been made, so the carried-over text is saved
            // through the same quiet-period path as fresh typing.
            lastEdit = this.now();
            Debounce.Start();
        }
    }

    // ---------------------------------------------------------------- what the home sees

    /// <summary>Where it can be opened. Null where there is no file manager to open it in.</summary>
    public Action<string>? Reveal
    {
        get => reveal;
        // Repaints both halves because the reveal buttons and the versions link only show while
        // Reveal is non-null.
        set { reveal = value; Paint(); }
    }

    /// <summary>Open items, after this tab's own edits.</summary>
    public int OpenTodos => store.OpenTodos;

    /// <summary>Write what has not been written, now. True when the save took.</summary>
    public bool Flush()
    {
        // Stops the timer first so a pending tick does not save again right after this save. The
        // result is SaveNow's; PaintNotes refreshes the status either way.
        Debounce.Stop();
        bool whole = store.SaveNow();
        PaintNotes();
        return whole;
    }

    /// <summary>
    /// The tab is hidden: the two carets stop.
    /// </summary>
    public void Rest()
    {
        // A zero interval stops the blinking. Wake clears the local value so the style's or
        // default interval applies again.
        addBox.CaretBlinkInterval = TimeSpan.Zero;
        notesBox.CaretBlinkInterval = TimeSpan.Zero;
    }

    public void Wake()
    {
        addBox.ClearValue(TextBox.CaretBlinkIntervalProperty);
        notesBox.ClearValue(TextBox.CaretBlinkIntervalProperty);
    }

    /// <summary>
    /// The window asked to close and the save did not take.
    /// </summary>
    public void RefuseClose()
    {
        // The flag stays until Typed accepts an edit. PaintNotes shows the "close again" line only
        // while the store also reports Unsaved.
        closeRefused = true;
        PaintNotes();
    }

    /// <summary>Puts the caret in the add box.</summary>
    public void FocusAdd() => addBox.Focus();

    // ---------------------------------------------------------------- input

    private void Add()
    {
        // When the store rejects the text, the box keeps what was typed. On success the box
        // empties and the caret goes back into it for the next item.
        if (!store.AddTodo(addBox.Text)) return;
        addBox.Text = "";
        PaintTodos();
        addBox.Focus();
    }

    private void Toggle(string id)
    {
        // Passes the item id and the tick's class so PaintTodos can put focus back on the same
        // item's tick in its rebuilt row.
        store.Toggle(id);
        PaintTodos(id, "todo-tick");
    }

    private void Remove(string id)
    {
        store.Remove(id);
        // Repaints with no focus target, so focus is not moved onto another row.
        PaintTodos();
    }

    private void Typed()
    {
        if (painting) return;                  // the paint putting the file back is not an edit
        // Null text is treated as empty. When Edit returns false nothing else happens: lastEdit,
        // the close flag and the timer are left as they were.
        if (!store.Edit(notesBox.Text ?? "")) return;

        lastEdit = now();
        closeRefused = false;                  // fix the file and a held close can go through
        // A running timer is left alone and only lastEdit moves forward; SaveTick then sees the
        // later time and waits out the rest instead of saving early.
        if (!Debounce.IsEnabled)
        {
            Debounce.Interval = NotesRules.SaveAfter;
            Debounce.Start();
        }
    }

    /// <summary>Asks for the quiet before writing; writes only once it has been earned.</summary>
    internal void SaveTick()
    {
        Debounce.Stop();
        // A non-null result is the wait still owed, and the timer restarts for exactly that span.
        // A null result means the quiet has been earned, so the write happens now.
        if (NotesRules.SaveDueIn(lastEdit, now()) is { } owed)
        {
            Debounce.Interval = owed;
            Debounce.Start();
        }
        else
        {
            // The result is not checked here; any failure reaches the status line through the
            // store's problem and unsaved state.
            store.SaveNow();
            PaintNotes();
        }
    }

    // ---------------------------------------------------------------- paint

    private void Paint()
    {
        PaintTodos();
        PaintNotes();
    }

    private void PaintTodos(string? focusId = null, string? focusClass = null)
    {
        // Checked before the list is cleared, because clearing removes the focused button. It
        // counts only when a button in the affected item's row had focus.
        bool focusWasInList = focusId != null && list.Children.OfType<Grid>()
            .Any(g => (string?)g.Tag == focusId && g.Children.OfType<Button>().Any(b => b.IsFocused));

        int open = store.OpenTodos;
        // TileLine can return null, which leaves the count blank.
        count.Text = NotesRules.TileLine(open) ?? "";

        todoProblem.Text = store.TodoProblem ?? "";
        todoProblemBox.IsVisible = store.TodoProblem != null;
        // The "Show the file" link under a to-do problem needs both a read-only file and a Reveal
        // handler.
        todoReveal.IsVisible = store.TodoReadOnly && Reveal != null;
        addBox.IsEnabled = !store.TodoReadOnly;
        add.IsEnabled = !store.TodoReadOnly && NotesRules.Clean(addBox.Text) != null;

        // Rows are rebuilt on every paint, so each one picks up the current read-only state and
        // texts.
        list.Children.Clear();
        IReadOnlyList<TodoItem> todos = store.Todos;

        // Open first, then done.
        bool first = true;
        // Puts a hairline, indented 52, before every row except the first of its group; first is
        // reset before the done group, so its first row follows the header directly.
        void Add(Control c)
        {
            if (!first) list.Children.Add(Rule(52));
            first = false;
            list.Children.Add(c);
        }

        foreach (TodoItem t in todos.Where(t => !t.Done)) Add(Row(t));
        // Chooses the empty message: read-only gives "Nothing shown", no items at all gives
        // "Nothing to do.", and only done items gives "Nothing left to do."
        if (open == 0) Add(EmptyLine(store.TodoReadOnly ? "Nothing shown: the file is left as it is."
            : todos.Count == 0 ? "Nothing to do." : "Nothing left to do."));

        var done = todos.Where(t => t.Done).ToList();
        if (done.Count > 0)
        {
            TextBlock head = new() { Text = "Done", FontSize = 12, FontWeight = FontWeight.SemiBold,
                                     Foreground = Mute, Margin = new Thickness(16, 14, 16, 4) };
            head.Classes.Add("done-head");

            // A full-width rule and a "Done" header separate the done group from the open items
            // above.
            list.Children.Add(Rule(0));
            list.Children.Add(head);
            first = true;
            foreach (TodoItem t in done) Add(Row(t));
        }
        // The seven-day caption only shows when there are done items for it to refer to.
        caption.IsVisible = done.Count > 0;

        // The tick of the item just ticked is disabled, and a disabled control takes its
        // focus ring with it — so focus follows the work to where it went.
        if (focusWasInList)
        {
            // Finds the row with the same id in the new list and picks its button carrying
            // focusClass, or its first button when no class was given.
            Button? target = list.Children.OfType<Grid>()
                .FirstOrDefault(g => (string?)g.Tag == focusId)
                ?.Children.OfType<Button>()
                .FirstOrDefault(b => focusClass is null || b.Classes.Contains(focusClass));
            // Focusing with Tab navigation keeps the focus ring visible, as it would be after
            // keyboard movement.
            target?.Focus(NavigationMethod.Tab);
        }
    }

    private void PaintNotes()
    {
        if (notesBox.Text != store.Text)       // only when they differ, or the caret leaps home
        {
            // Setting Text raises PropertyChanged right away, so the flag has to be up around the
            // assignment for Typed to skip it.
            painting = true;
            notesBox.Text = store.Text;
            painting = false;
        }
        notesBox.IsReadOnly = store.NotesReadOnly;

        notesProblem.Text = store.NotesProblem ?? "";
        notesProblemBox.IsVisible = store.NotesProblem != null;
        // The notes reveal link also needs the file to exist on disk, unlike the to-do one.
        notesReveal.IsVisible = store.NotesReadOnly && Reveal != null && File.Exists(store.NotesPath);
        // CountVersions is called on every notes paint, so the link appears as soon as a first
        // version exists.
        versions.IsVisible = Reveal != null && store.CountVersions() > 0;

        (string line, bool waiting) =
            closeRefused && store.Unsaved
                ? ("Not saved — close again and it waits here, unsaved, until Solriria quits.", true)
            : store.NotesReadOnly
                ? ("Read-only: nothing is written.", false)
            : store.NotesProblem != null
                ? ("Not saved yet.", true)
            : store.NotesNote is { } note
                ? (note, false)
            : store.SavedAt is { } at
                ? ("Saved at " + at.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture), false)
            : ("Saved as you type.", false);
        // The first matching case wins: refused close while unsaved, read-only, a problem, a note
        // from the store, the last save time, and otherwise the default. The cases that mean "not
        // yet safe" are drawn in coral.
        status.Text = line;
        status.Foreground = waiting ? Coral : SoftBrush;
    }

    private Grid Row(TodoItem t)
    {
        bool readOnly = store.TodoReadOnly;    // what was drawn is what a tap does

        // A null action makes Plain build a disabled button. The accessible name carries the item
        // text, so each tick is told apart from the others.
        Button tick = Plain(Tick(t.Done), (t.Done ? "Mark as not done: " : "Mark as done: ") + t.Text,
                            readOnly ? null : () => Toggle(t.Id));
        tick.Width = tick.Height = 36;         // a real target, not the size of the mark
        tick.Classes.Add("todo-tick");

        TextBlock text = new()
        {
            Text = t.Text, FontSize = 14, LineHeight = 20,
            Foreground = t.Done ? Mute : Ink,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 11, 6, 11),
        };
        if (t.Done) text.TextDecorations = TextDecorations.Strikethrough;
        text.Classes.Add("todo-text");

        Button remove = Plain(UI.Theme.Icon("M19 6.41 17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z", 12, Mute),
                              "Remove: " + t.Text, readOnly ? null : () => Remove(t.Id));
        remove.Width = remove.Height = 32;
        remove.Classes.Add("todo-remove");
        ToolTip.SetTip(remove, "Remove");

        // Tag holds the item id; PaintTodos matches on it to find the row again after a rebuild.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                           Margin = new Thickness(8, 0, 8, 0), MinHeight = 44, Tag = t.Id };
        row.Classes.Add(t.Done ? "done-row" : "todo-row");
        row.Children.Add(tick);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(remove, 2);
        row.Children.Add(remove);
        return row;
    }

    private static Control Tick(bool done)
    {
        // A 20-pixel circle with a stroke; a done item's circle is filled with Mute and gets a
        // white check on top.
        Grid mark = new() { Width = 20, Height = 20,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(new Ellipse { Stroke = Mute, StrokeThickness = 1.5,
                                        Fill = done ? Mute : Clear });
        if (done) mark.Children.Add(UI.Theme.Icon(Check, 12, CardBrush));
        return mark;
    }

    private static TextBlock EmptyLine(string s)
    {
        TextBlock t = new() { Text = s, FontSize = 13, Foreground = Mute, Margin = new Thickness(16, 12, 16, 12) };
        t.Classes.Add("todo-empty");
        return t;
    }

    private static TextBlock Label(string s)
    {
        TextBlock t = new() { Text = s, FontSize = 13, FontWeight = FontWeight.SemiBold,
                              Foreground = SoftBrush, Margin = new Thickness(4, 0, 4, 6) };
        t.Classes.Add("notes-label");
        return t;
    }

    /// <summary>
    /// A centered text run used as button content.
    /// </summary>
    private static TextBlock Word(string s, IBrush fg, double size, FontWeight weight) => new()
    {
        Text = s, Foreground = fg, FontSize = size, FontWeight = weight,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// ClipToBounds keeps rows and hover backgrounds inside the 12-pixel rounded corners.
    /// </summary>
    private static Border Card(Control child) => new()
    {
        Background = CardBrush, BorderBrush = Hairline, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = child,
    };

    /// <summary>
    /// A 1-pixel hairline; the left margin indents it, for example 52 between list rows and 0 for
    /// full width.
    /// </summary>
    private static Border Rule(double left) => new()
    {
        Height = 1, Background = Hairline, Margin = new Thickness(left, 0, 0, 0),
    };

    /// <summary>
    /// Starts hidden. The paint methods fill in the text and set the visibility of the box and of
    /// the returned reveal button.
    /// </summary>
    private static (Border box, TextBlock text, Button reveal) ProblemBox(Action reveal)
    {
        TextBlock text = new() { FontSize = 12.5, LineHeight = 18, Foreground = Coral,
                                 TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("notes-problem");

        Button revealButton = Plain(Word("Show the file", Coral, 12.5, FontWeight.SemiBold), "Show the file", reveal);
        revealButton.Padding = new Thickness(0);
        revealButton.Height = 28;
        revealButton.HorizontalAlignment = HorizontalAlignment.Left;
        revealButton.Classes.Add("notes-reveal");

        Border box = new()
        {
            Padding = new Thickness(16, 12, 16, 8),
            BorderBrush = Hairline, BorderThickness = new Thickness(0, 0, 0, 1),
            IsVisible = false,
            Child = new StackPanel { Spacing = 2, Children = { text, revealButton } },
        };
        return (box, text, revealButton);
    }

    /// <summary>
    /// IsEnabled follows act, and no Click handler is attached when act is null, so the button does
    /// nothing.
    /// </summary>
    private static Button Plain(Control content, string name, Action? act)
    {
        Button b = new()
        {
            Content = content, Background = Clear, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand), IsEnabled = act != null,
        };
        b.Classes.Add("plain");
        AutomationProperties.SetName(b, name);
        if (act != null) b.Click += (_, _) => act();
        return b;
    }

    /// <summary>
    /// Strips the TextBox frame and padding so the box sits flush inside its card. The role class
    /// lets each box be told apart.
    /// </summary>
    private static void Bare(TextBox b, string role)
    {
        b.Classes.Add("bare");
        b.Classes.Add(role);
        b.Background = Clear;
        b.BorderThickness = new Thickness(0);
        b.Padding = new Thickness(0, 4);
        b.MinHeight = 0;
        b.FontSize = 14;
        b.Foreground = Ink;
        b.CaretBrush = Ink;
    }

    /// <summary>Press feedback for the plain buttons, and no frame on the bare boxes.</summary>
    private static IEnumerable<IStyle> Quiet()
    {
        yield return Rule(x => PlainPresenter(x, ":pointerover"),
                          (ContentPresenter.BackgroundProperty, Hover), (ContentPresenter.BorderBrushProperty, Clear));
        yield return Rule(x => PlainPresenter(x, ":pressed"),
                          (ContentPresenter.BackgroundProperty, Press), (ContentPresenter.BorderBrushProperty, Clear));
        yield return Rule(x => PlainPresenter(x, ":disabled"),
                          (ContentPresenter.BackgroundProperty, Clear), (ContentPresenter.BorderBrushProperty, Clear));
        yield return Rule(x => x.OfType<Button>().Class("plain").Class(":disabled"),
                          (OpacityProperty, 0.4));
        foreach (string state in new[] { ":pointerover", ":focus", ":disabled" })
            yield return Rule(x => BareBorder(x, state),
                              (Border.BackgroundProperty, Clear), (Border.BorderBrushProperty, Clear),
                              (Border.BorderThicknessProperty, new Thickness(0)));
    }

    /// <summary>
    /// Builds one Style with a setter for each property and value pair. This overload shares its
    /// name with the Border-making Rule(double) above.
    /// </summary>
    internal static Style Rule(Func<Selector, Selector> sel, params (AvaloniaProperty P, object V)[] set)
    {
        Style s = new(sel);
        foreach (var (p, v) in set) s.Setters.Add(new Setter(p, v));
        return s;
    }

    /// <summary>
    /// Reaches into the Button template's content presenter, which draws the background the state
    /// rules replace.
    /// </summary>
    internal static Selector PlainPresenter(Selector x, string state) =>
        x.OfType<Button>().Class("plain").Class(state).Template().OfType<ContentPresenter>()
         .Name("PART_ContentPresenter");

    /// <summary>
    /// Reaches into the TextBox template's border element, which draws the frame that Quiet
    /// removes.
    /// </summary>
    internal static Selector BareBorder(Selector x, string state) =>
        x.OfType<TextBox>().Class("bare").Class(state).Template().OfType<Border>()
         .Name("PART_BorderElement");
}
