using System;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Owns the D3D11 device and immediate context shared by every layer renderer.
/// Renders into an offscreen texture target and reads pixels back to CPU
/// memory.
/// </summary>
public class RenderEngine : IDisposable
{
    /// <summary>
    /// Created once in the constructor and shared by every layer renderer; both are released only
    /// by Dispose.
    /// </summary>
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }

    /// <summary>
    /// Tries a hardware device first and falls back to the WARP software rasterizer, so rendering
    /// still works on machines without a usable GPU.
    /// </summary>
    public RenderEngine()
    {
        // BgraSupport is requested on both attempts so the device can work with BGRA-format
        // resources.
        var flags = DeviceCreationFlags.BgraSupport;
        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };

        var result = D3D11.D3D11CreateDevice(
            IntPtr.Zero, DriverType.Hardware, flags, levels,
            out var device, out var context);

        // A null device or context is treated as a failure even when the result code reports
        // success.
        if (result.Failure || device == null || context == null)
        {
            result = D3D11.D3D11CreateDevice(
                IntPtr.Zero, DriverType.Warp, flags, levels,
                out device, out context);
        }

        // Reached only when the WARP attempt also failed; the message carries the result of that
        // second attempt.
        if (result.Failure || device == null || context == null)
            throw new InvalidOperationException(
                $"Failed to create a Direct3D 11 device on both hardware and WARP: {result.Description}");

        Device = device;
        Context = context;
    }

    /// <summary>
    /// Zero or negative sizes are rejected before any GPU allocation. The texture is bound both as
    /// a render target and as a shader resource so later passes can sample it.
    /// </summary>
    public OffscreenTarget CreateOffscreenTarget(int width, int height, Format format = Format.R8G8B8A8_UNorm)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), "Target dimensions must be positive.");

            var colorDesc = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None,
            };
            var colorTexture = Device.CreateTexture2D(colorDesc);
            var rtv = Device.CreateRenderTargetView(colorTexture);

            return new OffscreenTarget(colorTexture, rtv, width, height, format);
        }

    /// <summary>
    /// Binds the target as the render target, viewport, and clears the
    /// color; subsequent draw calls (called by ILayerRenderer
    /// implementations) target this texture.
    /// </summary>
    public void BeginFrame(OffscreenTarget target, Vortice.Mathematics.Color4 clearColor)
        {
            // Every layer draws into this target until another pass binds a different one.
            Context.OMSetRenderTargets(target.RenderTargetView);
            Context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
            Context.ClearRenderTargetView(target.RenderTargetView, clearColor);
        }

    /// <summary>
    /// Re-binds the render target and viewport after another pass temporarily
    /// switched render targets.
    /// </summary>
    public void RebindTarget(OffscreenTarget target)
        {
            Context.OMSetRenderTargets(target.RenderTargetView);
            Context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
        }

    /// <summary>
    /// Flushes the immediate context so that every draw call issued so far
    /// is submitted to the GPU.
    /// </summary>
    public void EndFrame()
        {
            // Flush only submits the queued commands and does not wait for them; ReadPixelsRgba
            // provides the wait through Map.
            Context.Flush();
        }

    /// <summary>
    /// Copies the offscreen color texture to a CPU-readable staging texture
    /// and returns its contents. Forces a GPU sync (Map blocks until the
    /// copy completes), so avoid calling per layer; once per frame is fine.
    /// </summary>
    public unsafe byte[] ReadPixelsRgba(OffscreenTarget target)
        {
            // Staging usage with read access is needed because the default-usage color texture
            // cannot be mapped by the CPU. The staging texture is created and disposed on every
            // call.
            var stagingDesc = new Texture2DDescription
            {
                Width = (uint)target.Width,
                Height = (uint)target.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = target.PixelFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None,
            };
            using var staging = Device.CreateTexture2D(stagingDesc);

            // CopyResource needs matching size and format, which is why the staging description
            // copies both from the target.
            Context.CopyResource(staging, target.ColorTexture);

            var mapped = Context.Map(staging, 0, MapMode.Read);
            try
            {
                // The stride is fixed at four bytes, which matches the default R8G8B8A8_UNorm; any
                // target format of a different pixel size would not be read correctly.
                var bytesPerPixel = 4;
                var rowBytes = target.Width * bytesPerPixel;
                var pixels = new byte[target.Width * target.Height * bytesPerPixel];

                var src = (byte*)mapped.DataPointer;
                for (var y = 0; y < target.Height; y++)
                {
                    // RowPitch can exceed Width * 4 because of driver row alignment, so each row
                    // is copied separately into a tightly packed array. For example, 100 px wide
                    // gives 400 bytes per output row, even if the pitch is 512.
                    var srcRow = y * mapped.RowPitch;
                    var dstRow = y * rowBytes;
                    for (var x = 0; x < rowBytes; x++)
                        pixels[dstRow + x] = src[srcRow + x];
                }
                return pixels;
            }
            finally
            {
                // Runs even when the copy throws, so the staging texture is never left mapped.
                Context.Unmap(staging, 0);
            }
        }

    public void Dispose()
        {
            // The context is released before the device that created it.
            Context.Dispose();
            Device.Dispose();
        }
}
