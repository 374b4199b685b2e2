namespace Obtetec.Core;

/// <summary>
/// One line of a health snapshot or platform audit. State is "good", "warn" or "bad"; the
/// report counts rows by it.
/// </summary>
public sealed class HealthRow
{
    public string Area { get; set; } = "";
    public string Value { get; set; } = "";
    public string State { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>The state in the report's words: 正常, 建议 or 风险; any other state as stored.</summary>
    public string StateText => State switch
    {
        "good" => "正常",
        "warn" => "建议",
        "bad" => "风险",
        _ => State,
    };
}
