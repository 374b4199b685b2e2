using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class HomeWidgetsTests : TempDataTest
{
    private static List<string> Ids(IEnumerable<HomeWidgetLayout> layouts) => layouts.Select(x => x.Id).ToList();

    [Fact]
    public void SavedLayoutLoadsBackWithSizesAndClampedCustomDimensions()
    {
        HomeWidgets.SaveLayouts(new[]
        {
            new HomeWidgetLayout("frame-ecg", HomeWidgetSize.Wide, HomeWidgetHeight.Tall, 6, 100),
            new HomeWidgetLayout("fps-live", HomeWidgetSize.Medium, HomeWidgetHeight.Regular, 1.5, 300),
        });

        var loaded = HomeWidgets.LoadLayouts();

        Assert.Equal(new[]
        {
            new HomeWidgetLayout("frame-ecg", HomeWidgetSize.Wide, HomeWidgetHeight.Tall, 4.0, 148),
            new HomeWidgetLayout("fps-live", HomeWidgetSize.Medium, HomeWidgetHeight.Regular, 1.5, 300),
        }, loaded);
    }

    [Fact]
    public void MissingOrBrokenFileGivesDefaultsAndLeavesTheDiskAlone()
    {
        Assert.Equal(Ids(HomeWidgets.DefaultLayouts), Ids(HomeWidgets.LoadLayouts()));
        Assert.False(File.Exists(HomeWidgets.FilePath));

        Directory.CreateDirectory(Path.GetDirectoryName(HomeWidgets.FilePath)!);
        File.WriteAllText(HomeWidgets.FilePath, "{ not json");
        Assert.Equal(Ids(HomeWidgets.DefaultLayouts), Ids(HomeWidgets.LoadLayouts()));
        Assert.Equal("{ not json", File.ReadAllText(HomeWidgets.FilePath));
    }

    [Fact]
    public void FileFormatsAreReadAsTheirVersionsMeant()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HomeWidgets.FilePath)!);

        // The legacy format is a bare id list: catalogue sizes, duplicates and unknown ids dropped.
        File.WriteAllText(HomeWidgets.FilePath, "[\"optimize\", \"OPTIMIZE\", \"nope\", 3, \"frame-ecg\"]");
        var legacy = HomeWidgets.LoadLayouts();
        Assert.Equal(new[] { "optimize", "frame-ecg" }, Ids(legacy));
        Assert.Equal(HomeWidgets.Find("frame-ecg")!.DefaultSize, legacy[1].Size);

        // Numbers must name a defined member (sizes count from 1); strings take aliases.
        File.WriteAllText(HomeWidgets.FilePath,
            "{\"widgets\":[{\"id\":\"fps-live\",\"size\":2,\"height\":\"超高\"},{\"id\":\"optimize\",\"size\":0,\"height\":\"l\"}]}");
        var current = HomeWidgets.LoadLayouts();
        Assert.Equal(HomeWidgetSize.Medium, current[0].Size);
        Assert.Equal(HomeWidgetHeight.ExtraTall, current[0].Height);
        Assert.Equal(HomeWidgets.Find("optimize")!.DefaultSize, current[1].Size);
        Assert.Equal(HomeWidgetHeight.Tall, current[1].Height);

        // A user who removed every card keeps an empty home screen; an object without a widget
        // list is not such a choice and gives the defaults.
        File.WriteAllText(HomeWidgets.FilePath, "{\"widgets\":[]}");
        Assert.Empty(HomeWidgets.LoadLayouts());
        File.WriteAllText(HomeWidgets.FilePath, "{\"version\":5}");
        Assert.Equal(Ids(HomeWidgets.DefaultLayouts), Ids(HomeWidgets.LoadLayouts()));
    }

    [Fact]
    public void OldQuickDockLayoutIsMigratedToTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HomeWidgets.FilePath)!);
        File.WriteAllText(HomeWidgets.FilePath, "{\"widgets\":[{\"id\":\"quick-dock\"},{\"id\":\"fps-live\"}]}");

        Assert.Equal(Ids(HomeWidgets.DefaultLayouts), Ids(HomeWidgets.LoadLayouts()));
        Assert.DoesNotContain("quick-dock", File.ReadAllText(HomeWidgets.FilePath));
    }

    [Fact]
    public void NormalizeKeepsFirstOfEachCardUpToTheCapAndRepairsUnsetSizes()
    {
        var input = new List<HomeWidgetLayout>
        {
            new("FPS-LIVE", 0, 0),
            new("fps-live", HomeWidgetSize.Large, HomeWidgetHeight.Tall),
            new("unknown", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
            new(" ", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
        };
        input.AddRange(HomeWidgets.All.Select(d => new HomeWidgetLayout(d.Id, d.DefaultSize, d.DefaultHeight)));

        var result = HomeWidgets.NormalizeLayouts(input);

        var fps = HomeWidgets.Find("fps-live")!;
        Assert.Equal(new HomeWidgetLayout("fps-live", fps.DefaultSize, fps.DefaultHeight), result[0]);
        Assert.Equal(HomeWidgets.MaxWidgets, result.Count);
        Assert.Equal(result.Count, result.Select(x => x.Id).Distinct().Count());
        Assert.Empty(HomeWidgets.Normalize(null));
    }

    [Fact]
    public void EveryPresetNamesOnlyCatalogueCards()
    {
        foreach (var preset in HomeWidgets.Presets)
        {
            Assert.Same(preset, HomeWidgets.FindPreset(preset.Id.ToUpperInvariant()));
            Assert.All(preset.Layouts, l => Assert.NotNull(HomeWidgets.Find(l.Id)));
        }
    }
}
