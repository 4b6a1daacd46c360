using System.Numerics;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// The animated position/size/rotation/opacity of one layer at a given time, normalized
/// 0..1 (output-width-fraction / output-height-fraction, Y-down): X/Y is the layer's
/// top-left corner, Width/Height its size; Rotation in degrees.
/// </summary>
public struct LayerGeometry
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Rotation { get; set; }
    public float Opacity { get; set; }
    public Jaltedex.Model.BlendMode BlendMode { get; set; }

    /// <summary>
    /// X/Y of this rect's top-left corner plus width/height, all in NDC (-1..1, Y-up).
    /// </summary>
    public (float Left, float Top, float Width, float Height) ToNdc()
    {
        // Maps 0..1 to -1..1 and flips Y; e.g. Y = 0.25 gives 0.5.
        float ndcX = X * 2f - 1f;
        float ndcY = 1f - Y * 2f;
        // Sizes only double, with no offset, because NDC spans 2 units.
        float ndcW = Width * 2f;
        float ndcH = Height * 2f;
        return (ndcX, ndcY, ndcW, ndcH);
    }
}
