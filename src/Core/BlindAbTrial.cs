namespace Obtetec.Core;

/// <summary>
/// One blind A/B round (BlindAbLab.Create). Left and Right are the two captures; their labels read
/// "样本 A" and "样本 B" until Revealed is set, and then also name which is the baseline (基线) and
/// which the comparison (对比).
/// </summary>
public sealed class BlindAbTrial
{
    private readonly bool _leftIsBaseline;

    public BlindAbTrial(PerfCapture left, PerfCapture right, bool leftIsBaseline)
    {
        Left = left;
        Right = right;
        _leftIsBaseline = leftIsBaseline;
    }

    public PerfCapture Left { get; }
    public PerfCapture Right { get; }
    public bool Revealed { get; set; }

    public string LeftLabel => Revealed ? "样本 A · " + (_leftIsBaseline ? "基线" : "对比") : "样本 A";
    public string RightLabel => Revealed ? "样本 B · " + (_leftIsBaseline ? "对比" : "基线") : "样本 B";
}
