/*
 * Tests persistence of settings, distance-dependent dwell time, the two reset modes and the
 * thresholds derived from gaze sensitivity. Saving and loading go to the temporary data folder
 * that TestSetup sets up.
 */
using App.Calibration;
using Xunit;

namespace ShoulderSurfingApp.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new ShieldSettings
        {
            DwellThresholdSeconds = 2.3,
            SensitivityLevel = SensitivityLevel.High,
            ShieldMode = ShieldMode.Speed,
            ShieldBlurOpacity = 70,
            NotchStyle = NotchStyle.Floating,
            GazeSensitivityDegrees = 30,
            GazePitchThresholdDegrees = 40,
            SessionOnlySnapshots = true
        };
        // The file lands under the temporary XDG_CONFIG_HOME set by the module initializer.
        settings.SaveSettings();

        var loaded = ShieldSettings.LoadSettings();

        Assert.Equal(2.3, loaded.DwellThresholdSeconds);
        Assert.Equal(SensitivityLevel.High, loaded.SensitivityLevel);
        Assert.Equal(ShieldMode.Speed, loaded.ShieldMode);
        Assert.Equal(70, loaded.ShieldBlurOpacity);
        Assert.Equal(NotchStyle.Floating, loaded.NotchStyle);
        Assert.Equal(30, loaded.GazeSensitivityDegrees);
        Assert.Equal(40, loaded.GazePitchThresholdDegrees);
        Assert.True(loaded.SessionOnlySnapshots);
    }

    [Fact]
    public void DwellThresholdGrowsWithDistanceUnlessManual()
    {
        // The dwell time is 1.2 s at 0.9 m, 1.6 s at 1.475 m and 2.0 s at 2.5 m, while the
        // effective threshold stays at the configured 1.2.
        var settings = new ShieldSettings { DwellThresholdSeconds = 1.2 };
        Assert.Equal(1.2, settings.ComputeDwellThreshold(0.9));
        Assert.Equal(1.6, settings.ComputeDwellThreshold(1.475));
        Assert.Equal(2.0, settings.ComputeDwellThreshold(2.5));
        Assert.Equal(1.2, settings.EffectiveDwellThreshold);

        // With auto dwell off, the manual value is used at any distance.
        settings.AutoDwellTime = false;
        Assert.Equal(1.2, settings.ComputeDwellThreshold(2.5));
    }

    [Fact]
    public void ResetToDefaultsKeepsOrDropsCalibration()
    {
        var settings = new ShieldSettings
        {
            ShieldBlurOpacity = 60,
            NotchStyle = NotchStyle.Floating,
            ShieldMode = ShieldMode.Instant,
            GazeSensitivityDegrees = 30,
            EyeYawSlackDegrees = 10
        };

        // Passing true restores the display defaults (90, Compact, Privacy) but keeps the
        // calibrated gaze and eye-slack values.
        settings.ResetToDefaults(true);
        Assert.Equal(90, settings.ShieldBlurOpacity);
        Assert.Equal(NotchStyle.Compact, settings.NotchStyle);
        Assert.Equal(ShieldMode.Privacy, settings.ShieldMode);
        Assert.Equal(30, settings.GazeSensitivityDegrees);
        Assert.Equal(10, settings.EyeYawSlackDegrees);

        // Passing false also resets the calibration values to 42 and 28, and a fresh load gives
        // opacity 90.
        settings.ResetToDefaults(false);
        Assert.Equal(42, settings.GazeSensitivityDegrees);
        Assert.Equal(28, settings.EyeYawSlackDegrees);
        Assert.Equal(90, ShieldSettings.LoadSettings().ShieldBlurOpacity);
    }

    [Fact]
    public void GazeSensitivitySetsYawAndPitchThresholds()
    {
        // Setting 30.04 derives a yaw threshold of 30.0 and a pitch threshold of 33.0.
        var settings = new ShieldSettings { GazeSensitivityDegrees = 30.04 };
        Assert.Equal(30.0, settings.GazeYawThresholdDegrees);
        Assert.Equal(33.0, settings.GazePitchThresholdDegrees);
    }
}
