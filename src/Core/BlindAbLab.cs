namespace Obtetec.Core;

/// <summary>
/// 盲测对比：把基线与当前采样随机放到左右两边，先只显示「样本 A / 样本 B」，判断哪边更顺之后再揭晓。
/// </summary>
public static class BlindAbLab
{
    /// <summary>Places the two captures left and right at random, with the labels hidden.</summary>
    public static BlindAbTrial Create(PerfCapture baseline, PerfCapture current)
    {
        bool swap = Random.Shared.Next(2) == 0;
        return new BlindAbTrial(swap ? current : baseline, swap ? baseline : current, leftIsBaseline: !swap);
    }
}
