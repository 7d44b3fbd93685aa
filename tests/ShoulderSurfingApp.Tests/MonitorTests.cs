/*
 * Tests the presence monitor's grace period: it announces Safe, counts down, ends on its own, and
 * is cancelled by stopping or starting monitoring.
 */
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class MonitorTests
{
    [Fact]
    public void GracePeriodCountsDownAndEnds()
    {
        var monitor = new PresenceMonitor();
        var announced = new List<(ThreatState State, bool Grace)>();
        // The end of grace is announced later, outside the test thread, so the list is locked.
        monitor.StateChanged += (state, tracker) => { lock (announced) announced.Add((state, tracker.IsGracePeriodActive)); };

        monitor.StartGracePeriod(0.5);
        Assert.True(monitor.IsGracePeriodActive);
        Assert.InRange(monitor.GraceRemainingSeconds, 0.1, 0.5);
        Assert.Equal(ThreatState.Safe, monitor.CurrentState);
        // The start of grace is announced synchronously, with the grace flag set.
        Assert.Equal((ThreatState.Safe, true), announced[0]);

        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Polls for up to 5 seconds for the announcement that grace has ended.
        while (DateTime.UtcNow < deadline && !announced.Contains((ThreatState.Safe, false)))
            Thread.Sleep(50);
        Assert.False(monitor.IsGracePeriodActive);
        Assert.Contains((ThreatState.Safe, false), announced);

        // Both StopMonitoring and StartMonitoring cancel a running grace period.
        monitor.StartGracePeriod(10);
        monitor.StopMonitoring();
        Assert.False(monitor.IsGracePeriodActive);
        Assert.Equal(0, monitor.GraceRemainingSeconds);

        monitor.StartGracePeriod(10);
        monitor.StartMonitoring();
        Assert.False(monitor.IsGracePeriodActive);
    }
}
