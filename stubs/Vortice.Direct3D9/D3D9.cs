// Replacement for the Vortice.Direct3D9 package, which the NuGet registry does not serve. It holds
// only what Obtetec's GpuFieldRenderer calls: creating a Direct3D 9Ex device and opening a shared
// Direct3D 11 texture as a D3D9 render-target surface for WPF's D3DImage. Every call goes to
// d3d9.dll's COM interfaces through their vtables; nothing is faked, so it works only on Windows.
using System.Runtime.InteropServices;

namespace Vortice.Direct3D9;

/// <summary>Entry point of d3d9.dll.</summary>
public static class D3D9
{
    /// <summary>D3D_SDK_VERSION of the Windows SDK's d3d9.h.</summary>
    private const uint SdkVersion = 32;

    [DllImport("d3d9.dll")]
    private static extern int Direct3DCreate9Ex(uint sdkVersion, out IntPtr direct3D);

    /// <summary>Creates the Direct3D 9Ex object; throws the HRESULT's exception when that fails.</summary>
    public static IDirect3D9Ex Direct3DCreate9Ex()
    {
        Marshal.ThrowExceptionForHR(Direct3DCreate9Ex(SdkVersion, out var pointer));
        return new IDirect3D9Ex(pointer);
    }
}
