/*
 * Marks Overlay as the only blend mode needing an offscreen composite.
 */
namespace Jaltedex.Model;

public static class BlendModeExtensions
{
    public static bool RequiresOffscreenComposite(this BlendMode mode) =>
        mode == BlendMode.Overlay;
}
