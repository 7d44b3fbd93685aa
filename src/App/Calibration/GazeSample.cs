/*
 * Holds one gaze measurement as a flat set of settable properties (head pose, eye angles and
 * confidence, combined gaze angles, screen error, gate outcome and dwell time), each stamped with
 * a short id and its UTC creation time.
 */
using System;
using System.Text.Json;
using System.Windows;
using App2;

namespace App.Calibration;

public class GazeSample
{
    /// <summary>
    /// Formats a new GUID with a format string from StringTable and keeps its first eight
    /// characters; Substring throws if the formatted text is shorter than eight.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString(StringTable.GetString62()).Substring(0, 8);
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public SampleType Type { get; set; }
    public double NormalizedX { get; set; }
    public double DistanceMeters { get; set; }
    public double HeadYaw { get; set; }
    public double HeadPitch { get; set; }
    public double FacialAsymmetryIndex { get; set; }
    public double CorrectedHeadYaw { get; set; }
    public double EyeYaw { get; set; }
    public double EyePitch { get; set; }
    public float EyeConfidence { get; set; }
    public double NormPupilX { get; set; }
    public double NormPupilY { get; set; }
    public double TotalGazeYaw { get; set; }
    public double TotalGazePitch { get; set; }
    public double ScreenTargetYaw { get; set; }
    public double GazeErrorYaw { get; set; }
    public string ScreenRelativeEyeDirection { get; set; } = string.Empty;
    public GateResult GateResult { get; set; }
    public string GateTag { get; set; } = string.Empty;
    public bool WasLookingAtScreen { get; set; }
    public double DwellSeconds { get; set; }
    public string AdjustmentDescription { get; set; } = string.Empty;
}
