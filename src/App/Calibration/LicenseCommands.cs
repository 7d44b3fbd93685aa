/*
 * Connects the presence monitor to a full-screen shield window and steers the licence manager's
 * solo test. Monitor events and delayed actions are queued onto the WPF dispatcher, while the
 * other public methods run on the calling thread. The paused solo-test seconds are shared state: a
 * pause writes them, a resume uses them, and a fresh start or licence clearing discards them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Calibration
{
    /// <summary>
    /// The privacy shield and the solo-test commands: covers the screen when the presence monitor
    /// confirms a threat, and starts, pauses and resumes the licence manager's solo test.
    /// </summary>
    public class LicenseCommands : IDisposable
    {
        private readonly ShieldSettings _settings;
        private readonly PresenceMonitor _monitor;
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// The single shield window, or null while none is shown. Only ShowShield sets it and only
        /// HideShield clears it.
        /// </summary>
        private Window? _shieldWindow;
        /// <summary>
        /// Seconds left when a pause ended the test, or null when nothing is paused.
        /// </summary>
        private int? _pausedSoloSeconds;

        public LicenseCommands(ShieldSettings settings, PresenceMonitor monitor, LicenseManager licenseManager)
        {
            _settings = settings;
            _monitor = monitor;
            _licenseManager = licenseManager;

            // Both events arrive on the capture thread
            _monitor.ThreatConfirmed += OnThreatConfirmed;
            _monitor.StateChanged += OnStateChanged;
        }

        private void OnThreatConfirmed(AttentionTracker tracker)
        {
            // Events come from the capture thread, and WPF windows belong to the UI thread, so the
            // work is queued there.
            RunOnUi(ShowShield);
        }

        private void OnStateChanged(ThreatState state, AttentionTracker tracker)
        {
            // With click-to-unblur on, Safe leaves the shield up until the user clicks it.
            if (state == ThreatState.Safe && !_settings.ClickToUnblur)
            {
                RunOnUi(HideShield);
            }
        }

        /// <summary>Shows the shield for the given time (the settings' preview), then takes it down.</summary>
        public void ShowTemporary(TimeSpan duration)
        {
            ShowShield();
            // Only the hide goes through the dispatcher; the show runs on the caller's thread.
            _ = Task.Delay(duration).ContinueWith(_ => RunOnUi(HideShield));
        }

        /// <summary>After the delay, starts the licence manager's solo test unless one runs.</summary>
        public void BeginSoloTestingIfNeeded(TimeSpan delay)
        {
            _ = Task.Delay(delay).ContinueWith(_ => RunOnUi(() =>
            {
                // The check happens when the delay ends, so a test started in the meantime is left
                // alone.
                if (_licenseManager.LicenseInfo.IsSoloTestingActive) return;
                _pausedSoloSeconds = null;
                _licenseManager.StartSoloTest();
            }));
        }

        /// <summary>Ends the running solo test, keeping the seconds it had left.</summary>
        public void PauseSoloTesting()
        {
            var info = _licenseManager.LicenseInfo;
            if (!info.IsSoloTestingActive) return;
            // Read before EndSoloTest so the remainder survives; for example, 42 seconds left is
            // kept for the resume.
            _pausedSoloSeconds = info.SoloTestSecondsRemaining;
            _licenseManager.EndSoloTest();
        }

        /// <summary>Restarts a paused solo test with the seconds it had left (unlimited when licensed).</summary>
        public void ResumeSoloTestIfAvailable()
        {
            var info = _licenseManager.LicenseInfo;
            if (_pausedSoloSeconds is not int seconds || info.IsSoloTestingActive) return;
            // An unlicensed user with no time left gets no restart, and the paused value is kept
            // because this returns before clearing it.
            if (!info.IsLicensed && seconds <= 0) return;

            _pausedSoloSeconds = null;
            _licenseManager.StartSoloTest();
            if (!info.IsLicensed)
            {
                // Puts the paused count back, so a pause at 42 resumes with 42 seconds left.
                info.SoloTestSecondsRemaining = seconds;
            }
        }

        /// <summary>Persists the lapsed licence state, ends any solo test and takes the shield down.</summary>
        public void ClearStoredLicense()
        {
            _licenseManager.PersistState();
            _pausedSoloSeconds = null;
            // SoloTestMode also forces EndSoloTest, even when no test is reported active.
            if (_licenseManager.LicenseInfo.IsSoloTestingActive || _settings.SoloTestMode)
            {
                _licenseManager.EndSoloTest();
            }
            HideShield();
        }

        private void ShowShield()
        {
            // Further confirmations while the shield is up do nothing, so windows never stack.
            if (_shieldWindow != null) return;

            // The opacity percent is clamped and scaled to a byte: 40 gives 102, and 150 is
            // clamped to 100 and gives 255.
            byte alpha = (byte)Math.Round(255 * Math.Clamp(_settings.ShieldBlurOpacity, 0, 100) / 100.0);
            var reason = new TextBlock
            {
                Text = _settings.ClickToUnblur
                    ? "Someone is looking at your screen. Click to show it again."
                    : "Someone is looking at your screen.",
                Foreground = Brushes.White,
                FontSize = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A borderless, topmost window sized to the virtual screen covers every monitor.
            _shieldWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Background = new SolidColorBrush(Color.FromArgb(alpha, 11, 12, 14)),
                Content = reason
            };
            _shieldWindow.MouseLeftButtonUp += OnShieldClicked;
            _shieldWindow.Show();
        }

        private void OnShieldClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_settings.ClickToUnblur) return;
            HideShield();
            // The grace period announces Safe, which OnStateChanged ignores here because
            // click-to-unblur is on.
            _monitor.StartGracePeriod(_settings.GraceCooldownSeconds);
        }

        private void HideShield()
        {
            // The field is cleared before Close, so a repeated call finds nothing to close.
            var window = _shieldWindow;
            _shieldWindow = null;
            window?.Close();
        }

        private static void RunOnUi(Action action)
        {
            // With no WPF Application, the action is dropped.
            Application.Current?.Dispatcher.BeginInvoke(action);
        }

        public void Dispose()
        {
            _monitor.ThreatConfirmed -= OnThreatConfirmed;
            _monitor.StateChanged -= OnStateChanged;
            HideShield();
        }
    }
}
