/*
 * Checks a remote JSON update manifest, downloads the installer it names, verifies it and starts
 * it elevated. CheckAsync fetches the manifest from ManifestUrl and validates its scheme, version,
 * installer URI, SHA-256 and size. It then compares the version with AppVersion.Number and caches
 * a successful result for five minutes under CacheLock. DownloadAsync needs the InstallerUri that
 * CheckAsync fills in; it streams into a ".part" file while hashing, then renames the file and
 * prunes old downloads. LaunchInstaller starts the returned path with silent-install arguments
 * that point at the running program's directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Obtetec.Core;

/// <summary>
/// 更新服务（Windows）。
/// 清单地址可被 OBTETEC_UPDATE_URL 环境变量覆盖，便于灰度与调试。
/// </summary>
public static class UpdateService
{
    // 发布方正式更新端点
    private const string DefaultManifestUrl = "https://203.0.113.10/updates/win-beta.json";
    /// <summary>
    /// Checked three times: against the manifest's Size in CheckAsync, against Content-Length
    /// before downloading, and against the running byte count while downloading.
    /// </summary>
    private const long MaxInstallerBytes = 536870912;  // 512 MB
    /// <summary>
    /// Compared with Content-Length in bytes and later with json.Length, which counts UTF-16
    /// characters rather than bytes.
    /// </summary>
    private const int MaxManifestBytes = 262144;        // 256 KB

    /// <summary>
    /// Shared by CheckAsync and DownloadAsync; its five-minute timeout bounds whole installer
    /// downloads, while CheckAsync adds its own 20-second cancellation.
    /// </summary>
    private static readonly HttpClient Client;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Holds the last successful check only, because failures are never stored, so a failed check
    /// is retried on the next call; read and written only inside CacheLock.
    /// </summary>
    private static UpdateCheckResult? _cached;
    private static DateTime _cachedAtUtc;
    private static readonly object CacheLock = new();

    static UpdateService()
    {
        Client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5),
        };
        // The User-Agent carries the value of AppVersion.Number.
        Client.DefaultRequestHeaders.UserAgent.ParseAdd($"OBTETEC-Desktop/{AppVersion.Number}");
        Client.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    public static string ManifestUrl
    {
        get
        {
            // Read on every access, so a changed variable applies to the next check; empty or
            // whitespace-only values fall back to the default.
            var env = Environment.GetEnvironmentVariable("OBTETEC_UPDATE_URL");
            return string.IsNullOrWhiteSpace(env) ? DefaultManifestUrl : env.Trim();
        }
    }

    /// <summary>
    /// 拉取并解析更新清单。纯下载 + 解析，不会弹窗。
    /// 清单必须走 HTTPS；不满足条件视为检查失败。
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken ct = default)
    {
        // A non-forced call within five minutes of the last success returns that same result
        // object, e.g. success at 10:00 and a call at 10:04 reuses it, while a call at 10:05
        // fetches again.
        lock (CacheLock)
        {
            if (!force && _cached is not null
                && DateTime.UtcNow - _cachedAtUtc < TimeSpan.FromMinutes(5))
            {
                return _cached;
            }
        }

        try
        {
            // Either the caller's token or the 20-second limit cancels the request, and both end
            // in the OperationCanceledException handler below, which reports a timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var checkToken = timeout.Token;

            // Throws for malformed URLs or for non-HTTPS, non-loopback ones; the catch below turns
            // the exception message into the Failed message.
            var manifestUri = BuildManifestUri(ManifestUrl);
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
            // NoCache asks caches along the way to revalidate, so a newly published manifest is
            // seen.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await Client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, checkToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Failed($"服务器返回 {(int)response.StatusCode}");
            }

            // Rejects only when the server declares a length; a response without Content-Length is
            // caught by the length check after reading.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes)
            {
                return Failed("清单过大");
            }

            var json = await response.Content.ReadAsStringAsync(checkToken).ConfigureAwait(false);
            if (json.Length > MaxManifestBytes)
            {
                return Failed("清单过大");
            }

            // Property names match case-insensitively; a JSON literal null yields null, and
            // malformed JSON throws and is reported by its exception message.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            if (manifest is null)
            {
                return Failed("清单格式无效");
            }

            var remote = ParseVersion(manifest.Version);
            if (remote is null)
            {
                return Failed("清单版本号无效");
            }

            var installerUri = ResolveInstallerUri(manifestUri, manifest.InstallerUrl);
            if (installerUri is null)
            {
                return Failed("安装包地址无效或不是 HTTPS");
            }

            // Stored on the manifest so DownloadAsync and SafeInstallerName use the resolved
            // absolute URI.
            manifest.InstallerUri = installerUri;

            // A 32-byte digest is exactly 64 hex characters, in either case.
            if (string.IsNullOrWhiteSpace(manifest.Sha256) || manifest.Sha256.Length != 64
                || !IsHex(manifest.Sha256))
            {
                return Failed("清单缺少有效的 SHA-256");
            }

            if (manifest.Size <= 0 || manifest.Size > MaxInstallerBytes)
            {
                return Failed("清单里的安装包大小异常");
            }

            // An unparseable current version counts as 0.0.0, so any valid remote version is
            // treated as newer.
            var current = ParseVersion(AppVersion.Number) ?? new Version(0, 0, 0);
            // Strictly greater: an equal or older remote version gives UpToDate but still carries
            // the manifest. After suffix stripping, "v1.10.0-beta" becomes 1.10.0, which is
            // numerically greater than 1.9.3.
            var result = remote > current
                ? new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Available,
                    Manifest = manifest,
                    Message = $"发现新版本 v{remote}",
                }
                : new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.UpToDate,
                    Manifest = manifest,
                    Message = $"已是最新版本 v{AppVersion.Number}",
                };

            // Only results that passed every check above reach the cache.
            lock (CacheLock)
            {
                _cached = result;
                _cachedAtUtc = DateTime.UtcNow;
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            return Failed("检查超时");
        }
        catch (Exception ex)
        {
            return Failed(ex.Message);
        }
    }

    /// <summary>
    /// 把安装包下载到更新目录，校验 SHA-256，返回本地路径。
    /// </summary>
    public static async Task<string> DownloadAsync(
        UpdateManifest manifest,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Requires a manifest whose InstallerUri was set, as CheckAsync does.
        if (manifest.InstallerUri is null)
        {
            throw new InvalidOperationException("安装包地址为空");
        }

        var dir = AppPaths.Updates;
        Directory.CreateDirectory(dir);

        var name = SafeInstallerName(manifest);
        var finalPath = Path.Combine(dir, name);

        // 已经下载过且校验通过的直接复用。
        if (File.Exists(finalPath) && await HashMatchesAsync(finalPath, manifest.Sha256, ct).ConfigureAwait(false))
        {
            // A reused file reports completion at once with the manifest size as both values.
            progress?.Report(new UpdateProgress(manifest.Size, manifest.Size));
            return finalPath;
        }

        // Downloads go to a side file so finalPath only ever holds a complete, verified installer;
        // any stale part file is removed first.
        var partPath = finalPath + ".part";
        TryDelete(partPath);

        try
        {
            using var response = await Client.GetAsync(
                manifest.InstallerUri, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"下载失败：服务器返回 {(int)response.StatusCode}");
            }

            // Without Content-Length the manifest size becomes the progress total.
            var total = response.Content.Headers.ContentLength ?? manifest.Size;
            if (total > MaxInstallerBytes)
            {
                throw new InvalidOperationException("安装包超过大小上限");
            }

            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = new FileStream(
                partPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);

            using var sha = SHA256.Create();
            var buffer = new byte[128 * 1024];
            long received = 0;
            int read;

            // Each chunk is counted and checked against the cap before it is written, then hashed
            // in the same order it was written.
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                received += read;
                if (received > MaxInstallerBytes)
                {
                    throw new InvalidOperationException("安装包超过大小上限");
                }

                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                sha.TransformBlock(buffer, 0, read, null, 0);
                progress?.Report(new UpdateProgress(received, total));
            }

            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            // Lowercase hex is compared, ignoring case, with the trimmed manifest digest.
            var actual = Convert.ToHexString(sha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
            if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("SHA-256 校验失败，安装包可能不完整");
            }

            // The received byte count must equal the declared size exactly, even when the hash
            // already matched.
            if (manifest.Size > 0 && received != manifest.Size)
            {
                throw new InvalidOperationException("安装包大小与清单不一致");
            }

            // The stream was opened with FileShare.None, so it is flushed and closed before the
            // rename.
            await target.FlushAsync(ct).ConfigureAwait(false);
            target.Close();

            // Overwrite replaces an earlier file at finalPath that failed the reuse hash check.
            File.Move(partPath, finalPath, overwrite: true);
            CleanupOldDownloads(dir, finalPath);

            progress?.Report(new UpdateProgress(received, total));
            return finalPath;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before rethrowing.
            TryDelete(partPath);
            throw;
        }
    }

    /// <summary>
    /// 启动已下载并校验过的安装包。
    /// 本方法不退出主程序。
    /// </summary>
    public static void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("安装包不存在", installerPath);
        }

        // Uses the running executable's directory, falling back to AppContext.BaseDirectory when
        // GetDirectoryName yields null.
        var currentDir = Path.GetDirectoryName(Environment.ProcessPath ?? "")
            ?? AppContext.BaseDirectory;
        // Without this, a path such as C:\App\ would put a backslash right before the closing
        // quote, and Windows argument parsing treats that as an escaped quote.
        currentDir = Path.TrimEndingDirectorySeparator(currentDir);

        // ShellExecute with the "runas" verb asks Windows for elevation; the installer gets the
        // target directory and a relaunch flag.
        var info = new System.Diagnostics.ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = $"--silent --dir=\"{currentDir}\" --relaunch",
            UseShellExecute = true,
            Verb = "runas",
        };

        if (System.Diagnostics.Process.Start(info) is null)
        {
            throw new InvalidOperationException("安装程序未能启动");
        }
    }

    /// <summary>
    /// Binary thresholds: 1536 gives "1.5 KB", 5242880 gives "5 MB", and zero or negative gives a
    /// dash.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "—";
        const double mb = 1024d * 1024;
        const double gb = 1024d * 1024 * 1024;

        if (bytes >= gb) return $"{bytes / gb:0.##} GB";
        if (bytes >= mb) return $"{bytes / mb:0.#} MB";
        if (bytes >= 1024) return $"{bytes / 1024d:0.#} KB";
        return $"{bytes} B";
    }

    // ---------- helpers ----------

    private static UpdateCheckResult Failed(string message) => new()
    {
        Status = UpdateCheckStatus.Failed,
        Message = message,
    };

    /// <summary>
    /// The Uri constructor throws for relative or malformed input; the scheme test lets loopback
    /// hosts use plain HTTP.
    /// </summary>
    private static Uri BuildManifestUri(string raw)
    {
        // HTTP 仅允许本地环回（开发用）
        var uri = new Uri(raw, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            throw new InvalidOperationException("更新清单必须使用 HTTPS");
        }

        return uri;
    }

    private static Uri? ResolveInstallerUri(Uri manifestUri, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // An absolute raw value replaces the base entirely; a relative one is joined to it.
        if (!Uri.TryCreate(manifestUri, raw, out var resolved))
        {
            return null;
        }

        // 安装包不能降级到明文 HTTP。
        if (resolved.Scheme != Uri.UriSchemeHttps && !resolved.IsLoopback)
        {
            return null;
        }

        return resolved;
    }

    /// <summary>
    /// "v2.3.1-rc.1" trims to "2.3.1" and parses. A lone "5" fails because Version needs two to
    /// four parts, and a leading dash is kept because only dash &gt; 0 cuts.
    /// </summary>
    private static Version? ParseVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var text = raw.Trim().TrimStart('v', 'V');

        // 去掉预发布/构建后缀，只比较数字主干。
        var dash = text.IndexOf('-');
        if (dash > 0) text = text[..dash];

        return Version.TryParse(text, out var v) ? v : null;
    }

    /// <summary>
    /// Takes the URL's last path segment when it ends in ".exe", otherwise a name built from
    /// manifest.Version; invalid filename characters become underscores.
    /// </summary>
    private static string SafeInstallerName(UpdateManifest manifest)
    {
        var name = Path.GetFileName(manifest.InstallerUri?.LocalPath ?? "");
        if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = $"OBTETEC_Setup_{manifest.Version}.exe";
        }

        // 防止出现路径分隔符等奇怪字符。
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name;
    }

    /// <summary>
    /// Any exception, such as a missing or locked file, a null expected value or cancellation,
    /// yields false, and the caller then downloads again.
    /// </summary>
    private static async Task<bool> HashMatchesAsync(string path, string? expected, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);

            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            var actual = Convert.ToHexString(hash);
            return string.Equals(actual, expected!.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An empty string returns true, so callers check the length first.
    /// </summary>
    private static bool IsHex(string value)
    {
        foreach (var c in value)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }

        return true;
    }

    /// <summary>
    /// Removes part files older than a day and keeps the three most recently written installers;
    /// keep is never deleted even if it falls outside those three.
    /// </summary>
    private static void CleanupOldDownloads(string dir, string keep)
    {
        try
        {
            foreach (var file in Directory.GetFiles(dir, "*.part"))
            {
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-1))
                {
                    TryDelete(file);
                }
            }

            // 只保留最近几个安装包，避免更新目录无限膨胀。
            var installers = new System.IO.DirectoryInfo(dir)
                .GetFiles("*.exe")
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            foreach (var old in installers.Skip(3))
            {
                if (!string.Equals(old.FullName, keep, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(old.FullName);
                }
            }
        }
        catch
        {
            // 清理失败不影响主流程。
        }
    }

    /// <summary>
    /// Deletion errors are swallowed, so callers never fail on cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }
}
