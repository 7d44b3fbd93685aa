/*
 * Checks that MediaUsageProbe reports nothing while no conferencing process runs, and reports the
 * friendly name once one starts. It depends on /bin/sleep and Unix file modes.
 */
using System.Diagnostics;
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class CameraBusyTests
{
    [Fact]
    public void RunningConferencingAppIsReportedByItsFriendlyName()
    {
        // The probe caches its answer, so the test waits past that cache before each query.
        Thread.Sleep(200); // past the probe's cache
        Assert.False(MediaUsageProbe.TryGetActiveApp(out string none));
        Assert.Equal(string.Empty, none);

        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string zoom = Path.Combine(folder, "zoom");
        // A copy of sleep under the conferencing executable's name runs for 30 seconds and is
        // killed in finally.
        File.Copy("/bin/sleep", zoom);
        File.SetUnixFileMode(zoom, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        using var process = Process.Start(zoom, "30");
        try
        {
            Thread.Sleep(200);
            Assert.True(MediaUsageProbe.TryGetActiveApp(out string app));
            Assert.Equal("Zoom", app);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
