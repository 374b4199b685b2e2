/*
 * Turns the whole screen gray or partly desaturated through the Windows Magnification API. Apply
 * and Reset both take the Gate lock, call Ensure to initialize the API, build a 5x5 color matrix
 * with Build and pass it to MagSetFullscreenColorEffect. Reset sends the identity matrix (scale
 * 1.0) and ignores any exception it throws.
 */
using System.Runtime.InteropServices;

namespace Obtetec.Core;

// Windows Magnification API 的全屏色彩变换。
// 用 5x5 列主序矩阵实现全屏灰度（饱和度 0）。
// 依赖：系统自带 magnification.dll，无需额外包。
public static class ScreenColor
{
    static readonly object Gate = new();
    static bool _initialized;
    const int Size = 25; // 5x5

    public static bool Available { get; private set; }

    /// <summary>
    /// scale is the saturation: 0 gives gray and 1 leaves colors unchanged. Returns false when the
    /// API could not be initialized or the set call reports failure.
    /// </summary>
    public static bool Apply(double scale)
    {
        lock (Gate)
        {
            if (!Ensure()) return false;
            var effect = Build(scale);
            return MagSetFullscreenColorEffect(ref effect);
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            if (!Ensure()) return;
            var effect = Build(1.0);
            try { MagSetFullscreenColorEffect(ref effect); } catch { }
        }
    }

    static bool Ensure()
    {
        // The first result is cached, success or failure, so after a failed MagInitialize, Apply
        // keeps returning false without trying again.
        if (_initialized) return Available;
        try { Available = MagInitialize(); }
        catch { Available = false; }
        _initialized = true;
        return Available;
    }

    // 饱和度矩阵：列主序。RGB 输入 -> RGB 输出，饱和度 0 即灰度。
    static MagColorEffect Build(double s)
    {
        const double lr = 0.213, lg = 0.715, lb = 0.073;
        var m = new float[Size];
        // Worked example: s = 0 gives invS = 1, so every output channel gets 0.213R + 0.715G +
        // 0.073B, the same gray value. s = 1 gives invS = 0, and the matrix is the identity.
        double invS = 1.0 - s;
        // column 0 (R input)
        m[0] = (float)(lr * invS + s);
        m[1] = (float)(lr * invS);
        m[2] = (float)(lr * invS);
        // column 1 (G input)
        m[5] = (float)(lg * invS);
        m[6] = (float)(lg * invS + s);
        m[7] = (float)(lg * invS);
        // column 2 (B input)
        m[10] = (float)(lb * invS);
        m[11] = (float)(lb * invS);
        m[12] = (float)(lb * invS + s);
        // alpha and constant passthrough
        m[18] = 1f;
        m[24] = 1f;
        return new MagColorEffect { Transform = m };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MagColorEffect
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Size)] public float[] Transform;
    }

    [DllImport("Magnification.dll")] private static extern bool MagInitialize();
    [DllImport("Magnification.dll")] private static extern bool MagUninitialize();
    [DllImport("Magnification.dll")] private static extern bool MagSetFullscreenColorEffect(ref MagColorEffect effect);
}
