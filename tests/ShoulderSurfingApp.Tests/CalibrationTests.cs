using System.Text.Json;
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class CalibrationTests
{
    /// <summary>
    /// The same value goes into GazeErrorYaw, CorrectedYaw and Yaw, so whichever of them
    /// calibration reads, the sample's error equals the argument. Pitch, distance and eye
    /// confidence are fixed.
    /// </summary>
    private static TrackedFace FaceWithGazeError(double gazeErrorYaw) => new TrackedFace
    {
        GazeErrorYaw = gazeErrorYaw,
        CorrectedYaw = gazeErrorYaw,
        Yaw = gazeErrorYaw,
        Pitch = -5,
        EstimatedDistanceMeters = 1.0,
        EyeConfidence = 0.8f
    };

    [Fact]
    public void ProfileSavedByOneCalibrationIsImportedIntoAnother()
    {
        // Non-default source values, so an import that silently kept the defaults would fail the
        // asserts.
        var source = new ShieldSettings { GazeSensitivityDegrees = 30, EyeYawSlackDegrees = 12, MaxThreatDistanceMeters = 2.0 };
        var exporter = new GazeCalibration(source);
        exporter.RecordSample(SampleType.MissedBystander, FaceWithGazeError(35), 640, 360, out _);
        exporter.RecordSample(SampleType.EyeTrackingFalseAlarm, FaceWithGazeError(5), 640, 360, out _);
        // A fresh folder per run keeps parallel or repeated runs apart. SaveProfile returns the
        // path it wrote, which the import then reads.
        string file = exporter.SaveProfile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "profile.json"));

        var target = new ShieldSettings();
        var importer = new GazeCalibration(target);
        // A successful import copies thresholds and sample count, and stores the returned message
        // as LastCalibrationSummary.
        Assert.True(importer.TryLoadProfile(file, out string message));

        Assert.Equal(source.GazeSensitivityDegrees, target.GazeSensitivityDegrees);
        Assert.Equal(source.EyeYawSlackDegrees, target.EyeYawSlackDegrees);
        Assert.Equal(source.EyeGazeSlackDegrees, target.EyeGazeSlackDegrees);
        Assert.Equal(source.DwellThresholdSeconds, target.DwellThresholdSeconds);
        Assert.Equal(2.0, target.MaxThreatDistanceMeters);
        Assert.Equal(exporter.SampleCount, importer.SampleCount);
        Assert.Equal(exporter.SampleCount, target.CalibrationSamplesCount);
        Assert.Equal(message, target.LastCalibrationSummary);
    }

    [Fact]
    public void MissingOrForeignFileIsRefusedAndChangesNothing()
    {
        var settings = new ShieldSettings { GazeSensitivityDegrees = 25 };
        var calibration = new GazeCalibration(settings);
        // The settings are serialized before and after, so a change to any field is caught, not
        // only the ones asserted.
        string before = JsonSerializer.Serialize(settings);
        int samplesBefore = calibration.SampleCount;

        Assert.False(calibration.TryLoadProfile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"), out string missing));
        Assert.False(string.IsNullOrWhiteSpace(missing));

        string foreign = Path.GetTempFileName();
        File.WriteAllText(foreign, "this is not a calibration profile");
        Assert.False(calibration.TryLoadProfile(foreign, out string invalid));
        Assert.False(string.IsNullOrWhiteSpace(invalid));
        // A missing file and an unparsable file must give different messages.
        Assert.NotEqual(missing, invalid);

        Assert.Equal(before, JsonSerializer.Serialize(settings));
        Assert.Equal(samplesBefore, calibration.SampleCount);
    }

    [Fact]
    public void LookingSamplesMakeDetectionLessEagerWithinClamps()
    {
        var settings = new ShieldSettings();
        var calibration = new GazeCalibration(settings);

        // One false alarm at 20° brings the yaw threshold to 18.5 and the dwell to 1.4 s. Ten more
        // at 1° drive them to their clamps, 12° and 2.8 s.
        calibration.RecordSample(SampleType.FalseAlarm, FaceWithGazeError(20), 640, 360, out _);
        Assert.Equal(18.5, settings.GazeYawThresholdDegrees);
        Assert.Equal(1.4, settings.DwellThresholdSeconds);

        for (int i = 0; i < 10; i++)
            calibration.RecordSample(SampleType.FalseAlarm, FaceWithGazeError(1), 640, 360, out _);
        Assert.Equal(12, settings.GazeYawThresholdDegrees);
        Assert.Equal(2.8, settings.DwellThresholdSeconds);
    }

    [Fact]
    public void BystanderSamplesMakeDetectionMoreEagerWithinClamps()
    {
        var settings = new ShieldSettings();
        var calibration = new GazeCalibration(settings);

        // One missed bystander at 41° raises the threshold to 44 and lowers the dwell to 1.0 s.
        // Ten at 90° saturate both at 45° and 0.8 s.
        calibration.RecordSample(SampleType.MissedBystander, FaceWithGazeError(41), 640, 360, out string message);
        Assert.Equal(44, settings.GazeYawThresholdDegrees);
        Assert.Equal(1.0, settings.DwellThresholdSeconds);
        Assert.False(string.IsNullOrWhiteSpace(message));

        for (int i = 0; i < 10; i++)
            calibration.RecordSample(SampleType.MissedBystander, FaceWithGazeError(90), 640, 360, out _);
        Assert.Equal(45, settings.GazeYawThresholdDegrees);
        Assert.Equal(0.8, settings.DwellThresholdSeconds);
    }

    [Fact]
    public void SampleWithoutFaceIsRecorded()
    {
        var settings = new ShieldSettings();
        var calibration = new GazeCalibration(settings);
        int before = calibration.SampleCount;

        // A null face is still recorded and counted, is marked not looking, and leaves the
        // threshold at 41.
        var sample = calibration.RecordSample(SampleType.FalseAlarm, null!, 640, 360, out _);

        Assert.False(sample.WasLookingAtScreen);
        Assert.Equal(41, settings.GazeYawThresholdDegrees);
        Assert.Equal(before + 1, calibration.SampleCount);
    }
}

/// <summary>
/// GazeCalibrator.Instance is shared state, so every test resets it before relying on its weights.
/// </summary>
public class LearningTests
{
    private static readonly TrackedFace LookingFace = new TrackedFace { Pitch = -5, EstimatedDistanceMeters = 1.0 };
    private static readonly TrackedFace TurnedAwayFace = new TrackedFace { GazeErrorYaw = 70, Pitch = -5, FacialAsymmetryIndex = 0.5, EstimatedDistanceMeters = 1.0 };

    [Fact]
    public void FaceLookingAtTheScreenIsMoreLikelyLooking()
    {
        GazeCalibrator.Instance.Reset();
        Assert.True(GazeCalibrator.Instance.PredictProbability(LookingFace) > 0.8);
        Assert.True(GazeCalibrator.Instance.PredictProbability(TurnedAwayFace) < 0.2);
    }

    [Fact]
    public void SamplesTrainTheWeightsWithinTheirClampsAndResetRestoresDefaults()
    {
        var learner = GazeCalibrator.Instance;
        learner.Reset();
        double before = learner.PredictProbability(LookingFace);

        var threat = new GazeSample { Type = SampleType.MissedBystander, HeadPitch = -5, DistanceMeters = 1.0 };
        // One sample is not enough to mark the weights custom-trained. The second is, and two
        // calls give a trained count of 4.
        learner.AddSample(threat, SampleType.MissedBystander);
        Assert.False(learner.CurrentWeights.IsCustomTrained);
        learner.AddSample(threat, SampleType.MissedBystander);

        var w = learner.CurrentWeights;
        Assert.True(w.IsCustomTrained);
        Assert.Equal(4, w.TrainedSamplesCount);
        Assert.InRange(w.Bias, 2.0, 3.5);
        Assert.InRange(w.Weights[0], -4.5, -1.5);
        Assert.InRange(w.Weights[3], 0.8, 3.0);
        Assert.InRange(w.Weights[5], -1.5, 0.0);
        Assert.True(learner.PredictProbability(LookingFace) > before);
        // A newly constructed calibrator starts with the weights the singleton just trained.
        Assert.Equal(w.Weights, new GazeCalibrator().CurrentWeights.Weights);

        learner.Reset();
        var defaults = new GazeCalibrator.CalibrationData();
        Assert.False(learner.CurrentWeights.IsCustomTrained);
        Assert.Equal(defaults.Weights, learner.CurrentWeights.Weights);
        Assert.Equal(defaults.Bias, learner.CurrentWeights.Bias);
        Assert.Equal(before, learner.PredictProbability(LookingFace));
    }

    [Fact]
    public void RecordedFacesTrainTheWeightThatPredictionAppliesToFacialAsymmetry()
    {
        var calibration = new GazeCalibration(new ShieldSettings());
        var asymmetricFace = new TrackedFace { FacialAsymmetryIndex = 0.8, Pitch = -5, EstimatedDistanceMeters = 1.0 };

        // Resets and trains on two identical threat samples, then scores the same asymmetric face
        // each time, so only the training face differs.
        double LearnedFrom(TrackedFace face)
        {
            GazeCalibrator.Instance.Reset();
            calibration.RecordSample(SampleType.MissedBystander, face, 640, 360, out _);
            calibration.RecordSample(SampleType.MissedBystander, face, 640, 360, out _);
            return GazeCalibrator.Instance.PredictProbability(asymmetricFace);
        }

        double afterSymmetricThreats = LearnedFrom(new TrackedFace { Yaw = 40, Pitch = -5, EstimatedDistanceMeters = 1.0 });
        double afterAsymmetricThreats = LearnedFrom(asymmetricFace);
        GazeCalibrator.Instance.Reset();

        // The 0.05 margin keeps a negligible difference from passing.
        Assert.True(afterAsymmetricThreats > afterSymmetricThreats + 0.05, $"{afterAsymmetricThreats} vs {afterSymmetricThreats}");
    }
}
