namespace Obtetec.Core;

/// <summary>
/// The program's version, taken from the assembly (the csproj's Version) as major.minor.build.
/// </summary>
public static class AppVersion
{
    public static string Number { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
