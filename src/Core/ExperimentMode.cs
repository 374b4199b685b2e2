/*
 * Tracks whether an experiment is running, when it started, one restore-point label and a review
 * flag, persisted as JSON in the app-data folder. Load reads the file once and then serves the
 * cached object. Every public member wraps its Load and Save in the Gate lock, and the mutators
 * raise Changed after releasing it. EnsureCheckpoint splits its work into two locked phases so the
 * restore-point call runs unlocked. ResetForTests drops the cache so the next read goes back to
 * the file.
 */
using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

public sealed class ExperimentState
{
    public bool Active { get; set; }
    public string StartedAt { get; set; } = "";
    public string Checkpoint { get; set; } = "";
    public bool ReviewPending { get; set; }
}

/// <summary>Controls the disposable testing context.</summary>
public static class ExperimentMode
{
    /// <summary>
    /// Cache of the file, null until the first Load. Start, Stop and the other mutators change this
    /// same instance and then Save it.
    /// </summary>
    private static ExperimentState? _state;
    private static readonly object Gate = new();

    public static event Action? Changed;

    /// <summary>
    /// The folder is created on every access, so Save never meets a missing directory.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "experiment.json");
        }
    }

    public static bool Active { get { lock (Gate) return Load().Active; } }
    public static string StatusText
    {
        get
        {
            lock (Gate)
            {
                var s = Load();
                if (!s.Active) return "未启用";
                return string.IsNullOrWhiteSpace(s.Checkpoint) ? "运行中 · 尚未取得还原点" : "运行中 · " + s.Checkpoint;
            }
        }
    }
    /// <summary>
    /// Review counts as pending only while the experiment is active.
    /// </summary>
    public static bool ReviewPending { get { lock (Gate) return Load().Active && Load().ReviewPending; } }

    public static void Start()
    {
        lock (Gate)
        {
            var s = Load();
            s.Active = true;
            // StartedAt is local time to the minute. Clearing the checkpoint makes the new run
            // need its own restore point.
            s.StartedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            s.Checkpoint = "";
            s.ReviewPending = true;
            Save(s);
        }
        // Changed is raised after Gate is released, so handlers that read the state do not run
        // while the lock is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Stop changes only the two flags, and StartedAt and Checkpoint stay in the file.
    /// </summary>
    public static void Stop()
    {
        lock (Gate)
        {
            var s = Load();
            s.Active = false;
            s.ReviewPending = false;
            Save(s);
        }
        Changed?.Invoke();
    }

    public static void MarkReviewed()
    {
        lock (Gate)
        {
            var s = Load();
            s.ReviewPending = false;
            Save(s);
        }
        Changed?.Invoke();
    }

    /// <summary>One system restore point per active experiment, created outside the state lock.</summary>
    public static (bool ok, string message) EnsureCheckpoint(string reason)
    {
        lock (Gate)
        {
            var current = Load();
            if (!current.Active) return (true, "实验模式未启用。");
            if (!string.IsNullOrWhiteSpace(current.Checkpoint)) return (true, "本次实验已有还原点：" + current.Checkpoint);
        }

        var (ok, message, _, point) = SystemBackup.CreatePoint("OBTETEC · 实验模式 · " + reason);
        // On failure the state is left untouched, so a later call tries again.
        if (!ok) return (false, "实验还原点创建失败：" + message);
        lock (Gate)
        {
            var s = Load();
            // When no point object comes back, the success message is stored as the label.
            s.Checkpoint = point?.Display ?? message;
            s.ReviewPending = true;
            Save(s);
        }
        Changed?.Invoke();
        return (true, "已创建实验还原点");
    }

    public static void ResetForTests() { lock (Gate) _state = null; }

    /// <summary>
    /// Callers hold Gate. A missing, unreadable or invalid file yields a fresh default state, which
    /// the next Save writes over the file.
    /// </summary>
    private static ExperimentState Load()
    {
        if (_state != null) return _state;
        try
        {
            _state = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ExperimentState>(File.ReadAllText(FilePath)) ?? new ExperimentState()
                : new ExperimentState();
        }
        catch { _state = new ExperimentState(); }
        return _state;
    }

    private static void Save(ExperimentState state)
    {
        // Write errors are swallowed, and the change still lives in the cached state for this
        // process.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(state)); }
        catch { }
    }
}
