/*
 * Three sensitivity levels, stored with the saved settings.
 */
namespace App.Calibration;

public enum SensitivityLevel
{
    Low = 0,
    Standard = 1,
    High = 2
}
