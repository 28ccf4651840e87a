/*
 * Holds lyrics-view presentation values as init-only properties with defaults, so a caller
 * overrides any of them in an object initializer and none can change after construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace SoundyNative.Controls;

/// <summary>Presentation settings for the lyrics view.</summary>
public sealed class LyricsLayout
{
    public double FontSize { get; init; } = 36;
    public double MaxWidth { get; init; } = 740;
    public double LineGap { get; init; } = 4;
    public double AnchorFraction { get; init; } = 0.33;
    public double InactiveOpacity { get; init; } = 0.34;
    public double ActiveScale { get; init; } = 1.07;
}
