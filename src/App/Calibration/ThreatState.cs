/*
 * Threat levels; the shield is taken down on Safe.
 */
namespace App.Calibration;

public enum ThreatState
{
    Safe = 0,
    Staring = 1,
    Confirmed = 2
}
