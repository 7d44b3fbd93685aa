/*
 * Tests head-pose estimation, gaze projection, viewing-angle limits and the eye-image check
 * against synthetic faces from TestSetup in a 640x360 frame. Each test poses a face first, because
 * projection and eye classification read the yaw and distance that the pose estimate fills in.
 */
using App.Calibration;
using OpenCvSharp;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class GazeTests
{
    /// <summary>
    /// The nose position sets the turn and the eye span sets the size; EstimateHeadPose then fills
    /// in yaw and distance.
    /// </summary>
    private static TrackedFace PosedFace(float noseX = 320, float eyeSpan = 60)
    {
        var face = TestSetup.Face(noseX, eyeSpan);
        GazeEstimator.EstimateHeadPose(face, 640, 360);
        return face;
    }

    [Fact]
    public void HeadPoseGivesYawFromTheNoseAndDistanceFromTheEyeSpan()
    {
        var frontal = PosedFace();
        // The eye midpoint is at x 320, so noses at 345 and 295 are 25 px off-centre, which is
        // enough for a yaw beyond ±30 degrees.
        var turnedRight = PosedFace(noseX: 345);
        var turnedLeft = PosedFace(noseX: 295);
        var fartherAway = PosedFace(eyeSpan: 30);

        Assert.InRange(frontal.Yaw, -3, 3);
        Assert.True(turnedRight.Yaw > 30);
        Assert.True(turnedLeft.Yaw < -30);
        // Halving the eye span from 60 to 30 px doubles the distance from 0.48 to 0.96 m.
        Assert.Equal(0.48, frontal.EstimatedDistanceMeters, 2);
        Assert.Equal(0.96, fartherAway.EstimatedDistanceMeters, 2);
        Assert.True(frontal.IsLookingAtScreen);
    }

    [Fact]
    public void GazeProjectsOntoTheScreenOrSaysWhereItMisses()
    {
        var settings = new ShieldSettings();
        var frontal = PosedFace();
        var turned = PosedFace(noseX: 345);
        // The turned face gets a smoothed yaw equal to its pose yaw, and the sideways face a raw
        // yaw of 89 degrees, which the test expects to miss the screen plane entirely.
        turned.SmoothedYaw = turned.Yaw;
        var sideways = PosedFace();
        sideways.RawYaw = 89;

        var onScreen = GazeEstimator.ProjectGazeToScreen(frontal, 640, 360, settings, true);
        var offScreen = GazeEstimator.ProjectGazeToScreen(turned, 640, 360, settings, true);
        var away = GazeEstimator.ProjectGazeToScreen(sideways, 640, 360, settings, true);

        Assert.True(onScreen.IsOnScreen);
        Assert.Equal("Looking directly at display", onScreen.Reason);
        // HasHit without IsOnScreen means the gaze ray meets the screen plane beside the display,
        // and Reason names the side.
        Assert.True(offScreen.HasHit);
        Assert.False(offScreen.IsOnScreen);
        Assert.Equal("Looking right/off display", offScreen.Reason);
        Assert.False(away.HasHit);

        Assert.True(GazeEstimator.IsGazeOnScreen(frontal, 640, 360, settings));
        Assert.False(GazeEstimator.IsGazeOnScreen(turned, 640, 360, settings));
    }

    [Fact]
    public void ViewingAnglesFollowThePanelAndStayClamped()
    {
        // With the panel arguments fixed, the tuples compared below bound the three angles at
        // these inputs: a third argument of 400 gives the same result as 50.
        var (outer, inner, side) = DisplayMetrics.ComputeViewingAngles(345, 194, 600, 14);
        Assert.Equal(30.0, outer);
        Assert.Equal(-40, inner);
        Assert.Equal(18, side);

        Assert.Equal(DisplayMetrics.ComputeViewingAngles(345, 194, 400), DisplayMetrics.ComputeViewingAngles(345, 194, 50));
        Assert.Equal((18.0, -22.0, 12.0), DisplayMetrics.ComputeViewingAngles(345, 194, 9000, 0));
        Assert.Equal((38.0, -40.0, 20.0), DisplayMetrics.ComputeViewingAngles(345, 194, 600, 40));
    }

    [Fact]
    public void EyesLookingAtTheScreenConfirmTheGaze()
    {
        // Light ellipses with dark pupils are drawn at 320±30, exactly where the eyes of a face
        // with a 60 px span sit.
        using var frame = new Mat(360, 640, MatType.CV_8UC3, new Scalar(150, 150, 150));
        foreach (var eye in new[] { new Point(290, 150), new Point(350, 150) })
        {
            Cv2.Ellipse(frame, eye, new Size(16, 8), 0, 0, 360, new Scalar(230, 230, 230), -1);
            Cv2.Circle(frame, eye, 5, new Scalar(20, 20, 20), -1);
        }
        var face = PosedFace();

        GazeEstimator.ClassifyEyeGaze(face, frame, 1f, 1f, new ShieldSettings());

        Assert.Equal(GateResult.ConfirmedScreenGazeViaEye, face.GateResult);
        Assert.True(face.IsLookingAtScreen);
        Assert.True(face.AreEyesVisible);
        // Pupils centred in the eyes give an eye yaw within ±8 degrees.
        Assert.InRange(face.EyeYaw, -8, 8);
    }

    [Fact]
    public void EyeCheckRefusesEmptyFramesDistantFacesAndTinyEyes()
    {
        var settings = new ShieldSettings();
        using var frame = new Mat(360, 640, MatType.CV_8UC3, new Scalar(150, 150, 150));

        var noFrame = PosedFace();
        // An empty Mat fails the eye check outright.
        GazeEstimator.ClassifyEyeGaze(noFrame, new Mat(), 1f, 1f, settings);
        Assert.Equal(GateResult.FailedEyeTracking, noFrame.GateResult);
        Assert.False(noFrame.IsLookingAtScreen);

        var distant = PosedFace();
        // A face at 2.5 m is refused as too distant before its eyes are examined.
        distant.EstimatedDistanceMeters = 2.5;
        GazeEstimator.ClassifyEyeGaze(distant, frame, 1f, 1f, settings);
        Assert.Equal(GateResult.TooDistant, distant.GateResult);
        Assert.False(distant.IsLookingAtScreen);

        // A 10 px eye span at 1 m is too small to read and leaves confidence at 0.2.
        var tinyEyes = PosedFace(eyeSpan: 10);
        tinyEyes.EstimatedDistanceMeters = 1.0;
        GazeEstimator.ClassifyEyeGaze(tinyEyes, frame, 1f, 1f, settings);
        Assert.Equal(GateResult.FailedEyeTracking, tinyEyes.GateResult);
        Assert.Equal(0.2f, tinyEyes.EyeConfidence);
        Assert.False(tinyEyes.IsLookingAtScreen);
    }
}
