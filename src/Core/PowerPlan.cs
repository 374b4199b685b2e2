namespace Obtetec.Core;

/// <summary>
/// One power scheme as `powercfg /list` shows it: its GUID, its name, and whether it is the active
/// one (the line ending in "*").
/// </summary>
public sealed record PowerPlan(string Guid, string Name, bool Active);
