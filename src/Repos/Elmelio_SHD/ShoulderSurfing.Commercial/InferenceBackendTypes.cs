using System;

namespace App.Calibration;

public enum ExecutionOption
{
    None = 0,
    Fast = 1,
    Balanced = 2,
    Thorough = 3,
    Automatic = 0,
    Strict = 2
}

public interface IExecutionProvider : IDisposable
{
    string ExecutionProviderName { get; }
}

public enum LogSeverity
{
    Verbose = 0,
    Warning = 1,
    Error = 2
}

public enum ProviderState
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Stopped = 3
}

public enum ExecutionPriority
{
    Primary = 0,
    Secondary = 1,
    Fallback = 2
}

public enum ProviderKind
{
    Cpu = 0,
    Gpu = 1,
    Accelerator = 2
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
    Unknown = 12
}
