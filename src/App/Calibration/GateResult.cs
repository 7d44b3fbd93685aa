/*
 * Outcomes of the per-face presence and gaze checks. The numbers are explicit, so stored or
 * compared values stay fixed if members are reordered.
 */
namespace App.Calibration;

public enum GateResult
{
    None = 0,
    PooledPrimary = 13,
    TooSmallTooFar = 14,
    PhoneKeyboardDown = 15,
    PhoneSmallFace = 16,
    SpatialInTransit = 17,
    GazeOutside = 18,
    FailedEyeTracking = 19,
    TooDistant = 20,
    PhoneTilt = 21,
    ConfirmedScreenGazeViaHead = 22,
    ConfirmedScreenGazeViaEye = 23,
    GazeRejected = 24,
    MotionBlocked = 25,
    GeometryRejected = 26,
    EyeCenterBlocked = 27,
    TooCloseForTracking = 28
}
