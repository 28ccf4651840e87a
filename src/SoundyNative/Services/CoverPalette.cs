using Windows.UI;

namespace SoundyNative.Services;

/// <summary>
/// Extracted colour palette derived from a track's cover artwork.
/// Provides a rich set of tints for UI adaptation.
/// </summary>
public class CoverPalette
{
    /// <summary>The raw dominant/vibrant colour picked by the analyser.</summary>
    public Color Dominant { get; set; }

    /// <summary>Strong dark tint for backgrounds at ~18% the dominant colour.</summary>
    public Color DarkTint { get; set; }

    /// <summary>Deeper dark tint at ~8% the dominant colour.</summary>
    public Color DarkerTint { get; set; }

    /// <summary>Soft glow colour for ambient lighting (semi-transparent white).</summary>
    public Color Glow { get; set; }

    /// <summary>Mostly opaque white accent for UI elements.</summary>
    public Color SubtleAccent { get; set; }
}
