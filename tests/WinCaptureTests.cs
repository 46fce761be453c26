/*
 * Runs the built WinCapture.exe under mono as a child process and checks its exit code and
 * standard error for bad arguments. Exe picks the newest existing build, and Run launches it and
 * collects its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// WinCapture's own checks that need no Windows: its argument handling, run under mono.
public class WinCaptureTests
{
    static string Exe()
    {
        var d = App.Root;
        // The build of the test project's configuration, else whichever was built last.
        var found = new[] { "Release", "Debug" }.Select(c => Path.Combine(d, "WinCapture", "bin", c, "net48", "WinCapture.exe"))
                                               .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        // Fails the test when neither configuration has been built.
        Assert.NotEmpty(found);
        return found[0];
    }

    static (int code, string err) Run(string args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Exe() + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        // Standard error is read in the background while standard output is drained, so a full
        // pipe cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        // Fails after 30 seconds instead of hanging.
        Assert.True(p.WaitForExit(30000), "WinCapture did not exit");
        return (p.ExitCode, err.Result);
    }

    [Fact]
    public void NoTargetIsRefused()
    {
        var (code, err) = Run("");
        Assert.Equal(2, code);
        Assert.Contains("no target", err);
    }

    [Fact]
    public void FlagWithoutValueIsAParseError()
    {
        var (code, err) = Run("--monitor --fps");
        Assert.Equal(2, code);
        Assert.Contains("FormatException", err);
    }
}
