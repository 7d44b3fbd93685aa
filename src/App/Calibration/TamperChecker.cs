namespace App.Calibration
{
    /// <summary>
    /// Detects tampering with the running process; LicenseManager ends the trial when it reports true.
    /// </summary>
    public static class TamperChecker
    {
        /// <summary>
        /// True when a debugger is attached to the process.
        /// </summary>
        public static bool IsTampered()
        {
            // Only an attached debugger is checked. No other tampering signal is examined here.
            return System.Diagnostics.Debugger.IsAttached;
        }
    }
}
