/*
 * Builds a prompter editing page: a title, a hint line, a white card holding a multi-line text
 * box, and a row with a count line, a status line and a Save button. The field `saved` holds the
 * last text the save callback accepted, and `Dirty` compares the box's current text against it.
 * Every text change runs `Count`, which refreshes the count and shows "Not saved yet" while dirty.
 * Save, from the button or Ctrl+S, passes the text to the callback: an error shows in the status
 * line, and success updates `saved` and raises `Saved`.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Solriria.Core;

namespace Solriria.UI;

/// <summary>
/// An ivory page with a paper sheet for your words. Save hands the text to the
/// owner's save callback, which returns an error message or null on success.
/// </summary>
public sealed class PrompterEditorView : Border
{
    public static readonly Color Ivory = Color.Parse("#F7F5F0");
    static readonly IBrush Card = Brushes.White;
    /// <summary>
    /// Same dark colour as the focus variant below, at alpha 0x1F (about 12%) against 0x59 (about
    /// 35%); the focus handlers swap between the two on the card border.
    /// </summary>
    static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(0x1F, 0x1C, 0x1A, 0x17));
    static readonly IBrush HairlineFocus = new SolidColorBrush(Color.FromArgb(0x59, 0x1C, 0x1A, 0x17));
    public static readonly Color MuteColor = Color.Parse("#6B655B");
    static readonly IBrush Ink = UI.Theme.Light.InkBrush;
    static readonly IBrush Mute = new SolidColorBrush(MuteColor);
    public static readonly Color ErrorColor = Color.Parse("#A8472A");

    public readonly TextBox Box;
    public readonly Button SaveButton;
    readonly TextBlock count, said;
    readonly Func<string, string?> save;
    /// <summary>
    /// Starts as the initial text and afterwards changes only in a successful `Save`.
    /// </summary>
    string saved;

    /// <summary>Fires after the save callback has taken the text without error.</summary>
    public event Action? Saved;
    /// <summary>
    /// Never null: a null `Box.Text` reads as "".
    /// </summary>
    public string Text => Box.Text ?? "";
    /// <summary>
    /// A plain string comparison, so editing and then restoring the exact saved text counts as
    /// clean again.
    /// </summary>
    public bool Dirty => Text != saved;

    public PrompterEditorView(string text, Func<string, string?> save)
    {
        this.save = save;
        // A null initial text becomes "", so the box starts with "" and `Dirty` starts false.
        saved = text ?? "";
        Background = new SolidColorBrush(Ivory);
        Padding = new Thickness(24, 20, 24, 20);

        var title = new TextBlock
        {
            Text = "Prompter", FontSize = 22, FontWeight = FontWeight.SemiBold,
            Foreground = Ink, FontFamily = UI.Theme.Brand,
        };
        var sub = new TextBlock
        {
            Text = "What you'll say, three lines at a time at the top of your screen, just under the webcam. Move a line with ‹ › or the mouse wheel.",
            FontSize = 13, Foreground = Mute, TextWrapping = TextWrapping.Wrap, LineHeight = 18,
            Margin = new Thickness(0, 4, 0, 14),
            FontFamily = UI.Theme.Brand,
        };

        // `AcceptsReturn` lets Enter add new lines, while Tab is not taken as input.
        Box = new TextBox
        {
            Text = saved, AcceptsReturn = true, AcceptsTab = false, TextWrapping = TextWrapping.Wrap,
            FontSize = 15, FontFamily = UI.Theme.Brand, Foreground = Ink, CaretBrush = Ink,
            Watermark = "Paste or type what you'll say",
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            MinHeight = 0, VerticalContentAlignment = VerticalAlignment.Top,
            SelectionBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xB9, 0x53, 0x2F)),
            SelectionForegroundBrush = Ink,
        };
        Box.Classes.Add("prompter-text");
        // Override the theme's own brush keys so the palette carries through:
        // our type, our card, our lines.
        foreach (string key in new[]
        {
            "TextControlBackground", "TextControlBackgroundPointerOver",
            "TextControlBackgroundFocused", "TextControlBorderBrush",
            "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused",
        })
            Box.Resources[key] = Brushes.Transparent;
        foreach (string key in new[]
        {
            "TextControlForeground", "TextControlForegroundPointerOver",
            "TextControlForegroundFocused",
        })
            Box.Resources[key] = Ink;
        foreach (string key in new[]
        {
            "TextControlPlaceholderForeground",
            "TextControlPlaceholderForegroundPointerOver",
            "TextControlPlaceholderForegroundFocused",
        })
            Box.Resources[key] = Mute;
        // With no focused border on the box itself, focus shows only through the card's hairline.
        Box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        AutomationProperties.SetName(Box, "Your text");

        var card = new Border
        {
            Background = Card, BorderBrush = Hairline, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12),
            Child = Box,
        };
        card.Classes.Add("prompter-card");
        // The card wraps the box, so the focus cue is drawn on the card's border.
        Box.GotFocus += (_, _) => card.BorderBrush = HairlineFocus;
        Box.LostFocus += (_, _) => card.BorderBrush = Hairline;

        count = new TextBlock { FontSize = 13, Foreground = Mute, FontFamily = UI.Theme.Brand};
        count.Classes.Add("prompter-count");
        said = new TextBlock
        {
            FontSize = 13, Foreground = Mute, FontFamily = UI.Theme.Brand,
            TextWrapping = TextWrapping.Wrap,
        };
        said.Classes.Add("prompter-said");

        var meta = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(count);
        meta.Children.Add(said);

        SaveButton = new Button
        {
            Content = "Save", FontSize = 14, FontWeight = FontWeight.SemiBold,
            FontFamily = UI.Theme.Brand,
            MinWidth = 88, MinHeight = 36, Padding = new Thickness(20, 0),
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SaveButton.Classes.Add("prompter-save");
        var hover = new SolidColorBrush(Color.Parse("#34312C"));
        SaveButton.Resources["ButtonBackground"] = Ink;
        SaveButton.Resources["ButtonBackgroundPointerOver"] = hover;
        SaveButton.Resources["ButtonBackgroundPressed"] = Brushes.Black;
        foreach (var k in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            SaveButton.Resources[k] = Brushes.White;
        foreach (var k in new[] { "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" })
            SaveButton.Resources[k] = Brushes.Transparent;
        // Both the button and Ctrl+S lead to the same `Save`.
        SaveButton.Click += (_, _) => Save();
        ToolTip.SetTip(SaveButton, "Save (Ctrl+S)");

        // Spans the card's width so the save and the count share its edges.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,Auto"),
            Margin = new Thickness(2, 14, 0, 0),
        };
        actions.Children.Add(meta);
        Grid.SetColumn(SaveButton, 2);
        actions.Children.Add(SaveButton);

        // Four rows: title, hint, the card taking all remaining height, and the actions row.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        layout.Children.Add(title);
        Grid.SetRow(sub, 1);
        layout.Children.Add(sub);
        Grid.SetRow(card, 2);
        layout.Children.Add(card);
        Grid.SetRow(actions, 3);
        layout.Children.Add(actions);
        Child = layout;

        // This runs on every change to the text property, including ones made in code, so the
        // count and status line stay current.
        Box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) Count();
        };
        // Tunnel routing lets this view see the key before the focused text box. Marking it
        // handled keeps the box from acting on it. The exact equality check means Ctrl+Shift+S
        // does not match.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.S && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                Save();
            }
        }, RoutingStrategies.Tunnel);
        // This fills the count line before the first edit.
        Count();
    }

    /// <summary>
    /// Each call resets the status colour to Mute and hides the line when clean. So the first edit
    /// after a failed save replaces the red error with "Not saved yet".
    /// </summary>
    void Count()
    {
        count.Text = PrompterRules.Count(Text);
        said.Text = Dirty ? "Not saved yet" : "";
        said.Foreground = Mute;
        said.IsVisible = said.Text.Length > 0;
    }

    /// <summary>
    /// There is no Dirty check here, so saving unchanged text still calls the callback and raises
    /// `Saved`.
    /// </summary>
    public void Save()
    {
        // The text is read once, so `saved` gets exactly the string the callback received.
        string text = Text;
        string? error;
        // A thrown exception is reported the same way as a returned message.
        try { error = save(text); }
        catch (Exception ex) { error = ex.Message; }

        // On failure `saved` stays as it was, so `Dirty` remains true.
        if (error != null)
        {
            said.Text = "Couldn't save: " + error;
            said.Foreground = new SolidColorBrush(ErrorColor);
            said.IsVisible = true;
            return;
        }

        // `saved` is updated before `Count`, so the status line clears. `Saved` is raised last,
        // after the view already shows the saved state.
        saved = text;
        Count();
        Saved?.Invoke();
    }
}
