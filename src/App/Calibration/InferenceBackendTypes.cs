using System;
using OpenCvSharp;

namespace App.Calibration;

public enum ExecutionOption
{
    None = 0,
    Fast = 1,
    Balanced = 2,
    Thorough = 3,
    Automatic = 0,
    Strict = 2,
    Looking = 0,
    FalseAlarm = 0,
    EyeTracking = 1,
    Bystander = 2,
    ConfirmedThreat = 2,
    AlertsDisabled = 3
}

public interface IExecutionProvider : IDisposable
{
    string ExecutionProviderName { get; }

    List<TrackedFace> Detect(Mat frame, float scoreThreshold = 0.68f);
}

public enum LogSeverity
{
    Verbose = 0,
    Warning = 1,
    Error = 2,
    Safe = 0,
    Normal = 0,
    Away = 0,
    None = 0,
    Info = 0,
    Staring = 1,
    MonitoringDwell = 1,
    Near = 1,
    GracePeriod = 1,
    Pending = 1,
    Confirmed = 2,
    Triggered = 2,
    Far = 2,
    True = 2
}

public enum ProviderState
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Stopped = 3,
    Privacy = 0,
    SolidMask = 0,
    Mitigation = 1,
    Speed = 2,
    Speed2026 = 3
}

public enum ExecutionPriority
{
    Primary = 0,
    Secondary = 1,
    Fallback = 2,
    Low = 0,
    LowSensitivity = 0,
    Level1_Low = 0,
    Standard = 1,
    MediumSensitivity = 1,
    Active = 1,
    Level2_Test = 1,
    Elevated = 2,
    HighSensitivity = 2
}

public enum ProviderKind
{
    Cpu = 0,
    Gpu = 1,
    Accelerator = 2,
    Compact = 0,
    NativePill = 0,
    Standard = 1,
    Floating = 2
}

public enum ProviderErrorCode
{
    Success = 0,
    InvalidArgument = 1,
    OutOfMemory = 2,
    NotSupported = 3,
    Timeout = 4,
    Cancelled = 5,
    IoError = 6,
    Corrupted = 7,
    VersionMismatch = 8,
    Unauthorized = 9,
    NotFound = 10,
    Internal = 11,
    Unknown = 12,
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
