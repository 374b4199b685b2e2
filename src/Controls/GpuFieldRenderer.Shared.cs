using Vortice.Direct3D;
using Vortice.Direct3D11;
using D3D9 = Vortice.Direct3D9;

namespace Obtetec.Controls;

internal sealed partial class GpuFieldRenderer
{
    /// <summary>
    /// Creates, on first use, the process-wide devices every renderer draws with: a hardware
    /// Direct3D 11 device with BGRA support (the shared B8G8R8A8 target needs it) and a windowed
    /// Direct3D 9Ex device on the desktop window, multithreaded and FPU-preserving as WPF's
    /// D3DImage requires, which opens that target as the surface D3DImage shows. Later calls
    /// return the same pair. A failure throws after releasing what was created, and the next call
    /// tries again.
    /// </summary>
    private static SharedDevices EnsureShared()
    {
        lock (DeviceLock)
        {
            if (_sharedDevices is not null) return _sharedDevices;
            var shared = new SharedDevices();
            try
            {
                D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                    [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
                    out shared.Device, out shared.Context).CheckError();
                shared.D3D9 = D3D9.D3D9.Direct3DCreate9Ex();
                var window = GetDesktopWindow();
                shared.Device9 = shared.D3D9.CreateDeviceEx(0, D3D9.DeviceType.Hardware, window,
                    D3D9.CreateFlags.HardwareVertexProcessing | D3D9.CreateFlags.Multithreaded | D3D9.CreateFlags.FpuPreserve,
                    new D3D9.PresentParameters
                    {
                        Windowed = true,
                        SwapEffect = D3D9.SwapEffect.Discard,
                        DeviceWindowHandle = window,
                        BackBufferWidth = 1,
                        BackBufferHeight = 1,
                        BackBufferFormat = D3D9.Format.Unknown
                    });
                return _sharedDevices = shared;
            }
            catch
            {
                shared.Device9?.Dispose();
                shared.D3D9?.Dispose();
                shared.Context?.Dispose();
                shared.Device?.Dispose();
                throw;
            }
        }
    }
}
