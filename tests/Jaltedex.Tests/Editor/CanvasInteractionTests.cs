/*
 * Tests CanvasInteraction's geometry helpers without any UI. It covers picking a layer under a
 * point in normalised canvas space at a given time, finding a resize handle in pixels, resizing
 * from a dragged handle, and snapping a value to guide lines.
 */
using Jaltedex.Editor;
using Jaltedex.Model;

namespace Jaltedex.Tests.Editor;

public class CanvasInteractionTests
{
    /// <summary>
    /// Position is the centre: a box at 0.5 with size 0.6 spans 0.2 to 0.8 on both axes.
    /// </summary>
    private static Layer Box(string name, double x, double y, double size, LayerContent? content = null) => new()
    {
        Name = name,
        Content = content ?? new ShapeContent(),
        Transform = new LayerTransform { Position = new(x, y), Size = new(size, size) }
    };

    [Fact]
    public void PointerOnTheCanvasPicksTheTopmostManipulableLayer()
    {
        var bottom = Box("bottom", 0.5, 0.5, 0.6);
        var top = Box("top", 0.5, 0.5, 0.2);
        var layers = new List<Layer> { bottom, top };

        // Pixel (960, 540) on a 1920 × 1080 canvas normalises to (0.5, 0.5). Both boxes contain
        // it, and the later layer in the list wins, so the list runs bottom to top.
        Assert.Same(top, CanvasInteraction.HitTestLayer(layers, CanvasInteraction.ToNormalized(960, 540, 1920, 1080), 0));
        // 0.25 lies outside top's span of 0.4–0.6 but inside bottom's span of 0.2–0.8.
        Assert.Same(bottom, CanvasInteraction.HitTestLayer(layers, new(0.25, 0.5), 0));
        // 0.6005 is just past top's right edge at 0.6 and still hits.
        Assert.Same(top, CanvasInteraction.HitTestLayer(layers, new(0.6005, 0.5), 0)); // on the grown border
        Assert.Null(CanvasInteraction.HitTestLayer(layers, new(0.9, 0.9), 0));
    }

    [Fact]
    public void HiddenLockedAndEffectLayersAreNotHit()
    {
        var bottom = Box("bottom", 0.5, 0.5, 0.6);
        var hidden = Box("hidden", 0.5, 0.5, 0.2); hidden.IsHidden = true;
        var locked = Box("locked", 0.5, 0.5, 0.2); locked.IsLocked = true;
        var effect = Box("effect", 0.5, 0.5, 1, new EffectContent());

        // The three later layers all cover the point, yet the pick falls through them to bottom.
        Assert.Same(bottom, CanvasInteraction.HitTestLayer(new[] { bottom, hidden, locked, effect }, new(0.5, 0.5), 0));
    }

    [Fact]
    public void HitTestUsesTheKeyframedTransformAtTheTime()
    {
        var layer = Box("moving", 0.2, 0.5, 0.1);
        layer.Keyframes.Position.Set(new(0.2, 0.5), 0);
        layer.Keyframes.Position.Set(new(0.8, 0.5), 10);

        // At time 0 the keyframed centre is 0.2, so the box spans 0.15–0.25 and misses 0.8. At
        // time 10 it is centred there.
        Assert.Null(CanvasInteraction.HitTestLayer(new[] { layer }, new(0.8, 0.5), 0));
        Assert.Same(layer, CanvasInteraction.HitTestLayer(new[] { layer }, new(0.8, 0.5), 10));
    }

    [Theory]
    [InlineData(305, 195, ResizeHandle.BottomRight)]
    [InlineData(200, 91, ResizeHandle.Top)]
    [InlineData(112, 100, null)] // exactly the radius away misses
    [InlineData(200, 150, null)]
    public void HandleHitTestFindsTheHandleWithinItsRadius(double px, double py, ResizeHandle? expected)
    {
        // A 200 x 100 px box centred at (200, 150).
        Assert.Equal(expected, CanvasInteraction.HitTestHandle(px, py, 200, 150, 200, 100));
    }

    [Theory]
    [InlineData(ResizeHandle.BottomRight, 0.1, 0.05, 0.4, 0.25, 0.55, 0.525)]
    [InlineData(ResizeHandle.TopLeft, 0.1, 0.05, 0.2, 0.15, 0.55, 0.525)]
    [InlineData(ResizeHandle.Right, 0.1, 0.05, 0.4, 0.2, 0.55, 0.5)]
    [InlineData(ResizeHandle.TopLeft, 0.5, 0.5, 0.02, 0.02, 0.64, 0.59)] // stops at the minimum size
    public void ResizeMovesTheDraggedEdgesAndKeepsTheOppositeOnesFixed(ResizeHandle handle, double dx, double dy, double w, double h, double x, double y)
    {
        var start = new LayerTransform { Position = new(0.5, 0.5), Size = new(0.3, 0.2) };

        var (size, position) = CanvasInteraction.ApplyResize(handle, start, dx, dy);

        Assert.Equal(w, size.Width, 9);
        Assert.Equal(h, size.Height, 9);
        Assert.Equal(x, position.X, 9);
        Assert.Equal(y, position.Y, 9);
    }

    [Theory]
    [InlineData(0.495, 0.5, true)]
    [InlineData(0.52, 0.52, false)]
    public void SnapPullsNearbyValuesToTheCentre(double proposed, double expected, bool snapped)
    {
        // 0.495 is 0.005 from the 0.5 guide and snaps. 0.52 is 0.02 away, so it comes back
        // unchanged and unsnapped.
        Assert.Equal((expected, snapped), CanvasInteraction.SnapAxis(proposed, new[] { 0, 0.5, 1 }));
    }
}
