using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class OptimizePlansTests : TempDataTest
{
    [Fact]
    public void AnalyzeCountsEachKnownTweakOnceAndSkipsUnknownIds()
    {
        var plan = OptimizePlans.Get("competitive") with
        {
            TweakIds = [.. OptimizePlans.Get("competitive").TweakIds, "no-such-tweak"],
        };

        var a = OptimizePlans.Analyze(plan);

        Assert.Equal(8, a.Conflicts + a.AlreadyApplied + a.Pending + a.Unreadable);
        Assert.Equal(a.Conflicts, a.ConflictTitles.Length);
        // Without a Windows registry no value can be read, so every item is unreadable.
        if (!OperatingSystem.IsWindows()) Assert.Equal((8, 0), (a.Unreadable, a.Conflicts));
    }
}
