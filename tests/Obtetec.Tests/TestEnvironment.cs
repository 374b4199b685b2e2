using Xunit;

// Several tests point the per-user folders at a temporary directory through process-wide
// environment variables, so tests do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtetec.Tests;

/// <summary>
/// Gives a test its own empty application data folder: %AppData% (XDG_CONFIG_HOME on Linux) and
/// OBTETEC_DATA_DIR both point into it until the test is disposed.
/// </summary>
public abstract class TempDataTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("obtetec-test-").FullName;
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("OBTETEC_DATA_DIR");

    protected TempDataTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Environment.SetEnvironmentVariable("OBTETEC_DATA_DIR", Path.Combine(Dir, "Obtetec"));
    }

    /// <summary>A loopback port that was free a moment ago, for a server a test starts.</summary>
    protected static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        Environment.SetEnvironmentVariable("OBTETEC_DATA_DIR", _data);
        Directory.Delete(Dir, true);
    }
}
