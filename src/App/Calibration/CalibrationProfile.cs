/*
 * Holds one set of calibration values (screen geometry, gaze and eye-slack angles, dwell timing,
 * detection thresholds and smoothing) together with a list of GazeSample records and a name,
 * version and export time. Every value is a plain property over a private field whose initializer
 * supplies its default, so a new instance starts fully populated. Summary is the only computed
 * member, and it builds its text from the current values each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using App2;

namespace App.Calibration
{
    public class CalibrationProfile
    {
        /// <summary>
        /// Stored on its own; nothing in this class sets it from Samples.Count, so the two can
        /// differ.
        /// </summary>
        private int sampleCount;
        public string ProfileVersion { get => this.profileVersion; set => this.profileVersion = value; }
        public string ProfileName { get => this.profileName; set => this.profileName = value; }
        /// <summary>
        /// Defaults to the UTC time at which the instance was constructed, not to a time of export,
        /// unless a caller assigns it.
        /// </summary>
        public System.DateTime ExportedAt { get => this.exportedAt; set => this.exportedAt = value; }
        public int SampleCount { get => this.sampleCount; set => this.sampleCount = value; }

        public double ScreenTiltDegrees { get => this.screenTiltDegrees; set => this.screenTiltDegrees = value; }
        public double ScreenWidthMm { get => this.screenWidthMm; set => this.screenWidthMm = value; }
        public double ScreenHeightMm { get => this.screenHeightMm; set => this.screenHeightMm = value; }
        public double ScreenMarginBufferMm { get => this.screenMarginBufferMm; set => this.screenMarginBufferMm = value; }

        public double GazeSensitivityDegrees { get => this.gazeSensitivityDegrees; set => this.gazeSensitivityDegrees = value; }
        public double EyeYawSlackDegrees { get => this.eyeYawSlackDegrees; set => this.eyeYawSlackDegrees = value; }
        public double EyePitchSlackDegrees { get => this.eyePitchSlackDegrees; set => this.eyePitchSlackDegrees = value; }
        public double DwellThresholdSeconds { get => this.dwellThresholdSeconds; set => this.dwellThresholdSeconds = value; }
        public bool AutoDwellTime { get => this.autoDwellTime; set => this.autoDwellTime = value; }

        public double MaxStationarySpeedThreshold { get => this.maxStationarySpeedThreshold; set => this.maxStationarySpeedThreshold = value; }
        public double MinBystanderAreaRatio { get => this.minBystanderAreaRatio; set => this.minBystanderAreaRatio = value; }
        public double EyePitchPhoneThreshold { get => this.eyePitchPhoneThreshold; set => this.eyePitchPhoneThreshold = value; }
        public double MaxEyeVerificationDistanceMeters { get => this.maxEyeVerificationDistanceMeters; set => this.maxEyeVerificationDistanceMeters = value; }
        public double MaxThreatDistanceMeters { get => this.maxThreatDistanceMeters; set => this.maxThreatDistanceMeters = value; }
        public double MinEyeInterocularPixels720p { get => this.minEyeInterocularPixels720p; set => this.minEyeInterocularPixels720p = value; }
        public double AngleSmoothingAlpha { get => this.angleSmoothingAlpha; set => this.angleSmoothingAlpha = value; }

        public System.Collections.Generic.List<GazeSample> Samples { get => this.samples; set => this.samples = value; }

        /// <summary>
        /// Rebuilt on every read by concatenating the name, the stored SampleCount and the two
        /// angles, each angle formatted with the same StringTable format string. Samples is not
        /// consulted, and a null ProfileName concatenates as an empty string.
        /// </summary>
        public string Summary => this.ProfileName
            + StringTable.GetString55()
            + this.SampleCount
            + StringTable.GetString56()
            + this.GazeSensitivityDegrees.ToString(StringTable.GetString57())
            + StringTable.GetString58()
            + this.EyeYawSlackDegrees.ToString(StringTable.GetString57())
            + StringTable.GetString59();

        /// <summary>
        /// These initializers supply the defaults and run before any constructor body, even though
        /// they sit below the properties. Several differ from the matching ShieldSettings defaults,
        /// for example dwell 1.0 against 1.2 seconds and eye yaw slack 14 against 28 degrees.
        /// </summary>
        private string profileVersion = StringTable.GetString60();
        private string profileName = StringTable.GetString61();
        private System.DateTime exportedAt = System.DateTime.UtcNow;
        private double screenTiltDegrees = 12.0;
        private double screenWidthMm = 345.0;
        private double screenHeightMm = 194.0;
        private double screenMarginBufferMm = 40.0;
        private double gazeSensitivityDegrees = 22.0;
        private double eyeYawSlackDegrees = 14.0;
        private double eyePitchSlackDegrees = 14.0;
        private double dwellThresholdSeconds = 1.0;
        private bool autoDwellTime = true;
        private double maxStationarySpeedThreshold = 0.07;
        private double minBystanderAreaRatio = 0.08;
        private double eyePitchPhoneThreshold = -18.0;
        private double maxEyeVerificationDistanceMeters = 1.35;
        private double maxThreatDistanceMeters = 1.65;
        private double minEyeInterocularPixels720p = 16.0;
        private double angleSmoothingAlpha = 0.6;
        /// <summary>
        /// Starts empty rather than null, so callers can Add without a check. The public setter can
        /// still replace it with null.
        /// </summary>
        private System.Collections.Generic.List<GazeSample> samples = new System.Collections.Generic.List<GazeSample>();
    }
}
