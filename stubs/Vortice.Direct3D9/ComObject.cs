using System.Runtime.InteropServices;

namespace Vortice.Direct3D9;

/// <summary>
/// One counted reference to a native COM object. Dispose calls IUnknown::Release once; later calls
/// do nothing.
/// </summary>
public abstract unsafe class ComObject : IDisposable
{
    protected ComObject(IntPtr nativePointer) => NativePointer = nativePointer;

    /// <summary>The interface pointer, as WPF's D3DImage.SetBackBuffer takes it.</summary>
    public IntPtr NativePointer { get; private set; }

    /// <summary>Entry <paramref name="index"/> of the object's vtable.</summary>
    protected void* Slot(int index) => (*(void***)NativePointer)[index];

    /// <summary>Turns a failed HRESULT into its exception.</summary>
    protected static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    public void Dispose()
    {
        if (NativePointer == IntPtr.Zero) return;
        // IUnknown::Release is vtable entry 2 of every COM interface.
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(2))(NativePointer);
        NativePointer = IntPtr.Zero;
    }
}
