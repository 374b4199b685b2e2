using System.Runtime.InteropServices;

namespace Vortice.Direct3D9;

/// <summary>D3DPRESENT_PARAMETERS, field for field; the fields nobody sets stay zero.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct PresentParameters
{
    public int BackBufferWidth;
    public int BackBufferHeight;
    public Format BackBufferFormat;
    private int _backBufferCount;
    private int _multiSampleType;
    private int _multiSampleQuality;
    public SwapEffect SwapEffect;
    public IntPtr DeviceWindowHandle;
    private int _windowed;
    private int _enableAutoDepthStencil;
    private Format _autoDepthStencilFormat;
    private int _flags;
    private int _fullScreenRefreshRateInHz;
    private int _presentationInterval;

    /// <summary>The Win32 BOOL Windowed.</summary>
    public bool Windowed { readonly get => _windowed != 0; set => _windowed = value ? 1 : 0; }
}
