/*
 * Draws an animated colour field on the GPU and hands it to WPF as a D3DImage. Each instance owns
 * a 1440×1131 Direct3D11 render target, created as a shared resource and opened again through
 * Direct3D9 as the image's back buffer. The device, context and compiled shaders are shared by all
 * instances. Construction attaches the back buffer, Render then writes the spec into a constant
 * buffer and draws once per frame, and Dispose ends it. An exception while attaching or drawing
 * clears the ready flag so callers can check IsReady and switch paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using D3D9 = Vortice.Direct3D9;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Obtetec.Controls;

/// <summary>
/// Renders the field through a Vortice Direct3D11 pixel shader into a shared Direct3D9
/// back buffer exposed as a WPF D3DImage. One D3D11 device is shared by the process for
/// all instances; the shared backbuffer handle picks up the GPU draw without a per-pixel
/// CPU copy.
///
/// <see cref="IsReady"/> turns false if the D3DImage bridge or a draw fails, so the host
/// can fall back.
/// </summary>
internal sealed partial class GpuFieldRenderer : IDisposable
{
    /// <summary>
    /// One fixed size is used for the D3D11 texture, the D3D9 texture, the viewport and every dirty
    /// rectangle, so all of them must change together.
    /// </summary>
    public const int SurfaceWidth = 1440;
    public const int SurfaceHeight = 1131;

    private static readonly object ShaderLock = new();
    private static readonly object DeviceLock = new();
    private static SharedDevices? _sharedDevices;
    private static byte[]? _vsCache;
    private static byte[]? _psCache;
    private static string? _shaderSourceCache;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11Texture2D _target;
    private readonly ID3D11RenderTargetView _rtv;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _ps;
    private readonly ID3D11Buffer _constants;

    private readonly D3D9.IDirect3DTexture9 _texture9;
    private readonly D3D9.IDirect3DSurface9 _surface9;

    private readonly D3DImage _image;
    private bool _ready;
    private bool _disposed;

    public D3DImage Image => _image;
    public bool IsReady => _ready && !_disposed;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// Appends a timestamped line to a file in the temp folder; any I/O error is swallowed so
    /// logging cannot throw.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "obtetec_gpu.log");
            File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }

    public GpuFieldRenderer()
    {
        _image = new D3DImage();

        // Device and context come from the process-wide shared set; Dispose releases only
        // per-instance resources and leaves these alone.
        var shared = EnsureShared();
        _device = shared.Device;
        _context = shared.Context;

        // B8G8R8A8 has the same byte layout as the D3D9 A8R8G8B8 format used below, and the Shared
        // flag is what lets the texture expose a handle for D3D9 to open.
        var textureDesc = new Texture2DDescription
        {
            Width = SurfaceWidth,
            Height = SurfaceHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.Shared
        };
        _target = _device.CreateTexture2D(textureDesc);
        _rtv = _device.CreateRenderTargetView(_target);

        // Expose the D3D11 target to D3D9 through a shared texture handle + D3D9 surface.
        using (var resource = _target.QueryInterface<IDXGIResource>())
        {
            var handle = resource.SharedHandle;
            // Passing the existing handle makes D3D9 open the same memory rather than allocate a
            // new texture, so D3D11 draws appear in the surface WPF reads without a copy.
            _texture9 = shared.Device9.CreateTexture(SurfaceWidth, SurfaceHeight, 1,
                D3D9.Usage.RenderTarget,
                D3D9.Format.A8R8G8B8,
                D3D9.Pool.Default,
                ref handle);
            _surface9 = _texture9.GetSurfaceLevel(0);
        }

        var (vsBytes, psBytes) = CompileCachedShaders();
        _vs = _device.CreateVertexShader(vsBytes);
        _ps = _device.CreatePixelShader(psBytes);

        // 176 bytes is eleven 16-byte registers; Direct3D11 constant buffer sizes must be
        // multiples of 16.
        var cbDesc = new BufferDescription
        {
            ByteWidth = 176,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0
        };
        _constants = _device.CreateBuffer(cbDesc);

        // When the front buffer becomes available again the back buffer is set again. The ready
        // flag is raised before the first attach so a failure there can lower it.
        _image.IsFrontBufferAvailableChanged += (_, _) => AttachBackBuffer();
        _ready = true;
        AttachBackBuffer();
    }

    private static string ReadShaderSource()
    {
        // The shader source is read from the embedded resource.
        var asm = typeof(GpuFieldRenderer).Assembly;
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("AuroraField.hlsl", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("AuroraField.hlsl is not embedded.");
        using var stream = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("AuroraField.hlsl stream is null.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static (byte[] vs, byte[] ps) CompileCachedShaders()
    {
        // The lock makes concurrent constructors compile once; the HLSL source and both bytecode
        // arrays are then cached for the life of the process.
        lock (ShaderLock)
        {
            if (_vsCache != null && _psCache != null)
                return (_vsCache, _psCache);

            _shaderSourceCache ??= ReadShaderSource();
            const ShaderFlags flags = ShaderFlags.OptimizationLevel3;
            _vsCache = Compiler.Compile(_shaderSourceCache, "VSMain", "AuroraField.hlsl",
                "vs_5_0", flags, EffectFlags.None).ToArray();
            _psCache = Compiler.Compile(_shaderSourceCache, "PSMain", "AuroraField.hlsl",
                "ps_5_0", flags, EffectFlags.None).ToArray();
            return (_vsCache, _psCache);
        }
    }

    private void AttachBackBuffer()
    {
        // Does nothing while the front buffer is unavailable; the availability event calls this
        // again when it returns.
        if (_disposed || !_image.IsFrontBufferAvailable) return;
        try
        {
            _image.Lock();
            _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer);
            _image.AddDirtyRect(new System.Windows.Int32Rect(0, 0, SurfaceWidth, SurfaceHeight));
        }
        catch (Exception)
        {
            // The D3DImage bridge is unavailable on this machine; let the host fall back.
            _ready = false;
        }
        finally
        {
            try { _image.Unlock(); } catch { }
        }
    }

    public bool Render(Core.AuroraSpec spec, double seconds, bool dark)
    {
        if (!_ready || _disposed || !_image.IsFrontBufferAvailable) return false;

        var cb = BuildParams(spec, seconds, dark);
        _context.UpdateSubresource(in cb, _constants);

        // The context is shared by every instance, so targets, viewport, shaders and constant
        // buffer are bound again each frame rather than assumed from the last one.
        _context.OMSetRenderTargets(_rtv, null);
        _context.RSSetViewport(0, 0, SurfaceWidth, SurfaceHeight, 0, 1);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs);
        _context.PSSetShader(_ps);
        _context.VSSetConstantBuffer(0, _constants);
        _context.PSSetConstantBuffer(0, _constants);

        try
        {
            // Draws three vertices with no vertex buffer or input layout bound here. Flush submits
            // the work before the dirty rectangle tells WPF to take the whole surface.
            _image.Lock();
            _context.Draw(3, 0);
            _context.Flush();
            _image.AddDirtyRect(new System.Windows.Int32Rect(0, 0, SurfaceWidth, SurfaceHeight));
            return true;
        }
        catch (Exception)
        {
            // Only the constructor sets the ready flag, so a failed draw disables this instance
            // for good.
            _ready = false;
            return false;
        }
        finally
        {
            try { _image.Unlock(); } catch { }
        }
    }

    private static GpuFieldParams BuildParams(Core.AuroraSpec spec, double seconds, bool dark)
    {
        var colors = spec.Colors.Select(Core.ThemeSpec.Parse).ToArray();
        var col = new Vector4[7];
        for (int i = 0; i < 7; i++)
        {
            // Parsed colours fill the seven slots in order and the last one repeats: colours a, b,
            // c give a, b, c, c, c, c, c. An empty list gives seven black slots, and alpha is
            // always 1.
            var c = colors.Length == 0 ? System.Windows.Media.Colors.Black : colors[Math.Min(i, colors.Length - 1)];
            col[i] = new Vector4(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
        }

        // P0 and P1 carry the spec's numeric settings; P2 carries the style index, contrast and
        // the dark flag as 1 or 0.
        return new GpuFieldParams
        {
            Resolution = new Vector2(SurfaceWidth, SurfaceHeight),
            Time = (float)seconds,
            C0 = col[0], C1 = col[1], C2 = col[2], C3 = col[3], C4 = col[4], C5 = col[5], C6 = col[6],
            P0 = new Vector4((float)spec.Proportion, (float)spec.Softness, (float)spec.Distortion, (float)spec.Swirl),
            P1 = new Vector4((float)spec.ShapeScale, (float)spec.Detail, (float)spec.Vignette, (float)spec.Opacity),
            P2 = new Vector4(StyleForShape(spec.Shape), 31249f, (float)spec.Contrast, dark ? 1f : 0f)
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other name gets style 4, the same as ribbon.
    /// </summary>
    internal static int StyleForShape(string shape) => shape switch
    {
        "abyss" => 0,
        "steel" => 1,
        "ember" => 2,
        "redshift" => 3,
        "ribbon" => 4,
        "jadevein" => 5,
        "goldcurtain" => 6,
        "roselattice" => 7,
        "monolith" => 8,
        _ => 4
    };

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _ready = false;

        try
        {
            // The back buffer is cleared before the D3D9 surface is released so the image no
            // longer points at it; errors are ignored so teardown continues.
            _image.Lock();
            _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
        }
        catch { }
        finally
        {
            try { _image.Unlock(); } catch { }
        }

        // Released in roughly reverse order of creation; the flag check above makes a second
        // Dispose a no-op.
        _surface9.Dispose();
        _texture9.Dispose();
        _constants.Dispose();
        _ps.Dispose();
        _vs.Dispose();
        _rtv.Dispose();
        _target.Dispose();
    }

    /// <summary>
    /// Holds the process-wide D3D9Ex and D3D11 objects handed to every instance.
    /// </summary>
    private sealed class SharedDevices
    {
        public D3D9.IDirect3D9Ex? D3D9;
        public D3D9.IDirect3DDevice9Ex? Device9;
        public ID3D11Device Device = null!;
        public ID3D11DeviceContext Context = null!;
    }
}
