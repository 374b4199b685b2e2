using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void TheLockIsRefusedWhileAnotherHolderHasItAndTakenOnceFree()
    {
        // This handle stands in for the first running copy.
        var first = new Mutex(true, @"Local\Obtetec.SingleInstance", out bool created);
        Assert.True(created);

        Assert.False(SingleInstance.TryAcquire());

        first.ReleaseMutex();
        first.Dispose();
        Assert.True(SingleInstance.TryAcquire());
    }
}
