/*
 * Stores licence and trial status with the identifiers bound to it as plain settable fields. It
 * derives display values from the trial countdown: rounded-up minutes and days, a minutes/seconds
 * string, and a one-line status whose wording comes from StringTable. Nothing here decrements the
 * countdown, checks the key or sets the dates. The derived properties recompute on every read.
 */
using System;
using App2;

namespace App.Calibration;

/// <summary>
/// Licensing status and hardware binding metrics.
/// </summary>
public class LicenseState
{
    private bool isLicensed = false;
    public bool IsLicensed { get => isLicensed; set => isLicensed = value; }

    private bool isTrialActive = false;
    public bool IsTrialActive { get => isTrialActive; set => isTrialActive = value; }

    private int trialSecondsRemaining = 1800;
    /// <summary>
    /// The default of 1800 gives TrialMinutesRemaining 30 and TrialDaysRemaining 1.
    /// </summary>
    public int TrialSecondsRemaining { get => trialSecondsRemaining; set => trialSecondsRemaining = value; }

    private bool isSoloTestingActive = false;
    public bool IsSoloTestingActive { get => isSoloTestingActive; set => isSoloTestingActive = value; }

    private int soloTestSecondsRemaining = 0;
    public int SoloTestSecondsRemaining { get => soloTestSecondsRemaining; set => soloTestSecondsRemaining = value; }

    /// <summary>
    /// Both values round up and clamp at 0. For example, 61 s gives ceil(1.0167) = 2 minutes, and
    /// -30 s gives 0. Any positive count under 86400 reports 1 day.
    /// </summary>
    public int TrialMinutesRemaining => Math.Max(0, (int)Math.Ceiling(TrialSecondsRemaining / 60.0));
    public int TrialDaysRemaining => Math.Max(0, (int)Math.Ceiling(TrialSecondsRemaining / 86400.0));

    private string machineHwid = string.Empty;
    public string MachineHwid { get => machineHwid; set => machineHwid = value; }

    private string licenseKey = string.Empty;
    public string LicenseKey { get => licenseKey; set => licenseKey = value; }

    private string instanceId = string.Empty;
    public string InstanceId { get => instanceId; set => instanceId = value; }

    private string customerEmail = string.Empty;
    public string CustomerEmail { get => customerEmail; set => customerEmail = value; }

    private string customerName = string.Empty;
    public string CustomerName { get => customerName; set => customerName = value; }

    private DateTime installationDate;
    /// <summary>
    /// Both dates hold DateTime.MinValue until assigned.
    /// </summary>
    public DateTime InstallationDate { get => installationDate; set => installationDate = value; }

    private DateTime lastRunDate;
    public DateTime LastRunDate { get => lastRunDate; set => lastRunDate = value; }

    private DateTime? lastValidatedDate = null;
    /// <summary>
    /// Null means no validation time has been recorded.
    /// </summary>
    public DateTime? LastValidatedDate { get => lastValidatedDate; set => lastValidatedDate = value; }

    private bool tamperDetected = false;
    public bool TamperDetected { get => tamperDetected; set => tamperDetected = value; }

    public string TrialFormattedTime
    {
        get
        {
            // The clamp makes a negative countdown display as zero.
            var secs = Math.Max(0, TrialSecondsRemaining);
            // Minutes are not capped at 60. For example, 3725 s gives m = 62, s = 5.
            var m = secs / 60;
            var s = secs % 60;
            // Both parts use the same StringTable format string, joined by a separator that also
            // comes from StringTable.
            return $"{m.ToString(StringTable.GetString64())}{StringTable.GetString42()}{s.ToString(StringTable.GetString64())}";
        }
    }

    public string StatusSummary
    {
        get
        {
            // A licence takes precedence, so an active trial flag is ignored once IsLicensed is
            // true.
            if (IsLicensed)
                return StringTable.GetString68();
            if (IsTrialActive)
                return StringTable.GetString66() + TrialFormattedTime + StringTable.GetString67();
            return StringTable.GetString65();
        }
    }
}
