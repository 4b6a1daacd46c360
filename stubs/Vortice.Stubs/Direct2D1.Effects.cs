// Stand-in for the built-in effects (namespace Vortice.Direct2D1.Effects) of the Vortice.Direct2D1
// 3.8.3 package, used on non-Windows builds only; Windows builds reference the real package.
//
// Written from the calls the application makes (BackgroundImageGenerator in Jaltedex.Services):
// only the Blend effect is declared. It constructs and keeps its settings; nothing is ever
// rendered.

namespace Vortice.Direct2D1.Effects;

/// <summary>The built-in Blend effect: combines input 0 (destination) and input 1 (source).</summary>
public sealed class Blend : ID2D1Effect
{
    public Blend(ID2D1DeviceContext context)
    {
    }

    public BlendMode Mode { get; set; }
}
