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
            SensitivityLevel = ExecutionPriority.HighSensitivity,
            ShieldMode = ProviderState.Speed,
            ShieldBlurOpacity = 70,
            NotchStyle = ProviderKind.Floating,
            GazeSensitivityDegrees = 30,
            SessionOnlySnapshots = true
        };
        settings.SaveSettings();

        var loaded = ShieldSettings.LoadSettings();

        Assert.Equal(2.3, loaded.DwellThresholdSeconds);
        Assert.Equal(ExecutionPriority.Elevated, loaded.SensitivityLevel);
        Assert.Equal(ProviderState.Speed, loaded.ShieldMode);
        Assert.Equal(70, loaded.ShieldBlurOpacity);
        Assert.Equal(ProviderKind.Floating, loaded.NotchStyle);
        Assert.Equal(30, loaded.GazeSensitivityDegrees);
        Assert.True(loaded.SessionOnlySnapshots);
    }

    [Fact]
    public void DwellThresholdGrowsWithDistanceUnlessManual()
    {
        var settings = new ShieldSettings { DwellThresholdSeconds = 1.2 };
        Assert.Equal(1.2, settings.ComputeDwellThreshold(0.9));
        Assert.Equal(1.6, settings.ComputeDwellThreshold(1.475));
        Assert.Equal(2.0, settings.ComputeDwellThreshold(2.5));

        settings.AutoDwellTime = false;
        Assert.Equal(1.2, settings.ComputeDwellThreshold(2.5));
    }

    [Fact]
    public void ResetToDefaultsKeepsOrDropsCalibration()
    {
        var settings = new ShieldSettings
        {
            ShieldBlurOpacity = 60,
            NotchStyle = ProviderKind.Floating,
            ShieldMode = ProviderState.Speed2026,
            GazeSensitivityDegrees = 30,
            EyeYawSlackDegrees = 10
        };

        settings.ResetToDefaults(true);
        Assert.Equal(90, settings.ShieldBlurOpacity);
        Assert.Equal(ProviderKind.Compact, settings.NotchStyle);
        Assert.Equal(ProviderState.Privacy, settings.ShieldMode);
        Assert.Equal(30, settings.GazeSensitivityDegrees);
        Assert.Equal(10, settings.EyeYawSlackDegrees);

        settings.ResetToDefaults(false);
        Assert.Equal(42, settings.GazeSensitivityDegrees);
        Assert.Equal(28, settings.EyeYawSlackDegrees);
        Assert.Equal(90, ShieldSettings.LoadSettings().ShieldBlurOpacity);
    }

    [Fact]
    public void GazeSensitivitySetsYawAndPitchThresholds()
    {
        var settings = new ShieldSettings { GazeSensitivityDegrees = 30.04 };
        Assert.Equal(30.0, settings.GazeYawThresholdDegrees);
        Assert.Equal(33.0, settings.GazePitchThresholdDegrees);
    }
}
