using Jaltedex.Core.Rendering;
using Vortice.DXGI;

namespace Jaltedex.UI.Interop;

/// <summary>Creates the canvas's swap chain for composition on the engine's device.</summary>
internal static class CompositionSwapChainFactory
{
    /// <summary>
    /// Two flip-sequential buffers in the format RenderAndPresent copies into; the size is in
    /// physical pixels.
    /// </summary>
    public static IDXGISwapChain1 Create(RenderEngine engine, int width, int height)
    {
        using var dxgiDevice = engine.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        var description = new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            SwapEffect = SwapEffect.FlipSequential,
            Scaling = Scaling.Stretch,
            AlphaMode = AlphaMode.Ignore,
        };
        return factory.CreateSwapChainForComposition(dxgiDevice, description);
    }
}
