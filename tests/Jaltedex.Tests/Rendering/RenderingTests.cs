/*
 * Checks pure geometry and lookup helpers the renderers use, all without a GPU. It covers the
 * normalized-to-NDC mapping, PrimitiveInstanceBuilder's eight-float instance layout and capsule
 * segments, the colour-grading matrices, SpectrumRenderer's artwork disc placement, sticker glyphs
 * and image media keys.
 */
using Jaltedex.Core.Rendering;
using Jaltedex.Model;

namespace Jaltedex.Tests.Rendering;

public class RenderingTests
{
    [Theory]
    [InlineData(0f)]
    [InlineData(30f)]
    public void ScaledRotatedLayerMapsToNdcTopLeftAndSize(float rotation)
    {
        // Half-width, 0.4-high layer centred at (0.5, 0.3); rotation is left to the renderers.
        var geometry = new LayerGeometry { X = 0.25f, Y = 0.1f, Width = 0.5f, Height = 0.4f, Rotation = rotation };

        // NDC flips Y and doubles the scale. Left = 0.25·2 − 1 = −0.5, top = 1 − 0.1·2 = 0.8,
        // width = 1.0 and height = 0.8. The result is the same at 30°.
        var (left, top, width, height) = geometry.ToNdc();

        Assert.Equal(-0.5f, left, 5);
        Assert.Equal(0.8f, top, 5);
        Assert.Equal(1.0f, width, 5);
        Assert.Equal(0.8f, height, 5);
    }

    [Fact]
    public void RotatedRectangleIsOneEightFloatQuadInstance()
    {
        var instances = new List<float>();

        // The floats come out as x, y, width, height, rotation, then 0.5, mode and a trailing 0,
        // so rotation lands fifth even though it is passed later.
        PrimitiveInstanceBuilder.AppendQuadInstance(instances, 0.1f, -0.2f, 0.3f, 0.4f, 0.5f, rotation: -MathF.PI / 6, mode: 1f);

        Assert.Equal(new[] { 0.1f, -0.2f, 0.3f, 0.4f, -MathF.PI / 6, 0.5f, 1f, 0f }, instances);
    }

    [Theory]
    [InlineData(-0.5f, 0f, 0.5f, 0f, 0.5f, 0f)]                // horizontal: full X length
    [InlineData(0f, -0.5f, 0f, 0.5f, 0.25f, MathF.PI / 2)]     // vertical: Y length in X units
    public void CapsuleSegmentIsAspectCorrected(float x1, float y1, float x2, float y2, float halfWidth, float rotation)
    {
        var instances = new List<float>();

        // Both segments are centred on the origin, so the first two floats are 0. The horizontal
        // length of 1 halves to 0.5. The vertical length of 1 is divided by the aspect of 2 and
        // halved, giving 0.25. Half the 0.1 thickness is 0.05. Next comes the segment angle, then
        // cornerRadius 1 and two zeros.
        Assert.True(PrimitiveInstanceBuilder.AppendCapsuleSegment(instances, x1, y1, x2, y2, canvasAspect: 2f, thickness: 0.1f, cornerRadius: 1f));

        Assert.Equal(8, instances.Count);
        Assert.Equal(new[] { 0f, 0f }, instances.Take(2));
        Assert.Equal(halfWidth, instances[2], 5);
        Assert.Equal(0.05f, instances[3], 5);
        Assert.Equal(rotation, instances[4], 5);
        Assert.Equal(new[] { 1f, 0f, 0f }, instances.Skip(5));
    }

    [Fact]
    public void ZeroLengthCapsuleAppendsNothing()
    {
        var instances = new List<float>();

        // A segment whose ends coincide returns false and appends nothing.
        Assert.False(PrimitiveInstanceBuilder.AppendCapsuleSegment(instances, 0.2f, 0.2f, 0.2f, 0.2f, 1f, 0.1f, 0f));
        Assert.Empty(instances);
    }

    [Fact]
    public void NoneIsIdentityAndEveryFilterHasItsOwnMatrix()
    {
        Assert.Equal(ColorMatrix.Identity, ColorGrading.Matrix(ImageFilter.None));

        var matrices = Enum.GetValues<ImageFilter>().Select(ColorGrading.Matrix).ToList();
        // There are 16 filters, and every one maps to a distinct matrix.
        Assert.Equal(16, matrices.Count);
        Assert.Equal(matrices.Count, matrices.Distinct().Count());
    }

    [Theory]
    [InlineData(0.5f, 0.4f, 16f / 9f, 0.45f, 0.3384f)]   // height-limited: 0.4 * 0.45 * 2 * 0.94
    [InlineData(0.1f, 0.4f, 1f, 0.45f, 0.0846f)]         // width-limited: 0.1 * 0.45 * 2 * 0.94
    [InlineData(0.5f, 0.4f, 16f / 9f, 2f, 0.7144f)]      // inner radius clamped to 0.95
    public void ArtworkDiscSitsInsideTheCircleRing(float width, float height, float aspect, float innerRadius, float expected)
    {
        var geometry = new LayerGeometry { X = 0.5f - width / 2, Y = 0.3f - height / 2, Width = width, Height = height };

        // The layer is centred at (0.5, 0.3), which is NDC (0, 1 − 0.6 = 0.4).
        var (centerX, centerY, size) = SpectrumRenderer.ComputeArtworkDiscGeometry(geometry, new CircleParams { InnerRadius = innerRadius }, aspect);

        Assert.Equal(0f, centerX, 5);
        Assert.Equal(0.4f, centerY, 5);
        Assert.Equal(expected, size, 4);
    }

    [Theory]
    [InlineData("star.fill", "★")]
    [InlineData("music.note", "♪")]
    [InlineData("no.such.symbol", "?")]
    public void StickerSymbolsMapToGlyphs(string symbol, string glyph) =>
        Assert.Equal(glyph, StickerRenderer.GlyphFor(symbol));

    [Theory]
    [InlineData("cat-1", @"C:\a.png", "a.png", "cat-1")]
    [InlineData(null, @"C:\a.png", "a.png", @"C:\a.png")]
    [InlineData(null, null, "a.png", "a.png")]
    public void MediaKeyPrefersCatalogIdThenWindowsPathThenFileName(string? catalogId, string? windowsPath, string fileName, string expected) =>
        Assert.Equal(expected, ImageRenderer.ResolveKey(new MediaReference { CatalogId = catalogId, WindowsFilePath = windowsPath, FileName = fileName, LastKnownPath = "/elsewhere/a.png" }));
}
