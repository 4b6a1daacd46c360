using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// An offscreen Direct3D 11 render target: a GPU color texture together with its render target view,
/// size and pixel format.
/// </summary>
public sealed class OffscreenTarget : IDisposable
{
    public ID3D11Texture2D ColorTexture { get; }
    public ID3D11RenderTargetView RenderTargetView { get; }
    public int Width { get; }
    public int Height { get; }
    public Format PixelFormat { get; }

    internal OffscreenTarget(ID3D11Texture2D texture, ID3D11RenderTargetView rtv, int width, int height, Format format)
    {
        ColorTexture = texture;
        RenderTargetView = rtv;
        Width = width;
        Height = height;
        PixelFormat = format;
    }

    /// <summary>
    /// Releases the view before the texture it refers to.
    /// </summary>
    public void Dispose()
    {
        RenderTargetView.Dispose();
        ColorTexture.Dispose();
    }
}
