using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Solriria.UI;
using System;

namespace Solriria.Windows;

/// The script editor in a window of its own, centred on the screen; it closes once the script is saved.
internal sealed class PrompterEditorWindow : Window
{
    public readonly PrompterEditorView View;
    public PrompterEditorWindow(string text, Func<string, string?> save)
    {
        Title = "Solriria Prompter";
        // The minimum size keeps the editor usable when the window is shrunk.
        Width = 560; Height = 520; MinWidth = 420; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(PrompterEditorView.Ivory);
        FontFamily = UI.Theme.Brand;
        // If the icon cannot be loaded, the editor still opens.
        try { Icon = new WindowIcon(AssetLoader.Open(new System.Uri("avares://Solriria/Assets/tray.png"))); } catch { }
        View = new PrompterEditorView(text, save);
        // Closing on Saved means a failed save, which returns a message, leaves the editor open.
        View.Saved += Close;
        Content = View;
        // Opens with the focus in the text box and the caret at the end of the text.
        Opened += (_, _) => { View.Box.Focus(); View.Box.CaretIndex = View.Box.Text?.Length ?? 0; };
    }
}
