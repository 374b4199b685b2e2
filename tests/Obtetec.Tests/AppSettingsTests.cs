using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class AppSettingsTests : TempDataTest
{
    private string PrefsFile => Path.Combine(Dir, "Obtetec", "prefs.json");

    [Fact]
    public void FoldersLiveUnderTheDataDirOverrideAndAreCreatedOnRead()
    {
        var logs = AppPaths.Logs;

        Assert.Equal(Path.Combine(Dir, "Obtetec", "logs"), logs);
        Assert.True(Directory.Exists(logs));
    }

    [Fact]
    public void PreferencesRoundTripAndKeepEachOther()
    {
        AppPrefs.SetGpuAcceleration(false);
        AppPrefs.SetLanguage("en");
        ClosePrefs.Save("tray");

        Assert.False(AppPrefs.GpuAcceleration);
        Assert.Equal("en", AppPrefs.Language);
        Assert.Equal("tray", ClosePrefs.Load());
        Assert.True(AppPrefs.UpdateAutoCheck);
    }

    [Fact]
    public void BrokenOrWrongKindPreferencesFallBackToDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
        File.WriteAllText(PrefsFile, "{ broken");
        Assert.True(AppPrefs.GpuAcceleration);
        Assert.False(AppPrefs.ElevateAlways);
        Assert.Equal("zh-Hans", AppPrefs.Language);
        Assert.Equal("ask", ClosePrefs.Load());

        File.WriteAllText(PrefsFile, "{\"gpuAcceleration\":\"no\",\"language\":\"fr\",\"closeAction\":\"minimise\"}");
        Assert.True(AppPrefs.GpuAcceleration);
        Assert.Equal("zh-Hans", AppPrefs.Language);
        Assert.Equal("ask", ClosePrefs.Load());

        // A setter on a broken file starts it afresh rather than failing.
        AppPrefs.SetElevateAlways(true);
        Assert.True(AppPrefs.ElevateAlways);
    }

    [Fact]
    public void ChangeJournalReadsBackWhatWasRecordedAndABrokenFileReadsEmpty()
    {
        ChangeJournal.Record("plan", "competitive", "方案 · 竞技", "执行 3 项", "中", 3, backupAvailable: true);
        ChangeJournal.Record("tweak", "gamedvr", "关闭 GameDVR", "写入推荐值", "低", 1);

        var all = ChangeJournal.All;

        Assert.Equal(new[] { "competitive", "gamedvr" }, all.Select(e => e.Id));
        Assert.True(all[0].BackupAvailable);
        Assert.Equal(3, all[0].Count);
        Assert.True(DateTime.Now - all[1].At < TimeSpan.FromMinutes(1));

        File.WriteAllText(Path.Combine(Dir, "Obtetec", "changes.json"), "[{ broken");
        Assert.Empty(ChangeJournal.All);
    }

    [Fact]
    public void ThemeStateFallsBackPerField()
    {
        var settings = Path.Combine(Dir, "Obtetec", "settings.json");
        Assert.Equal(("05", false, false), Theme.LoadSavedState());

        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{\"theme\":7,\"dark\":true,\"reduceMotion\":\"yes\"}");
        Assert.Equal(("05", true, false), Theme.LoadSavedState());

        File.WriteAllText(settings, "[]");
        Assert.Equal(("05", false, false), Theme.LoadSavedState());
    }
}
