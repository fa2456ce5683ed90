using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Channels;

namespace Solriria.UI;

public sealed class TrackInfo
{
    public string Title = "";
    public string Artist = "";
    public string App = "";
    public Avalonia.Media.Imaging.Bitmap? Art;
    public Color Accent = Color.FromRgb(140, 140, 150);
    public bool Playing;
    public TimeSpan At;
    /// <summary>
    /// Defaults to the moment this object is made.
    /// </summary>
    public DateTimeOffset AtWhen = DateTimeOffset.Now;
    public TimeSpan Length;
    // Whether going back and going to the next track are offered.
    public bool CanPrevious = true, CanNext = true;
}

/// A call in progress — which app owns it, whether you're muted in it, how long it's
/// been going.
public sealed class CallInfo
{
    public string App = "";
    /// <summary>
    /// This has three states: null means neither muted nor unmuted.
    /// </summary>
    public bool? Muted;
    /// <summary>
    /// This is local time, unlike TrackInfo.AtWhen's offset-aware stamp.
    /// </summary>
    public DateTime Since = DateTime.Now;
}
