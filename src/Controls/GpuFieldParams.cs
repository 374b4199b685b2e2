/*
 * Sequential value layout: a 2D resolution, a time value, a padding float, then ten four-component
 * vectors.
 */
using System.Numerics;

namespace Obtetec.Controls;

internal struct GpuFieldParams
{
    public Vector2 Resolution;
    public float Time;
    public float Pad;
    public Vector4 C0, C1, C2, C3, C4, C5, C6;
    public Vector4 P0, P1, P2;
}
