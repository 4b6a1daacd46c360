using System.Runtime.InteropServices;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using DWriteFontStyle = Vortice.DirectWrite.FontStyle;
using RectangleF = System.Drawing.RectangleF;
using SysMath = System.Math;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Renders <see cref="TextContent"/> and lyrics layers via Direct2D + DirectWrite.
/// Supports custom fonts and lyrics timed to the playback position.
/// </summary>
public class TextRenderer : ILayerRenderer, IDisposable
{
    public TextRenderer(RenderEngine renderEngine)
    {
    }

    /// <summary>
    /// Updates custom font paths for the text renderer.
    /// Paths can come from both global settings and per-project settings.
    /// </summary>
    /// <param name="paths">The font file paths (absolute paths).</param>
    public void UpdateCustomFontPaths(IReadOnlyList<string> paths)
    {
        _pendingCustomFontPaths = paths;
        _fontResolver?.UpdateCustomFontPaths(paths);
    }

    /// <summary>
    /// Renders text into a premultiplied D2D scratch bitmap and then composites that bitmap onto the target so
    /// anti-aliased glyph edges can be sampled correctly during compression and GPU processing.
    /// </summary>
    public void Render(RenderEngine engine, OffscreenTarget target, Project project, Layer layer,
                       LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime)
    {
        // Lyric lines are stamped in timeline time (tap-sync, the inspector's stamp and seek), so
        // they are looked up at time, not at the audio source's time.
        if (layer.Content is LyricsContent lyricsContent)
        {
            RenderLyrics(engine, target, geometry, lyricsContent, time);
            return;
        }

        var content = ResolveContent(layer);
        if (content is not var (text, style) || string.IsNullOrEmpty(text))
        {
            return;
        }

        EnsureD2D(engine);
        EnsureScratchTexture(engine, target.Width, target.Height);
        EnsureCompositeResources(engine);
        DrawTextIntoScratch(target, geometry, text, style);
        engine.RebindTarget(target);
        CompositeScratchOntoTarget(engine, geometry.Opacity);
    }

    private static (string Text, TextStyle Style)? ResolveContent(Layer layer)
    {
        if (layer.Content is TextContent tc)
        {
            return (tc.Text, tc.Style);
        }

        return null;
    }

    /// <summary>
    /// Renders a lyrics layer into the scratch bitmap, centred on the layer's geometry. Handles the three
    /// display modes (line-by-line, karaoke fill, scroll).
    /// </summary>
    private void RenderLyrics(RenderEngine engine, OffscreenTarget target, LayerGeometry geometry,
                              LyricsContent lyrics, double time)
    {
        if (lyrics.Lines.Count == 0)
        {
            return;
        }

        EnsureD2D(engine);
        EnsureScratchTexture(engine, target.Width, target.Height);
        EnsureCompositeResources(engine);
        float centerX = (float)(geometry.X + (geometry.Width * 0.5));
        float centerY = (float)(geometry.Y + (geometry.Height * 0.5));
        _d2dContext.Target = _scratchBitmap;
        _d2dContext.BeginDraw();
        _d2dContext.Clear(new Color4(0f, 0f, 0f, 0f));
        switch (lyrics.Mode)
        {
            case LyricDisplayMode.LineByLine:
                {
                    DrawLineByLine(target, lyrics, time, centerX, centerY);

                    break;
                }
            case LyricDisplayMode.Karaoke:
                {
                    DrawKaraoke(target, lyrics, time, centerX, centerY);

                    break;
                }
            case LyricDisplayMode.VerticalScroll:
                {
                    DrawScroll(target, lyrics, time, centerX, centerY, geometry.Height);

                    break;
                }
        }

        _d2dContext.EndDraw();
        engine.RebindTarget(target);
        CompositeScratchOntoTarget(engine, geometry.Opacity);
    }

    private void DrawLineByLine(OffscreenTarget target, LyricsContent lyrics, double time, float centerX, float centerY)
    {
        int? activeIndex = lyrics.ActiveLineIndex(time);
        // ActiveLineIndex returning null means no line is active at this time; nothing is drawn,
        // and the scratch stays cleared, so the composite adds nothing visible.
        if (activeIndex is not { } index)
        {
            return;
        }

        var item = lyrics.Lines[index];
        double end = EndTimeOfLine(lyrics, index);

        // Fade in over the first 0.25s after the line starts, fade out over the last 0.25s before it ends.
        double elapsed = time - item.Start;
        double remaining = end - time;
        double fade = 1.0;
        if (elapsed < 0.25)
        {
            // The Max guard keeps the factor at zero if time is before the line's start.
            // Example: 0.1s after the start gives a fade of 0.4.
            fade *= SysMath.Max(0.0, elapsed / 0.25);
        }

        if (remaining < 0.25)
        {
            // Fade-in and fade-out multiply. On a line shorter than 0.5s both apply at once, so
            // the peak stays below full opacity. Example: a 0.3s line at its midpoint gives 0.6 ×
            // 0.6 = 0.36.
            fade *= SysMath.Max(0.0, remaining / 0.25);
        }

        if (fade <= 0.001)
        {
            return;
        }

        DrawLyricLineIntoScratch(target, lyrics.Style, item.Text, null, 0.0, centerX, centerY, 1.0f, (float)fade);
    }

    private void DrawKaraoke(OffscreenTarget target, LyricsContent lyrics, double time, float centerX, float centerY)
    {
        int? activeIndex = lyrics.ActiveLineIndex(time);
        if (activeIndex is not { } index)
        {
            return;
        }

        var item = lyrics.Lines[index];
        double progress = lyrics.ProgressOfLine(index, time);
        DrawLyricLineIntoScratch(target, lyrics.Style, item.Text, lyrics.KaraokeHighlight, progress, centerX, centerY, 1.0f, 1.0f);
    }

    private void DrawScroll(OffscreenTarget target, LyricsContent lyrics, double time, float centerX, float centerY, float boxHeightFraction)
    {
        int? active = lyrics.ActiveLineIndex(time);
        // When no line is active, the view centres on the next upcoming line. After the last line
        // it falls back to index 0.
        int focus = active ?? NextLineIndex(lyrics, time) ?? 0;
        // The context is clamped to 0..5 lines on each side, so a bad setting cannot widen the
        // loop or the fade range.
        int contextCount = SysMath.Clamp(lyrics.ScrollContext, 0, 5);

        // Line spacing is driven by the font size and the user's multiplier.
        float spacing = (float)(lyrics.Style.FontSize * lyrics.Style.LineSpacing * 1.35);
        float focusLinePosition = focus;

        if (active is { } activeIndex)
        {
            // The focus moves smoothly toward the next line as the active line progresses. The
            // 0.999 factor keeps the position just short of activeIndex + 1 at full progress, so
            // it never reaches the next line exactly.
            focusLinePosition = activeIndex + (float)(lyrics.ProgressOfLine(activeIndex, time) * 0.999);
        }

        // One extra line is included on each side so lines sliding in or out can still be drawn
        // partially faded. The range is clamped to valid indices.
        int firstVisibleLine = SysMath.Max(0, focus - contextCount - 1);
        int lastVisibleLine = SysMath.Min(lyrics.Lines.Count - 1, focus + contextCount + 1);
        if (firstVisibleLine > lastVisibleLine)
        {
            return;
        }

        for (int i = firstVisibleLine; i <= lastVisibleLine; i++)
        {
            float offsetFromFocus = i - focusLinePosition;
            // The cutoff matches the fade denominator below, so any line that passes this check
            // has a fade above zero. Example: with contextCount 2, lines more than 3.2 away are
            // skipped.
            if (SysMath.Abs(offsetFromFocus) > contextCount + 1.2f)
            {
                continue;
            }

            float y = centerY + (offsetFromFocus * spacing);
            float fade = SysMath.Max(0f, 1f - (SysMath.Abs(offsetFromFocus) / (contextCount + 1.2f)));
            // Only the line that is actually active counts as the focus. When focus comes from
            // NextLineIndex, every line is drawn at InactiveOpacity and 0.86 scale.
            bool isFocus = (i == active);
            float opacity = fade * (isFocus
                ? 1.0f
                : (float)lyrics.InactiveOpacity);
            if (opacity <= 0.004f)
            {
                continue;
            }

            // Skip lines outside the box so nothing paints past it.
            if (boxHeightFraction > 0f && (SysMath.Abs(y - centerY) > (boxHeightFraction * 0.5f)))
            {
                continue;
            }

            DrawLyricLineIntoScratch(target, lyrics.Style, lyrics.Lines[i].Text, null, 0.0, centerX, y, isFocus ? 1.0f : 0.86f, opacity);
        }
    }

    private static int? NextLineIndex(LyricsContent lyrics, double time)
    {
        for (int index = 0; index < lyrics.Lines.Count; index++)
        {
            // The comparison includes a line starting exactly at time. The search is linear
            // and assumes the lines are in start order.
            if (lyrics.Lines[index].Start >= time)
            {
                return index;
            }
        }

        return null;
    }

    private static double EndTimeOfLine(LyricsContent lyrics, int index)
    {
        var item = lyrics.Lines[index];
        if (item.End is { } end)
        {
            return end;
        }

        // Untimed end: run until the next line starts, or a few seconds past this one's start.
        if (index + 1 < lyrics.Lines.Count)
        {
            // Without an explicit End, a line runs until the next line starts. The last line gets
            // 4 seconds from its start.
            return lyrics.Lines[index + 1].Start;
        }

        return item.Start + 4.0;
    }

    /// <summary>
    /// Draws a single lyric line into the D2D scratch (which the caller has cleared and begun). The
    /// scratch was cleared once for the layer, so several lines can be drawn in a row. When
    /// <paramref name="highlightColor"/> is set and <paramref name="progress"/> > 0, the line is split
    /// at the matching x-boundary: the left portion is filled in the highlight color, the right portion
    /// stays at the base color.
    /// </summary>
    private void DrawLyricLineIntoScratch(OffscreenTarget target, TextStyle style, string text, RGBA? highlightColor,
        double progress, float centerXFraction, float centerYFraction, float scale, float opacity)
    {
        // Both empty text and near-zero opacity skip all font and layout work.
        if (string.IsNullOrEmpty(text) || (opacity <= 0.001f))
        {
            return;
        }

        (string familyName, IDWriteFontCollection? collection) = _fontResolver.Resolve(style.FontName);
        var weight = style.IsBold ? FontWeight.Bold : FontWeight.Regular;
        var fontStyle = style.IsItalic ? DWriteFontStyle.Italic : DWriteFontStyle.Normal;
        // The layout box is 92% of the target width with no wrapping. Long lines can overflow the
        // box, and centring relies on the ink metrics below.
        float boxWidth = target.Width * 0.92f;
        // FontSize is a fraction of the target height, multiplied by the scroll scale. Example:
        // 0.05 at 1080 pixels tall with scale 0.86 gives about 46.4 pixels. The result is floored
        // at 1 pixel.
        float pixelSize = SysMath.Max(1f, (float)(style.FontSize * scale * target.Height));
        using var format = collection is not null
            ? _dwriteFactory.CreateTextFormat(familyName, collection, weight, fontStyle, Vortice.DirectWrite.FontStretch.Normal, pixelSize)
            : _dwriteFactory.CreateTextFormat(familyName, weight, fontStyle, pixelSize);
        format.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
        format.WordWrapping = WordWrapping.NoWrap;
        using IDWriteTextLayout layout = _dwriteFactory.CreateTextLayout(text, format, boxWidth, target.Height);
        var metrics = layout.Metrics;

        // Top-left of the glyph ink box at the requested center. Depends only on the line's own layout,
        // not the highlight state, so both fill passes land exactly on the same pixels.
        float originX = (centerXFraction * target.Width) - metrics.Left - (metrics.Width * 0.5f);
        float originY = (centerYFraction * target.Height) - metrics.Top - (metrics.Height * 0.5f);
        var origin = new System.Numerics.Vector2(originX, originY);
        var c = style.Color;

        // Karaoke fill: paint the highlighted prefix in a different color, then clip to only the portion
        // past the progress boundary and paint the base color. The shared origin keeps both fills aligned.
        if ((highlightColor is { } h) && (progress > 0.0001))
        {
            // Progress is clamped so values outside 0..1 cannot move the boundary past the text's
            // extent.
            float clampedProgress = (float)SysMath.Clamp(progress, 0.0, 1.0);
            float extentLeft = originX + metrics.Left;
            float extentRight = extentLeft + (metrics.Width * clampedProgress);
            if (extentRight > extentLeft)
            {
                using var highlightBrush = _d2dContext.CreateSolidColorBrush(new Color4(h.R, h.G, h.B, h.A * opacity));
                // The clip spans the full target height, so only the horizontal boundary splits
                // the glyphs.
                _d2dContext.PushAxisAlignedClip(new RectangleF(extentLeft, 0, extentRight - extentLeft, target.Height),
                    AntialiasMode.PerPrimitive);
                _d2dContext.DrawTextLayout(origin, layout, highlightBrush);
                _d2dContext.PopAxisAlignedClip();
            }
        }

        using var brush = _d2dContext.CreateSolidColorBrush(new Color4(c.R, c.G, c.B, c.A * opacity));
        // The boundary here is computed exactly as in the highlight pass. The two clipped fills
        // meet at the same x, with no gap or overlap at the split.
        if ((highlightColor is not null) && (progress > 0.0001))
        {
            float remainingLeft = originX + metrics.Left + (metrics.Width * (float)SysMath.Clamp(progress, 0.0, 1.0));
            float extentRight = originX + metrics.Left + metrics.Width;
            if (remainingLeft < extentRight)
            {
                _d2dContext.PushAxisAlignedClip(new RectangleF(remainingLeft, 0, extentRight - remainingLeft, target.Height),
                    AntialiasMode.PerPrimitive);
                _d2dContext.DrawTextLayout(origin, layout, brush);
                _d2dContext.PopAxisAlignedClip();
            }
        }
        else
        {
            // Without a highlight, or at zero progress, the whole line is drawn once in the base
            // colour.
            _d2dContext.DrawTextLayout(origin, layout, brush);
        }
    }

    /// <summary>Lazily initialises Direct2D / DirectWrite COM objects tied to the shared D3D11 device.</summary>
    private void EnsureD2D(RenderEngine engine)
    {
        if (_d2dReady)
        {
            return;
        }

        using var dxgiDevice = engine.Device.QueryInterface<IDXGIDevice>();
        _d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>();
        _d2dDevice = _d2dFactory.CreateDevice(dxgiDevice);
        _d2dContext = _d2dDevice.CreateDeviceContext();
        _dwriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory5>();
        _fontResolver = new FontResolver(_dwriteFactory);
        // Font paths set before the first render are held in _pendingCustomFontPaths and applied
        // here. Paths set afterwards reach the resolver directly.
        _fontResolver.UpdateCustomFontPaths(_pendingCustomFontPaths);
        // The flag is set last, so if any creation step throws, the next call tries the whole
        // setup again.
        _d2dReady = true;
    }

    /// <summary>
    /// Creates (or recreates after a size change) the D3D11 RenderTarget texture plus its D2D bitmap and
    /// shader-resource view. The RenderTarget texture is bound both as an RT for D2D and as an SRV so the
    /// composite pixel shader can sample it.
    /// </summary>
    private void EnsureScratchTexture(RenderEngine engine, int width, int height)
    {
        if ((_scratchTexture is not null) && (_scratchWidth == width) && (_scratchHeight == height))
        {
            return;
        }

        if (_d2dContext is not null)
        {
            // The context's target is released before the old bitmap is disposed, so D2D does not
            // hold a bitmap that is about to be freed.
            _d2dContext.Target = null;
        }

        // Dependants are disposed before their owners: the view and bitmap first, then the
        // surface, then the texture.
        _scratchSrv?.Dispose();
        _scratchBitmap?.Dispose();
        _scratchSurface?.Dispose();
        _scratchTexture?.Dispose();
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, // Direct2D-compatible BGRA.
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };
        _scratchTexture = engine.Device.CreateTexture2D(desc);
        _scratchSurface = _scratchTexture.QueryInterface<IDXGISurface>();
        var bitmapProps = new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
            96f,
            96f,
            BitmapOptions.Target);
        _scratchBitmap = _d2dContext!.CreateBitmapFromDxgiSurface(_scratchSurface, bitmapProps);
        _scratchSrv = engine.Device.CreateShaderResourceView(_scratchTexture);
        _scratchWidth = width;
        _scratchHeight = height;
    }

    /// <summary>Compiles the shared texture shader and creates the constant buffer + sampler + blend state used to composite the scratch bitmap onto the target.</summary>
    private void EnsureCompositeResources(RenderEngine engine)
    {
        if (_compositeResourcesReady)
        {
            return;
        }

        byte[] vs = ShaderCompiler.CompileVertexShader(ShaderFile, "VSMain");
        byte[] ps = ShaderCompiler.CompilePixelShader(ShaderFile, "PSMain");
        _vertexShader = engine.Device.CreateVertexShader(vs);
        _pixelShader = engine.Device.CreatePixelShader(ps);
        var cbufferDesc = new BufferDescription
        {
            ByteWidth = (uint)Marshal.SizeOf<QuadParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0
        };
        _constantBuffer = engine.Device.CreateBuffer(cbufferDesc);
        _sampler = engine.Device.CreateSamplerState(SamplerDescription.LinearClamp);
        _premultipliedBlendState = engine.Device.CreateBlendState(
            new Vortice.Direct3D11.BlendDescription(Vortice.Direct3D11.Blend.One, Vortice.Direct3D11.Blend.InverseSourceAlpha));
        _compositeResourcesReady = true;
    }

    private void DrawTextIntoScratch(OffscreenTarget target, LayerGeometry geometry, string text, TextStyle style)
    {
        _d2dContext!.Target = _scratchBitmap;
        _d2dContext.BeginDraw();
        _d2dContext.Clear(new Color4(0f, 0f, 0f, 0f));
        (string familyName, IDWriteFontCollection? collection) = _fontResolver!.Resolve(style.FontName);
        var weight = style.IsBold ? FontWeight.Bold : FontWeight.Regular;
        var fontStyle = style.IsItalic ? DWriteFontStyle.Italic : DWriteFontStyle.Normal;

        // FontSize is authored as a fraction of the video height. DirectWrite measures in DIPs, not backing
        // bitmap pixels; because the render DPI is fixed at 96, 1 DIP is 1 physical pixel and no additional
        // Direct2D zoom compensation is required here.
        float pixelSize = SysMath.Max(1f, (float)(style.FontSize * target.Height));
        using var format = collection is not null
            ? _dwriteFactory!.CreateTextFormat(familyName, collection, weight, fontStyle, Vortice.DirectWrite.FontStretch.Normal, pixelSize)
            : _dwriteFactory!.CreateTextFormat(familyName, weight, fontStyle, pixelSize);
        format.TextAlignment = ToDWriteAlignment(style.Alignment);
        format.ParagraphAlignment = ParagraphAlignment.Center;
        format.WordWrapping = WordWrapping.NoWrap;
        var c = style.Color;
        using var brush = _d2dContext.CreateSolidColorBrush(new Color4(c.R, c.G, c.B, c.A));
        // Geometry values are fractions of the target size. The box width and height are floored
        // at 1 pixel so DrawText never gets an empty rectangle.
        float left = geometry.X * target.Width;
        float top = geometry.Y * target.Height;
        float boxWidth = SysMath.Max(1f, geometry.Width * target.Width);
        float boxHeight = SysMath.Max(1f, geometry.Height * target.Height);
        var rect = new Vortice.Mathematics.Rect(left, top, boxWidth, boxHeight);
        _d2dContext.DrawText(text, format, rect, brush);
        _d2dContext.EndDraw();
    }

    /// <summary>Draws the premultiplied scratch bitmap across the full target with a quad shader.</summary>
    private void CompositeScratchOntoTarget(RenderEngine engine, double opacity)
    {
        ID3D11DeviceContext context = engine.Context;
        // WriteDiscard replaces the whole buffer on each call. Unmap runs in finally so the buffer
        // is never left mapped if the write throws.
        MappedSubresource mapped = context.Map(_constantBuffer!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            Marshal.StructureToPtr(new QuadParamsCBuffer { Opacity = (float)opacity }, mapped.DataPointer, false);
        }
        finally
        {
            context.Unmap(_constantBuffer!, 0);
        }

        // The blend state is reset to the default afterwards, so later layers do not inherit
        // premultiplied blending.
        context.OMSetBlendState(_premultipliedBlendState);
        context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _constantBuffer);
        context.PSSetShaderResource(0, _scratchSrv);
        context.PSSetSampler(0, _sampler);
        // Six vertices with no vertex buffer: the shader builds the two full-screen triangles from
        // the vertex index.
        context.DrawInstanced(6, 1, 0, 0);
        context.OMSetBlendState(null);
    }

    private static Vortice.DirectWrite.TextAlignment ToDWriteAlignment(Jaltedex.Model.TextAlignment alignment) =>
        alignment switch
        {
            Jaltedex.Model.TextAlignment.Leading => Vortice.DirectWrite.TextAlignment.Leading,
            Jaltedex.Model.TextAlignment.Trailing => Vortice.DirectWrite.TextAlignment.Trailing,
            _ => Vortice.DirectWrite.TextAlignment.Center
        };

    /// <summary>
    /// Children are released before the objects that created them. The D2D context and device go
    /// before the factory.
    /// </summary>
    public void Dispose()
    {
        _premultipliedBlendState?.Dispose();
        _sampler?.Dispose();
        _constantBuffer?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
        _scratchSrv?.Dispose();
        _scratchBitmap?.Dispose();
        _scratchSurface?.Dispose();
        _scratchTexture?.Dispose();
        _fontResolver?.Dispose();
        _dwriteFactory?.Dispose();
        _d2dContext?.Dispose();
        _d2dDevice?.Dispose();
        _d2dFactory?.Dispose();
    }

    /// <summary>
    /// The opacity is padded to 16 bytes to match the constant buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct QuadParamsCBuffer
    {
        public float Opacity;
        public float Pad0;
        public float Pad1;
        public float Pad2;
    }

    private const string ShaderFile = "TexturedQuad.hlsl";

    private ID2D1Factory1? _d2dFactory;
    private ID2D1Device? _d2dDevice;
    private ID2D1DeviceContext? _d2dContext;
    private IDWriteFactory5? _dwriteFactory;
    private FontResolver? _fontResolver;
    private bool _d2dReady;

    private ID3D11Texture2D? _scratchTexture;
    private IDXGISurface? _scratchSurface;
    private ID2D1Bitmap1? _scratchBitmap;
    private ID3D11ShaderResourceView? _scratchSrv;
    private int _scratchWidth;
    private int _scratchHeight;

    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _constantBuffer;
    private ID3D11SamplerState? _sampler;
    private ID3D11BlendState? _premultipliedBlendState;
    private bool _compositeResourcesReady;

    /// <summary>Custom font paths pending application when D2D resources are lazily initialised.</summary>
    private IReadOnlyList<string> _pendingCustomFontPaths = [];
}
