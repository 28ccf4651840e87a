// Stand-in for the part of Win2D (Microsoft.Graphics.Win2D) that Soundy uses: the Gaussian blur
// effect description and its two enums. Win2D is a renderer the registry does not serve; off Windows
// this plain stand-in lets the code build. It renders nothing: both callers sit in try/catch and fall
// back to no blur. On Windows the app references the real package instead.
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode { Soft, Hard }

public enum EffectOptimization { Speed, Balanced, Quality }

public sealed class GaussianBlurEffect : IGraphicsEffect
{
    public string Name { get; set; } = "";
    public float BlurAmount { get; set; } = 3f;
    public EffectBorderMode BorderMode { get; set; } = EffectBorderMode.Soft;
    public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
    public IGraphicsEffectSource? Source { get; set; }
}
