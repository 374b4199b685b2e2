namespace Obtetec.Core;

/// <summary>
/// What the window's close button does: "exit" quits, "tray" hides to the tray, "ask" shows the
/// close prompt. Kept in AppPrefs' file; anything else saved there, or nothing, reads as "ask".
/// </summary>
public static class ClosePrefs
{
    public static string Load() => AppPrefs.ReadString("closeAction") switch
    {
        "exit" => "exit",
        "tray" => "tray",
        _ => "ask"
    };

    public static void Save(string choice) => AppPrefs.Write("closeAction", choice);
}
