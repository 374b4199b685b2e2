namespace Obtetec.Core;

/// <summary>
/// One system shader-cache folder as Cache.Targets found it: whether it exists, and how many files
/// and bytes it held at that moment.
/// </summary>
public sealed class CacheEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
    public int Files { get; set; }
    public long Size { get; set; }
}
