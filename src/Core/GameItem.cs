/*
 * Holds the display title and launcher executable path and file name of one installed game.
 */
namespace Obtetec.Core;

public class GameItem
{
    public string Title { get; set; }
    public string ExePath { get; set; }
    public string Exe { get; set; }
}
