using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// Record of the system changes the program made, a JSON array in changes.json in the data folder,
/// where the diagnostic package picks it up. Crash attribution reads it back.
/// </summary>
public static class ChangeJournal
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(AppPaths.Root, "changes.json");

    /// <summary>
    /// Appends one entry stamped with the local time. A failed write is swallowed: the change
    /// itself has already happened and must not be reported as failed.
    /// </summary>
    public static void Record(string kind, string id, string title, string action, string risk, int count, bool backupAvailable = false)
    {
        var entry = new ChangeJournalEntry
        {
            At = DateTime.Now, Kind = kind, Id = id, Title = title, Action = action,
            Risk = risk, Count = count, BackupAvailable = backupAvailable,
        };
        try
        {
            lock (Gate)
            {
                var all = All;
                all.Add(entry);
                Directory.CreateDirectory(AppPaths.Root);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
        }
        catch { }
    }

    /// <summary>
    /// Every entry, oldest first. A missing or unreadable file gives an empty list.
    /// </summary>
    public static List<ChangeJournalEntry> All
    {
        get
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonSerializer.Deserialize<List<ChangeJournalEntry>>(File.ReadAllText(FilePath)) ?? new();
                }
                catch (JsonException) { }
                return new();
            }
        }
    }
}
