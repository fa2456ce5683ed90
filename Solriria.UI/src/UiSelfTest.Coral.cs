using Avalonia.Media;

namespace Solriria.UI;

public static partial class UiSelfTest
{
    /// <summary>The island's coral, and nothing else.</summary>
    static bool Coralish(IBrush? b) => b is ISolidColorBrush s && s.Color == Theme.Coral;
}
