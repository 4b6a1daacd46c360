/*
 * Appends shape instances to a flat float list, eight floats each: center, half width, half
 * height, rotation, corner radius, mode and a zero pad.
 */
namespace Jaltedex.Core.Rendering;

internal static class PrimitiveInstanceBuilder
{
    internal static void AppendQuadInstance(List<float> instances, float centerX, float centerY,
        float halfWidth, float halfHeight, float cornerRadius,
        float rotation = 0f, float mode = 0f)
    {
        instances.Add(centerX);
        instances.Add(centerY);
        instances.Add(halfWidth);
        instances.Add(halfHeight);
        instances.Add(rotation);
        instances.Add(cornerRadius);
        instances.Add(mode);
        instances.Add(0f);
    }

    internal static bool AppendCapsuleSegment(List<float> instances,
        float x1, float y1, float x2, float y2, float canvasAspect,
        float thickness, float cornerRadius)
    {
        // Aspect-corrected length so the rotation angle uses the true geometric direction.
        float dxAC = (x2 - x1) * canvasAspect;
        float dyAC = y2 - y1;
        float lenAC = MathF.Sqrt(dxAC * dxAC + dyAC * dyAC);
        // A segment shorter than 1e-6 after aspect correction appends nothing and returns false,
        // so callers can skip it.
        if (lenAC <= 1e-6f)
        {
            return false;
        }

        float rotation = MathF.Atan2(dyAC, dxAC);

        float centerX = (x1 + x2) * 0.5f;
        float centerY = (y1 + y2) * 0.5f;
        // The length goes back to unscaled x units for the half width: (0,0) to (0.5,0) on a 2:1
        // canvas gives length 1, rotation 0 and half width 0.25.
        float halfWidthUv = lenAC / canvasAspect * 0.5f;
        float halfHeightUv = thickness * 0.5f;

        instances.Add(centerX);
        instances.Add(centerY);
        instances.Add(halfWidthUv);
        instances.Add(halfHeightUv);
        instances.Add(rotation);
        instances.Add(cornerRadius);
        instances.Add(0f);
        instances.Add(0f);
        return true;
    }
}
