/*
 * Maps each aspect ratio to a width-to-height ratio and to whole pixel dimensions that are forced
 * even, with the requested short edge used as the shorter side.
 */
using System;

namespace Jaltedex.Model;

public static class AspectRatioExtensions
{
    // width / height
    public static double Ratio(this AspectRatio aspect) => aspect switch
    {
        AspectRatio.Landscape16x9 => 16.0 / 9.0,
        AspectRatio.Portrait9x16 => 9.0 / 16.0,
        AspectRatio.Square1x1 => 1.0,
        _ => 1.0
    };

    // Even pixel dimensions for the aspect, with shortEdge as the shorter side.
    public static (int width, int height) PixelSize(this AspectRatio aspect, int shortEdge)
    {
        static int Even(double value)
        {
            int rounded = (int)Math.Round(value);
            // Rounds to the nearest integer, then bumps odd results up by one, so 177.78 becomes
            // 178 and 99 becomes 100.
            return rounded % 2 == 0 ? rounded : rounded + 1;
        }
        // For shortEdge 1080, Landscape16x9 gives 1920 by 1080; an unmatched value returns
        // shortEdge on both sides without the even step.
        return aspect switch
        {
            AspectRatio.Landscape16x9 => (Even(shortEdge * 16.0 / 9.0), Even(shortEdge)),
            AspectRatio.Portrait9x16 => (Even(shortEdge), Even(shortEdge * 16.0 / 9.0)),
            AspectRatio.Square1x1 => (Even(shortEdge), Even(shortEdge)),
            _ => (shortEdge, shortEdge)
        };
    }
}
