namespace Vortice.Direct3D9;

/// <summary>IDirect3D9Ex: creates the device.</summary>
public sealed unsafe class IDirect3D9Ex : ComObject
{
    internal IDirect3D9Ex(IntPtr nativePointer) : base(nativePointer) { }

    /// <summary>
    /// IDirect3D9Ex::CreateDeviceEx (vtable entry 20) for a windowed device, so no full-screen
    /// display mode is passed.
    /// </summary>
    public IDirect3DDevice9Ex CreateDeviceEx(int adapter, DeviceType deviceType, IntPtr focusWindow,
        CreateFlags behaviorFlags, PresentParameters presentParameters)
    {
        IntPtr device;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, DeviceType, IntPtr, CreateFlags, PresentParameters*, void*, IntPtr*, int>)Slot(20))(
            NativePointer, (uint)adapter, deviceType, focusWindow, behaviorFlags, &presentParameters, null, &device));
        return new IDirect3DDevice9Ex(device);
    }
}
