namespace Vortice.Direct3D9;

/// <summary>IDirect3DDevice9Ex: creates textures.</summary>
public sealed unsafe class IDirect3DDevice9Ex : ComObject
{
    internal IDirect3DDevice9Ex(IntPtr nativePointer) : base(nativePointer) { }

    /// <summary>
    /// IDirect3DDevice9::CreateTexture (vtable entry 23). A non-zero <paramref name="sharedHandle"/>
    /// opens the resource another device shared under that handle instead of allocating new storage;
    /// a zero one receives the handle of a new shared texture.
    /// </summary>
    public IDirect3DTexture9 CreateTexture(int width, int height, int levels, Usage usage, Format format,
        Pool pool, ref IntPtr sharedHandle)
    {
        IntPtr texture;
        fixed (IntPtr* handle = &sharedHandle)
            Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, Usage, Format, Pool, IntPtr*, IntPtr*, int>)Slot(23))(
                NativePointer, (uint)width, (uint)height, (uint)levels, usage, format, pool, &texture, handle));
        return new IDirect3DTexture9(texture);
    }
}
