/*
 * Four shield modes; resetting to defaults selects Privacy.
 */
namespace App.Calibration;

public enum ShieldMode
{
    Privacy = 0,
    Mitigation = 1,
    Speed = 2,
    Instant = 3
}
