/*
 * Three notch layouts; resetting to defaults selects Compact.
 */
namespace App.Calibration;

public enum NotchStyle
{
    Compact = 0,
    Standard = 1,
    Floating = 2
}
