using System.Diagnostics;
using System.Text;

namespace Obtetec.Core;

/// <summary>
/// Runs a console program hidden and returns its exit code with standard output and error joined.
/// </summary>
public static class Shell
{
    /// <summary>
    /// Output is decoded as UTF-8 unless another encoding is given. Two codes do not come from the
    /// program: -1 when it could not be started (output holds the reason) and -2 when it was still
    /// running after timeoutMs and was killed (output holds what it printed until then).
    /// </summary>
    public static (int code, string output) Run(string exe, string args, int timeoutMs, Encoding? encoding = null)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding ?? Encoding.UTF8,
            StandardErrorEncoding = encoding ?? Encoding.UTF8,
        };
        var output = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        try
        {
            p.Start();
        }
        catch (Exception e)
        {
            return (-1, e.Message);
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            lock (output) return (-2, output.ToString());
        }
        // The parameterless wait also drains the asynchronous output readers.
        p.WaitForExit();
        lock (output) return (p.ExitCode, output.ToString());
    }
}
