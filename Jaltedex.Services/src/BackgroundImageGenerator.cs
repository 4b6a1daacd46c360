/*
 * Turns a BackgroundRecipe into PNG bytes. RenderPng creates a Direct3D 11 device, trying hardware
 * first and then WARP, and wraps it in a Direct2D device context that draws into one premultiplied
 * BGRA target bitmap. It paints the base gradient, then lets at most one pattern method add a
 * layer on top. EncodePng then copies the pixels into a CPU-readable bitmap and saves them through
 * System.Drawing. Each draw method opens and closes its own BeginDraw/EndDraw on the shared
 * context, and the additive ones restore SourceOver blending before returning. One SplitMix64
 * generator seeded from the recipe is passed by reference, so the same recipe and size give the
 * same sequence of random draws.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;
using PixelFormat = Vortice.DCommon.PixelFormat;
using RectangleF = System.Drawing.RectangleF;
using RGBA = Jaltedex.Model.RGBA;

namespace Jaltedex.Services;

/// <summary>
/// Renders a procedural background as PNG bytes from a
/// <see cref="BackgroundRecipe"/>. Uses Direct2D 1.1 on the hardware device
/// with a WARP software-rasterizer fallback; the render is synchronous, so
/// the graphics resources are created and released inside this one call.
/// </summary>
public static class BackgroundImageGenerator {
    /// <summary>
    /// Returns null when the size is not positive or when neither device type can be created;
    /// otherwise it returns the encoded PNG.
    /// </summary>
    public static byte[]? RenderPng(BackgroundRecipe recipe, int width, int height) {
        // Rejecting zero or negative sizes here keeps the bitmap creation and the width * 4 row
        // copies in EncodePng away from empty or negative sizes.
        if (width <= 0 || height <= 0) return null;

        // Hardware device first, WARP software rasterization as the fallback
        // so rendering still works on systems without a usable GPU driver.
        var creationFlags = DeviceCreationFlags.BgraSupport;
        // The levels are tried in array order, so 11_1 is preferred and 11_0 is accepted when 11_1
        // is unavailable.
        var featureLevels = new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 };
        var result = D3D11.D3D11CreateDevice(
            IntPtr.Zero, DriverType.Hardware, creationFlags, featureLevels,
            out var device, out var immediateContext);
        // A failed HRESULT or a null device both count as failure and trigger the WARP retry; if
        // WARP also fails, the method gives up with null.
        if (result.Failure || device is null) {
            result = D3D11.D3D11CreateDevice(
                IntPtr.Zero, DriverType.Warp, creationFlags, featureLevels,
                out device, out immediateContext);
            if (result.Failure || device is null) return null;
        }

        // The device and immediate context outlive every Direct2D object below, because those
        // using declarations are disposed first, at the end of this block.
        using (device)
        using (immediateContext) {
            // Direct2D reaches the Direct3D device through its DXGI interface, which is why the
            // device was created with BgraSupport.
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using var d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(
                FactoryType.SingleThreaded);
            using var d2dDevice = d2dFactory.CreateDevice(dxgiDevice);
            using var context = d2dDevice.CreateDeviceContext(
                DeviceContextOptions.None);

            // Premultiplied B8G8R8A8 matches GDI+ Format32bppPArgb byte for byte, so EncodePng can
            // copy rows without converting pixels.
            var pixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
            var size = new System.Drawing.Size(width, height);
            // Target makes the bitmap usable as the context target, and 96 DPI makes one
            // device-independent unit equal one pixel, so the draw methods can use width and
            // height directly as coordinates.
            using var targetBitmap = context.CreateBitmap(
                new SizeI(size.Width, size.Height), IntPtr.Zero, 0,
                new BitmapProperties1(pixelFormat, 96f, 96f, BitmapOptions.Target));
            context.Target = targetBitmap;

            // An empty palette falls back to black and white, so every later colors.Count modulo
            // or index sees at least one entry.
            var colors = recipe.Colors.Count > 0
                ? recipe.Colors
                : new List<RGBA> { RGBA.Black, RGBA.White };

            var random = new SplitMix64(recipe.Seed);

            context.BeginDraw();
            // The gradient stops are opaque, so the gradient overwrites this black fill; it still
            // gives the target a defined starting content.
            context.Clear(new Color4(0f, 0f, 0f, 1f));

            // The base gradient is always drawn; some patterns layer on top
            // of it rather than replacing it.
            DrawGradient(context, width, height, colors, recipe.Angle,
                radial: recipe.PatternKind == BackgroundRecipe.Pattern.RadialGradient);

            // The base pass is closed before any pattern runs, because each pattern method starts
            // its own draw and DrawNoiseClouds copies the finished gradient out of the target.
            context.EndDraw();

            switch (recipe.PatternKind) {
                case BackgroundRecipe.Pattern.MeshBlobs:
                    DrawMeshBlobs(context, width, height, colors, recipe.Density, ref random);
                    break;
                case BackgroundRecipe.Pattern.StarField:
                    DrawStarField(context, width, height, recipe.Density, ref random);
                    break;
                case BackgroundRecipe.Pattern.NoiseClouds:
                    DrawNoiseClouds(context, width, height, colors, recipe.Density, ref random,
                        pixelFormat, size, targetBitmap);
                    break;
                case BackgroundRecipe.Pattern.Stripes:
                    DrawStripes(context, width, height, colors, recipe.Angle, recipe.Density);
                    break;
                case BackgroundRecipe.Pattern.ConcentricRings:
                    DrawRings(context, width, height, colors, recipe.Density);
                    break;
                case BackgroundRecipe.Pattern.Grid:
                    DrawGrid(context, width, height, colors, recipe.Density);
                    break;
                // LinearGradient and RadialGradient are fully covered by the
                // base-gradient pass above.
            }

            // Encoding reads the target only after every pass has called EndDraw, so all drawing
            // has been submitted.
            return EncodePng(context, targetBitmap, pixelFormat, size, width, height);
        }
    }

    private static void DrawGradient(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double angle, bool radial) {
        // Stops are spaced evenly from 0 to 1; for example, three colors sit at 0, 0.5 and 1, and
        // a single color sits at 0.
        var stops = new GradientStop[colors.Count];
        for (var i = 0; i < colors.Count; i++) {
            var c = colors[i];
            var position = colors.Count > 1 ? (float)i / (colors.Count - 1) : 0f;
            // Alpha is forced to 1, so the gradient always fully covers the image.
            stops[i] = new GradientStop {
                Color = new Color4(c.R, c.G, c.B, 1f),
                Position = position
            };
        }
        using var stopCollection = context.CreateGradientStopCollection(stops);

        if (radial) {
            var center = new System.Numerics.Vector2(width / 2f, height / 2f);
            // A radius of 0.75 of the longer side reaches past the corners of typical aspect
            // ratios; for example, an 800x600 image gets a radius of 600.
            var radius = Math.Max(width, height) * 0.75f;
            using var brush = context.CreateRadialGradientBrush(
                new RadialGradientBrushProperties {
                    Center = center,
                    RadiusX = radius,
                    RadiusY = radius
                },
                stopCollection);
            context.FillRectangle(new RectangleF(0, 0, width, height), brush);
        } else {
            // The gradient axis passes through the image center. At 0 degrees on 800x600, dx is
            // 800 and dy is 0, so the gradient runs from (0,300) to (800,300); at 90 degrees it
            // runs vertically across the full height.
            var radians = angle * Math.PI / 180.0;
            var dx = (float)(Math.Cos(radians) * width);
            var dy = (float)(Math.Sin(radians) * height);
            using var brush = context.CreateLinearGradientBrush(
                new LinearGradientBrushProperties {
                    StartPoint = new System.Numerics.Vector2(
                        width / 2f - dx / 2f, height / 2f - dy / 2f),
                    EndPoint = new System.Numerics.Vector2(
                        width / 2f + dx / 2f, height / 2f + dy / 2f)
                },
                stopCollection);
            context.FillRectangle(new RectangleF(0, 0, width, height), brush);
        }
    }

    private static void DrawMeshBlobs(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double density, ref SplitMix64 random) {
        // Blob count grows with density; for example, density 0.5 gives 6 + 7 = 13 blobs.
        var count = 6 + (int)(density * 14);
        context.BeginDraw();
        // Blend mode is set once around the whole loop instead of toggling
        // it per blob.
        context.PrimitiveBlend = PrimitiveBlend.Add;
        for (var i = 0; i < count; i++) {
            // Next(count) reduces the random value modulo the palette size, so any index from 0 to
            // Count - 1 can be picked.
            var colorIndex = (int)random.Next((ulong)colors.Count);
            var color = colors[colorIndex];
            // Radius is a fraction of the shorter side; on 800x600 it ranges from 72 to 252
            // pixels.
            var radius = (float)random.NextDouble(0.12, 0.42)
                * Math.Min(width, height);
            var center = new System.Numerics.Vector2(
                (float)random.NextDouble(0, 1) * width,
                (float)random.NextDouble(0, 1) * height);

            // The brush fades from alpha 0.55 at the center to 0 at its radius, and the ellipse
            // uses the same center and radius, so each blob fades to nothing at its own edge.
            using var stops = context.CreateGradientStopCollection(new[] {
                new GradientStop {
                    Color = new Color4(color.R, color.G, color.B, 0.55f),
                    Position = 0f
                },
                new GradientStop {
                    Color = new Color4(color.R, color.G, color.B, 0f),
                    Position = 1f
                }
            });
            using var brush = context.CreateRadialGradientBrush(
                new RadialGradientBrushProperties {
                    Center = center,
                    RadiusX = radius,
                    RadiusY = radius
                },
                stops);
            // Additive blending makes overlapping blobs brighten instead of covering one another.
            context.FillEllipse(new Ellipse(center, radius, radius), brush);
        }
        // SourceOver is restored so that later drawing on this shared context composites normally.
        context.PrimitiveBlend = PrimitiveBlend.SourceOver;
        context.EndDraw();
    }

    private static void DrawStarField(ID2D1DeviceContext context, int width, int height,
        double density, ref SplitMix64 random) {
        // Star count grows with density, from 400 stars at density 0 to 3000 at density 1.
        var count = 400 + (int)(density * 2600);
        context.BeginDraw();
        context.PrimitiveBlend = PrimitiveBlend.Add;
        for (var i = 0; i < count; i++) {
            var brightness = (float)random.NextDouble(0.25, 1.0);
            var radius = (float)random.NextDouble(0.4, 2.4);
            var center = new System.Numerics.Vector2(
                (float)random.NextDouble(0, 1) * width,
                (float)random.NextDouble(0, 1) * height);
            // Red and green are fixed at 1, blue runs from 0.85 to 1, and alpha equals brightness,
            // so dimmer stars are both more transparent and slightly warmer.
            using var brush = context.CreateSolidColorBrush(new Color4(
                1f, 1f, 0.85f + brightness * 0.15f, brightness));
            context.FillEllipse(new Ellipse(center, radius, radius), brush);
        }
        context.PrimitiveBlend = PrimitiveBlend.SourceOver;
        context.EndDraw();
    }

    private static void DrawNoiseClouds(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double density, ref SplitMix64 random, PixelFormat pixelFormat,
        System.Drawing.Size size, ID2D1Bitmap1 targetBitmap) {
        // Density drives how many soft cloud blobs are drawn.
        var blobCount = 60 + (int)(density * 140);

        // Build the cloud layer on a scratch bitmap, then soft-light it over
        // a copy of the already-rendered gradient.
        using var gradientCopy = context.CreateBitmap(
            new SizeI(size.Width, size.Height), IntPtr.Zero, 0,
            new BitmapProperties1(pixelFormat, 96f, 96f, BitmapOptions.Target));
        // The gradient is copied out because the target bitmap cannot be an effect input while it
        // is also the bitmap being drawn to.
        gradientCopy.CopyFromBitmap(targetBitmap);

        using var cloudLayer = context.CreateBitmap(
            new SizeI(size.Width, size.Height), IntPtr.Zero, 0,
            new BitmapProperties1(pixelFormat, 96f, 96f, BitmapOptions.Target));
        // Clouds are drawn on their own transparent layer, so the blend effect below receives only
        // the clouds as its second input.
        context.Target = cloudLayer;
        context.BeginDraw();
        context.Clear(new Color4(0f, 0f, 0f, 0f));
        for (var i = 0; i < blobCount; i++) {
            var color = colors[(int)random.Next((ulong)colors.Count)];
            var radius = (float)random.NextDouble(0.05, 0.30) * Math.Min(width, height);
            // Centers may lie up to 10% outside each edge, so clouds can enter partly from
            // off-image.
            var center = new System.Numerics.Vector2(
                (float)random.NextDouble(-0.1, 1.1) * width,
                (float)random.NextDouble(-0.1, 1.1) * height);
            // Individually faint, but they overlap across many blobs.
            var alpha = (float)random.NextDouble(0.05, 0.28);
            using var stops = context.CreateGradientStopCollection(new[] {
                new GradientStop {
                    Color = new Color4(color.R, color.G, color.B, alpha),
                    Position = 0f
                },
                new GradientStop {
                    Color = new Color4(color.R, color.G, color.B, 0f),
                    Position = 1f
                }
            });
            // Brush and ellipse share center and radius, so each cloud fades to alpha 0 at its
            // edge.
            using var brush = context.CreateRadialGradientBrush(
                new RadialGradientBrushProperties {
                    Center = center,
                    RadiusX = radius,
                    RadiusY = radius
                },
                stops);
            context.FillEllipse(new Ellipse(center, radius, radius), brush);
        }
        context.EndDraw();

        // A D2D Blend effect combines the gradient copy with the cloud layer
        // in soft-light mode and draws the result back onto the target.
        using var blend = new Vortice.Direct2D1.Effects.Blend(context);
        blend.SetInput(0, gradientCopy, true);
        blend.SetInput(1, cloudLayer, true);
        // Soft-light mode uses the cloud layer to lighten or darken the gradient copy rather than
        // painting over it.
        blend.Mode = BlendMode.SoftLight;

        // The target must be switched back before drawing, otherwise the effect output would land
        // on the scratch cloud layer.
        context.Target = targetBitmap;
        context.BeginDraw();
        context.DrawImage(blend, Vortice.Direct2D1.InterpolationMode.Linear, CompositeMode.SourceOver);
        context.EndDraw();
    }

    private static void DrawStripes(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double angle, double density) {
        // For example, on 800x600 at density 0.5 there are 28 stripes across a 1000-pixel
        // diagonal, each about 35.7 pixels apart.
        var stripeCount = 8 + (int)(density * 40);
        // The stripes are laid out around the origin along an unrotated
        // horizontal axis; the transform then rotates them by `angle` and
        // moves them to the center of the image.
        var diagonal = (float)Math.Sqrt((double)width * width + (double)height * height);
        var stripeWidth = diagonal / stripeCount;

        context.BeginDraw();
        // The previous transform is saved so it can be restored at the end, leaving the shared
        // context unchanged for later use.
        var previousTransform = context.Transform;
        // With row-vector Matrix3x2, the stripes are rotated about the origin first and then moved
        // to the image center.
        context.Transform = System.Numerics.Matrix3x2.CreateRotation(
            (float)(angle * Math.PI / 180.0), System.Numerics.Vector2.Zero)
            * System.Numerics.Matrix3x2.CreateTranslation(width / 2f, height / 2f);

        context.PrimitiveBlend = PrimitiveBlend.Add;
        for (var i = 0; i < stripeCount; i++) {
            var color = colors[i % colors.Count];
            var x = -diagonal / 2f + i * stripeWidth;
            using var brush = context.CreateSolidColorBrush(new Color4(
                color.R, color.G, color.B, i % 2 == 0 ? 0.16f : 0.05f));
            // Each rectangle fills 55% of its slot, leaving a gap before the next stripe; alpha
            // alternates between 0.16 and 0.05.
            context.FillRectangle(
                new RectangleF(x, -diagonal / 2f, stripeWidth * 0.55f, diagonal), brush);
        }
        context.PrimitiveBlend = PrimitiveBlend.SourceOver;
        context.Transform = previousTransform;
        context.EndDraw();
    }

    private static void DrawRings(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double density) {
        // For example, density 0 on 800x600 gives 6 rings at radii 100, 200 and so on up to 600,
        // each with an 18-pixel stroke.
        var ringCount = 6 + (int)(density * 26);
        var maxRadius = Math.Max(width, height) * 0.75f;
        var center = new System.Numerics.Vector2(width / 2f, height / 2f);

        context.BeginDraw();
        context.PrimitiveBlend = PrimitiveBlend.Add;
        for (var i = 0; i < ringCount; i++) {
            var color = colors[i % colors.Count];
            // Using i + 1 skips a zero radius and makes the last ring land exactly on maxRadius.
            var radius = maxRadius * (i + 1) / ringCount;
            using var brush = context.CreateSolidColorBrush(new Color4(
                color.R, color.G, color.B, 0.28f));
            context.DrawEllipse(new Ellipse(center, radius, radius), brush,
                Math.Max(1f, maxRadius / ringCount * 0.18f));
        }
        context.PrimitiveBlend = PrimitiveBlend.SourceOver;
        context.EndDraw();
    }

    private static void DrawGrid(ID2D1DeviceContext context, int width, int height,
        List<RGBA> colors, double density) {
        var cellCount = 8 + (int)(density * 40);
        // Lines use the second palette color when there is one, and the only color otherwise.
        var lineColor = colors.Count > 1 ? colors[1] : colors[0];
        var cellWidth = (float)width / cellCount;
        var cellHeight = (float)height / cellCount;
        // Thickness is derived from the width only and has a minimum of 1 pixel; for example, 800
        // / 8 * 0.02 gives 2.
        var thickness = Math.Max(1f, (float)width / cellCount * 0.02f);

        context.BeginDraw();
        using var brush = context.CreateSolidColorBrush(new Color4(
            lineColor.R, lineColor.G, lineColor.B, 0.18f));
        // The loop runs cellCount + 1 times, so both outer edges get a line; vertical and
        // horizontal lines share each step.
        for (var i = 0; i <= cellCount; i++) {
            var x = i * cellWidth;
            context.DrawLine(new System.Numerics.Vector2(x, 0), new System.Numerics.Vector2(x, height),
                brush, thickness);
            var y = i * cellHeight;
            context.DrawLine(new System.Numerics.Vector2(0, y), new System.Numerics.Vector2(width, y),
                brush, thickness);
        }
        context.EndDraw();
    }

    private static unsafe byte[]? EncodePng(ID2D1DeviceContext context, ID2D1Bitmap1 targetBitmap,
        PixelFormat pixelFormat, System.Drawing.Size size, int width, int height) {
        // A GPU target cannot be mapped, so the pixels are copied into a CpuRead bitmap, which
        // also has to be CannotDraw.
        using var cpuBitmap = context.CreateBitmap(
            new SizeI(size.Width, size.Height), IntPtr.Zero, 0,
            new BitmapProperties1(pixelFormat, 96f, 96f,
                BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        cpuBitmap.CopyFromBitmap(targetBitmap);

        var mapped = cpuBitmap.Map(MapOptions.Read);
        try {
            using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var rectangle = new System.Drawing.Rectangle(0, 0, width, height);
            var lockData = bitmap.LockBits(rectangle, ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try {
                var source = (byte*)mapped.Bits;
                // Rows are copied one by one because the mapped pitch and the GDI+ stride can each
                // be wider than width * 4; only the width * 4 pixel bytes of each row are copied.
                for (var y = 0; y < height; y++) {
                    Buffer.MemoryCopy(
                        source + (y * mapped.Pitch),
                        (byte*)lockData.Scan0 + (y * lockData.Stride),
                        lockData.Stride,
                        width * 4);
                }
            } finally {
                bitmap.UnlockBits(lockData);
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        } finally {
            // Unmap runs after the PNG has been written, so the mapped source memory stays valid
            // for the whole copy.
            cpuBitmap.Unmap();
        }
    }

    /// <summary>
    /// SplitMix64 pseudorandom generator; handles a full 64-bit seed without
    /// losing precision, unlike casting the seed to <see cref="int"/>.
    /// </summary>
    internal struct SplitMix64 {
        private ulong _state;

        /// <summary>
        /// The seed is shifted once by the step constant, so the first Next works on a state two
        /// steps past the seed.
        /// </summary>
        public SplitMix64(ulong seed) => _state = seed + 0x9E3779B97F4A7C15UL;

        public ulong Next() {
            // Each call advances the state by a fixed step and then scrambles a copy of it with
            // xor-shifts and multiplies; since the generator is a struct, callers take it by ref
            // so its state carries over between calls.
            _state += 0x9E3779B97F4A7C15UL;
            var z = _state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// An upper bound of 0 returns 0 instead of dividing by zero; otherwise the result is the
        /// value modulo the bound.
        /// </summary>
        public ulong Next(ulong upperBound) => upperBound == 0 ? 0 : Next() % upperBound;

        public double NextDouble(double lower, double upper) {
            // The top 53 bits scaled by 2^-53 give a unit value in [0, 1), so the result lies in
            // [lower, upper); for example, lower 0.12 and upper 0.42 map unit 0.5 to 0.27.
            var unit = (Next() >> 11) * (1.0 / (1UL << 53));
            return lower + unit * (upper - lower);
        }
    }
}
