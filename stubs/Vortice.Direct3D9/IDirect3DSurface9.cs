namespace Vortice.Direct3D9;

/// <summary>IDirect3DSurface9: only its pointer is used, handed to WPF's D3DImage.</summary>
public sealed class IDirect3DSurface9 : ComObject
{
    internal IDirect3DSurface9(IntPtr nativePointer) : base(nativePointer) { }
}
