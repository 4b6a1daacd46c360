/*
 * Names the eight handles around a selection box and maps each to a per-axis direction from the
 * box center, which is used to place the handles and to resize.
 */
using System;

namespace Jaltedex.Editor;

public enum ResizeHandle
{
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left
}

/// <summary>Which direction a handle pulls the bounding box, in offset-from-center units (-1, 0, 1).</summary>
public static class ResizeHandleExtensions
{
    /// <summary>
    /// A zero on an axis leaves that axis unresized, so Top (0, -1) changes only the height.
    /// </summary>
    public static (double x, double y) Offset(this ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft => (-1, -1),
        ResizeHandle.Top => (0, -1),
        ResizeHandle.TopRight => (1, -1),
        ResizeHandle.Right => (1, 0),
        ResizeHandle.BottomRight => (1, 1),
        ResizeHandle.Bottom => (0, 1),
        ResizeHandle.BottomLeft => (-1, 1),
        ResizeHandle.Left => (-1, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(handle))
    };
}
