namespace Obtetec.Core;

/// <summary>
/// The animated background of one theme mode: the field's shape name, its colour stops
/// ("#RRGGBB" or "#AARRGGBB"), the shaping numbers AuroraField and GpuFieldRenderer draw with,
/// the base colour under it, and the noise seed. ThemeCatalog builds every one positionally.
/// </summary>
public sealed record AuroraSpec(
    string Shape, string[] Colors,
    double Proportion, double Softness, double Distortion, double Swirl,
    int Iterations, double ShapeScale, double Detail, string BaseColor,
    double Opacity, double Vignette, double Contrast, int Seed);
