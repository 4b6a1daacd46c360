using System;
using System.Runtime.InteropServices;

namespace Jaltedex.UI.Interop;

/// <summary>
/// Interop definition of the native ISwapChainPanelNative interface of a WinUI 3
/// SwapChainPanel, used to attach a DXGI swap chain to the panel.
/// </summary>
[ComImport]
[Guid("63AAD0B8-7C24-40FF-85A8-640D944CC325")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ISwapChainPanelNative
{
    // Sets the swap chain that the panel presents.
    void SetSwapChain(IntPtr swapChain);
}
