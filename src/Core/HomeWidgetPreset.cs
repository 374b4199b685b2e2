/*
 * Record holding a preset's id, title, subtitle and read-only layout list; its equality compares
 * the list by reference, not by contents.
 */
namespace Obtetec.Core;

public sealed record HomeWidgetPreset(
    string Id,
    string Title,
    string Subtitle,
    IReadOnlyList<HomeWidgetLayout> Layouts);
