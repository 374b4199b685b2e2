using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// Projection of the active theme onto semantic roles. Components bind this set
/// and never hard-code colors. Both modes are "dark": surface brightness +
/// white Ink carry the theme. ButtonInk is black only in the mono light theme;
/// every other light theme keeps a white solid control and active-tab face.
/// </summary>
public sealed class ThemePalette
{
    // Surface hierarchy ----------------------------------------------------
    public Color BackgroundLow;
    public Color BackgroundMid;
    public Color BackgroundHigh;
    public Color Glass;
    public Color GlassHover;
    public Color GlassPressed;
    public Color GlassSoft;
    public Color Frost;          // ≤10% — floating surfaces (frosted card, dropdown)
    // Foreground (hue-neutral; Ink white carries contrast) ------------------
    public Color Ink;
    public Color InkSoft;
    public Color InkDim;
    public Color InkFaint;
    public Color InkGhost;
    // Border ---------------------------------------------------------------
    public Color BorderSoft;
    public Color Border;
    public Color BorderStrong;
    // Focus (accent — unified, no warn ring) --------------------------------
    public Color FocusRing;
    public Color FocusSoft;
    // Status ---------------------------------------------------------------
    public Color Success;
    public Color SuccessSoft;
    public Color Danger;
    public Color DangerSoft;
    public Color DisabledBackground;
    public Color DisabledForeground;
    // Blob identity
    // 底 = 单色卡（纯屏基底）；背 = 深色（底 1 的 25% 层级，刻意与 frosted
    // 卡片同值）；正 = Ink；提示 = 底 15% 压暗。validation_error = danger。
    public Color BlobFaceBg;
    public Color BlobFaceBack;
    public Color BlobFaceFront;
    public Color BlobFaceHint;
    // Brand glow ------------------------------------------------------------
    public Color GlowA;
    public Color GlowB;

    /// <summary>
    /// Returns a detached copy. Color is a struct, so later changes to this instance do not reach
    /// the copy. A field added to the class must also be listed here, or the copy keeps
    /// default(Color), which is fully transparent.
    /// </summary>
    public ThemePalette Snapshot() => new()
    {
        BackgroundLow = BackgroundLow, BackgroundMid = BackgroundMid, BackgroundHigh = BackgroundHigh,
        Glass = Glass, GlassHover = GlassHover, GlassPressed = GlassPressed,
        GlassSoft = GlassSoft, Frost = Frost, Ink = Ink, InkSoft = InkSoft,
        InkDim = InkDim, InkFaint = InkFaint, InkGhost = InkGhost,
        BorderSoft = BorderSoft, Border = Border, BorderStrong = BorderStrong,
        FocusRing = FocusRing, FocusSoft = FocusSoft,
        Success = Success, SuccessSoft = SuccessSoft,
        Danger = Danger, DangerSoft = DangerSoft,
        DisabledBackground = DisabledBackground, DisabledForeground = DisabledForeground,
        GlowA = GlowA, GlowB = GlowB,
        BlobFaceBg = BlobFaceBg, BlobFaceBack = BlobFaceBack,
        BlobFaceFront = BlobFaceFront, BlobFaceHint = BlobFaceHint,
    };

    /// <summary>
    /// Inverse of Snapshot. It overwrites every role in place, so code holding this same instance
    /// reads the new values. A field left out here keeps its previous value after a theme switch.
    /// </summary>
    internal void AssignFrom(ThemePalette s)
    {
        BackgroundLow = s.BackgroundLow; BackgroundMid = s.BackgroundMid; BackgroundHigh = s.BackgroundHigh;
        Glass = s.Glass; GlassHover = s.GlassHover; GlassPressed = s.GlassPressed;
        GlassSoft = s.GlassSoft; Frost = s.Frost; Ink = s.Ink; InkSoft = s.InkSoft;
        InkDim = s.InkDim; InkFaint = s.InkFaint; InkGhost = s.InkGhost;
        BorderSoft = s.BorderSoft; Border = s.Border; BorderStrong = s.BorderStrong;
        FocusRing = s.FocusRing; FocusSoft = s.FocusSoft;
        Success = s.Success; SuccessSoft = s.SuccessSoft;
        Danger = s.Danger; DangerSoft = s.DangerSoft;
        DisabledBackground = s.DisabledBackground; DisabledForeground = s.DisabledForeground;
        GlowA = s.GlowA; GlowB = s.GlowB;
        BlobFaceBg = s.BlobFaceBg; BlobFaceBack = s.BlobFaceBack;
        BlobFaceFront = s.BlobFaceFront; BlobFaceHint = s.BlobFaceHint;
    }
}
