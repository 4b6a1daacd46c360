using System;
using System.Collections.Generic;
using System.Linq;
using Jaltedex.Model;

namespace Jaltedex.Editor;

/// <summary>
/// Pure hit-testing / transform math for canvas direct manipulation. No UI dependency, so it's
/// directly unit-testable: the canvas just converts pixels to normalized 0..1 coordinates and
/// feeds them in here.
/// </summary>
public static class CanvasInteraction
{
    /// <summary>Handle hit radius in pixels (how close a drag must start to grab a handle).</summary>
    public const double HandleHitRadius = 12;

    /// <summary>The hit box is the visible selection rectangle grown by this fraction of the
    /// larger edge (0.005 = 0.5%), so a layer can be grabbed by its border, not just its fill.</summary>
    public const double SelectionHitInset = 0.005;

    /// <summary>Minimum normalized size a layer can be resized down to.</summary>
    public const double MinResizeSize = 0.02;

    /// <summary>Snap threshold in normalized units.</summary>
    public const double SnapThreshold = 0.012;

    public static readonly ResizeHandle[] AllHandles = Enum.GetValues<ResizeHandle>();

    /// <summary>
    /// Math.Max(1, ...) keeps a zero or negative canvas size from dividing by zero; such a canvas
    /// is treated as one pixel wide or tall.
    /// </summary>
    public static NormalizedPoint ToNormalized(double pointerX, double pointerY, double canvasWidth, double canvasHeight) =>
        new(pointerX / Math.Max(1, canvasWidth), pointerY / Math.Max(1, canvasHeight));

    /// <summary>Which handle, if any, of the box centered at (centerX, centerY) with the given pixel size is within <see cref="HandleHitRadius"/> of (pointerX, pointerY).</summary>
    public static ResizeHandle? HitTestHandle(double pointerX, double pointerY, double boxCenterX, double boxCenterY, double boxWidth, double boxHeight)
    {
        // The first handle within the radius is returned, not the closest one, so overlapping
        // handles resolve by enum order.
        foreach (var handle in AllHandles)
        {
            var (ox, oy) = handle.Offset();
            // All arguments here are in pixels, unlike the normalized coordinates used elsewhere
            // in this class.
            double hx = boxCenterX + ox * boxWidth / 2, hy = boxCenterY + oy * boxHeight / 2;
            double dx = hx - pointerX, dy = hy - pointerY;
            // Strict less-than: a pointer exactly HandleHitRadius (12 px) away misses.
            if (Math.Sqrt(dx * dx + dy * dy) < HandleHitRadius) return handle;
        }
        return null;
    }

    /// <summary>The topmost manipulable, non-hidden, non-locked layer whose bounding box contains
    /// <paramref name="point"/> at <paramref name="time"/>, growing each box by
    /// <see cref="SelectionHitInset"/> of its larger edge so the border is part of the target.</summary>
    public static Layer? HitTestLayer(IEnumerable<Layer> layers, NormalizedPoint point, double time) =>
        // Layer order is back-to-front (index 0 is the bottom, drawn first), so iterate in
        // reverse: the last layer in the list is the one rendered on top and takes the hit.
        layers.Reverse().FirstOrDefault(layer =>
            layer.Kind.IsDirectlyManipulable()
            && !layer.IsHidden
            && !layer.IsLocked
            && layer.ResolvedTransform(time).Bounds.Contains(point, SelectionHitInset));

    /// <summary>
    /// Returns the new size and center position (unclamped, unsnapped -- callers clamp/snap) for a layer
    /// being resized by <paramref name="handle"/> from <paramref name="start"/> by a pointer delta of
    /// (<paramref name="dx"/>, <paramref name="dy"/>).
    /// </summary>
    public static (NormalizedSize size, NormalizedPoint position) ApplyResize(ResizeHandle handle, LayerTransform start, double dx, double dy)
    {
        if (start is null) throw new ArgumentNullException(nameof(start));
        // An undefined handle value throws ArgumentOutOfRangeException from Offset.
        var (ox, oy) = handle.Offset();
        double w = start.Size.Width, h = start.Size.Height;
        double x = start.Position.X, y = start.Position.Y;
        if (ox != 0)
        {
            // Multiplying by ox makes a rightward drag grow a right handle and shrink a left one;
            // e.g. width 0.3, dx 0.1 on Left gives 0.2.
            w = Math.Max(MinResizeSize, start.Size.Width + dx * ox);
            // Uses the clamped w, so the fixed edge stays put even when MinResizeSize stops the
            // shrink; e.g. center 0.5, width 0.3 to 0.2 on Left gives center 0.55.
            x = start.Position.X + (w - start.Size.Width) / 2 * ox; // keep the opposite edge fixed: the center moves by half the size change.
        }
        if (oy != 0)
        {
            h = Math.Max(MinResizeSize, start.Size.Height + dy * oy);
            y = start.Position.Y + (h - start.Size.Height) / 2 * oy;
        }
        return (new NormalizedSize(w, h), new NormalizedPoint(x, y));
    }

    /// <summary>
    /// Returns the nearest value to <paramref name="proposed"/> among <paramref name="targets"/> (e.g. 0,
    /// 0.5, 1 for page center/edges) if it's within <see cref="SnapThreshold"/>; otherwise
    /// <paramref name="proposed"/> unchanged. The bool is true when it snapped.
    /// </summary>
    public static (double value, bool snapped) SnapAxis(double proposed, IEnumerable<double> targets)
    {
        if (targets is null) throw new ArgumentNullException(nameof(targets));
        // With no targets, bestDistance stays at MaxValue and proposed comes back unsnapped.
        double best = proposed;
        double bestDistance = double.MaxValue;
        foreach (double target in targets)
        {
            double d = Math.Abs(target - proposed);
            // Strict less-than: on equal distances the earlier target wins.
            if (d < bestDistance) { bestDistance = d; best = target; }
        }
        // Example: proposed 0.495 with targets 0, 0.5, 1 is 0.005 away from 0.5, under 0.012, so
        // it snaps to 0.5.
        return bestDistance < SnapThreshold ? (best, true) : (proposed, false);
    }
}
