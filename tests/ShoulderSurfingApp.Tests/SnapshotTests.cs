/*
 * Tests the intrusion snapshot store: cropped JPEGs are saved in the background, a second capture
 * in the cooldown is refused, ineligible faces are refused, and records are deleted singly or in
 * bulk. Every store instance lists the same folder, so a save by one is seen by another.
 */
using App.Calibration;
using OpenCvSharp;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class SnapshotTests
{
    /// <summary>
    /// A plain 640x360 three-channel frame.
    /// </summary>
    private static Mat Frame() => new Mat(360, 640, MatType.CV_8UC3, new Scalar(90, 120, 150));

    /// <summary>
    /// An 80x80 face at 1 m that is not the primary user.
    /// </summary>
    private static TrackedFace Bystander(int trackId = 7) =>
        new TrackedFace { Box = new Rect(200, 100, 80, 80), EstimatedDistanceMeters = 1.0, TrackId = trackId };

    // The save runs in the background and its log line throws here, after the index is written.
    // A listing made before that would write an index of its own, so wait for the save's index first.
    private static List<SnapshotRecord> WaitForSnapshots(SnapshotStore store, int count)
    {
        string index = Path.Combine(store.StorageDirectory, "index.json");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls for up to 10 seconds.
        while (DateTime.UtcNow < deadline && (!File.Exists(index) || store.GetSnapshots().Count < count))
            Thread.Sleep(50);
        return store.GetSnapshots();
    }

    private static SnapshotStore EmptyStore(ShieldSettings settings)
    {
        // Other tests' files share the folder, so it is emptied first.
        var store = new SnapshotStore(settings);
        store.DeleteAllSnapshotFiles();
        return store;
    }

    [Fact]
    public void ConfirmedBystanderIsSavedAsCroppedJpegOnceWithinTheCooldown()
    {
        var store = EmptyStore(new ShieldSettings());
        using var frame = Frame();

        store.CaptureIntrusion(frame, Bystander(), new AttentionTracker());
        var record = Assert.Single(WaitForSnapshots(store, 1));

        Assert.Equal(7, record.TrackId);
        Assert.Equal(1.0, record.EstimatedDistanceMeters);
        Assert.EndsWith(".jpg", record.FilePath);
        using (var image = Cv2.ImRead(record.FilePath))
        {
            // The 144x152 JPEG is bigger than the 80x80 box, so the crop reaches past the face.
            Assert.Equal(144, image.Width);
            Assert.Equal(152, image.Height);
        }

        // Another track id inside the cooldown is still refused; the sleep gives any background
        // save time to land.
        store.CaptureIntrusion(frame, Bystander(8), new AttentionTracker());
        Thread.Sleep(300);
        Assert.Single(store.GetSnapshots());
    }

    [Fact]
    public void PrimaryUserDistanceSoloModeAndDisabledSnapshotsAreRefused()
    {
        using var frame = Frame();
        var primary = Bystander();
        primary.IsPrimaryUser = true;
        var tooFar = Bystander();
        tooFar.EstimatedDistanceMeters = 2.0;
        var tooNear = Bystander();
        tooNear.EstimatedDistanceMeters = 0.5;

        // The primary user, faces at 2.0 m and 0.5 m, solo mode and disabled snapshots are all
        // refused. Because the stores share a folder, the empty listing below covers all five
        // attempts.
        EmptyStore(new ShieldSettings()).CaptureIntrusion(frame, primary, null);
        new SnapshotStore(new ShieldSettings()).CaptureIntrusion(frame, tooFar, null);
        new SnapshotStore(new ShieldSettings()).CaptureIntrusion(frame, tooNear, null);
        new SnapshotStore(new ShieldSettings { SoloTestMode = true }).CaptureIntrusion(frame, Bystander(), null);
        var disabled = new SnapshotStore(new ShieldSettings { EnableIntrusionSnapshots = false });
        disabled.CaptureIntrusion(frame, Bystander(), null);

        Thread.Sleep(300);
        Assert.Empty(disabled.GetSnapshots());
    }

    [Fact]
    public void SnapshotsAreDeletedOneByOneOrAllAndTheIndexIsRebuiltFromFiles()
    {
        // Turning session-only off keeps ClearSessionSnapshots from removing the saved record.
        var settings = new ShieldSettings { SessionOnlySnapshots = false };
        var store = EmptyStore(settings);
        using var frame = Frame();
        store.CaptureIntrusion(frame, Bystander(1), null);
        WaitForSnapshots(store, 1);
        // A new instance is needed, as the first store would refuse a second capture this soon.
        new SnapshotStore(settings).CaptureIntrusion(frame, Bystander(2), null);
        var records = WaitForSnapshots(store, 2);
        Assert.Equal(2, records.Count);

        store.DeleteSnapshot(records[0].Id);
        var kept = Assert.Single(store.GetSnapshots());
        Assert.False(File.Exists(records[0].FilePath));

        store.ClearSessionSnapshots();
        Assert.Single(store.GetSnapshots());

        // With the index deleted or corrupted, the listing is rebuilt from the JPEG files.
        File.Delete(Path.Combine(store.StorageDirectory, "index.json"));
        Assert.Equal(kept.FilePath, Assert.Single(store.GetSnapshots()).FilePath);
        File.WriteAllText(Path.Combine(store.StorageDirectory, "index.json"), "not json");
        Assert.Equal(kept.FilePath, Assert.Single(store.GetSnapshots()).FilePath);

        store.DeleteAllSnapshotFiles();
        Assert.Empty(store.GetSnapshots());
        Assert.Empty(Directory.GetFiles(store.StorageDirectory, "*.jpg"));
    }
}
