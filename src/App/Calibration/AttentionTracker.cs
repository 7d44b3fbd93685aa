/*
 * Holds one mutable state record for code that tracks faces and gaze relative to a screen. It
 * covers frame timings, pose angles of a primary face and a bystander, face counters, screen
 * geometry, gaze thresholds, threat and grace status, an eye-crop preview and walk-away flags.
 * Each member is a private field behind a public property that reads and writes it directly, with
 * no validation, clamping or change notification, so callers must keep any range rules. No member
 * depends on another, so properties can be set in any order.
 */
using System.Windows.Media.Imaging;
using App2;

namespace App.Calibration;

public class AttentionTracker
{
    // --- Mode & Profiling ---
    private bool soloTestModeActive;
    /// <summary>
    /// A plain flag with no link in this class to LicenseState.IsSoloTestingActive, so a writer
    /// must keep the two in step if both are used.
    /// </summary>
    public bool SoloTestModeActive { get => soloTestModeActive; set => soloTestModeActive = value; }

    private double frameProcessingMs;
    /// <summary>
    /// Timing and rate values are stored exactly as supplied. No averaging happens here, so any
    /// smoothing must be done before writing.
    /// </summary>
    public double FrameProcessingMs { get => frameProcessingMs; set => frameProcessingMs = value; }

    private double captureMs;
    public double CaptureMs { get => captureMs; set => captureMs = value; }

    private double fps;
    public double Fps { get => fps; set => fps = value; }

    private double primaryPitch;
    /// <summary>
    /// Primary pose angles and area start at 0 until written, so a value of 0 alone cannot tell a
    /// centred face from one that has not been measured yet.
    /// </summary>
    public double PrimaryPitch { get => primaryPitch; set => primaryPitch = value; }

    private double primaryYaw;
    public double PrimaryYaw { get => primaryYaw; set => primaryYaw = value; }

    private double primaryArea;
    public double PrimaryArea { get => primaryArea; set => primaryArea = value; }

    private double bystanderPitch;
    public double BystanderPitch { get => bystanderPitch; set => bystanderPitch = value; }

    private double bystanderYaw;
    public double BystanderYaw { get => bystanderYaw; set => bystanderYaw = value; }

    private double bystanderCorrectedYaw;
    /// <summary>
    /// The raw yaw, corrected yaw and parallax offset are separate fields. Nothing here derives one
    /// from another, so a writer that changes one must update the others itself.
    /// </summary>
    public double BystanderCorrectedYaw { get => bystanderCorrectedYaw; set => bystanderCorrectedYaw = value; }

    private double bystanderParallaxOffset;
    public double BystanderParallaxOffset { get => bystanderParallaxOffset; set => bystanderParallaxOffset = value; }

    private double bystanderVelocityX;
    public double BystanderVelocityX { get => bystanderVelocityX; set => bystanderVelocityX = value; }

    private double bystanderAreaRatio;
    /// <summary>
    /// Kept beside MinBystanderAreaRatio (default 0.03, i.e. 3 %). Any comparison between the two
    /// happens outside this class.
    /// </summary>
    public double BystanderAreaRatio { get => bystanderAreaRatio; set => bystanderAreaRatio = value; }

    private double estimatedDistanceMeters = 1.5;
    /// <summary>
    /// Defaults to 1.5. This is the only distance here named in metres, while the head coordinates
    /// below are named in millimetres.
    /// </summary>
    public double EstimatedDistanceMeters { get => estimatedDistanceMeters; set => estimatedDistanceMeters = value; }

    // --- Screen Cone & Viewing Angle ---
    private bool autoCalibrateScreenCone = true;
    public bool AutoCalibrateScreenCone { get => autoCalibrateScreenCone; set => autoCalibrateScreenCone = value; }

    private double screenDiagonalInches = 15.6;
    /// <summary>
    /// The defaults match each other: sqrt(345² + 194²) ≈ 395.8 mm ≈ 15.58 in, close to the 15.6 in
    /// diagonal. Setting the diagonal does not update the width or height, nor the reverse.
    /// </summary>
    public double ScreenDiagonalInches { get => screenDiagonalInches; set => screenDiagonalInches = value; }

    private double screenWidthMm = 345.0;
    public double ScreenWidthMm { get => screenWidthMm; set => screenWidthMm = value; }

    private double screenHeightMm = 194.0;
    public double ScreenHeightMm { get => screenHeightMm; set => screenHeightMm = value; }

    private double dynamicMaxYaw = 22.0;
    /// <summary>
    /// The default cone is symmetric in yaw (±22 if applied both ways) but not in pitch. The pitch
    /// range is -28 to 15, a span of 43 degrees centred below zero.
    /// </summary>
    public double DynamicMaxYaw { get => dynamicMaxYaw; set => dynamicMaxYaw = value; }

    private double dynamicMinPitch = -28.0;
    public double DynamicMinPitch { get => dynamicMinPitch; set => dynamicMinPitch = value; }

    private double dynamicMaxPitch = 15.0;
    public double DynamicMaxPitch { get => dynamicMaxPitch; set => dynamicMaxPitch = value; }

    // --- Counters ---
    private int totalFacesDetected;
    /// <summary>
    /// The setters accept any int, including negatives. No reset member exists here, so any zeroing
    /// between frames is up to the writer.
    /// </summary>
    public int TotalFacesDetected { get => totalFacesDetected; set => totalFacesDetected = value; }

    private int bystanderCount;
    public int BystanderCount { get => bystanderCount; set => bystanderCount = value; }

    private int inTransitCount;
    public int InTransitCount { get => inTransitCount; set => inTransitCount = value; }

    private int distantCount;
    public int DistantCount { get => distantCount; set => distantCount = value; }

    // --- System & Calibration State ---
    private double activeDwellSeconds;
    public double ActiveDwellSeconds { get => activeDwellSeconds; set => activeDwellSeconds = value; }

    /// <summary>
    /// The dwell threshold defaults to 1.0 s, while ActiveDwellSeconds starts at 0.
    /// </summary>
    private double dwellThresholdSeconds = 1.0;
    public double DwellThresholdSeconds { get => dwellThresholdSeconds; set => dwellThresholdSeconds = value; }

    private double gazeSensitivityDegrees = 22.0;
    /// <summary>
    /// GazeSensitivityDegrees, GazeYawThresholdDegrees and DynamicMaxYaw all default to 22 but are
    /// independent fields. Changing one leaves the others at their own values.
    /// </summary>
    public double GazeSensitivityDegrees { get => gazeSensitivityDegrees; set => gazeSensitivityDegrees = value; }

    private double gazeYawThresholdDegrees = 22.0;
    public double GazeYawThresholdDegrees { get => gazeYawThresholdDegrees; set => gazeYawThresholdDegrees = value; }

    private double gazePitchThresholdDegrees = 25.0;
    public double GazePitchThresholdDegrees { get => gazePitchThresholdDegrees; set => gazePitchThresholdDegrees = value; }

    private double cameraHFOV = 70.0;
    /// <summary>
    /// The 70-degree default gives a half-angle of 35 degrees on each side of the camera axis.
    /// </summary>
    public double CameraHFOV { get => cameraHFOV; set => cameraHFOV = value; }

    private double maxStationarySpeedThreshold = 0.12;
    /// <summary>
    /// Defaults to 0.12. No unit is stated or enforced here.
    /// </summary>
    public double MaxStationarySpeedThreshold { get => maxStationarySpeedThreshold; set => maxStationarySpeedThreshold = value; }

    private double minBystanderAreaRatio = 0.03;
    public double MinBystanderAreaRatio { get => minBystanderAreaRatio; set => minBystanderAreaRatio = value; }

    // --- Dynamic Reactive State ---
    private bool isTargetLookingAtScreen;
    public bool IsTargetLookingAtScreen { get => isTargetLookingAtScreen; set => isTargetLookingAtScreen = value; }

    /// <summary>
    /// Set by a StringTable call made once per instance when the object is constructed, not on each
    /// read.
    /// </summary>
    private string executionProviderName = StringTable.GetString69();
    public string ExecutionProviderName { get => executionProviderName; set => executionProviderName = value; }

    private ThreatState state;
    /// <summary>
    /// Starts as default(ThreatState) until assigned.
    /// </summary>
    public ThreatState State { get => state; set => state = value; }

    private bool isGracePeriodActive;
    public bool IsGracePeriodActive { get => isGracePeriodActive; set => isGracePeriodActive = value; }

    private double graceRemainingSeconds;
    /// <summary>
    /// Starts at 0 with IsGracePeriodActive false. Nothing here ties the two, so a writer must
    /// clear both together.
    /// </summary>
    public double GraceRemainingSeconds { get => graceRemainingSeconds; set => graceRemainingSeconds = value; }

    private int threatTrackId;
    public int ThreatTrackId { get => threatTrackId; set => threatTrackId = value; }

    private bool isCameraBusy;
    public bool IsCameraBusy { get => isCameraBusy; set => isCameraBusy = value; }

    private string cameraBusyAppName = string.Empty;
    /// <summary>
    /// Starts as an empty string, not null, like the other string fields except the two filled from
    /// StringTable.
    /// </summary>
    public string CameraBusyAppName { get => cameraBusyAppName; set => cameraBusyAppName = value; }

    private bool isCloseRange;
    public bool IsCloseRange { get => isCloseRange; set => isCloseRange = value; }

    private double targetLookingProbability;
    public double TargetLookingProbability { get => targetLookingProbability; set => targetLookingProbability = value; }

    private GateResult targetGateResult;
    /// <summary>
    /// Starts as default(GateResult), with TargetGateTag empty.
    /// </summary>
    public GateResult TargetGateResult { get => targetGateResult; set => targetGateResult = value; }

    private string targetGateTag = string.Empty;
    public string TargetGateTag { get => targetGateTag; set => targetGateTag = value; }

    private double targetEyePitch;
    public double TargetEyePitch { get => targetEyePitch; set => targetEyePitch = value; }

    private double targetEyeYaw;
    public double TargetEyeYaw { get => targetEyeYaw; set => targetEyeYaw = value; }

    private double targetTotalGazeYaw;
    public double TargetTotalGazeYaw { get => targetTotalGazeYaw; set => targetTotalGazeYaw = value; }

    private double targetScreenTargetYaw;
    public double TargetScreenTargetYaw { get => targetScreenTargetYaw; set => targetScreenTargetYaw = value; }

    private double targetGazeErrorYaw;
    public double TargetGazeErrorYaw { get => targetGazeErrorYaw; set => targetGazeErrorYaw = value; }

    private string screenRelativeEyeDirection = string.Empty;
    public string ScreenRelativeEyeDirection { get => screenRelativeEyeDirection; set => screenRelativeEyeDirection = value; }

    private float targetEyeConfidence;
    /// <summary>
    /// Declared float, unlike the double-valued angles and probabilities around it.
    /// </summary>
    public float TargetEyeConfidence { get => targetEyeConfidence; set => targetEyeConfidence = value; }

    private bool showEyeCropThumbnail = true;
    public bool ShowEyeCropThumbnail { get => showEyeCropThumbnail; set => showEyeCropThumbnail = value; }

    private BitmapSource? eyeCropBitmap;
    /// <summary>
    /// Null until a crop is stored. A WPF BitmapSource created on another thread must be frozen
    /// before a UI thread can read it through this property.
    /// </summary>
    public BitmapSource? EyeCropBitmap { get => eyeCropBitmap; set => eyeCropBitmap = value; }

    private double screenTiltDegrees = 12.0;
    /// <summary>
    /// The 12-degree default exists while IsLidTiltCalibrated starts false, so readers cannot
    /// assume the tilt value came from calibration.
    /// </summary>
    public double ScreenTiltDegrees { get => screenTiltDegrees; set => screenTiltDegrees = value; }

    private bool isLidTiltCalibrated;
    public bool IsLidTiltCalibrated { get => isLidTiltCalibrated; set => isLidTiltCalibrated = value; }

    private double screenMarginBufferMm = 40.0;
    /// <summary>
    /// A 40 mm default with no check against ScreenWidthMm or ScreenHeightMm.
    /// </summary>
    public double ScreenMarginBufferMm { get => screenMarginBufferMm; set => screenMarginBufferMm = value; }

    private double targetHeadXMm;
    /// <summary>
    /// The head position and the screen-hit coordinates below are plain stored numbers. Nothing
    /// here computes the hit point from the head position or updates TargetIsRayHittingScreen.
    /// </summary>
    public double TargetHeadX_Mm { get => targetHeadXMm; set => targetHeadXMm = value; }

    private double targetHeadYMm;
    public double TargetHeadY_Mm { get => targetHeadYMm; set => targetHeadYMm = value; }

    private double targetHeadZMm;
    public double TargetHeadZ_Mm { get => targetHeadZMm; set => targetHeadZMm = value; }

    private double targetScreenHitXMm;
    public double TargetScreenHitX_Mm { get => targetScreenHitXMm; set => targetScreenHitXMm = value; }

    private double targetScreenHitYMm;
    public double TargetScreenHitY_Mm { get => targetScreenHitYMm; set => targetScreenHitYMm = value; }

    private bool targetIsRayHittingScreen;
    public bool TargetIsRayHittingScreen { get => targetIsRayHittingScreen; set => targetIsRayHittingScreen = value; }

    private string targetScreenHitZone = StringTable.GetString63();
    /// <summary>
    /// Initialised from a StringTable call once per instance.
    /// </summary>
    public string TargetScreenHitZone { get => targetScreenHitZone; set => targetScreenHitZone = value; }

    private int calibrationSampleCount;
    /// <summary>
    /// Stored as written. No counting or status text is produced here.
    /// </summary>
    public int CalibrationSampleCount { get => calibrationSampleCount; set => calibrationSampleCount = value; }

    private string calibrationStatusText = string.Empty;
    public string CalibrationStatusText { get => calibrationStatusText; set => calibrationStatusText = value; }

    private double targetFacialAsymmetry;
    public double TargetFacialAsymmetry { get => targetFacialAsymmetry; set => targetFacialAsymmetry = value; }

    private double targetGeometricYaw;
    public double TargetGeometricYaw { get => targetGeometricYaw; set => targetGeometricYaw = value; }

    private bool targetEyesVisible;
    public bool TargetEyesVisible { get => targetEyesVisible; set => targetEyesVisible = value; }

    private bool isWalkAwayGuardEnabled;
    /// <summary>
    /// The three walk-away flags are independent. Enrolled or away can be true while the guard is
    /// disabled, because no coupling is enforced.
    /// </summary>
    public bool IsWalkAwayGuardEnabled { get => isWalkAwayGuardEnabled; set => isWalkAwayGuardEnabled = value; }

    private bool isWalkAwayEnrolled;
    public bool IsWalkAwayEnrolled { get => isWalkAwayEnrolled; set => isWalkAwayEnrolled = value; }

    private bool isWalkAwayUserAway;
    public bool IsWalkAwayUserAway { get => isWalkAwayUserAway; set => isWalkAwayUserAway = value; }
}
