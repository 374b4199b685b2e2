namespace Obtetec.Core;

/// <summary>
/// One capture's match review (MatchReportLab.Build): a grade S–D with its 0–100 score, the
/// verdict, the next step, the 1% Low change against the previous capture and a footer naming the
/// capture. HasData is false when there was no capture; only Verdict and NextStep are set then.
/// </summary>
public sealed class MatchReport
{
    public bool HasData { get; set; }
    public string Grade { get; set; } = "";
    public int Score { get; set; }
    public string Verdict { get; set; } = "";
    public string NextStep { get; set; } = "";
    public string Delta { get; set; } = "";
    public string Footer { get; set; } = "";
}
