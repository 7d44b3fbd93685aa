/*
 * Turns each frame's detected faces into an AttentionTracker report and a Safe, Staring or
 * Confirmed state. EvaluateFrame, under one lock, matches faces to persistent FaceTrack records by
 * normalized centroid distance (UpdateTracks) and picks one primary face with a hysteresis rule.
 * Every other face then passes distance, pitch, structure, motion and gaze-cone gates and an
 * eye-gaze check whose result is cached per track. Per-track dwell stopwatches accumulate, and the
 * longest is compared with a distance-dependent threshold. SetState raises StateChanged when the
 * state changes; a grace period from StartGracePeriod forces Safe while a 100 ms timer reports the
 * countdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App2;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace App.Calibration;

/// <summary>
/// Tracks faces across frames, separates the primary user from bystanders and measures how long
/// bystanders look at the screen, raising alert states once the dwell thresholds are exceeded.
/// A grace period can be started during which no alerts are raised.
/// </summary>
public class PresenceMonitor {
    /// <summary>
    /// Persistent tracks that outlive single frames. UpdateTracks adds and matches them,
    /// CleanupTracks removes stale ones, and StopMonitoring and ForceRefresh clear them. Lookups by
    /// Id are linear searches.
    /// </summary>
    private readonly List<FaceTrack> _activeTracks = new();
    /// <summary>
    /// Reused by every UpdateTracks call as the set of tracks no face has claimed yet this frame.
    /// After matching, whatever is left are the tracks that were not seen in this frame.
    /// </summary>
    private readonly HashSet<FaceTrack> _overlappingTracksBuffer = new(); // Zero-GC per-frame reuse collection
    /// <summary>
    /// Ids start at 1 and only grow. StopMonitoring and ForceRefresh do not reset this counter, so
    /// an id is never handed out twice by one monitor.
    /// </summary>
    private int _nextTrackId = 1;
    /// <summary>
    /// -1 means there is no primary track. The hysteresis check tests for a value greater than 0,
    /// and Solo Test Mode sets it back to -1 on every frame.
    /// </summary>
    private int _currentPrimaryTrackId = -1;
    /// <summary>
    /// Written on every non-solo frame that has faces, not only when the primary changes. The
    /// 4-second window therefore measures the time since the last frame that chose a primary.
    /// </summary>
    private DateTime _lastPrimarySwitchTime = DateTime.MinValue;
    /// <summary>
    /// Guards tracks, grace end, state and the timer field. EvaluateFrame, StartGracePeriod, the
    /// timer callback, StopMonitoring and ForceRefresh all take it.
    /// </summary>
    private readonly object _threadLock = new(); // Thread-safety lock

    /// <summary>
    /// DateTime.MinValue means no grace period. Every check is a plain "now &lt; end" comparison in
    /// UTC.
    /// </summary>
    private DateTime _gracePeriodEnd = DateTime.MinValue;
    /// <summary>
    /// Last state applied by SetState, or forced to Safe by StartGracePeriod or StopMonitoring.
    /// </summary>
    private ThreatState _currentState = ThreatState.Safe;
    /// <summary>
    /// Periodic countdown timer. It exists only between StartGracePeriod and the grace end or
    /// StopMonitoring.
    /// </summary>
    private System.Threading.Timer? _graceTimer;
    /// <summary>
    /// When null, alerts are always allowed. Otherwise it is called once per evaluated frame, after
    /// the grace and no-face early returns.
    /// </summary>
    private Func<bool>? _alertGuard;

    /// <summary>
    /// Raised by SetState on a transition, and directly by StartGracePeriod, the timer callback,
    /// StopMonitoring and ForceRefresh. The timer path runs on a thread-pool thread.
    /// </summary>
    public event Action<ThreatState, AttentionTracker>? StateChanged;
    /// <summary>
    /// Raised by SetState only when the state moves into Confirmed from another state, not on every
    /// Confirmed frame.
    /// </summary>
    public event Action<AttentionTracker>? ThreatConfirmed;
    /// <summary>
    /// Carries the remaining grace seconds. 0 signals that the grace period has ended or has been
    /// stopped.
    /// </summary>
    public event Action<double>? GraceCountdownTick;

    /// <summary>Seconds remaining in grace period (0 if not active).</summary>
    public double GraceRemainingSeconds {
        get {
            // When there is no grace period, _gracePeriodEnd is MinValue, so this is a huge
            // negative number that the Max below turns into 0.
            var remaining = (_gracePeriodEnd - DateTime.UtcNow).TotalSeconds;
            return Math.Max(0, Math.Round(remaining, 1));
        }
    }

    /// <summary>Whether the grace period is currently active.</summary>
    public bool IsGracePeriodActive => DateTime.UtcNow < _gracePeriodEnd;

    /// <summary>Current threat state.</summary>
    public ThreatState CurrentState => _currentState;

    /// <summary>Last face selected as the primary user.</summary>
    public TrackedFace? LastPrimaryFace { get; private set; }

    /// <summary>Walk-away guard, present while enabled in the settings.</summary>
    public WalkAwayDetector? WalkAwayGuard { get; private set; }

    /// <summary>
    /// Registers a predicate that must return true for alert states to be raised.
    /// </summary>
    public void SetGuard(Func<bool> guard) {
        // Replaces any earlier predicate; only one guard is kept at a time.
        _alertGuard = guard;
    }

    /// <summary>
    /// Processes the detected faces of a frame, applies the filtering gates,
    /// computes gaze dwell states and honours the grace period.
    /// </summary>
    public AttentionTracker EvaluateFrame(
        List<TrackedFace> detectedFaces,
        Mat inputFrame,
        float scaleX,
        float scaleY,
        ShieldSettings settings,
        int frameWidth,
        int frameHeight,
        double frameProcessingMs,
        string providerName,
        double fps,
        double captureMs = 0,
        bool cameraBusy = false,
        string cameraAppName = "") {
        // The whole evaluation runs inside the lock, so it cannot interleave with grace or stop
        // calls. StateChanged and ThreatConfirmed handlers triggered from SetState also run while
        // the lock is held.
        lock (_threadLock) {
            // Copies the settings used for this frame into the report for diagnostics. Later
            // phases fill in the per-face and state fields.
            var result = new AttentionTracker {
                 SoloTestModeActive = settings.SoloTestMode,
                 FrameProcessingMs = frameProcessingMs,
                 CaptureMs = captureMs,
                 Fps = fps,
                 IsCameraBusy = cameraBusy,
                 CameraBusyAppName = cameraAppName,
                 TotalFacesDetected = detectedFaces.Count,
                 DwellThresholdSeconds = settings.DwellThresholdSeconds,
                 ExecutionProviderName = providerName,
                 GazeSensitivityDegrees = settings.GazeSensitivityDegrees,
                 GazeYawThresholdDegrees = settings.GazeYawThresholdDegrees,
                 GazePitchThresholdDegrees = settings.GazePitchThresholdDegrees,
                 CameraHFOV = settings.CameraHFOV,
                 MaxStationarySpeedThreshold = settings.MaxStationarySpeedThreshold,
                 MinBystanderAreaRatio = settings.MinBystanderAreaRatio,
                 AutoCalibrateScreenCone = settings.AutoCalibrateScreenCone,
                 ScreenWidthMm = settings.ScreenWidthMm,
                 ScreenHeightMm = settings.ScreenHeightMm,
                 ScreenDiagonalInches = settings.ScreenDiagonalInches,
                 ShowEyeCropThumbnail = settings.ShowEyeCropThumbnail
             };
            // A single timestamp serves the whole frame, so LastSeen, the eye-cache windows, the
            // hysteresis window and track cleanup all use the same instant.
            var now = DateTime.UtcNow;

            // Initialize Walk-Away Guard engine
            if (settings.EnableWalkAwayGuard) {
                // Created once and kept while the setting stays on, so later changes to the
                // settings do not recreate it. Turning it off drops the instance, and turning it
                // back on starts a fresh one.
                WalkAwayGuard ??= new WalkAwayDetector(settings);
            } else {
                WalkAwayGuard = null;
            }

            // Grace Period Check
            if (now < _gracePeriodEnd) {
                result.IsGracePeriodActive = true;
                result.GraceRemainingSeconds = Math.Max(0, Math.Round((_gracePeriodEnd - now).TotalSeconds, 1));
                ResetDwellTimes();
                SetState(ThreatState.Safe, result);
                WalkAwayGuard?.Update(detectedFaces, null, result, now);
                return result;
            }

            result.IsGracePeriodActive = false;
            result.GraceRemainingSeconds = 0;

            // No face detected (SAFE state)
            if (detectedFaces.Count == 0) {
                // UpdateTracks is not called on this path, so MissingFrames does not grow. Tracks
                // are removed here through the 2-second LastSeen rule in CleanupTracks.
                CleanupTracks(now, 3);
                ResetDwellTimes();
                SetState(ThreatState.Safe, result);
                WalkAwayGuard?.Update(detectedFaces, null, result, now);
                return result;
            }

            // Phase 1: Match faces to tracks and update their kinematics
            UpdateTracks(detectedFaces, settings, frameWidth, frameHeight, now);

            // Phase 2: Structured temporal single-primary evaluation locking
            TrackedFace? primaryFace = null;
            // Receives every face that goes through the gates, meaning all faces except the
            // primary.
            var bystanderFaces = new List<TrackedFace>();

            // Solo Test Mode has no primary face. Later code then falls back to the default
            // reference area and width, skips the area-ratio rejection and treats every face as
            // close enough.
            if (settings.SoloTestMode) {
                // In Solo Test Mode every face is treated as a bystander.
                _currentPrimaryTrackId = -1; 
                if (detectedFaces.Count > 0) {
                    // LastPrimaryFace still points at the first detected face, even though that
                    // face is evaluated as a bystander.
                    LastPrimaryFace = detectedFaces[0];
                }
                foreach (var face in detectedFaces) {
                    face.IsPrimaryUser = false;
                    bystanderFaces.Add(face);
                }
            } else {
                // Fills in missing distances before scoring. EvaluatePrimaryScore divides by
                // distance clamped to 0.3–3.5 m, so a zero would otherwise be scored as 0.3 m.
                foreach (var face in detectedFaces) {
                    if (face.EstimatedDistanceMeters <= 0.01) {
                        face.EstimatedDistanceMeters = GazeEstimator.EstimateViewingDistance(face, frameWidth, frameHeight, settings.CameraHFOV);
                    }
                }

                // The list is non-empty here, so First cannot throw. OrderByDescending is stable,
                // so on a tie the earlier face in the detection list wins.
                var frontAreaFace = detectedFaces.OrderByDescending(f => EvaluatePrimaryScore(f, settings, frameWidth, frameHeight)).First();
                TrackedFace? persistedFace = null;

                // Hysteresis: keep the recently chosen primary track unless the new front face is clearly closer.
                if (_currentPrimaryTrackId > 0) {
                    // Hysteresis applies only when the previous primary-choosing frame was less
                    // than 4 s ago. After a longer gap the top scorer is taken directly.
                    var presenceDelta = now - _lastPrimarySwitchTime;
                    if (presenceDelta.TotalSeconds < 4.0) {
                        // TrackIds were assigned by UpdateTracks earlier in this frame, so this
                        // finds the face that now carries the old primary track, if that track was
                        // matched.
                        persistedFace = detectedFaces.FirstOrDefault(f => f.TrackId == _currentPrimaryTrackId);
                    }
                }

                // A switch is weighed only when the old primary is present and is not already the
                // top scorer.
                if (persistedFace != null && !ReferenceEquals(persistedFace, frontAreaFace)) {
                    var frontArea = frontAreaFace.Box.Width * frontAreaFace.Box.Height;
                    var persistedArea = persistedFace.Box.Width * persistedFace.Box.Height;

                    // Any one rule forces a switch. Example: the old primary is at 1.0 m and the
                    // new top scorer at 0.85 m with less than 1.15 times the area. Rule 2 fails
                    // (0.85 > 0.80), rule 3 fails (1.0 is not > 1.1) and rule 4 fails (0.85 >
                    // 0.7), so the old primary is kept.
                    bool shouldSwitch = (frontArea >= persistedArea * 1.15) ||
                                        (frontAreaFace.EstimatedDistanceMeters <= (persistedFace.EstimatedDistanceMeters - 0.20)) ||
                                        (persistedFace.EstimatedDistanceMeters > 1.1 && frontAreaFace.EstimatedDistanceMeters <= 0.9) ||
                                        (frontAreaFace.EstimatedDistanceMeters <= 0.7 && persistedFace.EstimatedDistanceMeters > 0.85);

                    if (shouldSwitch) {
                        primaryFace = frontAreaFace;
                        _currentPrimaryTrackId = primaryFace.TrackId;
                    } else {
                        primaryFace = persistedFace;
                    }
                } else {
                    primaryFace = frontAreaFace;
                    _currentPrimaryTrackId = primaryFace.TrackId;
                }
                // Refreshed whether or not the primary changed, which keeps the 4-second window
                // open while frames keep arriving.
                _lastPrimarySwitchTime = now;

                // The primary is reset to a non-threat on every frame: no dwell and not looking.
                // It is never added to bystanderFaces, so the dwell phase never touches it.
                primaryFace.IsPrimaryUser = true;
                LastPrimaryFace = primaryFace; // Cache last primary target bounds
                primaryFace.GateResult = GateResult.PooledPrimary;
                primaryFace.GateTag = StringTable.GetString274();
                primaryFace.ThreatLevel = ThreatState.Safe; // The primary user is never a threat
                primaryFace.DwellSeconds = 0;
                primaryFace.IsLookingAtScreen = false;

                // Calculate 3D world metric geometry vector and raycast intersection to screen viewport
                var target = GazeEstimator.ProjectGazeToScreen(primaryFace, frameWidth, frameHeight, settings, false);
                // Stores the projected head position and screen hit on the primary. They are
                // reported as the target only when there is no bystander.
                primaryFace.HeadX_Mm = target.OriginX;
                primaryFace.HeadY_Mm = target.OriginY;
                primaryFace.HeadZ_Mm = target.OriginZ;
                primaryFace.ScreenHitX_Mm = target.HitX;
                primaryFace.ScreenHitY_Mm = target.HitY;
                primaryFace.IsRayHittingScreen = target.IsOnScreen;
                primaryFace.ScreenHitZone = target.Reason;

                // Primary angles reported here are the smoothed values written by UpdateTracks.
                result.PrimaryPitch = primaryFace.Pitch;
                result.PrimaryYaw = primaryFace.Yaw;
                result.PrimaryArea = primaryFace.Box.Width * primaryFace.Box.Height;

                // Reference comparison splits the list: every face that is not the primary becomes
                // a bystander.
                foreach (var face in detectedFaces) {
                    if (!ReferenceEquals(face, primaryFace)) {
                        face.IsPrimaryUser = false;
                        bystanderFaces.Add(face);
                    }
                }
            }

            // Counts every non-primary face, before any gate has rejected one.
            result.BystanderCount = bystanderFaces.Count;

            // Compute reference dimensions for filtering
            double primaryArea = primaryFace != null ? primaryFace.Box.Width * primaryFace.Box.Height : frameWidth * frameHeight * 0.15;
            double primaryWidth = primaryFace != null ? primaryFace.Box.Width : frameWidth * 0.35;

            // Counters reported as DistantCount and InTransitCount after the gate loop.
            int tooSmallCount = 0;
            int inTransitCount = 0;

            // Phase 3: Evaluate physical proxemics, calculate distance, and apply dynamic threat criteria
            foreach (var bystander in bystanderFaces) {
                // Calculate raw monocular 3D perspective linear distance in meters
                bystander.EstimatedDistanceMeters = GazeEstimator.EstimateViewingDistance(bystander, frameWidth, frameHeight, settings.CameraHFOV);

                // Calculate face horizontal normalized position (-1.0 to 1.0), convert to angular parallax shift in degrees
                float normalizedX = (float)(((bystander.Box.X + bystander.Box.Width / 2f) / frameWidth) - 0.5) * 2f;
                // Converts the horizontal offset of the face into a viewing-angle offset. Example:
                // a face centred at x=480 in a 640-wide frame gives (0.75−0.5)×2 = 0.5. With a 70°
                // HFOV that is 17.5°, which is added to the smoothed yaw.
                float parallaxDegrees = normalizedX * ((float)settings.CameraHFOV / 2f);

                // The rounded ParallaxOffset stored here is reused later when the facing-display
                // path rebuilds the corrected yaw from raw yaw.
                bystander.NormalizedX = Math.Round(normalizedX, 3);
                bystander.ParallaxOffset = Math.Round(parallaxDegrees, 1);
                bystander.SmoothedCorrectedYaw = Math.Round(bystander.SmoothedYaw + parallaxDegrees, 1);
                bystander.CorrectedYaw = bystander.SmoothedCorrectedYaw; // Tie to smoothed coordinate vector

                // === Stage 0: Extract metric head-to-screen 3D distance and auto-calibrate screen physical visibility cone ===
                double distMm = bystander.EstimatedDistanceMeters * 1000.0;

                // Acceptance cone for this bystander. Yaw is checked symmetrically as an absolute
                // value, and pitch must lie between the minimum and maximum.
                double dynamicMaxYaw;
                double dynamicMinPitch;
                double dynamicMaxPitch;

                if (settings.AutoCalibrateScreenCone) {
                    // The cone is derived from the physical screen size, this face's distance in
                    // millimetres and the eye-gaze slack, so nearer faces get a different cone
                    // than farther ones.
                    var (cYaw, cMinPitch, cMaxPitch) = DisplayMetrics.ComputeViewingAngles(
                        settings.ScreenWidthMm,
                        settings.ScreenHeightMm,
                        distMm,
                        settings.EyeGazeSlackDegrees);
                    dynamicMaxYaw = cYaw;
                    dynamicMinPitch = cMinPitch;
                    dynamicMaxPitch = cMaxPitch;
                    bystander.DynamicMaxYaw = dynamicMaxYaw;
                    bystander.DynamicMinPitch = dynamicMinPitch;
                    bystander.DynamicMaxPitch = dynamicMaxPitch;
                } else {
                    // Fixed cone from settings. Pitch runs from −threshold up to max(12, 0.6 ×
                    // threshold). Example: a threshold of 25 gives −25° to 15°, and 15 gives −15°
                    // to 12°.
                    dynamicMaxYaw = settings.GazeYawThresholdDegrees;
                    dynamicMinPitch = -settings.GazePitchThresholdDegrees;
                    dynamicMaxPitch = Math.Max(12.0, settings.GazePitchThresholdDegrees * 0.6);
                    bystander.DynamicMaxYaw = dynamicMaxYaw;
                    bystander.DynamicMinPitch = dynamicMinPitch;
                    bystander.DynamicMaxPitch = dynamicMaxPitch;
                }

                // Stage 1: Spatial Proxemics Gate (Distance & Proximity)
                // 1. Must be within maximum eye verification range
                bool isSolo = settings.SoloTestMode;
                // Solo Test Mode passes the distance check unconditionally.
                bool isCloseEnough = isSolo || bystander.EstimatedDistanceMeters <= settings.MaxEyeVerificationDistanceMeters;
                
                // 2. Close-range bystanders must also be wide enough relative to the primary face
                bool isProximityMet = isCloseEnough && bystander.Box.Width >= (primaryWidth * settings.CloseRangeProximityRatio);
                // Only recorded on the face and copied to the result; it does not gate anything in
                // this loop.
                bystander.IsCloseRange = isSolo || isProximityMet;

                // Math.Max(1, …) keeps the division defined if the reference area is 0.
                double areaRatio = bystander.Box.Width * bystander.Box.Height / Math.Max(1, primaryArea);
                bystander.AreaRatio = Math.Round(areaRatio, 3);

                // Reject observers beyond MaxThreatDistanceMeters.
                // In Solo mode, we skip secondary face area ratio checks completely.
                if (bystander.EstimatedDistanceMeters > settings.MaxThreatDistanceMeters || (!isSolo && areaRatio < settings.MinBystanderAreaRatio)) {
                    // A face beyond MaxThreatDistanceMeters, or, outside Solo Test Mode, smaller
                    // than MinBystanderAreaRatio of the reference area, is flagged and counted as
                    // distant.
                    bystander.IsTooSmall = true;
                    tooSmallCount++;
                }
                if (bystander.IsTooSmall) {
                    // The tag gives the distance details when distance was the cause, and a
                    // generic text when the area ratio was. The face is not looking, so its dwell
                    // resets in the dwell phase.
                    bystander.GateResult = GateResult.TooSmallTooFar;
                    bystander.GateTag = bystander.EstimatedDistanceMeters > settings.MaxThreatDistanceMeters 
                                        ? StringTable.GetString214() + bystander.EstimatedDistanceMeters.ToString(StringTable.GetString215()) + StringTable.GetString216() + settings.MaxThreatDistanceMeters.ToString(StringTable.GetString215()) + StringTable.GetString217()
                                        : StringTable.GetString275();
                    bystander.IsLookingAtScreen = false;
                    continue;
                }

                // Downward-looking faces are rejected unless the head is still facing the display.
                bool isKeyboardDown = bystander.Pitch < settings.EyePitchPhoneThreshold && bystander.SmoothedPitch < settings.EyePitchPhoneThreshold;
                // A face counts as looking down only when both the current and the smoothed pitch
                // are below the threshold. Such a face is still kept if IsGazeOnScreen says its
                // gaze lands on the screen.
                bool isScreenGazeRescue = isKeyboardDown &&
                                               GazeEstimator.IsGazeOnScreen(bystander, frameWidth, frameHeight, settings);
                
                if (isKeyboardDown && !isScreenGazeRescue) {
                    // PhoneKeyboardDown is one of the gate results that resets dwell immediately
                    // in the dwell phase.
                    bystander.GateResult = GateResult.PhoneKeyboardDown;
                    bystander.GateTag = StringTable.GetString276() + bystander.Pitch.ToString(StringTable.GetString14()) + StringTable.GetString222();
                    bystander.IsLookingAtScreen = false;
                    continue;
                }
                
                if (!bystander.HasValidFaceStructure) {
                    // Faces without a valid face structure are rejected before any eye analysis
                    // runs.
                    bystander.GateResult = GateResult.PhoneSmallFace;
                    bystander.GateTag = StringTable.GetString277();
                    bystander.IsLookingAtScreen = false;
                    continue;
                }

                // If face is actively facing display, bypass localized translational blur gates
                if (GazeEstimator.IsGazeOnScreen(bystander, frameWidth, frameHeight, settings)) {
                    // A face judged to be facing the display skips the motion, size and cone
                    // gates. Any in-transit flag set by UpdateTracks this frame is cleared.
                    bystander.IsHeadFacingDisplay = true;
                    bystander.IsInTransit = false;
                    
                    // Null when no track carries this id; in that case the smoothing reset and the
                    // eye cache are both skipped.
                    var bystanderTrack = _activeTracks.FirstOrDefault(t => t.Id == bystander.TrackId);
                    
                    // Bypass translational blur if aligning with display
                    if (bystanderTrack != null) {
                        // Clearing the high-speed counter means one further fast frame is not
                        // enough to trip the two-frame transit rule again.
                        bystanderTrack.IsInTransit = false;
                        bystanderTrack.ConsecutiveHighSpeedFrames = 0;
                        
                        // Replace smoothed angles with the raw head pose
                        bystanderTrack.SmoothedYaw = bystander.RawYaw;
                        // Both the track and the face drop the EMA history and take the raw yaw
                        // and the current pitch. The next UpdateTracks smoothing then starts from
                        // these values.
                        bystanderTrack.SmoothedPitch = bystander.Pitch;
                        bystander.SmoothedYaw = bystander.RawYaw;
                        bystander.SmoothedPitch = bystander.Pitch;
                        // Rebuilds the corrected yaw from the new raw-based yaw and the parallax
                        // offset stored earlier in this frame.
                        bystander.SmoothedCorrectedYaw = Math.Round(bystander.SmoothedYaw + bystander.ParallaxOffset, 1);
                        bystander.CorrectedYaw = bystander.SmoothedCorrectedYaw;
                    }
                    
                    // Temporal Buffering Cache: Skip eye verification if head motion is <= 1.8 degrees within 180ms
                    bool useCachedEye = false;
                    // The cached eye result is reused when it is under 180 ms old and both raw yaw
                    // and pitch moved by 1.8° or less. Example: a check 120 ms ago at yaw 10.0 and
                    // pitch −3.0, now 11.5 and −2.0, reuses it.
                    if (bystanderTrack != null && bystanderTrack.HasCachedEyeResult) {
                        var timeSinceLast = now - bystanderTrack.LastEyeVerificationTime;
                        if (timeSinceLast.TotalMilliseconds < 180 &&
                            Math.Abs(bystander.RawYaw - bystanderTrack.LastEyeCheckYaw) <= 1.8 &&
                            Math.Abs(bystander.Pitch - bystanderTrack.LastEyeCheckPitch) <= 1.8) {
                            useCachedEye = true;
                        }
                    }

                    if (useCachedEye && bystanderTrack != null) {
                        // Restoring copies the cached looking flag, gate result and eye angles
                        // onto this frame's face.
                        bystanderTrack.RestoreEyeResult(bystander);
                    } else {
                        // Stage 1.5: Eye gaze verification
                        GazeEstimator.ClassifyEyeGaze(
                            bystander, inputFrame, scaleX, scaleY, settings);
                        
                        // Cache result
                        bystanderTrack?.CacheEyeResult(bystander, bystander.RawYaw, bystander.Pitch, now);
                    }
                    // IsLookingAtScreen on this path comes only from the eye classification or the
                    // cache. The continue skips the transit and cone checks that follow.
                    continue;
                }

                // Stage 1.6: Reject fast-moving bystanders (Motion Blur)
                if (bystander.IsInTransit) {
                    // Transit here means UpdateTracks saw sustained or sudden horizontal movement
                    // and the face was not judged to be facing the display.
                    inTransitCount++;
                    bystander.GateResult = GateResult.SpatialInTransit;
                    bystander.GateTag = StringTable.GetString278();
                    bystander.IsLookingAtScreen = false;
                    continue;
                }
                
                if (bystander.IsTooSmall) {
                    bystander.GateResult = GateResult.TooSmallTooFar;
                    bystander.GateTag = bystander.EstimatedDistanceMeters > settings.MaxThreatDistanceMeters 
                                        ? StringTable.GetString214() + bystander.EstimatedDistanceMeters.ToString(StringTable.GetString215()) + StringTable.GetString216() + settings.MaxThreatDistanceMeters.ToString(StringTable.GetString215()) + StringTable.GetString279()
                                        : StringTable.GetString275();
                    bystander.IsLookingAtScreen = false;
                    continue;
                }

                // Stage 2: Gaze Frustum Hit Test
                bool frontalGaze = Math.Abs(bystander.SmoothedCorrectedYaw) <= dynamicMaxYaw
                                   && bystander.SmoothedPitch >= dynamicMinPitch
                                   && bystander.SmoothedPitch <= dynamicMaxPitch;
                
                // Recorded for reporting. It does not decide whether eye verification runs; the
                // widened cone below does.
                bystander.IsHeadFacingDisplay = frontalGaze;

                // Eye verification runs within a widened yaw cone for reasonably symmetric faces
                double extendedMaxYaw = dynamicMaxYaw + 34.0;
                // Eye checks run within the cone widened by 34° when the asymmetry index is at
                // most 0.65. Example: a 25° cone accepts corrected yaw up to 59°.
                if (Math.Abs(bystander.SmoothedCorrectedYaw) <= extendedMaxYaw && Math.Abs(bystander.FacialAsymmetryIndex) <= 0.65) {
                    // Eye verification cache (temporal buffering)
                    var bystanderTrack = _activeTracks.FirstOrDefault(t => t.Id == bystander.TrackId);
                    // Both eye-check paths write the same per-track cache but key it by different
                    // angles: raw yaw and pitch there, smoothed parallax-corrected yaw and
                    // smoothed pitch here. This path allows 220 ms and 2.2° instead of 180 ms and
                    // 1.8°.
                    bool useCachedEye = false;
                    if (bystanderTrack != null && bystanderTrack.HasCachedEyeResult) {
                        var timeSinceLast = now - bystanderTrack.LastEyeVerificationTime;
                        if (timeSinceLast.TotalMilliseconds < 220 &&
                            Math.Abs(bystander.SmoothedCorrectedYaw - bystanderTrack.LastEyeCheckYaw) <= 2.2 &&
                            Math.Abs(bystander.SmoothedPitch - bystanderTrack.LastEyeCheckPitch) <= 2.2) {
                            useCachedEye = true;
                        }
                    }

                    // The null check repeats because useCachedEye can only be true when a track
                    // was found.
                    if (useCachedEye && bystanderTrack != null) {
                        // Apply cached evaluation state directly
                        bystanderTrack.RestoreEyeResult(bystander);
                    } else {
                        // Eye gaze verification
                        GazeEstimator.ClassifyEyeGaze(
                            bystander, inputFrame, scaleX, scaleY, settings);
                        
                        // Cache the result
                        bystanderTrack?.CacheEyeResult(bystander, bystander.SmoothedCorrectedYaw, bystander.SmoothedPitch, now);
                    }
                } else {
                    // GazeOutside is one of the conditions that resets dwell immediately in the
                    // dwell phase.
                    bystander.GateResult = GateResult.GazeOutside;
                    bystander.GateTag = StringTable.GetString280() + bystander.SmoothedCorrectedYaw.ToString(StringTable.GetString250()) + StringTable.GetString222();
                    bystander.IsLookingAtScreen = false;
                }
            }

            // Update diagnostics and counts
            result.InTransitCount = inTransitCount;
            // Counts faces rejected for distance or area ratio in this frame.
            result.DistantCount = tooSmallCount;

            // Phase 4: Evaluate dwell times per tracked bystander and compute distance sensitive threat escalation
            double maxDwell = 0;
            // The bystander with the longest running dwell stopwatch; it becomes the face reported
            // in the result.
            TrackedFace? peakFace = null;

            // Dwell is kept on the track rather than on the per-frame face object, so it carries
            // over between frames.
            foreach (var bystander in bystanderFaces) {
                var track = _activeTracks.FirstOrDefault(t => t.Id == bystander.TrackId);
                if (track != null) {
                    // Every consecutive looking frame raises ConsecutiveLookFrames and clears the
                    // miss counter.
                    if (bystander.IsLookingAtScreen) {
                        track.ConsecutiveLookFrames++;
                        track.ConsecutiveMissFrames = 0;
                        // Start resumes a stopwatch that was stopped but not reset. After a single
                        // decayed miss, the count therefore continues from the stopwatch total,
                        // not from the decayed DwellSeconds.
                        if (!track.dwellStopwatch.IsRunning) track.dwellStopwatch.Start();

                        var elapsed = track.dwellStopwatch.Elapsed.TotalSeconds;
                        track.DwellSeconds = Math.Round(elapsed, 1);
                        bystander.DwellSeconds = track.DwellSeconds;

                        // Distance-sensitive dwell threshold escalation
                        double effectiveThreshold = settings.ComputeDwellThreshold(bystander.EstimatedDistanceMeters);

                        // Threshold example: with an effective threshold of 3 s, dwell below 1.5 s
                        // is Safe, 1.5 s up to 3 s is Staring, and 3 s or more is Confirmed.
                        if (elapsed >= effectiveThreshold) {
                            track.ThreatLevel = ThreatState.Confirmed;
                        } else if (elapsed >= (0.5 * effectiveThreshold)) {
                            track.ThreatLevel = ThreatState.Staring;
                        } else {
                            track.ThreatLevel = ThreatState.Safe;
                        }
                        bystander.ThreatLevel = track.ThreatLevel;

                        // Tracks the maximum elapsed dwell among looking faces; maxDwell starts at
                        // 0.
                        if (elapsed > maxDwell) {
                            maxDwell = elapsed;
                            peakFace = bystander;
                        }
                    } else {
                        // A not-looking frame raises the miss counter and pauses the stopwatch
                        // without clearing it.
                        track.ConsecutiveMissFrames++;
                        track.ConsecutiveLookFrames = 0;
                        if (track.dwellStopwatch.IsRunning) track.dwellStopwatch.Stop();

                        // Reset instantly when the gaze is outside or looking probability is low; otherwise decay slowly.
                        bool instantGazeReset = (bystander.GateResult == GateResult.GazeOutside || bystander.LookingProbability < 0.35);
                        
                        // Any rejection reason, a low looking probability, or a second consecutive
                        // miss clears dwell completely. Only a lone miss without such a reason
                        // decays it. Example: dwell 2.4 shows 2.2 after one miss and 0 after a
                        // second miss.
                        if (bystander.IsInTransit || bystander.IsTooSmall || bystander.GateResult == GateResult.PhoneKeyboardDown || instantGazeReset || track.ConsecutiveMissFrames >= 2) {
                            track.dwellStopwatch.Reset();
                            track.DwellSeconds = 0;
                            bystander.DwellSeconds = 0;
                            track.ThreatLevel = ThreatState.Safe;
                            bystander.ThreatLevel = ThreatState.Safe;
                        } else {
                            // Smooth decay of 0.2s per frame under temporary blur/miss
                            bystander.DwellSeconds = Math.Max(0, track.DwellSeconds - 0.2);
                            // The decay changes only DwellSeconds; the paused stopwatch keeps its
                            // total.
                            track.DwellSeconds = bystander.DwellSeconds;
                            bystander.ThreatLevel = ThreatState.Safe;
                        }
                    }
                }
            }

            // Fallback: Select the most frontal bystander if no gaze is active
            if (peakFace == null && bystanderFaces.Count > 0) {
                // With no looking face, the bystander with the smallest absolute corrected yaw is
                // reported instead. maxDwell stays 0, so the state ends up Safe.
                peakFace = bystanderFaces.OrderBy(f => Math.Abs(f.SmoothedCorrectedYaw)).First(); // Fallback to most frontal face
            }

            // Calibration data is copied from settings for display.
            result.ScreenTiltDegrees = settings.ScreenTiltDegrees;
            result.IsLidTiltCalibrated = settings.IsLidTiltCalibrated;
            result.ScreenMarginBufferMm = settings.ScreenMarginBufferMm;
            // The sample count is 1 or 0, following the calibration flag.
            result.CalibrationSampleCount = settings.IsLidTiltCalibrated ? 1 : 0;
            result.CalibrationStatusText = settings.LastCalibrationSummary;

            // Populate flat parameters for peak/pooled bystander face
            if (peakFace != null) {
                // The report describes a single bystander: the peak dwell face or the fallback
                // face.
                result.BystanderPitch = peakFace.Pitch;
                result.BystanderYaw = peakFace.Yaw;
                result.BystanderCorrectedYaw = peakFace.SmoothedCorrectedYaw;
                result.BystanderParallaxOffset = peakFace.ParallaxOffset;
                result.BystanderVelocityX = peakFace.NormalizedVelocityX;
                result.BystanderAreaRatio = peakFace.AreaRatio;
                
                // ThreatTrackId lets a listener match this report to the same person across
                // frames.
                result.ThreatTrackId = peakFace.TrackId;
                result.EstimatedDistanceMeters = peakFace.EstimatedDistanceMeters;
                result.DynamicMaxYaw = peakFace.DynamicMaxYaw;
                result.DynamicMinPitch = peakFace.DynamicMinPitch;
                result.DynamicMaxPitch = peakFace.DynamicMaxPitch;
                result.TargetHeadX_Mm = peakFace.HeadX_Mm;
                result.TargetHeadY_Mm = peakFace.HeadY_Mm;
                result.TargetHeadZ_Mm = peakFace.HeadZ_Mm;
                result.TargetScreenHitX_Mm = peakFace.ScreenHitX_Mm;
                result.TargetScreenHitY_Mm = peakFace.ScreenHitY_Mm;
                result.TargetIsRayHittingScreen = peakFace.IsRayHittingScreen;
                result.TargetScreenHitZone = peakFace.ScreenHitZone;
                
                result.IsCloseRange = peakFace.IsCloseRange;
                result.TargetLookingProbability = peakFace.LookingProbability;
                result.TargetGateResult = peakFace.GateResult;
                result.TargetGateTag = peakFace.GateTag;
                result.TargetEyePitch = peakFace.EyePitch;
                result.TargetEyeYaw = peakFace.EyeYaw;
                result.TargetTotalGazeYaw = peakFace.TotalGazeYaw;
                result.TargetScreenTargetYaw = peakFace.ScreenTargetYaw;
                result.TargetGazeErrorYaw = peakFace.GazeErrorYaw;
                result.ScreenRelativeEyeDirection = peakFace.ScreenRelativeEyeDirection;
                result.TargetEyeConfidence = peakFace.EyeConfidence;
                result.TargetFacialAsymmetry = peakFace.FacialAsymmetryIndex;
                result.TargetGeometricYaw = peakFace.GeometricYaw;
                result.TargetEyesVisible = peakFace.AreEyesVisible;

                // Thumbnail WPF BitmapSource Conversion
                if (settings.ShowEyeCropThumbnail && peakFace.EyeCropThumbnail != null && !peakFace.EyeCropThumbnail.IsDisposed) {
                    // ToBitmapSource and Freeze are wrapped so that a conversion failure only
                    // leaves EyeCropBitmap unset. Freezing lets the WPF bitmap be read from a
                    // thread other than the one that created it.
                    try {
                        var bitmapSource = BitmapSourceConverter.ToBitmapSource(peakFace.EyeCropThumbnail);
                        bitmapSource.Freeze(); // Crucial for cross-thread WPF UI accessibility
                        result.EyeCropBitmap = bitmapSource;
                    } catch {
                        // Thumbnail render bypass under conversion exception
                    }
                }
            } else if (primaryFace != null) {
                // Report the primary user's 3D coordinates when there is no bystander
                result.TargetHeadX_Mm = primaryFace.HeadX_Mm;
                // This branch is reached only when there are no bystanders, because otherwise the
                // fallback above always sets peakFace.
                result.TargetHeadY_Mm = primaryFace.HeadY_Mm;
                result.TargetHeadZ_Mm = primaryFace.HeadZ_Mm;
                result.TargetScreenHitX_Mm = primaryFace.ScreenHitX_Mm;
                result.TargetScreenHitY_Mm = primaryFace.ScreenHitY_Mm;
                result.TargetIsRayHittingScreen = primaryFace.IsRayHittingScreen;
                result.TargetScreenHitZone = primaryFace.ScreenHitZone;
            }

            // Populate aggregate metrics
            result.ActiveDwellSeconds = Math.Round(maxDwell, 1);
            // Counts as looking when some dwell has accumulated or the reported face is currently
            // flagged as looking.
            result.IsTargetLookingAtScreen = maxDwell > 0.05 || (peakFace?.IsLookingAtScreen ?? false);
            // Without a peak face, the threshold is computed for a nominal 1.2 m distance.
            var effectiveDwellThreshold = settings.ComputeDwellThreshold(peakFace?.EstimatedDistanceMeters ?? 1.2);
            result.DwellThresholdSeconds = effectiveDwellThreshold;

            // Evaluate Screen Alert permission
            bool screenAlertAllowed = _alertGuard == null || _alertGuard();
            // With no peak face the distance check passes, but maxDwell is then 0, so the result
            // is still Safe.
            bool targetWithinThreatDistance = peakFace == null || peakFace.EstimatedDistanceMeters <= settings.MaxThreatDistanceMeters;

            // Final Threat State transition with distance-sensitive threshold gating
            if (screenAlertAllowed && targetWithinThreatDistance && maxDwell >= effectiveDwellThreshold) {
                // A false guard forces Safe even when dwell is over the threshold, while the
                // per-track dwell keeps accumulating. Uses the peak face's distance, the same face
                // that produced maxDwell.
                SetState(ThreatState.Confirmed, result);
            } else if (screenAlertAllowed && targetWithinThreatDistance && maxDwell >= (0.5 * effectiveDwellThreshold)) {
                SetState(ThreatState.Staring, result);
            } else {
                SetState(ThreatState.Safe, result);
            }

            // Removes tracks missing for more than 6 frames or unseen for more than 2 s. It runs
            // after matching, so tracks seen this frame always survive.
            CleanupTracks(now, 6);

            // Walk-Away Guard update with the primary user
            WalkAwayGuard?.Update(detectedFaces, primaryFace, result, now);

            // Called on every evaluated frame with the state just applied.
            MemoryTrimmer.TrimWorkingSetThrottled(_currentState);

            // Grace and no-face frames return earlier without this cleanup and trim.
            return result;
        }
    }

    /// <summary>
    /// Matches faces to existing tracks by centroid distance, detects fast movement
    /// and calculates smoothed head angles.
    /// </summary>
    private void UpdateTracks(List<TrackedFace> facesInFrame, ShieldSettings settings, int frameWidth, int frameHeight, DateTime now) {
        // Zero-GC collection reuse: Clear pre-allocated overlapping tracks buffer instead of allocating on heap
        _overlappingTracksBuffer.Clear();
        // An alias of the shared buffer, not a copy. Removing a match here removes it from the
        // buffer.
        var unclaimedTracks = _overlappingTracksBuffer;
        // Every active track starts out unclaimed.
        for (int i = 0; i < _activeTracks.Count; i++) {
            unclaimedTracks.Add(_activeTracks[i]);
        }

        // Matching is greedy in detection order. Each face takes the nearest unclaimed track, so
        // an earlier face wins a track that two faces are close to.
        foreach (var face in facesInFrame) {
            // The centre is normalized to 0–1 on both axes, so distances are fractions of the
            // frame.
            var faceCenter = new Point2f((face.Box.X + face.Box.Width / 2f) / frameWidth, (face.Box.Y + face.Box.Height / 2f) / frameHeight);
            FaceTrack? matchedTrack = null;
            // Only tracks closer than 0.30 of the frame can match. Example: on a 640-wide frame
            // that is 192 px of horizontal movement.
            double minDistance = 0.30; // Max tolerated match distance

            foreach (var track in unclaimedTracks) {
                var distance = Math.Sqrt(Math.Pow(faceCenter.X - track.Centroid.X, 2) + Math.Pow(faceCenter.Y - track.Centroid.Y, 2));
                if (distance < minDistance) {
                    minDistance = distance;
                    matchedTrack = track;
                }
            }

            // A matched track is removed from the unclaimed set at once, so no second face can
            // take it in this frame.
            if (matchedTrack != null) {
                // Found match: Update existing tracked person
                unclaimedTracks.Remove(matchedTrack);
                face.TrackId = matchedTrack.Id;

                // 1. Calculate normalized horizontal centroid velocity
                double vx = Math.Abs(faceCenter.X - matchedTrack.Centroid.X);
                // Absolute horizontal displacement since the previous matched frame. It is per
                // frame, not per second, so the same walking speed gives larger values at lower
                // frame rates.
                matchedTrack.NormalizedVelocityX = vx;
                face.NormalizedVelocityX = Math.Round(vx, 3);

                // 2. Check sustained high-speed transit (Motion Blur / Fast walk rejection)
                if (vx > settings.MaxStationarySpeedThreshold) {
                    // Counts consecutive frames above the stationary limit; one slower frame
                    // resets it.
                    matchedTrack.ConsecutiveHighSpeedFrames++;
                } else {
                    matchedTrack.ConsecutiveHighSpeedFrames = 0;
                }

                // Set motion rejection flag if sustained for 2 frames or exceeds sudden large jump
                bool isFast = matchedTrack.ConsecutiveHighSpeedFrames >= 2 || vx > 0.22;
                // Example: with a limit of 0.05, two frames in a row at 0.06 mark the face as in
                // transit, while a single jump of 0.25 trips the 0.22 rule at once.
                matchedTrack.IsInTransit = isFast;
                face.IsInTransit = isFast;

                if (isFast) {
                    // Reset dwell timer on fast transit to prevent false alarms from peripheral glances
                    matchedTrack.dwellStopwatch.Reset();
                    // The stopwatch and DwellSeconds are cleared, but ThreatLevel and the miss or
                    // look counters are left as they were.
                    matchedTrack.DwellSeconds = 0;
                }

                // 3. Exponential Moving Average (EMA) Angle Smoothing
                double alpha = Math.Clamp(settings.AngleSmoothingAlpha, 0.1, 0.95);
                // Exponential smoothing with alpha clamped to 0.1–0.95. Example: alpha 0.4,
                // previous 10°, new 20° gives 0.4×20 + 0.6×10 = 14°.
                if (matchedTrack.HasSmoothedAngles) {
                    matchedTrack.SmoothedYaw = (alpha * face.Yaw) + ((1.0 - alpha) * matchedTrack.SmoothedYaw);
                    matchedTrack.SmoothedPitch = (alpha * face.Pitch) + ((1.0 - alpha) * matchedTrack.SmoothedPitch);
                    matchedTrack.SmoothedRoll = (alpha * face.Roll) + ((1.0 - alpha) * matchedTrack.SmoothedRoll);
                } else {
                    // Seeds the smoothing with the first observed angles.
                    matchedTrack.SmoothedYaw = face.Yaw;
                    matchedTrack.SmoothedPitch = face.Pitch;
                    matchedTrack.SmoothedRoll = face.Roll;
                    matchedTrack.HasSmoothedAngles = true;
                }

                // Overwrite face angles with persistent smoothed coordinates
                face.Yaw = Math.Round(matchedTrack.SmoothedYaw, 1);
                // From here on, the face's Yaw, Pitch and Roll hold the smoothed, one-decimal
                // values; the later gates and the reported primary angles read these.
                face.Pitch = Math.Round(matchedTrack.SmoothedPitch, 1);
                face.Roll = Math.Round(matchedTrack.SmoothedRoll, 1);

                // The stored centroid, box and LastSeen feed the next frame's matching and
                // CleanupTracks.
                matchedTrack.Centroid = faceCenter;
                matchedTrack.Box = face.Box;
                matchedTrack.LastSeen = now;
                matchedTrack.MissingFrames = 0;
            } else {
                // No match: Register new track
                int newId = _nextTrackId++;
                // A new track is seeded with the face's current angles and no velocity, so transit
                // cannot trigger until a second frame is matched.
                face.TrackId = newId;
                // Added after the unclaimed set was built, so a new track cannot be matched by a
                // later face in the same frame.
                _activeTracks.Add(new FaceTrack {
                    Id = newId,
                    Centroid = faceCenter,
                    Box = face.Box,
                    LastSeen = now,
                    MissingFrames = 0,
                    SmoothedYaw = face.Yaw,
                    SmoothedPitch = face.Pitch,
                    SmoothedRoll = face.Roll,
                    HasSmoothedAngles = true,
                    NormalizedVelocityX = 0,
                    IsInTransit = false
                });
            }
        }

        // Age tracks and mark missing
        foreach (var unclaimed in unclaimedTracks) {
            // Tracks unseen this frame age by one frame and lose any dwell at once.
            unclaimed.MissingFrames++;
            unclaimed.dwellStopwatch.Reset();
            unclaimed.DwellSeconds = 0;
        }
    }

    /// <summary>Removes tracks missing for too many frames or not seen for more than 2 seconds.</summary>
    private void CleanupTracks(DateTime now, int maxMissingFrames) {
        // Either condition removes a track. The frame limit is 3 on no-face frames and 6 after
        // normal evaluation.
        _activeTracks.RemoveAll(t => t.MissingFrames > maxMissingFrames || (now - t.LastSeen).TotalSeconds > 2.0);
    }

    /// <summary>Reset all dwell trackers.</summary>
    private void ResetDwellTimes() {
        // Clears dwell, threat level, counters and the eye cache, but keeps positions and smoothed
        // angles, so matching continues.
        foreach (var track in _activeTracks) {
            track.dwellStopwatch.Reset();
            track.DwellSeconds = 0;
            track.ThreatLevel = ThreatState.Safe;
            track.ConsecutiveMissFrames = 0;
            track.ConsecutiveLookFrames = 0;
            // Clearing the cache flag forces a fresh eye classification the next time the face is
            // checked.
            track.HasCachedEyeResult = false;
        }
    }

    /// <summary>Starts the grace countdown timer (default 5 seconds).</summary>
    public void StartGracePeriod(double seconds = 5.0) {
        // Calling this again while grace is running restarts it from now with the new length.
        lock (_threadLock) {
            // EvaluateFrame compares against this end time on every frame.
            _gracePeriodEnd = DateTime.UtcNow.AddSeconds(seconds);
            ResetDwellTimes();
            // Sets the state directly instead of through SetState, so StateChanged is raised below
            // even if the state was already Safe.
            _currentState = ThreatState.Safe;
            var tick = new AttentionTracker {
                State = ThreatState.Safe,
                IsGracePeriodActive = true,
                GraceRemainingSeconds = seconds,
                ActiveDwellSeconds = 0
            };
            // Both events are raised while the lock is held.
            StateChanged?.Invoke(ThreatState.Safe, tick);
            GraceCountdownTick?.Invoke(seconds);

            // Replaces any running timer, so only one countdown timer exists.
            _graceTimer?.Dispose();
            // First tick after 100 ms, then one every 100 ms until the end time passes.
            _graceTimer = new System.Threading.Timer(GraceTimer_Callback, null, 100, 100);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread.
    /// </summary>
    private void GraceTimer_Callback(object? state) {
        double remainingSeconds = 0;
        bool active = false;
        lock (_threadLock) {
            var now = DateTime.UtcNow;
            if (now < _gracePeriodEnd) {
                // An active countdown reports at least 0.1, so 0 is kept for the end of grace.
                remainingSeconds = Math.Max(0.1, Math.Round((_gracePeriodEnd - now).TotalSeconds, 1));
                active = true;
            } else {
                // Clearing the end time makes IsGracePeriodActive false and lets EvaluateFrame
                // resume normal evaluation.
                _gracePeriodEnd = DateTime.MinValue;
                // The timer disposes itself from within its own callback once grace has ended.
                _graceTimer?.Dispose();
                _graceTimer = null;
            }
        }

        // Events are raised after the lock is released, unlike in StartGracePeriod and
        // StopMonitoring.
        if (active) {
            GraceCountdownTick?.Invoke(remainingSeconds);
        } else {
            GraceCountdownTick?.Invoke(0);
            var tick = new AttentionTracker {
                State = ThreatState.Safe,
                IsGracePeriodActive = false,
                GraceRemainingSeconds = 0,
                ActiveDwellSeconds = 0
            };
            // The end of grace is announced as Safe with no dwell, whatever the previous state
            // was.
            StateChanged?.Invoke(ThreatState.Safe, tick);
        }
    }

    /// <summary>Stops tracking, clears all tracks and ends any active grace period.</summary>
    public void StopMonitoring() {
        // The timer is disposed under the lock before tracks and state are cleared.
        lock (_threadLock) {
            _graceTimer?.Dispose();
            _graceTimer = null;
            ResetDwellTimes();
            // _nextTrackId, LastPrimaryFace and WalkAwayGuard are kept.
            _activeTracks.Clear();
            _currentPrimaryTrackId = -1;
            _gracePeriodEnd = DateTime.MinValue;
            _currentState = ThreatState.Safe;
            var tick = new AttentionTracker {
                State = ThreatState.Safe,
                IsGracePeriodActive = false,
                GraceRemainingSeconds = 0,
                ActiveDwellSeconds = 0
            };
            StateChanged?.Invoke(ThreatState.Safe, tick);
            GraceCountdownTick?.Invoke(0);
        }
    }

    /// <summary>Starts tracking from a clean slate: no tracks, no grace period, state Safe.</summary>
    public void StartMonitoring() {
        // Starting is the same reset as stopping; tracking resumes on the next EvaluateFrame call.
        StopMonitoring();
    }

    /// <summary>Drops all tracks and dwell so the next frame is judged afresh, then re-announces the current state.</summary>
    public void ForceRefresh() {
        // Unlike StopMonitoring, the grace period and the current state are kept; only tracks and
        // dwell are dropped.
        AttentionTracker tick;
        lock (_threadLock) {
            ResetDwellTimes();
            _activeTracks.Clear();
            _currentPrimaryTrackId = -1;
            tick = new AttentionTracker {
                State = _currentState,
                IsGracePeriodActive = IsGracePeriodActive,
                GraceRemainingSeconds = GraceRemainingSeconds,
                ActiveDwellSeconds = 0
            };
        }
        // Raised outside the lock, using the snapshot taken inside it.
        StateChanged?.Invoke(tick.State, tick);
    }

    /// <summary>Evaluates primary target tracking score by combining normalized surface area, physical distance, and boresight coordinate offset centering.</summary>
    private double EvaluatePrimaryScore(TrackedFace face, ShieldSettings settings, int frameWidth, int frameHeight) {
        // Area weighted by inverse distance, so closeness dominates. Example: 10000 px² at 0.5 m
        // scores 40000, while 12000 px² at 1.0 m scores 24000.
        var area = face.Box.Width * face.Box.Height;
        
        // Evaluate estimated physical target distance
        var distance = Math.Clamp(face.EstimatedDistanceMeters, 0.3, 3.5);
        
        // Closer faces attain higher scoring weights
        var distWeight = (area * 2.0) / distance;
        
        // Calculate boresight central alignment penalty (lowers score by 3.0% max linearly from screen center)
        var dx = (face.Box.X + (face.Box.Width / 2.0)) - (frameWidth / 2.0);
        // Offsets are measured from the frame centre in pixels.
        var dy = (face.Box.Y + (face.Box.Height / 2.0)) - (frameHeight / 2.0);
        var distanceFromWebcamCenter = Math.Sqrt((dx * dx) + (dy * dy));
        // Half the frame diagonal, the largest possible offset; Math.Max(1, …) guards against a
        // zero-sized frame.
        var maxDist = Math.Sqrt(Math.Pow(frameWidth / 2.0, 2) + Math.Pow(frameHeight / 2.0, 2));
        // Centrality runs from 1.0 at the centre down to 0.97 at a corner, so it settles near-ties
        // more than it reorders faces.
        var centrality = 1.0 - (distanceFromWebcamCenter / Math.Max(1.0, maxDist)) * 0.03;
        
        // Higher means more likely to be chosen as primary.
        return distWeight * centrality;
    }

    /// <summary>Fire UI state changed action if state transitioned.</summary>
    private void SetState(ThreatState newState, AttentionTracker result) {
        // The report always carries the new state, even when no event is raised.
        result.State = newState;
        bool changed = _currentState != newState;
        _currentState = newState;
        // Events fire only on transitions; repeated frames in the same state are silent.
        if (changed) {
            StateChanged?.Invoke(newState, result);
            // Only a transition into Confirmed raises ThreatConfirmed, once per entry into that
            // state.
            if (newState == ThreatState.Confirmed) {
                ThreatConfirmed?.Invoke(result);
            }
        }
    }

    /// <summary>Internal class maintaining a sliding temporal window of tracked person data.</summary>
    private class FaceTrack {
        /// <summary>
        /// Unique for the monitor's lifetime; faces carry it as TrackId.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// The face centre normalized to the 0–1 frame range, used for matching and velocity.
        /// </summary>
        public Point2f Centroid { get; set; }
        public Rect Box { get; set; }
        public DateTime LastSeen { get; set; }
        /// <summary>
        /// Frames in a row without a match; reset to 0 whenever the track is matched.
        /// </summary>
        public int MissingFrames { get; set; }
        public double SmoothedYaw { get; set; }
        public double SmoothedPitch { get; set; }
        public double SmoothedRoll { get; set; }
        public bool HasSmoothedAngles { get; set; }
        public double NormalizedVelocityX { get; set; }
        public int ConsecutiveHighSpeedFrames { get; set; }
        public bool IsInTransit { get; set; }
        /// <summary>
        /// Times continuous looking; paused on a miss and reset on transit, missing frames or a
        /// hard miss.
        /// </summary>
        public readonly System.Diagnostics.Stopwatch dwellStopwatch = new System.Diagnostics.Stopwatch();
        public bool IsTooSmall { get; set; }
        /// <summary>
        /// A rounded copy of the stopwatch time, or the decayed value after a single miss.
        /// </summary>
        public double DwellSeconds { get; set; }
        public int ConsecutiveMissFrames { get; set; }
        public int ConsecutiveLookFrames { get; set; }
        public ThreatState ThreatLevel { get; set; }

        // Eye verification temporal cache
        public DateTime LastEyeVerificationTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The angles at which the cached eye result was taken; the cache-reuse checks compare
        /// against these.
        /// </summary>
        public double LastEyeCheckYaw { get; set; }
        public double LastEyeCheckPitch { get; set; }
        public bool HasCachedEyeResult { get; set; }
        public bool CachedIsLookingAtScreen { get; set; }
        public GateResult CachedGateResult { get; set; }
        public string CachedGateTag { get; set; } = string.Empty;
        public double CachedEyeYaw { get; set; }
        public double CachedEyePitch { get; set; }
        public double CachedTotalGazeYaw { get; set; }
        public double CachedTotalGazePitch { get; set; }
        public double CachedNormHorizontalPupilDisp { get; set; }
        public double CachedNormVerticalPupilDisp { get; set; }
        public float CachedEyeConfidence { get; set; }
        public double CachedLookingProbability { get; set; }
        public string CachedScreenRelativeEyeDirection { get; set; } = string.Empty;
        public Rect CachedNativeEyeCropRect { get; set; }

        /// <summary>
        /// Snapshots the eye-classification outputs of a face together with the time and the angles
        /// they belong to.
        /// </summary>
        public void CacheEyeResult(TrackedFace f, double yaw, double pitch, DateTime now) {
            LastEyeVerificationTime = now;
            LastEyeCheckYaw = yaw;
            LastEyeCheckPitch = pitch;
            HasCachedEyeResult = true;
            CachedIsLookingAtScreen = f.IsLookingAtScreen;
            CachedGateResult = f.GateResult;
            CachedGateTag = f.GateTag;
            CachedEyeYaw = f.EyeYaw;
            CachedEyePitch = f.EyePitch;
            CachedTotalGazeYaw = f.TotalGazeYaw;
            CachedTotalGazePitch = f.TotalGazePitch;
            CachedNormHorizontalPupilDisp = f.NormHorizontalPupilDisp;
            CachedNormVerticalPupilDisp = f.NormVerticalPupilDisp;
            CachedEyeConfidence = f.EyeConfidence;
            CachedLookingProbability = f.LookingProbability;
            CachedScreenRelativeEyeDirection = f.ScreenRelativeEyeDirection;
            CachedNativeEyeCropRect = f.NativeEyeCropRect;
        }

        /// <summary>
        /// Copies the snapshot back onto a new frame's face, and marks eye verification as done and
        /// the eyes as visible whatever the cached values were.
        /// </summary>
        public void RestoreEyeResult(TrackedFace f) {
            f.IsLookingAtScreen = CachedIsLookingAtScreen;
            f.GateResult = CachedGateResult;
            f.GateTag = CachedGateTag;
            f.EyeYaw = CachedEyeYaw;
            f.EyePitch = CachedEyePitch;
            f.TotalGazeYaw = CachedTotalGazeYaw;
            f.TotalGazePitch = CachedTotalGazePitch;
            f.NormHorizontalPupilDisp = CachedNormHorizontalPupilDisp;
            f.NormVerticalPupilDisp = CachedNormVerticalPupilDisp;
            f.EyeConfidence = CachedEyeConfidence;
            f.LookingProbability = CachedLookingProbability;
            f.ScreenRelativeEyeDirection = CachedScreenRelativeEyeDirection;
            f.NativeEyeCropRect = CachedNativeEyeCropRect;
            f.EyeVerificationTriggered = true;
            f.AreEyesVisible = true;
        }
    }
}
