/*
 * Tests the walk-away guard. With the guard on, it enrols the owner after five sightings, ignores
 * a face that does not match, and marks the user away after more than three seconds with no face.
 * With the guard off it does nothing.
 */
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class WalkAwayTests
{
    private static TrackedFace Owner()
    {
        var face = TestSetup.Face();
        GazeEstimator.EstimateHeadPose(face, 640, 360);
        return face;
    }

    [Fact]
    public void OwnerIsEnrolledThenMarkedAwayAfterThreeSeconds()
    {
        var guard = new WalkAwayDetector(new ShieldSettings { EnableWalkAwayGuard = true });
        var tracker = new AttentionTracker();
        var owner = Owner();

        // Four sightings are not enough, and the fifth completes enrolment.
        for (int i = 0; i < 4; i++)
            guard.Update(new List<TrackedFace> { owner }, owner, tracker, DateTime.UtcNow);
        Assert.False(guard.IsUserEnrolled);
        guard.Update(new List<TrackedFace> { owner }, owner, tracker, DateTime.UtcNow);
        Assert.True(guard.IsUserEnrolled);

        var stranger = Owner();
        // Lowering the mouth corners by 20 px changes the geometry enough that no sixth sample is
        // added.
        stranger.Landmarks[3].Y += 20;
        stranger.Landmarks[4].Y += 20;
        guard.Update(new List<TrackedFace> { stranger }, stranger, tracker, DateTime.UtcNow);
        Assert.Equal(5, guard.EnrolledSampleCount);

        // One second without a face is not yet away.
        guard.Update(new List<TrackedFace>(), null, tracker, DateTime.UtcNow.AddSeconds(-1));
        Assert.False(guard.IsUserAway);

        var leftEarlier = new WalkAwayDetector(new ShieldSettings { EnableWalkAwayGuard = true });
        // Absence since 3.5 seconds ago marks a fresh detector away, and the next update copies
        // the flag into the tracker.
        leftEarlier.Update(new List<TrackedFace>(), null, tracker, DateTime.UtcNow.AddSeconds(-3.5));
        Assert.True(leftEarlier.IsUserAway);
        leftEarlier.Update(new List<TrackedFace>(), null, tracker, DateTime.UtcNow);
        Assert.True(tracker.IsWalkAwayUserAway);
    }

    [Fact]
    public void GuardDoesNothingWhileOff()
    {
        // With the guard off, updates neither enrol, nor mark away, nor enable the tracker flag.
        var guard = new WalkAwayDetector(new ShieldSettings { EnableWalkAwayGuard = false });
        var tracker = new AttentionTracker();
        var owner = Owner();

        for (int i = 0; i < 6; i++)
            guard.Update(new List<TrackedFace> { owner }, owner, tracker, DateTime.UtcNow);
        guard.Update(new List<TrackedFace>(), null, tracker, DateTime.UtcNow.AddSeconds(-5));

        Assert.False(guard.IsUserEnrolled);
        Assert.False(guard.IsUserAway);
        Assert.False(tracker.IsWalkAwayGuardEnabled);
    }
}
