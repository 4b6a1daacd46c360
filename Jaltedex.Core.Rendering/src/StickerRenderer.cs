/*
 * Draws a sticker layer: a glyph picked by symbol name is rasterized with Direct2D and DirectWrite
 * into a tinted 512×512 texture, then drawn as a quad onto the layer's offscreen target with
 * Direct3D 11. Render drives the whole path: it lazily creates the D2D objects and the shaders,
 * buffer, sampler and blend state, fetches or builds the cached glyph texture, scales the
 * rectangle and opacity by an audio band level, fills the constant buffer, and issues the draw.
 * The D2D context, the parameter buffer and the texture cache are shared across calls. Dispose
 * releases the cached textures and every created object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Jaltedex.Core.Audio;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering
{
    /// <summary>
    /// Holds its GPU resources lazily: nothing is created until the first Render call, so a
    /// renderer that never draws a sticker allocates nothing.
    /// </summary>
    public class StickerRenderer : ILayerRenderer, IDisposable
    {
        /// <summary>
        /// Compiled once, for the VSMain and PSMain entry points, in EnsureCompositeResources.
        /// </summary>
        private const string ShaderFile = "Sticker.hlsl";
        /// <summary>
        /// Sets both the side of every glyph texture in pixels and, scaled by 0.72, the font size
        /// used to fill it.
        /// </summary>
        private const int RasterSize = 512;
        /// <summary>
        /// Cap on cache entries; reaching it flushes the whole cache rather than evicting one
        /// entry.
        /// </summary>
        private const int MaxCachedTextures = 64;

        private ID2D1Factory1? _d2dFactory;
        private ID2D1Device? _d2dDevice;
        private ID2D1DeviceContext? _d2dContext;
        private IDWriteFactory5? _dwriteFactory;
        /// <summary>
        /// Set once EnsureD2D has created the factory, device, context and DirectWrite factory, so
        /// later calls return at once.
        /// </summary>
        private bool _d2dReady;

        private ID3D11VertexShader? _vertexShader;
        private ID3D11PixelShader? _pixelShader;
        private ID3D11Buffer? _paramsBuffer;
        private ID3D11SamplerState? _sampler;
        private ID3D11BlendState? _premultipliedBlendState;
        /// <summary>
        /// Set once the shaders, constant buffer, sampler and blend state exist; Render
        /// dereferences them with ! on that basis.
        /// </summary>
        private bool _compositeResourcesReady;

        /// <summary>
        /// Textures are cached per symbol name and tint, so the same symbol in two colours gets two
        /// entries. The renderer owns every cached texture and view, and releases them in Dispose,
        /// or all at once when the cache is full, so editing a tint through many values stays bounded.
        /// </summary>
        private readonly Dictionary<(string GlyphKey, RGBA Tint), (ID3D11Texture2D Texture, ID3D11ShaderResourceView Srv)> _texturesByKey
            = new();

        public StickerRenderer(RenderEngine renderEngine)
        {
        }

        public void Render(
            RenderEngine        engine,
            OffscreenTarget     target,
            Project             project,
            Layer               layer,
            LayerGeometry       geometry,
            AudioAnalysis?      analysis,
            double              time,
            double              audioTime)
        {
            // Layers whose content is not a sticker are left untouched and nothing is bound on the
            // context.
            if (layer.Content is not StickerContent sticker) return;

            // Both setup calls must run before GetOrRasterizeGlyph, which uses the D2D context and
            // DirectWrite factory, and before the pipeline binds below.
            EnsureD2D(engine);
            EnsureCompositeResources(engine);

            var (_, glyphSrv) = GetOrRasterizeGlyph(engine, sticker.CatalogId, sticker.Tint);

            // Neutral values used when reactivity is off or no analysis is given: no size change
            // and full opacity.
            float pulseScale   = 1f;
            float gainMul      = 1f;

            if (sticker.Reactivity.IsEnabled && analysis != null)
            {
                float bandLevel = analysis.Level(sticker.Reactivity.Band, audioTime);
                pulseScale = 1f + (float)sticker.Reactivity.Pulse * bandLevel;
                // gainMul grows from 0.7 at silence and is capped at 1 once the band level reaches
                // 0.5; for example, a level of 0.25 gives 0.7 + 0.15 = 0.85.
                gainMul    = Math.Min(1f, 0.7f + bandLevel * 0.6f);
            }

            var ndc = geometry.ToNdc();
            float left   = ndc.Left;
            float top    = ndc.Top;
            float width  = ndc.Width;
            float height = ndc.Height;

            // With a pulse of 0.5 and a band level of 0.5, pulseScale is 1.25, so a rect 0.4 wide
            // becomes 0.5 wide.
            float scaledWidth  = width  * pulseScale;
            float scaledHeight = height * pulseScale;
            // Shifts the corner by half the growth so the scaled rect stays centred: in the
            // example left moves 0.05 to the left. Top moves up with +, as NDC y grows upward.
            left -= (scaledWidth  - width)  * 0.5f;
            top  += (scaledHeight - height) * 0.5f;

            // The opacity passed to the shader is the layer's opacity times the audio gain, so
            // silence dims a reactive sticker to 70 percent.
            UpdateParamsBuffer(engine, left, top, scaledWidth, scaledHeight, geometry.Opacity * gainMul);

            var context = engine.Context;
            context.OMSetRenderTargets(target.RenderTargetView, null);
            // The viewport spans the full target, so the NDC rect maps onto the whole offscreen
            // surface.
            context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(_vertexShader!);
            context.PSSetShader(_pixelShader!);
            context.VSSetConstantBuffer(0, _paramsBuffer!);
            context.PSSetConstantBuffer(0, _paramsBuffer!);
            context.PSSetShaderResource(0, glyphSrv);
            context.PSSetSampler(0, _sampler!);
            context.OMSetBlendState(_premultipliedBlendState!);
            // Draws six vertices as a triangle list with no vertex buffer or input layout set
            // here, so the corner positions must come from the vertex shader and the rect in the
            // constant buffer.
            context.DrawInstanced(6, 1, 0, 0);
            // Restores the default blend state and unbinds the glyph view afterwards so later
            // draws on the shared context do not inherit them.
            context.OMSetBlendState(null);
            context.PSSetShaderResource(0, null);
        }

        // ========================================================
        // SYMBOL -> UNICODE GLYPH MAP
        // ========================================================

        /// <summary>
        /// Returns the Unicode glyph string for an SF Symbol name.
        /// Unknown names return "?" so the sticker is still visible.
        /// </summary>
        public static string GlyphFor(string symbolName)
        {
            // Unlike GetOrRasterizeGlyph, this does not strip a "sticker-" prefix, so it expects
            // the bare symbol name.
            return SymbolToGlyph.TryGetValue(symbolName, out var g) ? g : "?";
        }

        /// <summary>
        /// Maps catalog symbol names to the text drawn into the texture; several names share the
        /// same glyph, and a name missing here renders as "?".
        /// </summary>
        internal static readonly Dictionary<string, string> SymbolToGlyph =
            new Dictionary<string, string>
            {
                // Music & audio
                ["music.note"]                = "♪",
                ["music.note.list"]           = "♫",
                ["music.mic"]                 = "🎤",
                ["headphones"]                = "🎧",
                ["hifispeaker.fill"]          = "📢",
                ["waveform"]                  = "〰",
                ["waveform.path"]             = "∿",
                ["waveform.circle.fill"]      = "🌀",
                ["dial.high.fill"]            = "🎚",
                ["slider.horizontal.3"]       = "🎛",

                // Controls & transport
                ["play.circle.fill"]          = "▶",
                ["pause.circle.fill"]         = "⏸",
                ["forward.fill"]              = "⏩",
                ["backward.fill"]             = "⏪",
                ["shuffle"]                   = "🔀",
                ["repeat"]                    = "🔁",

                // Shapes & symbols
                ["heart.fill"]                = "❤",
                ["star.fill"]                 = "★",
                ["sparkles"]                  = "✨",
                ["moon.stars.fill"]           = "🌙",
                ["sun.max.fill"]              = "☀",
                ["cloud.fill"]                = "☁",
                ["cloud.rain.fill"]           = "🌧",
                ["bolt.fill"]                 = "⚡",
                ["flame.fill"]                = "🔥",
                ["drop.fill"]                 = "💧",
                ["leaf.fill"]                 = "🍃",

                // Media & fun
                ["camera.fill"]               = "📷",
                ["film.fill"]                 = "🎞",
                ["tv.fill"]                   = "📺",
                ["radio.fill"]                = "📻",
                ["guitars.fill"]              = "🎸",
                ["pianokeys"]                 = "🎹",
                ["metronome.fill"]            = "⏱",
                ["bell.fill"]                 = "🔔",
                ["megaphone.fill"]            = "📣",
                ["bubble.left.fill"]          = "💬",

                // Arrows & indicators
                ["quote.opening"]             = "“",
                ["quote.closing"]             = "”",
                ["arrow.up.right"]            = "↗",
                ["arrow.down.right"]          = "↘",
                ["arrow.turn.up.right"]       = "↱",
                ["hand.thumbsup.fill"]        = "👍",
                ["bell.badge.fill"]           = "🛎",
                ["person.fill"]               = "👤",
                ["person.2.fill"]             = "👥",
                ["globe"]                     = "🌐",
                ["location.fill"]             = "📍",

                // Reward & celebration
                ["crown.fill"]                = "👑",
                ["rosette"]                   = "🏵",
                ["trophy.fill"]               = "🏆",
                ["gift.fill"]                 = "🎁",
                ["balloon.fill"]              = "🎈",
                ["party.popper.fill"]         = "🎉",

                // Geometry
                ["circle.fill"]               = "●",
                ["square.fill"]               = "■",
                ["triangle.fill"]             = "▲",
                ["diamond.fill"]              = "◆",
                ["hexagon.fill"]              = "⬢",
                ["seal.fill"]                 = "🏅",
                ["burst.fill"]                = "💥",

                // Decorative
                ["scribble"]                  = "✎",
                ["scribble.variable"]         = "✏",
                ["paintbrush.fill"]           = "🖌",
                ["paintpalette.fill"]         = "🎨",
                ["wand.and.stars"]            = "🪄",
                ["sparkle"]                   = "⁂",
                ["rays"]                      = "🔆",
                ["sun.haze.fill"]             = "🌤",
                ["mountain.2.fill"]           = "⛰",
                ["tree.fill"]                 = "🌲",
                ["snowflake"]                 = "❄",
                ["wind"]                      = "🌬",
                ["tornado"]                   = "🌪",
                ["smoke.fill"]                = "💨",
                ["aqi.medium"]                = "🌫",
                ["timelapse"]                 = "⏳",
                ["infinity"]                  = "∞",
                ["circle.hexagongrid.fill"]   = "⚙",
                ["square.grid.3x3.fill"]      = "▦",
                ["rectangle.stack.fill"]      = "🗂",
                ["photo.fill"]                = "🖼",
                ["video.fill"]                = "🎥",
                ["mic.fill"]                  = "🎙",
                ["speaker.wave.3.fill"]       = "🔊",
                ["airpodspro"]                = "👂",
                ["applewatch"]                = "⌚",
                ["iphone"]                    = "📱",
                ["desktopcomputer"]           = "🖥",
                ["cable.connector"]           = "🔌",
                ["antenna.radiowaves.left.and.right"] = "📡",
                ["dot.radiowaves.left.and.right"]     = "📶",
                ["bolt.horizontal.fill"]      = "↯",
                ["eye.fill"]                  = "👁",
                ["brain.head.profile"]        = "🧠",
                ["theatermasks.fill"]         = "🎭",
                ["ticket.fill"]               = "🎫",
                ["beats.headphones"]          = "🎧",
                ["recordingtape"]             = "📼",
                ["opticaldisc.fill"]          = "💿",
                ["books.vertical.fill"]       = "📚",
                ["clock.fill"]                = "🕐",
                ["calendar"]                  = "📅",
                ["map.fill"]                  = "🗺",
                ["paperplane.fill"]           = "➤",
                ["airplane"]                  = "✈",
                ["car.fill"]                  = "🚗",
            };

        // ========================================================
        // D2D RASTERIZATION
        // ========================================================

        private (ID3D11Texture2D Texture, ID3D11ShaderResourceView Srv) GetOrRasterizeGlyph(
            RenderEngine engine, string catalogId, RGBA tint)
        {
            // Catalog ids may carry a "sticker-" prefix; stripping it means "sticker-star.fill"
            // and "star.fill" resolve to the same glyph and the same cache entry.
            var symbolName = catalogId.StartsWith("sticker-", StringComparison.Ordinal)
                ? catalogId.Substring("sticker-".Length)
                : catalogId;

            // RGBA is part of the key, so any tint change, however small, rasterizes a new
            // texture.
            var key = (symbolName, tint);
            if (_texturesByKey.TryGetValue(key, out var cached)) return cached;
            // Flushes every entry before adding a new one, so the cache never holds more than 64
            // textures; the texture handed back on an earlier call is disposed here, so callers
            // must not keep it across calls.
            if (_texturesByKey.Count >= MaxCachedTextures) ReleaseCachedTextures();

            string glyph = SymbolToGlyph.TryGetValue(symbolName, out var g) ? g : "?";

            // B8G8R8A8 is the format Direct2D can target through a DXGI surface; RenderTarget lets
            // D2D draw into it and ShaderResource lets the pixel shader sample it.
            var texDesc = new Texture2DDescription
            {
                Width  = RasterSize,
                Height = RasterSize,
                MipLevels  = 1,
                ArraySize  = 1,
                Format     = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage              = ResourceUsage.Default,
                BindFlags          = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags     = CpuAccessFlags.None,
                MiscFlags          = ResourceOptionFlags.None,
            };
            var texture = engine.Device.CreateTexture2D(ref texDesc);

            using var surface = texture.QueryInterface<IDXGISurface>();
            // 96 DPI makes one DIP equal one pixel, so the 512-unit layout rect and font size
            // match the texture exactly. Premultiplied alpha matches the One / InverseSourceAlpha
            // blend used when compositing.
            var bmpProps = new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(
                    Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    Vortice.DCommon.AlphaMode.Premultiplied),
                96, 96,
                BitmapOptions.Target);

            using (var d2dBitmap = _d2dContext!.CreateBitmapFromDxgiSurface(surface, bmpProps))
            {
                // The D2D context is shared, so its target is set per rasterization and cleared to
                // null after EndDraw to drop the reference to the bitmap being disposed.
                _d2dContext.Target = d2dBitmap;
                _d2dContext.BeginDraw();
                // Clears to fully transparent so only the glyph shape carries alpha.
                _d2dContext.Clear(new Vortice.Mathematics.Color4(0f, 0f, 0f, 0f));

                // Font size is 512 × 0.72 = 368.64 DIPs, leaving margin around the glyph within
                // the square.
                using var textFormat = _dwriteFactory!.CreateTextFormat(
                    "Segoe UI",
                    Vortice.DirectWrite.FontWeight.Regular,
                    Vortice.DirectWrite.FontStyle.Normal,
                    Vortice.DirectWrite.FontStretch.Normal,
                    RasterSize * 0.72f);
                textFormat.TextAlignment      = Vortice.DirectWrite.TextAlignment.Center;
                textFormat.ParagraphAlignment = ParagraphAlignment.Center;
                // Centred in both axes with no wrapping, so a multi-character glyph stays on one
                // centred line.
                textFormat.WordWrapping       = WordWrapping.NoWrap;

                // The tint becomes the brush colour, which is why each tint needs its own texture.
                using var brush = _d2dContext.CreateSolidColorBrush(
                    new Vortice.Mathematics.Color4(tint.R, tint.G, tint.B, tint.A));

                var rect = new Vortice.Mathematics.Rect(0, 0, RasterSize, RasterSize);
                _d2dContext.DrawText(glyph, textFormat, rect, brush);
                _d2dContext.EndDraw();
                _d2dContext.Target = null;
            }

            // Created after drawing finishes; the cache now owns both the texture and the view.
            var srv = engine.Device.CreateShaderResourceView(texture, null);
            var result = (texture, srv);
            _texturesByKey[key] = result;
            return result;
        }

        // ========================================================
        // D2D / D3D INIT
        // ========================================================

        private void EnsureD2D(RenderEngine engine)
        {
            if (_d2dReady) return;
            using var dxgiDevice = engine.Device.QueryInterface<IDXGIDevice>();
            // Single-threaded factory: the D2D objects are meant to be used from the render thread
            // only.
            _d2dFactory   = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
            // Built over the engine's D3D device so D2D can draw directly into textures that
            // Direct3D samples.
            _d2dDevice    = _d2dFactory.CreateDevice(dxgiDevice);
            _d2dContext   = _d2dDevice.CreateDeviceContext(DeviceContextOptions.None);
            _dwriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory5>(
                Vortice.DirectWrite.FactoryType.Shared);
            _d2dReady = true;
        }

        private void EnsureCompositeResources(RenderEngine engine)
        {
            if (_compositeResourcesReady) return;

            var vsBlob = ShaderCompiler.CompileVertexShader(ShaderFile, "VSMain");
            var psBlob = ShaderCompiler.CompilePixelShader(ShaderFile, "PSMain");

            _vertexShader = engine.Device.CreateVertexShader(vsBlob, null);
            _pixelShader  = engine.Device.CreatePixelShader(psBlob, null);

            var bufDesc = new BufferDescription
            {
                ByteWidth            = (uint)Marshal.SizeOf<StickerParamsCBuffer>(),
                BindFlags            = BindFlags.ConstantBuffer,
                Usage                = ResourceUsage.Dynamic,
                CPUAccessFlags       = CpuAccessFlags.Write,
                MiscFlags            = ResourceOptionFlags.None,
                StructureByteStride  = 0
            };
            _paramsBuffer            = engine.Device.CreateBuffer(bufDesc);
            // Linear filtering smooths the 512-pixel glyph when scaled; clamp keeps edge texels
            // from wrapping around.
            _sampler                 = engine.Device.CreateSamplerState(SamplerDescription.LinearClamp);
            // Source factor One with destination InverseSourceAlpha is the premultiplied-alpha
            // over operator, matching the premultiplied glyph texture.
            _premultipliedBlendState = engine.Device.CreateBlendState(
                new Vortice.Direct3D11.BlendDescription(Vortice.Direct3D11.Blend.One, Vortice.Direct3D11.Blend.InverseSourceAlpha));

            _compositeResourcesReady = true;
        }

        private void UpdateParamsBuffer(RenderEngine engine,
            float left, float top, float width, float height, float opacity)
        {
            var context = engine.Context;
            // WriteDiscard hands back fresh memory each frame, so the GPU can still read the
            // previous parameters while the new ones are written.
            var mapped  = context.Map(_paramsBuffer!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
            try
            {
                var cbData = new StickerParamsCBuffer
                {
                    RectLeft   = left,
                    RectTop    = top,
                    RectWidth  = width,
                    RectHeight = height,
                    Opacity    = opacity,
                };
                // Writes every field, the padding included, so no stale bytes from the discarded
                // buffer reach the shader.
                Marshal.StructureToPtr(cbData, mapped.DataPointer, fDeleteOld: false);
            }
            finally
            {
                // Unmap is in finally so a failed write does not leave the buffer mapped, which
                // would block its later use on the context.
                context.Unmap(_paramsBuffer!, 0);
            }
        }

        /// <summary>
        /// Field order must match the shader's constant buffer: four rect floats, then opacity.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 16)]
        private struct StickerParamsCBuffer
        {
            public float RectLeft;
            public float RectTop;
            public float RectWidth;
            public float RectHeight;
            public float Opacity;
            /// <summary>
            /// Three pad floats round the five used values up to two 16-byte registers.
            /// </summary>
            public float Pad0;
            public float Pad1;
            public float Pad2;
        }

        private void ReleaseCachedTextures()
        {
            // Each view is disposed before the texture it refers to.
            foreach (var (tex, srv) in _texturesByKey.Values)
            {
                srv.Dispose();
                tex.Dispose();
            }
            // Clearing after disposal ensures no entry points at a released object, so the next
            // lookup rasterizes afresh.
            _texturesByKey.Clear();
        }

        public void Dispose()
        {
            // Cached textures come first because they are independent of the objects below.
            ReleaseCachedTextures();

            _premultipliedBlendState?.Dispose();
            _sampler?.Dispose();
            _paramsBuffer?.Dispose();
            _pixelShader?.Dispose();
            _vertexShader?.Dispose();
            _dwriteFactory?.Dispose();
            // The D2D context goes before its device and the device before its factory, releasing
            // children before the objects that created them.
            _d2dContext?.Dispose();
            _d2dDevice?.Dispose();
            _d2dFactory?.Dispose();
        }
    }
}
