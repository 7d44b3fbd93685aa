/*
 * Shows a live preview from a shared capture engine, lets the user switch cameras, and reports the
 * engine's busy, grace-countdown, solo-test and threat states. The constructor fills the camera
 * list, registers as a preview consumer, sets the busy or loading state from the engine's current
 * values, then subscribes to engine, state-machine and license events. The handlers can fire off
 * the UI thread, so each one marshals its work through the Dispatcher. The solo-test flag is kept
 * in step between the settings and the license info. OnClosed removes every subscription and the
 * consumer registration.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Calibration;
using App2;

namespace ShoulderSurfingApp.Commercial
{
    public partial class CommercialPreviewWindow : Window
    {
        /// <summary>
        /// Shared engine, not owned by this window. Each handler attached to it, and to its
        /// StateMachine, must be detached again in OnClosed.
        /// </summary>
        private readonly CameraCapture _detectionEngine;
        private readonly ShieldSettings _settings;
        /// <summary>
        /// Optional. When it is null, the solo toggle flips only the settings flag, "licensed" is
        /// treated as false, and 60 is shown as the remaining seconds.
        /// </summary>
        private readonly LicenseManager? _licenseService;
        /// <summary>
        /// Set while PopulateCameraSelector rebuilds the items, so the SelectionChanged events
        /// raised by Clear, Add and SelectedIndex do not start a camera switch.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// True from the start of a background switch until the task ends or the engine raises
        /// CameraChanged. While it is set, new selections are ignored.
        /// </summary>
        private bool _isSwitching;
        /// <summary>
        /// Last FPS taken from a frame snapshot. OnGraceTick reuses it because a tick carries only
        /// the remaining seconds.
        /// </summary>
        private double _activeFps;

        public CommercialPreviewWindow(CameraCapture engine, ShieldSettings settings, LicenseManager? licenseService = null)
        {
            TitleBarTheme.ApplyDarkTitleBar(this);
            _detectionEngine = engine;
            _settings = settings;
            _licenseService = licenseService;
            InitializeComponent();

            PopulateCameraSelector();
            // Must stay balanced with RemovePreviewConsumer in OnClosed, otherwise the engine
            // keeps counting this window as a consumer.
            _detectionEngine.AddPreviewConsumer();

            // UI state update based on busy status
            if (_detectionEngine.IsCameraBusy)
            {
                // Matches the busy branch of OnFrameProcessed, so the busy state shows before any
                // frame arrives. Unlike that branch, busyAppBorder appears only when an app name
                // is known.
                this.busyBorder.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(_detectionEngine.CameraBusyAppName))
                {
                    busyAppText.Text = StringTable.GetString492() + _detectionEngine.CameraBusyAppName;
                    busyAppBorder.Visibility = Visibility.Visible;
                }
                fpsText.Text = !string.IsNullOrEmpty(_detectionEngine.CameraBusyAppName)
                    ? StringTable.GetString494() + _detectionEngine.CameraBusyAppName
                    : StringTable.GetString493();
                fpsText.Foreground = (Brush)FindResource(StringTable.GetString411());
                if (statusEllipse != null && StatusText != null)
                {
                    statusEllipse.Fill = (Brush)FindResource(StringTable.GetString495());
                    StatusText.Text = StringTable.GetString496();
                    StatusText.Foreground = (Brush)FindResource(StringTable.GetString425());
                }
            }
            else
            {
                // Reuses the engine's last frame unless it is null or the shared placeholder
                // bitmap. Otherwise the loading overlay stays up until OnFrameProcessed hides it
                // on the first frame.
                if (_detectionEngine.LatestFrame != null && _detectionEngine.LatestFrame != CameraCapture.EmptyPlaceholderBitmap)
                {
                    previewImage.Source = _detectionEngine.LatestFrame;
                }
                else
                {
                    this.loadingBorder.Visibility = Visibility.Visible;
                }
            }

            // Subscribed after the initial UI state is set, so a frame that arrives now overwrites
            // that state rather than being overwritten by it.
            _detectionEngine.FrameProcessed += OnFrameProcessed;
            _detectionEngine.CameraChanged += OnEngineCameraChanged;
            _detectionEngine.StateMachine.StateChanged += OnStateChanged;
            _detectionEngine.StateMachine.GraceCountdownTick += OnGraceTick;

            if (_licenseService != null)
            {
                _licenseService.TrialTick += OnTrialTick;
                _licenseService.SoloTestChanged += OnSoloTestChanged;
                // Brings the two flags into agreement by turning on whichever is off; it never
                // turns either off. For example, settings on and license off sets the license flag
                // true, and license on and settings off sets SoloTestMode true.
                if (_settings.SoloTestMode && !_licenseService.LicenseInfo.IsSoloTestingActive)
                {
                    _licenseService.LicenseInfo.IsSoloTestingActive = true;
                }
                else if (_licenseService.LicenseInfo.IsSoloTestingActive && !_settings.SoloTestMode)
                {
                    _settings.SoloTestMode = true;
                }
            }

            UpdateSoloButtonUi();

            // The button is refreshed once more on Loaded, so it reflects the solo state when the
            // window is shown.
            this.Loaded += (_, _) => UpdateSoloButtonUi();
            this.Closed += OnClosed;
        }

        /// <summary>
        /// Each item's Tag holds the camera's Index, not its list position, and OnCameraChanged
        /// reads it back. A null or empty list gives one placeholder item with Tag 0. If no camera
        /// matches ActiveCameraIndex, the first item is selected. For example, indices 2 and 5 with
        /// 5 active gives selectedIdx 1.
        /// </summary>
        private void PopulateCameraSelector()
        {
            _isInitializing = true;
            cameraComboBox.Items.Clear();
            var available = _detectionEngine.AvailableCameras;
            if (available == null || available.Count == 0)
            {
                cameraComboBox.Items.Add(new ComboBoxItem { Content = StringTable.GetString497(), Tag = 0 });
                cameraComboBox.SelectedIndex = 0;
            }
            else
            {
                int selectedIdx = 0;
                for (int i = 0; i < available.Count; i++)
                {
                    var cam = available[i];
                    // Virtual cameras get a table suffix appended to their name.
                    var item = new ComboBoxItem { Content = cam.IsVirtual ? cam.Name + StringTable.GetString112() : cam.Name, Tag = cam.Index };
                    cameraComboBox.Items.Add(item);
                    if (cam.Index == _detectionEngine.ActiveCameraIndex) selectedIdx = i;
                }
                cameraComboBox.SelectedIndex = selectedIdx;
            }
            _isInitializing = false;
        }

        private void OnCameraChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isSwitching) return;
            if (cameraComboBox.SelectedItem is ComboBoxItem item && item.Tag is int camIndex)
            {
                // Picking the active camera does nothing only while it is running and not busy.
                // Picking it while it is stopped or busy calls SwitchToCamera again.
                if (camIndex == _detectionEngine.ActiveCameraIndex && _detectionEngine.IsRunning && !_detectionEngine.IsCameraBusy) return;
                _isSwitching = true;
                this.loadingBorder.Visibility = Visibility.Visible;
                cameraComboBox.IsEnabled = false;
                // SwitchToCamera runs on the thread pool so the window stays responsive. Both the
                // success path and the catch path hide the overlay, re-enable the combo and clear
                // _isSwitching on the UI thread. The exception itself is dropped.
                _ = Task.Run(() => {
                    try {
                        _detectionEngine.SwitchToCamera(camIndex);
                        Dispatcher.Invoke(() => { this.loadingBorder.Visibility = Visibility.Collapsed; cameraComboBox.IsEnabled = true; _isSwitching = false; });
                    } catch { Dispatcher.Invoke(() => { this.loadingBorder.Visibility = Visibility.Collapsed; cameraComboBox.IsEnabled = true; _isSwitching = false; }); }
                });
            }
        }

        /// <summary>
        /// Also resets the switch UI when the engine reports a camera change, including changes not
        /// started from this window. Dispatcher.Invoke holds the raising thread until the reset has
        /// run.
        /// </summary>
        private void OnEngineCameraChanged(int newIndex, string newName) => Dispatcher.Invoke(ResetCameraSwitchUi);

        private void ResetCameraSwitchUi()
        {
            this.loadingBorder.Visibility = Visibility.Collapsed;
            if (cameraComboBox != null) cameraComboBox.IsEnabled = true;
            _isSwitching = false;
        }

        /// <summary>
        /// Called on the engine's thread. The UI work is queued at Render priority with
        /// BeginInvoke, so the caller does not wait. The order is: frame, hide loading, busy check
        /// (which may return early), FPS line, status indicator.
        /// </summary>
        private void OnFrameProcessed(BitmapSource frame, AttentionTracker snapshot, List<TrackedFace> faces)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                previewImage.Source = frame;
                if (this.loadingBorder.Visibility == Visibility.Visible) this.loadingBorder.Visibility = Visibility.Collapsed;

                // A busy snapshot always shows busyAppBorder, with fallback text when no app name
                // is known. It returns before the FPS and status sections, so the busy text is not
                // replaced.
                if (snapshot.IsCameraBusy)
                {
                    this.busyBorder.Visibility = Visibility.Visible;
                    if (!string.IsNullOrEmpty(snapshot.CameraBusyAppName))
                    {
                        busyAppText.Text = StringTable.GetString492() + snapshot.CameraBusyAppName;
                        busyAppBorder.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        busyAppText.Text = StringTable.GetString592();
                        busyAppBorder.Visibility = Visibility.Visible;
                    }

                    fpsText.Text = !string.IsNullOrEmpty(snapshot.CameraBusyAppName)
                        ? StringTable.GetString494() + snapshot.CameraBusyAppName
                        : StringTable.GetString493();
                    fpsText.Foreground = (Brush)FindResource(StringTable.GetString411());
                    if (statusEllipse != null && StatusText != null)
                    {
                        statusEllipse.Fill = (Brush)FindResource(StringTable.GetString495());
                        StatusText.Text = StringTable.GetString496();
                        StatusText.Foreground = (Brush)FindResource(StringTable.GetString425());
                    }
                    return;
                }
                else
                {
                    if (this.busyBorder.Visibility == Visibility.Visible) this.busyBorder.Visibility = Visibility.Collapsed;
                }

                // Stored before the branches so OnGraceTick can pair it with later countdown
                // values.
                _activeFps = snapshot.Fps;
                // FPS line precedence: grace countdown first, then solo test, then the plain rate.
                // All numbers use the same table format string.
                if (snapshot.IsGracePeriodActive)
                {
                    fpsText.Text = $@"{snapshot.Fps.ToString(StringTable.GetString14())}{StringTable.GetString593()}{snapshot.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                    fpsText.Foreground = (Brush)FindResource(StringTable.GetString410());
                }
                else if (_settings.SoloTestMode || (_licenseService?.LicenseInfo.IsSoloTestingActive ?? false))
                {
                    // Under solo test, a licensed user gets a fixed suffix. Otherwise the
                    // remaining test seconds are shown, or 60 when there is no license service.
                    if (_licenseService?.LicenseInfo.IsLicensed ?? false)
                        fpsText.Text = $@"{snapshot.Fps.ToString(StringTable.GetString14())}{StringTable.GetString594()}";
                    else
                    {
                        int sec = _licenseService != null ? _licenseService.LicenseInfo.SoloTestSecondsRemaining : 60;
                        fpsText.Text = $@"{snapshot.Fps.ToString(StringTable.GetString14())}{StringTable.GetString595()}{sec}{StringTable.GetString466()}";
                    }
                    fpsText.Foreground = (Brush)FindResource(StringTable.GetString415());
                }
                else
                {
                    fpsText.Text = $@"{snapshot.Fps.ToString(StringTable.GetString14())}{StringTable.GetString596()}";
                    fpsText.Foreground = (Brush)FindResource(StringTable.GetString410());
                }

                // Safe splits into grace, solo-test and plain cases, in the same precedence as the
                // FPS line. A state not listed in the switch leaves the indicator as it was.
                if (statusEllipse != null && StatusText != null)
                {
                    switch (snapshot.State)
                    {
                        case ThreatState.Safe:
                            if (snapshot.IsGracePeriodActive)
                            {
                                statusEllipse.Fill = (Brush)FindResource(StringTable.GetString597());
                                StatusText.Text = $@"{StringTable.GetString598()}{snapshot.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                                StatusText.Foreground = (Brush)FindResource(StringTable.GetString410());
                            }
                            else if (_settings.SoloTestMode || (_licenseService?.LicenseInfo.IsSoloTestingActive ?? false))
                            {
                                statusEllipse.Fill = (Brush)FindResource(StringTable.GetString415());
                                StatusText.Text = StringTable.GetString599();
                                StatusText.Foreground = (Brush)FindResource(StringTable.GetString415());
                            }
                            else
                            {
                                statusEllipse.Fill = (Brush)FindResource(StringTable.GetString597());
                                StatusText.Text = StringTable.GetString600();
                                StatusText.Foreground = (Brush)FindResource(StringTable.GetString410());
                            }
                            break;
                        case ThreatState.Staring:
                            statusEllipse.Fill = (Brush)FindResource(StringTable.GetString495());
                            // Shows the current dwell time against the configured
                            // DwellThresholdSeconds, both in the table format.
                            StatusText.Text = $@"{StringTable.GetString601()}{snapshot.ActiveDwellSeconds.ToString(StringTable.GetString14())}{StringTable.GetString602()}{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                            StatusText.Foreground = (Brush)FindResource(StringTable.GetString425());
                            break;
                        case ThreatState.Confirmed:
                            statusEllipse.Fill = (Brush)FindResource(StringTable.GetString603());
                            StatusText.Text = StringTable.GetString604();
                            StatusText.Foreground = (Brush)FindResource(StringTable.GetString605());
                            break;
                    }
                }
            }));
        }

        /// <summary>
        /// Acts only when the new snapshot has an active grace period; other transitions wait for
        /// the next frame. Send priority runs ahead of frame updates queued at Render.
        /// </summary>
        private void OnStateChanged(ThreatState oldState, AttentionTracker snapshot)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                if (snapshot.IsGracePeriodActive)
                {
                    if (statusEllipse != null && StatusText != null)
                    {
                        statusEllipse.Fill = (Brush)FindResource(StringTable.GetString597());
                        StatusText.Text = $@"{StringTable.GetString598()}{snapshot.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                        StatusText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    }
                    if (fpsText != null)
                    {
                        fpsText.Text = $@"{snapshot.Fps.ToString(StringTable.GetString14())}{StringTable.GetString593()}{snapshot.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                        fpsText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    }
                }
            }));
        }

        /// <summary>
        /// A positive value refreshes the indicator. The FPS line is rewritten, using _activeFps,
        /// only when its current text contains one of two table strings; otherwise it stays as
        /// OnFrameProcessed set it.
        /// </summary>
        private void OnGraceTick(double remainingSeconds)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                if (remainingSeconds > 0)
                {
                    if (statusEllipse != null && StatusText != null)
                    {
                        statusEllipse.Fill = (Brush)FindResource(StringTable.GetString597());
                        StatusText.Text = $@"{StringTable.GetString598()}{remainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                        StatusText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    }
                    if (fpsText != null && (fpsText.Text.Contains(StringTable.GetString606()) || fpsText.Text.Contains(StringTable.GetString607())))
                    {
                        fpsText.Text = $@"{_activeFps.ToString(StringTable.GetString14())}{StringTable.GetString593()}{remainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                        fpsText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    }
                }
                else
                {
                    // At zero or below, the status text is reset only if it starts with one of two
                    // table prefixes. The ellipse fill is not changed here.
                    if (StatusText != null && (StatusText.Text.StartsWith(StringTable.GetString608()) || StatusText.Text.StartsWith(StringTable.GetString609())))
                    {
                        StatusText.Text = StringTable.GetString600();
                        StatusText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    }
                }
            }));
        }

        private void OnSoloButtonClick(object? sender, RoutedEventArgs e)
        {
            // With a license service, the toggle is left to it; its SoloTestChanged event then
            // refreshes the button again through OnSoloTestChanged.
            if (_licenseService != null)
                _licenseService.ToggleSoloTest();
            else
                _settings.SoloTestMode = !_settings.SoloTestMode;

            // Asks the state machine to refresh, so the next snapshots reflect the new solo state.
            _detectionEngine?.StateMachine?.ForceRefresh();
            UpdateSoloButtonUi();
        }

        /// <summary>
        /// The status argument is unused; each trial tick simply redraws the button on the UI
        /// thread.
        /// </summary>
        private void OnTrialTick(LicenseState status) =>
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(UpdateSoloButtonUi));

        private void OnSoloTestChanged(bool active) =>
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(UpdateSoloButtonUi));

        private void UpdateSoloButtonUi()
        {
            // && binds tighter than ||, so testing is on when the license service exists with solo
            // active, or whenever SoloTestMode is set.
            bool isTesting = _licenseService != null && _licenseService.LicenseInfo.IsSoloTestingActive || _settings.SoloTestMode;
            bool isLicensed = _licenseService?.LicenseInfo.IsLicensed ?? false;
            // Returns early if the button has not been created yet, which keeps the constructor
            // call safe to make.
            if (SoloToggleButton == null) return;

            if (isTesting)
            {
                if (isLicensed)
                {
                    SoloToggleButton.Content = StringTable.GetString498();
                    SoloToggleButton.ToolTip = StringTable.GetString499();
                }
                else
                {
                    int sec = _licenseService != null ? _licenseService.LicenseInfo.SoloTestSecondsRemaining : 60;
                    SoloToggleButton.Content = $@"{StringTable.GetString500()}{sec}{StringTable.GetString454()}";
                    SoloToggleButton.ToolTip = StringTable.GetString501();
                }
                // TryFindResource returns null for a missing key, so a missing style leaves the
                // button's current style in place.
                if (TryFindResource(StringTable.GetString7()) is Style primaryStyle) SoloToggleButton.Style = primaryStyle;
            }
            else
            {
                SoloToggleButton.Content = StringTable.GetString502();
                SoloToggleButton.ToolTip = isLicensed ? StringTable.GetString499() : StringTable.GetString501();
                if (TryFindResource(StringTable.GetString503()) is Style glassStyle) SoloToggleButton.Style = glassStyle;
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Reverses the constructor's setup. RemovePreviewConsumer balances AddPreviewConsumer, and
        /// the unsubscriptions stop engine events from reaching a closed window.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            if (_licenseService != null) {
                _licenseService.TrialTick -= OnTrialTick;
                _licenseService.SoloTestChanged -= OnSoloTestChanged;
            }
            _detectionEngine.RemovePreviewConsumer();
            _detectionEngine.FrameProcessed -= OnFrameProcessed;
            _detectionEngine.CameraChanged -= OnEngineCameraChanged;
            _detectionEngine.StateMachine.StateChanged -= OnStateChanged;
            _detectionEngine.StateMachine.GraceCountdownTick -= OnGraceTick;
            // Releases this window's reference to the last frame.
            previewImage.Source = null;
            // After 500 ms, trims the process working set on a thread-pool continuation; nothing
            // waits for it.
            Task.Delay(500).ContinueWith(_ => MemoryTrimmer.TrimWorkingSet());
        }
    }
}
