using System.Runtime.CompilerServices;
using OpenCvSharp;
using Xunit;

// The tests share the static GazeCalibrator, the MediaUsageProbe cache and the app's data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShoulderSurfingApp.Tests;

internal static class TestSetup
{
    /// <summary>Points the app's data folder at a fresh temporary folder before any app class loads.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        // A new GUID folder on each run keeps settings and snapshots from earlier runs out of
        // these tests.
        var folder = Path.Combine(Path.GetTempPath(), "shouldersurfing-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    /// <summary>A face box with five landmarks (image-right eye, image-left eye, nose, mouth corners) in a 640x360 frame.</summary>
    internal static App.Calibration.TrackedFace Face(float noseX = 320, float eyeSpan = 60, float centerX = 320)
    {
        // Defaults give a 120x120 box at (260,110), eyes at x 290 and 350, and the nose centred.
        // Moving noseX off 320 shifts only the nose.
        float half = eyeSpan / 2;
        return new App.Calibration.TrackedFace
        {
            Box = new Rect((int)(centerX - eyeSpan), 110, (int)(eyeSpan * 2), (int)(eyeSpan * 2)),
            Landmarks = new[]
            {
                new Point2f(centerX - half, 150), new Point2f(centerX + half, 150),
                new Point2f(noseX - 320 + centerX, 150 + eyeSpan * 0.6f),
                new Point2f(centerX - half * 0.7f, 150 + eyeSpan), new Point2f(centerX + half * 0.7f, 150 + eyeSpan)
            }
        };
    }
}
