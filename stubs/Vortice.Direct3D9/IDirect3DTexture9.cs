namespace Vortice.Direct3D9;

/// <summary>IDirect3DTexture9: hands out its mip levels as surfaces.</summary>
public sealed unsafe class IDirect3DTexture9 : ComObject
{
    internal IDirect3DTexture9(IntPtr nativePointer) : base(nativePointer) { }

    /// <summary>IDirect3DTexture9::GetSurfaceLevel (vtable entry 18); the surface holds its own reference.</summary>
    public IDirect3DSurface9 GetSurfaceLevel(int level)
    {
        IntPtr surface;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(18))(NativePointer, (uint)level, &surface));
        return new IDirect3DSurface9(surface);
    }
}
