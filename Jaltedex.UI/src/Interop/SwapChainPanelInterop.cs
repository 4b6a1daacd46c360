using Microsoft.UI.Xaml.Controls;
using Vortice.DXGI;
using WinRT;

namespace Jaltedex.UI.Interop;

internal static class SwapChainPanelInterop
{
    /// <summary>Sets the swap chain the panel presents, through its native interface.</summary>
    public static void AttachSwapChain(SwapChainPanel panel, IDXGISwapChain1 swapChain) =>
        panel.As<ISwapChainPanelNative>().SetSwapChain(swapChain.NativePointer);
}
