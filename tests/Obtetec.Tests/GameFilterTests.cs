using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class GameFilterTests
{
    [Theory]
    [InlineData("Apex Legends_(Beta)", "r5apex.exe", true)]
    [InlineData("", "cs2.exe", true)]
    [InlineData("VALORANT Launcher", "valorant.exe", false)]
    [InlineData("英雄联盟助手", "lolhelper.exe", false)]
    [InlineData("Notepad", "notepad.exe", false)]
    public void GamesAreFoundByTitleOrExeAndToolWordsAlwaysWin(string title, string exe, bool expected)
    {
        Assert.Equal(expected, GameFilter.IsGame(title, exe));
    }
}
