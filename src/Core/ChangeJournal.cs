using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// Append-only record of the system changes the program made, one JSON object per line in
/// changes.jsonl under AppPaths.Logs. Crash attribution and the diagnostic package read it back.
/// </summary>
public static class ChangeJournal
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(AppPaths.Logs, "changes.jsonl");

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
            lock (Gate) File.AppendAllText(FilePath, JsonSerializer.Serialize(entry) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Every readable entry, oldest first. Lines that do not parse are skipped; a missing file
    /// gives an empty list.
    /// </summary>
    public static List<ChangeJournalEntry> All
    {
        get
        {
            var list = new List<ChangeJournalEntry>();
            string[] lines;
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return list;
                lines = File.ReadAllLines(FilePath);
            }
            foreach (var line in lines)
            {
                try
                {
                    if (JsonSerializer.Deserialize<ChangeJournalEntry>(line) is { } e) list.Add(e);
                }
                catch (JsonException) { }
            }
            return list;
        }
    }
}
