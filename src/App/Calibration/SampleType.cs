/*
 * Labels for wrong alarms and for missed detections.
 */
namespace App.Calibration;

public enum SampleType
{
    FalseAlarm = 0,
    EyeTrackingFalseAlarm = 1,
    MissedBystander = 2,
    MissedEyeGlance = 3
}
