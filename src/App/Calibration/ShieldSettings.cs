/*
 * Holds the shield's user settings and persists them as indented JSON in a fixed file under the
 * user's application-data folder. A new instance takes its defaults from the field initializers.
 * The constructor then tries to overwrite screen width, height and diagonal with values read from
 * the display. LoadSettings rebuilds an instance from the file and falls back to a fresh instance
 * on any failure. SaveSettings writes every serializable public property back, and ResetToDefaults
 * reassigns a chosen subset before saving. ComputeDwellThreshold lengthens the dwell time with
 * distance when automatic dwell is on.
 */
using System;
using System.IO;
using System.Text.Json;
using App2;

namespace App.Calibration
{
    public class ShieldSettings
    {
        /// <summary>
        /// Resolved once when the type is first used; both paths are static, so every instance
        /// reads and writes the same file.
        /// </summary>
        private static readonly string settingsDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.GetString27());
        private static readonly string settingsFilePath = System.IO.Path.Combine(settingsDirectory, StringTable.GetString54());
        /// <summary>
        /// These initializers are the defaults for a new instance and also for any property missing
        /// from a loaded JSON file, because deserialization starts from a newly constructed object.
        /// </summary>
        private double dwellThresholdSeconds = 1.2;
        private bool autoDwellTime = true;
        private SensitivityLevel sensitivityLevel = SensitivityLevel.Standard;
        private ShieldMode shieldMode;
        private bool clickToUnblur = true;
        private int shieldBlurOpacity = 90;
        private bool developerTestMode;
        private bool soloTestMode;
        private bool autoCalibrateScreenCone = true;
        private double screenWidthMm = 345.0;
        private double screenHeightMm = 194.0;
        private double screenDiagonalInches = 15.6;
        /// <summary>
        /// Starts at 0 with IsLidTiltCalibrated false; nothing in this class sets either, so both
        /// stay that way until a caller or the loaded file changes them.
        /// </summary>
        private double screenTiltDegrees;
        private bool isLidTiltCalibrated;
        private double screenMarginBufferMm = 40.0;
        private double cameraOffsetYMm = 10.0;
        private double eyeGazeSlackDegrees = 28.0;
        private bool useStatisticalEstimationModel = true;
        private double gazeProbabilityThreshold = 0.7;
        private double gazeYawThresholdDegrees = 42.0;
        /// <summary>
        /// 46.2 is 42 × 1.1, the pitch that the GazeSensitivityDegrees setter derives from the
        /// default yaw threshold of 42.
        /// </summary>
        private double gazePitchThresholdDegrees = 46.2;
        private double cameraHfov = 70.0;
        private double maxStationarySpeedThreshold = 0.07;
        private double minBystanderAreaRatio = 0.08;
        private double closeRangeProximityRatio = 0.55;
        private double eyePitchPhoneThreshold = -18.0;
        private double eyePitchScreenMin = -20.0;
        private double eyePitchScreenMax = 15.0;
        private double maxEyeVerificationDistanceMeters = 1.35;
        private double maxThreatDistanceMeters = 1.65;
        private double minEyeInterocularPixels720p = 16.0;
        private double angleSmoothingAlpha = 0.6;
        private bool showGazeRays;
        private bool showLandmarks;
        private bool showEyeCropThumbnail = true;
        private double graceCooldownSeconds = 5.0;
        private int cameraIndex;
        private double targetFps = 2.5;
        private string notchDockEdge = StringTable.GetString52();
        private double notchOffsetRatio = 0.5;
        private NotchStyle notchStyle;
        private double notchCustomX = -1.0;
        private int calibrationSamplesCount = 36;
        private string lastCalibrationSummary = StringTable.GetString53();
        private bool enableWalkAwayGuard;
        private bool sessionOnlySnapshots;
        private double eyeYawSlackDegrees = 28.0;
        private bool horizontalEyeTrackingEnabled = true;
        private bool enableIntrusionSnapshots = true;
        private int maxIntrusionSnapshots = 50;

        public double DwellThresholdSeconds
        {
            get => this.dwellThresholdSeconds;
            set => this.dwellThresholdSeconds = value;
        }

        public bool AutoDwellTime
        {
            get => this.autoDwellTime;
            set => this.autoDwellTime = value;
        }

        public SensitivityLevel SensitivityLevel
        {
            get => this.sensitivityLevel;
            set => this.sensitivityLevel = value;
        }

        /// <summary>
        /// With automatic dwell on, this calls ComputeDwellThreshold with distance 0, which takes
        /// the first branch, so in both cases the result equals DwellThresholdSeconds. JsonIgnore
        /// keeps it out of the saved file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double EffectiveDwellThreshold => this.AutoDwellTime ? this.ComputeDwellThreshold(0.0) : this.DwellThresholdSeconds;

        /// <summary>
        /// Returns DwellThresholdSeconds unchanged when automatic dwell is off or distance is at
        /// most 1.15. It adds the full 0.8 at 1.8 or more and a linear share of 0.8 in between,
        /// rounding those two cases to one decimal. Example with a base of 1.2: distance 1.5 gives
        /// fraction 0.35 / 0.65 ≈ 0.538, then 1.2 + 0.431 = 1.631, rounded to 1.6; distance 2.0
        /// gives 2.0.
        /// </summary>
        public double ComputeDwellThreshold(double distance)
        {
            if (!this.AutoDwellTime)
            {
                return this.DwellThresholdSeconds;
            }
            double baseThreshold = this.DwellThresholdSeconds;
            // This branch returns the base unrounded, so a stored 1.25 comes back as 1.25. The
            // other two branches round to one decimal with Math.Round's default midpoint-to-even
            // rule.
            if (distance <= 1.15)
            {
                return baseThreshold;
            }
            else if (distance >= 1.8)
            {
                return Math.Round(baseThreshold + 0.8, 1);
            }
            else
            {
                // A NaN distance fails both comparisons above and lands here, making the result
                // NaN.
                double fraction = (distance - 1.15) / (1.8 - 1.15);
                return Math.Round(baseThreshold + fraction * 0.8, 1);
            }
        }

        public ShieldMode ShieldMode
        {
            get => this.shieldMode;
            set => this.shieldMode = value;
        }

        public bool ClickToUnblur
        {
            get => this.clickToUnblur;
            set => this.clickToUnblur = value;
        }

        public int ShieldBlurOpacity
        {
            get => this.shieldBlurOpacity;
            set => this.shieldBlurOpacity = value;
        }

        public bool DeveloperTestMode
        {
            get => this.developerTestMode;
            set => this.developerTestMode = value;
        }

        public bool SoloTestMode
        {
            get => this.soloTestMode;
            set => this.soloTestMode = value;
        }

        public bool AutoCalibrateScreenCone
        {
            get => this.autoCalibrateScreenCone;
            set => this.autoCalibrateScreenCone = value;
        }

        public double ScreenWidthMm
        {
            get => this.screenWidthMm;
            set => this.screenWidthMm = value;
        }

        public double ScreenHeightMm
        {
            get => this.screenHeightMm;
            set => this.screenHeightMm = value;
        }

        public double ScreenDiagonalInches
        {
            get => this.screenDiagonalInches;
            set => this.screenDiagonalInches = value;
        }

        public double ScreenTiltDegrees
        {
            get => this.screenTiltDegrees;
            set => this.screenTiltDegrees = value;
        }

        public bool IsLidTiltCalibrated
        {
            get => this.isLidTiltCalibrated;
            set => this.isLidTiltCalibrated = value;
        }

        public double ScreenMarginBufferMm
        {
            get => this.screenMarginBufferMm;
            set => this.screenMarginBufferMm = value;
        }

        /// <summary>
        /// The property name, underscore included, is the JSON key; renaming it would leave values
        /// saved under the old key unread and the default in effect.
        /// </summary>
        public double CameraOffsetY_Mm
        {
            get => this.cameraOffsetYMm;
            set => this.cameraOffsetYMm = value;
        }

        public double EyeGazeSlackDegrees
        {
            get => this.eyeGazeSlackDegrees;
            set => this.eyeGazeSlackDegrees = value;
        }

        public bool UseStatisticalEstimationModel
        {
            get => this.useStatisticalEstimationModel;
            set => this.useStatisticalEstimationModel = value;
        }

        public double GazeProbabilityThreshold
        {
            get => this.gazeProbabilityThreshold;
            set => this.gazeProbabilityThreshold = value;
        }

        public double GazeYawThresholdDegrees
        {
            get => this.gazeYawThresholdDegrees;
            set => this.gazeYawThresholdDegrees = value;
        }

        public double GazePitchThresholdDegrees
        {
            get => this.gazePitchThresholdDegrees;
            set => this.gazePitchThresholdDegrees = value;
        }

        /// <summary>
        /// Not saved itself: it reads the yaw threshold and, when set, writes both thresholds, so
        /// the two stored values carry it. Setting 40 stores yaw 40.0 and pitch 44.0; setting 42
        /// stores 42.0 and 46.2.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double GazeSensitivityDegrees
        {
            get => this.GazeYawThresholdDegrees;
            set
            {
                this.GazeYawThresholdDegrees = Math.Round(value, 1);
                this.GazePitchThresholdDegrees = Math.Round(value * 1.1, 1);
            }
        }

        public double CameraHFOV
        {
            get => this.cameraHfov;
            set => this.cameraHfov = value;
        }

        public double MaxStationarySpeedThreshold
        {
            get => this.maxStationarySpeedThreshold;
            set => this.maxStationarySpeedThreshold = value;
        }

        public double MinBystanderAreaRatio
        {
            get => this.minBystanderAreaRatio;
            set => this.minBystanderAreaRatio = value;
        }

        public double CloseRangeProximityRatio
        {
            get => this.closeRangeProximityRatio;
            set => this.closeRangeProximityRatio = value;
        }

        public double EyePitchPhoneThreshold
        {
            get => this.eyePitchPhoneThreshold;
            set => this.eyePitchPhoneThreshold = value;
        }

        public double EyePitchScreenMin
        {
            get => this.eyePitchScreenMin;
            set => this.eyePitchScreenMin = value;
        }

        public double EyePitchScreenMax
        {
            get => this.eyePitchScreenMax;
            set => this.eyePitchScreenMax = value;
        }

        public double MaxEyeVerificationDistanceMeters
        {
            get => this.maxEyeVerificationDistanceMeters;
            set => this.maxEyeVerificationDistanceMeters = value;
        }

        public double MaxThreatDistanceMeters
        {
            get => this.maxThreatDistanceMeters;
            set => this.maxThreatDistanceMeters = value;
        }

        public double MinEyeInterocularPixels720p
        {
            get => this.minEyeInterocularPixels720p;
            set => this.minEyeInterocularPixels720p = value;
        }

        public double AngleSmoothingAlpha
        {
            get => this.angleSmoothingAlpha;
            set => this.angleSmoothingAlpha = value;
        }

        public bool ShowGazeRays
        {
            get => this.showGazeRays;
            set => this.showGazeRays = value;
        }

        public bool ShowLandmarks
        {
            get => this.showLandmarks;
            set => this.showLandmarks = value;
        }

        public bool ShowEyeCropThumbnail
        {
            get => this.showEyeCropThumbnail;
            set => this.showEyeCropThumbnail = value;
        }

        public double GraceCooldownSeconds
        {
            get => this.graceCooldownSeconds;
            set => this.graceCooldownSeconds = value;
        }

        public int CameraIndex
        {
            get => this.cameraIndex;
            set => this.cameraIndex = value;
        }

        public double TargetFps
        {
            get => this.targetFps;
            set => this.targetFps = value;
        }

        public string NotchDockEdge
        {
            get => this.notchDockEdge;
            set => this.notchDockEdge = value;
        }

        public double NotchOffsetRatio
        {
            get => this.notchOffsetRatio;
            set => this.notchOffsetRatio = value;
        }

        public NotchStyle NotchStyle
        {
            get => this.notchStyle;
            set => this.notchStyle = value;
        }

        public double NotchCustomX
        {
            get => this.notchCustomX;
            set => this.notchCustomX = value;
        }

        public int CalibrationSamplesCount
        {
            get => this.calibrationSamplesCount;
            set => this.calibrationSamplesCount = value;
        }

        public string LastCalibrationSummary
        {
            get => this.lastCalibrationSummary;
            set => this.lastCalibrationSummary = value;
        }

        public double EyeYawSlackDegrees
        {
            get => this.eyeYawSlackDegrees;
            set => this.eyeYawSlackDegrees = value;
        }

        public bool HorizontalEyeTrackingEnabled
        {
            get => this.horizontalEyeTrackingEnabled;
            set => this.horizontalEyeTrackingEnabled = value;
        }

        public bool EnableWalkAwayGuard
        {
            get => this.enableWalkAwayGuard;
            set => this.enableWalkAwayGuard = value;
        }

        public bool EnableIntrusionSnapshots
        {
            get => this.enableIntrusionSnapshots;
            set => this.enableIntrusionSnapshots = value;
        }

        public bool SessionOnlySnapshots
        {
            get => this.sessionOnlySnapshots;
            set => this.sessionOnlySnapshots = value;
        }

        public int MaxIntrusionSnapshots
        {
            get => this.maxIntrusionSnapshots;
            set => this.maxIntrusionSnapshots = value;
        }

        /// <summary>
        /// System.Text.Json also calls this constructor when LoadSettings deserializes, so the
        /// display read runs first and any screen sizes present in the file then overwrite it. If
        /// the read throws, the field defaults of 345 × 194 mm and 15.6 inches remain.
        /// </summary>
        public ShieldSettings()
        {
            try
            {
                ScreenInfo screen = DisplayMetrics.ReadScreenInfo();
                this.ScreenWidthMm = screen.WidthMm;
                this.ScreenHeightMm = screen.HeightMm;
                this.ScreenDiagonalInches = screen.DiagonalInches;
            }
            catch
            {
                // Keep default values
            }
        }

        /// <summary>
        /// Reassigns dwell, mode, notch, snapshot, overlay, frame-rate and blur settings, and
        /// reassigns the gaze, slack, margin and sample-count calibration values only when
        /// keepCalibration is false, then saves. Values not named here keep their current values,
        /// among them AutoDwellTime, screen size and tilt, camera index and HFOV, the test modes
        /// and the distance thresholds.
        /// </summary>
        public void ResetToDefaults(bool keepCalibration = true)
        {
            this.DwellThresholdSeconds = 1.2;
            this.SensitivityLevel = SensitivityLevel.Standard;
            this.ShieldMode = ShieldMode.Privacy;
            this.ClickToUnblur = true;
            this.TargetFps = 2.5;
            this.NotchStyle = NotchStyle.Compact;
            this.EnableIntrusionSnapshots = true;
            this.SessionOnlySnapshots = false;
            this.MaxIntrusionSnapshots = 50;
            this.GraceCooldownSeconds = 5.0;
            this.EnableWalkAwayGuard = false;
            this.NotchDockEdge = StringTable.GetString52();
            this.NotchOffsetRatio = 0.5;
            this.NotchCustomX = -1.0;
            this.ShowLandmarks = false;
            this.ShowGazeRays = false;
            this.ShieldBlurOpacity = 90;

            if (!keepCalibration)
            {
                // Goes through the GazeSensitivityDegrees setter, so this resets the yaw threshold
                // to 42.0 and the pitch threshold to 46.2.
                this.GazeSensitivityDegrees = 42.0;
                this.EyeYawSlackDegrees = 28.0;
                this.EyeGazeSlackDegrees = 28.0;
                this.EyePitchPhoneThreshold = -18.0;
                this.ScreenMarginBufferMm = 40.0;
                this.CalibrationSamplesCount = 36;
                this.LastCalibrationSummary = StringTable.GetString53();
            }

            // Saving here persists the reset at once; a write failure is swallowed by
            // SaveSettings, leaving the in-memory values reset but the file unchanged.
            this.SaveSettings();
        }

        /// <summary>
        /// Creates the folder on first save, then serializes every public property with a getter
        /// except the two JsonIgnore ones, and replaces the whole file. Any exception, from the
        /// folder, the serializer or the write, is caught and dropped, so callers get no signal
        /// that nothing was saved.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                if (!System.IO.Directory.Exists(ShieldSettings.settingsDirectory))
                {
                    System.IO.Directory.CreateDirectory(ShieldSettings.settingsDirectory);
                }
                // WriteIndented only affects layout; property names are written as declared, and
                // they must match exactly when read back under default options.
                string contents = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(ShieldSettings.settingsFilePath, contents);
            }
            catch
            {
                // Silent fail on write error
            }
        }

        /// <summary>
        /// Returns the saved settings when the file exists and parses to a non-null object. A
        /// missing file, a read or parse error, or a file holding JSON null yields a new instance
        /// with field defaults and a freshly read screen size. That fallback is not saved, so the
        /// file stays as it was.
        /// </summary>
        public static ShieldSettings LoadSettings()
        {
            try
            {
                if (System.IO.File.Exists(ShieldSettings.settingsFilePath))
                {
                    string json = System.IO.File.ReadAllText(ShieldSettings.settingsFilePath);
                    // Default options match property names case-sensitively and skip unknown keys,
                    // so keys written under other spellings are ignored rather than causing an
                    // error.
                    ShieldSettings cfg = JsonSerializer.Deserialize<ShieldSettings>(json);
                    if (cfg != null)
                    {
                        return cfg;
                    }
                }
            }
            catch
            {
                // Fall through to defaults
            }
            return new ShieldSettings();
        }
    }
}
