/*
 * Builds a zip on the desktop that holds a health report as text and JSON, a system summary, some
 * app-data files and the error log. Each text passes through Redact before AddText writes it as
 * one UTF-8 entry. A manifest is added last. Create runs the whole sequence, and any exception
 * along the way becomes a failed tuple with an empty path, so callers check ok rather than
 * catching.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Obtetec.Core;

namespace Obtetec.Core;

public static class DiagnosticPackage
{
    public static (bool ok, string path, string message) Create(HealthReport report)
    {
        try
        {
            // The folder sits under the current user's desktop, and CreateDirectory does nothing
            // when it already exists.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OBTETEC-Diagnostics");
            Directory.CreateDirectory(folder);
            // The name carries local time to the second, so two packages made in the same second
            // get the same name. ZipFile.Open in Create mode then throws, and the catch turns that
            // into a failure.
            var path = Path.Combine(folder, $"OBTETEC-diag-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // The archive is disposed as the method leaves the try block, which writes out the
            // zip, so the returned path names a finished file.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            AddText(zip, "health.txt", Redact(report.ToText()));
            // UnsafeRelaxedJsonEscaping leaves non-ASCII characters unescaped in health.json, so
            // Redact's plain replacement sees names as they are written.
            AddText(zip, "health.json", Redact(JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
            AddText(zip, "system.txt", Redact(SystemText()));
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            // Only these four names are copied from the app-data folder, and any that do not exist
            // are skipped.
            foreach (var name in new[] { "changes.json", "experiment.json", "settings.json", "registry-backup.json" })
            {
                var file = Path.Combine(appData, name);
                // A read error on any of these files ends the whole run through the catch, and no
                // partial path is returned.
                if (File.Exists(file)) AddText(zip, name, Redact(File.ReadAllText(file)));
            }
            var log = Path.Combine(AppPaths.Logs, "error.log");
            if (File.Exists(log)) AddText(zip, "error.log", Redact(File.ReadAllText(log)));
            // The manifest is not passed through Redact. It holds only the creation time, the
            // assembly version and a fixed note.
            var manifest = new StringBuilder();
            manifest.AppendLine("OBTETEC diagnostic package");
            manifest.AppendLine("created=" + DateTime.Now.ToString("o"));
            manifest.AppendLine("version=" + typeof(DiagnosticPackage).Assembly.GetName().Version);
            manifest.AppendLine("note=whitelisted files only; user/machine/profile strings redacted");
            AddText(zip, "manifest.txt", manifest.ToString());
            return (true, path, "诊断包已生成，已脱敏用户名、机器名与用户目录。");
        }
        catch (Exception ex) { return (false, "", "诊断包生成失败：" + ex.Message); }
    }

    /// <summary>
    /// Builds one line per item from separate helpers, and anything a helper throws reaches
    /// Create's catch.
    /// </summary>
    private static string SystemText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("OS: " + Hardware.OsInfo().friendly);
        sb.AppendLine("OS detail: " + Hardware.OsInfo().detail);
        sb.AppendLine("CPU: " + Hardware.CpuName());
        sb.AppendLine("Threads: " + Hardware.CpuThreads());
        // The line prints used memory before total, both in MB, followed by the percentage.
        var (total, used, percent) = Hardware.Memory();
        sb.AppendLine($"Memory: {used} / {total} MB ({percent}%)");
        sb.AppendLine("Elevated: " + Admin.IsElevated);
        sb.AppendLine("Theme: " + Theme.CurrentId + (Theme.IsDark ? " dark" : " light"));
        sb.AppendLine("Experiment: " + ExperimentMode.StatusText);
        sb.AppendLine("Journal entries: " + ChangeJournal.All.Count);
        return sb.ToString();
    }

    /// <summary>
    /// The writer is disposed before the entry stream, because using statements unwind in reverse
    /// order, and that flushes the text into the entry.
    /// </summary>
    private static void AddText(ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // UTF8Encoding(false) writes no byte-order mark, so each entry starts directly with its
        // text.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// Replaces the user name, its JSON-escaped form, the machine name and the profile path with
    /// placeholders, in that order and ignoring case.
    /// </summary>
    private static string Redact(string text)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        var user = Environment.UserName;
        var machine = Environment.MachineName;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(user)) text = text.Replace(user, "<user>", StringComparison.OrdinalIgnoreCase);
        // The packed JSON files were written with the default encoder, which escapes a non-ASCII
        // name as \u sequences.
        if (!string.IsNullOrWhiteSpace(user)) text = text.Replace(JsonEncodedText.Encode(user).ToString(), "<user>", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(machine)) text = text.Replace(machine, "<machine>", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(profile)) text = text.Replace(profile, "<profile>", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
