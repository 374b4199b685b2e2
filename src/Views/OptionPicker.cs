/*
 * Two display models whose ToString returns their shown text, so a control that prints items with
 * ToString shows Label or Display.
 */
#nullable enable

using Obtetec.Core;

namespace Obtetec.Views;

/// OptionPicker 返回条目（左显示名 + 右原始值）。
public class OptionItem
{
    public string Label { get; set; } = "";
    public long Value { get; set; }
    public override string ToString() => Label;
}

public class GameRow
{
    public string Display { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Installed { get; set; }
    public bool HasProfile { get; set; }
    /// <summary>
    /// Looked up through Localization.T again on every read.
    /// </summary>
    public string InstalledText => Localization.T("本机");
    public override string ToString() => Display;
}
