namespace Jaltedex.Model;

public static class LayerKindExtensions
{
    // Effect is applied across the whole canvas below it, so there is no
    // sensible place to "move" one; it is deliberately fixed.
    public static bool IsDirectlyManipulable(this LayerKind kind) => kind != LayerKind.Effect;
}
