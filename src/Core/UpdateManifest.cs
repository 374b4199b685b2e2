namespace Obtetec.Core;

/// <summary>
/// The update manifest the update server serves (win-beta.json), read case-insensitively, e.g.
/// {"version":"2.0.0","installerUrl":"OBTETEC_Setup_2.0.0.exe","sha256":"…","size":123,
/// "notes":"…","publishedAt":"2025-01-31T08:00:00Z"}. A relative installerUrl is resolved against
/// the manifest address.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    /// <summary>Expected SHA-256 of the installer, 64 hex characters in either case.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Installer size in bytes.</summary>
    public long Size { get; set; }
    public string Notes { get; set; } = "";
    public string PublishedAt { get; set; } = "";

    /// <summary>
    /// Not part of the served JSON: UpdateService.CheckAsync sets it once InstallerUrl has been
    /// resolved and found acceptable; DownloadAsync refuses a manifest without it.
    /// </summary>
    public Uri? InstallerUri { get; set; }
}
