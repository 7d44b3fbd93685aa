/*
 * Drives a topmost window pinned to the top edge of the primary screen. It shows the camera
 * watcher's threat state as a small pill, which expands into a settings panel when clicked. Events
 * from the capture engine, its state machine and the license manager are moved onto the UI
 * dispatcher, where they repaint a shared set of status elements. While the pill is held down,
 * _isPillPressed freezes those repaints, and _isApplyingSettings keeps control handlers from
 * saving while RefreshNotchState pushes settings into the controls. When neither a license nor a
 * trial is active, UpdateLicenseDisplay stops the engine and dims the panel, and most actions open
 * the license dialog instead. Position is stored as a pill center in settings, with -1 meaning
 * screen center, and every drag, resize, style change, expand and collapse derives the window's
 * Left from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Calibration;
using App2;

namespace ShoulderSurfingApp.Commercial
{
    /// <summary>
    /// Dynamic Island / MacBook Notch floating display window. Implements draggability,
    /// interactive bounds expansion, and user configuration.
    /// </summary>
    public partial class CommercialDynamicNotchWindow : Window
    {
        /// <summary>
        /// Shared settings object. Drag, expand, style, slider and radio handlers write to it and
        /// persist each change with SaveSettings right away.
        /// </summary>
        private readonly ShieldSettings _settings;
        private readonly CameraCapture _engine;
        /// <summary>
        /// Receives license commands from this window: clearing a stored license and starting,
        /// pausing or resuming solo testing.
        /// </summary>
        private readonly LicenseCommands _licensingManager;
        /// <summary>
        /// Source of LicenseInfo, which every gating check reads, and of the trial, license and
        /// solo-test events that repaint the license texts.
        /// </summary>
        private readonly LicenseManager _licenseAndTrialManager;
        
        /// <summary>
        /// True from the moment ExpandPill starts until CollapsePill starts. Animation completion
        /// callbacks re-check it so that a reversal mid-animation does not apply stale final sizes.
        /// </summary>
        private bool _isExpanded = false;
        /// <summary>
        /// At most one preview window is kept. It is nulled when the window closes or when
        /// licensing gates the app, so the next request builds a fresh one.
        /// </summary>
        private CommercialPreviewWindow _previewWindow = null;
        
        // Native Drag Tracking
        private bool _isMouseDown = false;
        /// <summary>
        /// Becomes true only after the cursor moves more than 4 DIPs from the press point. On
        /// release it decides between saving a dragged position and treating the gesture as a
        /// click.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Cursor and window origin captured at press, all in DIPs. Each move computes the offset
        /// from these, not from the previous move, so small errors do not build up during a long
        /// drag.
        /// </summary>
        private System.Windows.Point _mouseDownPoint;
        private double _windowLeftAtMouseDown;
        private double _windowTopAtMouseDown;
        /// <summary>
        /// Drives AnimateToPosition. A new timer is created for each animation, and any running one
        /// is stopped first so two animations never move the window at once.
        /// </summary>
        private DispatcherTimer _animationTimer;
        
        // Animation Target State
        private double _animStartLeft;
        private double _animStartTop;
        private double _animTargetLeft;
        private double _animTargetTop;
        /// <summary>
        /// Advanced by a fixed 15 per tick, not by measured time. A slow dispatcher therefore
        /// stretches the animation instead of skipping frames.
        /// </summary>
        private double _animElapsedMs = 0;
        private double _animMaxDurationMs = 200;

        /// <summary>
        /// Set while the status pill is held by mouse or keyboard. Engine and license handlers
        /// return early while it is true, so the pressed look is not overwritten.
        /// </summary>
        private bool _isPillPressed = false;
        /// <summary>
        /// Starts true so slider and radio change events raised while the XAML loads are ignored.
        /// It stays true until the first RefreshNotchState call finishes.
        /// </summary>
        private bool _isApplyingSettings = true;

        /// <summary>
        /// Win32 call that returns the cursor in physical screen pixels. GetScreenCursorPosition
        /// converts these to WPF units.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint lpPoint);

        /// <summary>
        /// Used by ShowNotch to bring the window to the front after Activate.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Sequential layout with two 32-bit ints matches the Win32 POINT that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint { public int X; public int Y; }
        
        // Dynamic UI colors
        private readonly SolidColorBrush _safeBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));         // #22C55E - Green
        /// <summary>
        /// Each state has a solid foreground brush for dots and text and a translucent twin for
        /// StatusHalo. The alpha channel carries the transparency, so halo Opacity can be changed
        /// separately.
        /// </summary>
        private readonly SolidColorBrush _safeBgBrush = new SolidColorBrush(Color.FromArgb(96, 34, 197, 94));     // 37.5% Opacity
        private readonly SolidColorBrush _warnBrush = new SolidColorBrush(Color.FromRgb(245, 165, 36));        // #F5A524 - Orange/Yellow
        private readonly SolidColorBrush _warnBgBrush = new SolidColorBrush(Color.FromArgb(96, 245, 165, 36));   // 37.5% Opacity
        private readonly SolidColorBrush _triggerBrush = new SolidColorBrush(Color.FromRgb(244, 80, 94));       // #F4505E - Red/Pink
        private readonly SolidColorBrush _triggerBgBrush = new SolidColorBrush(Color.FromArgb(112, 244, 80, 94)); // 43.75% Opacity
        private readonly SolidColorBrush _idleTextBrush = new SolidColorBrush(Color.FromRgb(245, 246, 248));   // #F5F6F8 - Near white
        private readonly SolidColorBrush _idleBrush = new SolidColorBrush(Color.FromRgb(107, 112, 121));       // #6B7079 - Gray
        private readonly SolidColorBrush _idleBgBrush = new SolidColorBrush(Color.FromArgb(48, 107, 112, 121));   // 18.75% Opacity
        private readonly SolidColorBrush _subtextBrush = new SolidColorBrush(Color.FromRgb(147, 152, 161));    // #9398A1 - Subtext gray

        /// <summary>
        /// Order matters here. InitializeComponent must create the named elements before
        /// InitializeCustomIcon, ApplyStyleForState and SnapToStoredPosition touch them. Events are
        /// subscribed last, so no handler runs against a half-built window.
        /// </summary>
        public CommercialDynamicNotchWindow(ShieldSettings settings, CameraCapture engine, LicenseCommands licensingManager, LicenseManager licenseAndTrialManager)
        {
            _settings = settings;
            _engine = engine;
            _licensingManager = licensingManager;
            _licenseAndTrialManager = licenseAndTrialManager;

            InitializeComponent();
            InitializeCustomIcon();
            
            // Freezing makes these shared brushes immutable. A frozen brush may be used from any
            // thread and skips change notification each time it is assigned as a Fill or
            // Foreground.
            _safeBrush.Freeze();
            _safeBgBrush.Freeze();
            _warnBrush.Freeze();
            _warnBgBrush.Freeze();
            _triggerBrush.Freeze();
            _triggerBgBrush.Freeze();
            _idleTextBrush.Freeze();
            _idleBrush.Freeze();
            _idleBgBrush.Freeze();
            _subtextBrush.Freeze();

            // ApplyStyleForState first sizes the collapsed window to 400x56 around its current
            // center. SnapToStoredPosition then moves that window to the center saved in settings.
            ApplyStyleForState();
            SnapToStoredPosition();

            // Handlers marshal onto the UI dispatcher because events arrive from the capture thread
            _engine.StateMachine.StateChanged += HandleStateChanged;
            _engine.StateMachine.GraceCountdownTick += HandleGraceCountdownTick;
            _engine.FrameProcessed += HandleFrameProcessed;
            
            // License events also arrive off the UI thread. Each handler posts
            // UpdateLicenseDisplay through BeginInvoke.
            _licenseAndTrialManager.TrialTick += HandleTrialTick;
            _licenseAndTrialManager.LicenseStatusChanged += HandleLicenseStatusChanged;
            _licenseAndTrialManager.SoloTestChanged += HandleSoloTestChanged;

            // Unsubscribes from the engine and license manager when the window closes. Those
            // objects can outlive the window.
            Closed += OnWindowClosed;
        }

        /// <summary>
        /// First full sync after load. The license check runs last so the dialog opens over a
        /// window that is already laid out.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshNotchState();
            UpdateLicenseDisplay();
            // Without a license or trial, the panel is expanded behind the modal license dialog so
            // the gated overlay is visible once the dialog closes.
            if (IsUnlicensed())
            {
                ExpandPill();
                ShowLicenseDialog();
            }
        }

        /// <summary>
        /// Reconfigures all dynamically resizing pill positioning and properties.
        /// </summary>
        public void RefreshNotchState()
        {
            // Raised for the whole method. Assigning slider and radio values below would otherwise
            // fire their change handlers, which would save settings and could open the license
            // dialog.
            _isApplyingSettings = true;
            try
            {
                // Highlights the active style's pill in the settings panel before any layout
                // change.
                UpdateSettingsPillVisuals(_settings.NotchStyle);

                // The expanded branch jumps straight to the final panel sizes with no animation.
                // This suits a refresh after the settings dialog closes, when the panel is already
                // open.
                if (_isExpanded)
                {
                    double windowWidth = 400;
                    double windowHeight = 525;
                    double notchWidth = 380;
                    double notchHeight = 504;
                    // Window left is derived from the stored center. For example, with a 1920-wide
                    // screen and no custom X, 960 - 200 = 760, which is inside the range 10..1510.
                    double left = ClampWindowLeft(windowWidth);
                    SetPosition(left, 0, windowWidth, windowHeight);

                    NotchBorder.Width = notchWidth;
                    NotchBorder.Height = notchHeight;
                    NotchBorder.CornerRadius = new CornerRadius(0, 0, 22, 22);
                    NotchBorder.BorderThickness = new Thickness(1, 0, 1, 1);
                    NotchBorder.Margin = new Thickness(0, -4, 0, 0);

                    // Despite the names, ExpandedGrid holds the small pill content shown while
                    // collapsed, and CollapsedGrid holds the panel shown while expanded.
                    // ExpandPill and CollapsePill use the same pairing.
                    ExpandedGrid.Visibility = Visibility.Collapsed;
                    ExpandedGrid.Opacity = 0;
                    CollapsedGrid.Visibility = Visibility.Visible;
                    CollapsedGrid.Opacity = 1;
                }
                else
                {
                    // Collapsed: show the pill content and hide the panel, then reapply the pill's
                    // style size and position.
                    ExpandedGrid.Visibility = Visibility.Visible;
                    ExpandedGrid.Opacity = 1;
                    CollapsedGrid.Visibility = Visibility.Collapsed;
                    CollapsedGrid.Opacity = 0;

                    ApplyStyleForState();
                    SnapToStoredPosition();
                    // Floating stays hidden while collapsed, because ApplyStyleForState has
                    // already called Hide. The other styles are shown here in case an earlier
                    // Floating state left the window hidden.
                    if (_settings.NotchStyle != NotchStyle.Floating)
                    {
                        Show();
                    }
                }

                // Apply runtime custom dwell settings
                if (SensitivitySlider != null)
                {
                    // The cast depends on the enum's underlying values matching the slider scale.
                    // UpdateEffectivenessDisplay is called directly because the slider handler
                    // returns early while _isApplyingSettings is set.
                    SensitivitySlider.Value = (int)_settings.SensitivityLevel;
                    UpdateEffectivenessDisplay((int)_settings.SensitivityLevel);
                }
                // Exactly one radio is checked per ShieldMode value. Any other value leaves all
                // four unchecked.
                if (ShieldMode0Radio != null) ShieldMode0Radio.IsChecked = _settings.ShieldMode == ShieldMode.Privacy;
                if (ShieldMode1Radio != null) ShieldMode1Radio.IsChecked = _settings.ShieldMode == ShieldMode.Mitigation;
                if (ShieldMode2Radio != null) ShieldMode2Radio.IsChecked = _settings.ShieldMode == ShieldMode.Speed;
                if (ShieldMode3Radio != null) ShieldMode3Radio.IsChecked = _settings.ShieldMode == ShieldMode.Instant;

                // Called last so the license texts overwrite any status set during the refresh.
                UpdateLicenseDisplay();
            }
            finally
            {
                // Reset in finally so the controls stay responsive even if a layout step throws.
                _isApplyingSettings = false;
            }
        }

        /// <summary>
        /// Builds the status line's idle text. The checks run in priority order: missing manager,
        /// solo test (countdown if unlicensed, fixed text if licensed), licensed, active trial with
        /// its formatted time, and otherwise the gated text.
        /// </summary>
        private string GetLicenseDisplayText()
        {
            // With no manager, this returns the same text as a licensed state. That matches
            // IsUnlicensed, which reports false when the manager is null.
            if (_licenseAndTrialManager == null) return StringTable.GetString452();
            
            var status = _licenseAndTrialManager.LicenseInfo;
            // Solo testing counts as active if either the license manager or the settings flag
            // says so.
            if (status.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode))
            {
                if (!status.IsLicensed)
                {
                    // Puts the remaining solo-test seconds between two table fragments. The number
                    // is inserted as is, with no formatting.
                    return $"{StringTable.GetString453()}{status.SoloTestSecondsRemaining}{StringTable.GetString454()}";
                }
                else
                {
                    return StringTable.GetString455();
                }
            }

            // Licensed is checked before trial, so a licensed user whose trial is also active sees
            // the licensed text.
            if (status.IsLicensed) return StringTable.GetString452();
            if (status.IsTrialActive) return StringTable.GetString456() + status.TrialFormattedTime;
            return StringTable.GetString65();
        }

        /// <summary>
        /// BeginInvoke queues the repaint and returns at once. The raising thread is never blocked
        /// by UI work.
        /// </summary>
        private void HandleSoloTestChanged(bool active)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateLicenseDisplay));
        }

        private void HandleTrialTick(LicenseState info)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateLicenseDisplay));
        }

        /// <summary>
        /// A status change that leaves neither a license nor a trial clears the stored license key
        /// and opens the modal dialog on the UI thread.
        /// </summary>
        private void HandleLicenseStatusChanged(LicenseState info)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                UpdateLicenseDisplay();
                if (!info.IsLicensed && !info.IsTrialActive)
                {
                    _licensingManager.ClearStoredLicense();
                    ShowLicenseDialog();
                }
            }));
        }

        /// <summary>
        /// This is the one gating rule every guarded action uses: a manager exists and reports
        /// neither a license nor an active trial. A null manager counts as not gated.
        /// </summary>
        public bool IsUnlicensed()
        {
            return _licenseAndTrialManager != null && !_licenseAndTrialManager.LicenseInfo.IsLicensed && !_licenseAndTrialManager.LicenseInfo.IsTrialActive;
        }

        private void OnLicenseOverlayMouseUp(object sender, MouseButtonEventArgs e)
        {
            ShowLicenseDialog();
        }

        /// <summary>
        /// Applies the license state to the whole UI and starts or stops the engine to match. It
        /// returns early while the pill is pressed.
        /// </summary>
        private void UpdateLicenseDisplay()
        {
            if (_licenseAndTrialManager == null || _isPillPressed) return;

            var status = _licenseAndTrialManager.LicenseInfo;
            bool isGated = IsUnlicensed();

            // FindResource throws if the key is missing, so the pulse storyboard resource must
            // exist in the window's resources.
            var pulse = (Storyboard)FindResource(StringTable.GetString457());
            // With no engine or state machine, the display treats the state as Safe.
            ThreatState state = _engine?.StateMachine?.CurrentState ?? ThreatState.Safe;

            if (isGated)
            {
                // Gating stops the camera. The else branch restarts it, so this method alone
                // switches capture on and off with the license.
                if (_engine != null && _engine.IsRunning) _engine.Stop();
                
                // The preview window is closed and dropped so nothing keeps showing camera frames
                // while gated.
                if (_previewWindow != null)
                {
                    _previewWindow.Close();
                    _previewWindow = null;
                }

                // Backdrop dim
                if (ContentScroller != null) ContentScroller.Opacity = 0.4;
                // The overlay sits over the dimmed content. OnLicenseOverlayMouseUp opens the
                // license dialog when it is clicked.
                if (OverlayBorder != null) OverlayBorder.Visibility = Visibility.Visible;

                // Gated always shows the warning colors and stops the pulse, whatever the threat
                // state.
                if (StatusDot != null) StatusDot.Fill = _warnBrush;
                if (StatusHalo != null)
                {
                    StatusHalo.Fill = _warnBgBrush;
                    StatusHalo.Opacity = 0.4;
                }
                if (IndicatorDot != null) IndicatorDot.Fill = _warnBrush;

                // Flash stop state
                pulse?.Stop();

                if (StatusText != null)
                {
                    StatusText.Text = StringTable.GetString65();
                    StatusText.Foreground = _warnBrush;
                }

                if (DetailText != null)
                {
                    DetailText.Text = StringTable.GetString458();
                    DetailText.Foreground = _warnBrush;
                }

                if (LicenseSummaryText != null)
                {
                    LicenseSummaryText.Text = status.StatusSummary;
                    LicenseSummaryText.Foreground = _warnBrush;
                }
                if (LicenseDetailText != null) LicenseDetailText.Text = StringTable.GetString459();
                if (ActionButton != null)
                {
                    ActionButton.Content = StringTable.GetString460();
                    // TryFindResource returns null for a missing key. In that case the button
                    // keeps its current style instead of throwing.
                    var style = TryFindResource(StringTable.GetString7()) as Style;
                    if (style != null) ActionButton.Style = style;
                }
            }
            else
            {
                // un-gated: start/resume monitoring
                if (_engine != null && !_engine.IsRunning)
                {
                    // The engine is started before monitoring begins on its state machine. Both
                    // run only when the engine is not already running, so repeated refreshes do
                    // not restart it.
                    _engine.Start();
                    _engine.StateMachine.StartMonitoring();
                }

                if (ContentScroller != null) ContentScroller.Opacity = 1.0;
                if (OverlayBorder != null) OverlayBorder.Visibility = Visibility.Collapsed;

                // Only Safe is repainted here. Staring and Confirmed colors belong to
                // HandleStateChanged and would otherwise be reset by every trial tick.
                if (state == ThreatState.Safe)
                {
                    if (StatusDot != null) StatusDot.Fill = _safeBrush;
                    if (StatusHalo != null)
                    {
                        StatusHalo.Fill = _safeBgBrush;
                        StatusHalo.Opacity = 0.4;
                    }
                    if (IndicatorDot != null) IndicatorDot.Fill = _safeBrush;
                    pulse?.Stop();
                }

                // Both branches currently pick the same brush resource, so only the text differs
                // between licensed and trial.
                if (LicenseSummaryText != null)
                {
                    LicenseSummaryText.Text = status.StatusSummary;
                    if (status.IsLicensed)
                        LicenseSummaryText.Foreground = (Brush)FindResource(StringTable.GetString410());
                    else
                        LicenseSummaryText.Foreground = (Brush)FindResource(StringTable.GetString410());
                }

                // The action button and detail line switch between the licensed and the unlicensed
                // or trial pair of texts and styles.
                if (status.IsLicensed)
                {
                    if (LicenseDetailText != null) LicenseDetailText.Text = StringTable.GetString461();
                    if (ActionButton != null)
                    {
                        ActionButton.Content = StringTable.GetString2();
                        var style = TryFindResource(StringTable.GetString3()) as Style;
                        if (style != null) ActionButton.Style = style;
                    }
                }
                else
                {
                    if (LicenseDetailText != null) LicenseDetailText.Text = StringTable.GetString459();
                    if (ActionButton != null)
                    {
                        ActionButton.Content = StringTable.GetString460();
                        var style = TryFindResource(StringTable.GetString7()) as Style;
                        if (style != null) ActionButton.Style = style;
                    }
                }

                if (StatusText != null)
                {
                    // The status line is overwritten only when it is empty or still shows one of
                    // three license-related prefixes. Grace, dwell and busy messages written by
                    // the engine handlers are left in place.
                    string currentText = StatusText.Text ?? string.Empty;
                    if (currentText.StartsWith(StringTable.GetString452()) ||
                        currentText.StartsWith(StringTable.GetString462()) ||
                        currentText.StartsWith(StringTable.GetString463()) ||
                        currentText == string.Empty)
                    {
                        if (state == ThreatState.Safe)
                        {
                            StatusText.Text = GetLicenseDisplayText();
                            if (status.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode))
                                StatusText.Foreground = (Brush)FindResource(StringTable.GetString415());
                            else
                                StatusText.Foreground = _idleTextBrush;
                        }
                    }
                }

                // Refreshes the detail line for the current threat state using the updated license
                // info.
                UpdateLocalizedStateTexts(state);
            }
        }

        /// <summary>
        /// Picks the detail line text and color. In Safe, the order is solo test, gated, licensed,
        /// active trial, then a fallback. Staring and Confirmed get fixed texts. Other states leave
        /// DetailText unchanged.
        /// </summary>
        private void UpdateLocalizedStateTexts(ThreatState state)
        {
            if (DetailText == null || _licenseAndTrialManager == null) return;
            var status = _licenseAndTrialManager.LicenseInfo;
            bool isSolo = status.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode);

            // Solo testing is checked before licensing, so a solo test shows its own text even
            // when unlicensed.
            if (state == ThreatState.Safe)
            {
                if (isSolo)
                {
                    if (status.IsLicensed)
                    {
                        DetailText.Text = StringTable.GetString464();
                        DetailText.Foreground = (Brush)FindResource(StringTable.GetString415());
                    }
                    else
                    {
                        // Shows the remaining solo-test seconds, as in GetLicenseDisplayText but
                        // with different surrounding fragments.
                        DetailText.Text = $"{StringTable.GetString465()}{status.SoloTestSecondsRemaining}{StringTable.GetString466()}";
                        DetailText.Foreground = (Brush)FindResource(StringTable.GetString415());
                    }
                }
                else if (IsUnlicensed())
                {
                    // Reached only when no solo test is running and neither a license nor a trial
                    // is active.
                    DetailText.Text = StringTable.GetString458();
                    DetailText.Foreground = _warnBrush;
                }
                else if (status.IsLicensed)
                {
                    DetailText.Text = StringTable.GetString467();
                    DetailText.Foreground = _subtextBrush;
                }
                else if (status.IsTrialActive)
                {
                    DetailText.Text = StringTable.GetString468() + status.TrialFormattedTime + StringTable.GetString469();
                    DetailText.Foreground = _subtextBrush;
                }
                else
                {
                    DetailText.Text = StringTable.GetString470();
                    DetailText.Foreground = _subtextBrush;
                }
            }
            else if (state == ThreatState.Staring)
            {
                // Staring and Confirmed ignore the license branches and only describe the threat.
                DetailText.Text = StringTable.GetString471();
                DetailText.Foreground = _warnBrush;
            }
            else if (state == ThreatState.Confirmed)
            {
                // Instant shield mode gets its own confirmed message. A null settings object falls
                // back to the general one.
                DetailText.Text = _settings != null && _settings.ShieldMode == ShieldMode.Instant ? StringTable.GetString473() : StringTable.GetString472();
                DetailText.Foreground = _triggerBrush;
            }
        }

        /// <summary>
        /// Runs for every processed frame. It posts to the UI thread, where the busy camera and
        /// grace period take priority over the threat state, and each case returns after painting.
        /// </summary>
        private void HandleFrameProcessed(BitmapSource frame, AttentionTracker analysis, List<TrackedFace> faces)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Checked inside the posted action, so a press that starts after the frame was
                // queued still blocks the repaint.
                if (_isPillPressed) return;

                // Camera in use elsewhere: the dots go gray with a dim halo and both texts name
                // the other application when its name is known.
                if (analysis.IsCameraBusy)
                {
                    string busyText = !string.IsNullOrEmpty(analysis.CameraBusyAppName)
                        ? string.Concat(StringTable.GetString583(), analysis.CameraBusyAppName, StringTable.GetString67())
                        : StringTable.GetString582();
                    StatusText.Text = busyText;
                    StatusText.Foreground = _subtextBrush;
                    StatusDot.Fill = _idleBrush;
                    StatusHalo.Fill = _idleBgBrush;
                    StatusHalo.Opacity = 0.2;
                    IndicatorDot.Fill = _idleBrush;
                    DetailText.Text = string.Concat(StringTable.GetString584(), busyText);
                    DetailText.Foreground = _subtextBrush;
                    return;
                }

                // During the grace period the status line counts down with a format string from
                // the table, and the dots stay green.
                if (analysis.IsGracePeriodActive)
                {
                    StatusText.Text = $"{StringTable.GetString585()}{analysis.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                    StatusText.Foreground = _idleTextBrush;
                    StatusDot.Fill = _safeBrush;
                    StatusHalo.Fill = _safeBgBrush;
                    IndicatorDot.Fill = _safeBrush;
                    StatusHalo.Opacity = 0.4;
                    return;
                }

                // Only the dwell seconds text is refreshed per frame. Colors and the pulse for
                // Staring are set once in HandleStateChanged.
                if (analysis.State == ThreatState.Staring)
                {
                    StatusText.Text = $"{StringTable.GetString586()}{analysis.ActiveDwellSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                    return;
                }

                if (analysis.State == ThreatState.Safe)
                {
                    // Safe frames restore the idle text only if a transient message is still
                    // showing. One of these, GetString589, is the Confirmed text set in
                    // HandleStateChanged. Otherwise the per-frame handler would keep overwriting
                    // license text.
                    if (StatusText.Text.StartsWith(StringTable.GetString587()) ||
                        StatusText.Text.StartsWith(StringTable.GetString588()) ||
                        StatusText.Text == StringTable.GetString589() ||
                        StatusText.Text.StartsWith(StringTable.GetString590()) ||
                        StatusText.Text.StartsWith(StringTable.GetString591()))
                    {
                        StatusText.Text = GetLicenseDisplayText();
                        bool isSolo = _licenseAndTrialManager != null && (_licenseAndTrialManager.LicenseInfo.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode));
                        StatusText.Foreground = isSolo ? (Brush)FindResource(StringTable.GetString415()) : _idleTextBrush;
                        StatusDot.Fill = _safeBrush;
                        StatusHalo.Fill = _safeBgBrush;
                        IndicatorDot.Fill = _safeBrush;
                        // Called before the halo opacity so the detail line and colors are updated
                        // together when a transient message clears.
                        UpdateLocalizedStateTexts(ThreatState.Safe);
                        StatusHalo.Opacity = 0.4;
                    }
                }
            }));
        }

        /// <summary>
        /// The state machine's grace countdown. A positive value paints the countdown, and zero or
        /// less restores the idle text if a countdown prefix is still showing.
        /// </summary>
        private void HandleGraceCountdownTick(double secondsRemaining)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_isPillPressed) return;

                // For example, 2.4 seconds remaining shows the countdown with green dots. A final
                // tick of 0 falls through to the restore branch below.
                if (secondsRemaining > 0)
                {
                    StatusText.Text = $"{StringTable.GetString585()}{secondsRemaining.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                    StatusText.Foreground = _idleTextBrush;
                    StatusDot.Fill = _safeBrush;
                    StatusHalo.Fill = _safeBgBrush;
                    IndicatorDot.Fill = _safeBrush;
                    StatusHalo.Opacity = 0.4;
                    return;
                }

                // Checks only the two prefixes this handler and the frame handler can leave
                // behind. Other status texts are left alone.
                if (StatusText.Text.StartsWith(StringTable.GetString587()) || StatusText.Text.StartsWith(StringTable.GetString588()))
                {
                    StatusText.Text = GetLicenseDisplayText();
                    bool isSolo = _licenseAndTrialManager != null && (_licenseAndTrialManager.LicenseInfo.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode));
                    StatusText.Foreground = isSolo ? (Brush)FindResource(StringTable.GetString415()) : _idleTextBrush;
                    StatusDot.Fill = _safeBrush;
                    StatusHalo.Fill = _safeBgBrush;
                    IndicatorDot.Fill = _safeBrush;
                    UpdateLocalizedStateTexts(ThreatState.Safe);
                    StatusHalo.Opacity = 0.4;
                }
            }));
        }

        /// <summary>
        /// Uses Invoke, not BeginInvoke, so the raising thread waits until the UI has repainted the
        /// new state. This keeps state changes in order relative to frame updates posted later.
        /// </summary>
        private void HandleStateChanged(ThreatState state, AttentionTracker analysis)
        {
            Dispatcher.Invoke(() =>
            {
                if (_isPillPressed) return;

                // The pulse storyboard runs for Staring and Confirmed and stops for Safe or a busy
                // camera.
                var pulse = (Storyboard)FindResource(StringTable.GetString457());

                // A busy camera overrides whatever state is reported and stops the pulse.
                if (analysis.IsCameraBusy)
                {
                    string busyText = !string.IsNullOrEmpty(analysis.CameraBusyAppName)
                        ? string.Concat(StringTable.GetString583(), analysis.CameraBusyAppName, StringTable.GetString67())
                        : StringTable.GetString582();
                    StatusDot.Fill = _idleBrush;
                    StatusHalo.Fill = _idleBgBrush;
                    StatusHalo.Opacity = 0.2;
                    IndicatorDot.Fill = _idleBrush;
                    StatusText.Text = busyText;
                    StatusText.Foreground = _subtextBrush;
                    DetailText.Text = string.Concat(StringTable.GetString584(), busyText);
                    DetailText.Foreground = _subtextBrush;
                    pulse.Stop();
                    return;
                }

                // Only Safe, Staring and Confirmed are handled. Any other state leaves the display
                // as it was.
                switch (state)
                {
                    case ThreatState.Safe:
                        StatusDot.Fill = _safeBrush;
                        StatusHalo.Fill = _safeBgBrush;
                        IndicatorDot.Fill = _safeBrush;
                        // Entering Safe during a grace period shows the countdown right away
                        // instead of waiting for the next tick.
                        StatusText.Text = analysis.IsGracePeriodActive
                            ? $"{StringTable.GetString585()}{analysis.GraceRemainingSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}"
                            : GetLicenseDisplayText();
                        bool isSolo = _licenseAndTrialManager != null && (_licenseAndTrialManager.LicenseInfo.IsSoloTestingActive || (_settings != null && _settings.SoloTestMode));
                        StatusText.Foreground = isSolo ? (Brush)FindResource(StringTable.GetString415()) : _idleTextBrush;
                        UpdateLocalizedStateTexts(ThreatState.Safe);
                        pulse.Stop();
                        StatusHalo.Opacity = 0.4;
                        break;
                    case ThreatState.Staring:
                        StatusDot.Fill = _warnBrush;
                        StatusHalo.Fill = _warnBgBrush;
                        IndicatorDot.Fill = _warnBrush;
                        StatusText.Text = $"{StringTable.GetString586()}{analysis.ActiveDwellSeconds.ToString(StringTable.GetString14())}{StringTable.GetString454()}";
                        StatusText.Foreground = _warnBrush;
                        UpdateLocalizedStateTexts(ThreatState.Staring);
                        // Staring paints orange with the dwell seconds, Confirmed paints red with
                        // a fixed text, and both start the pulse.
                        pulse.Begin();
                        break;
                    case ThreatState.Confirmed:
                        StatusDot.Fill = _triggerBrush;
                        StatusHalo.Fill = _triggerBgBrush;
                        IndicatorDot.Fill = _triggerBrush;
                        StatusText.Text = StringTable.GetString589();
                        StatusText.Foreground = _triggerBrush;
                        UpdateLocalizedStateTexts(ThreatState.Confirmed);
                        pulse.Begin();
                        break;
                }
            });
        }

        /// <summary>
        /// When the window is restored from minimized, it is made topmost again and put back at its
        /// stored top-edge position.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            if (WindowState == WindowState.Normal)
            {
                Topmost = true;
                SnapToStoredPosition();
            }
        }

        /// <summary>
        /// Topmost is reasserted on each activation so other topmost windows do not leave the notch
        /// behind them.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            Topmost = true;
        }

        /// <summary>
        /// Brings the notch back from any state (minimized, hidden or behind other windows) and
        /// opens the panel. Failures are logged instead of thrown.
        /// </summary>
        public void ShowNotch()
        {
            try
            {
                // Restoring first also triggers OnStateChanged, which snaps the position.
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                // For Floating, ApplyStyleForState sizes the window and hides it. Show below then
                // makes it visible again for the expansion.
                if (_settings.NotchStyle == NotchStyle.Floating)
                {
                    ApplyStyleForState();
                }
                Show();
                SnapToStoredPosition();
                Topmost = true;
                Activate();
                // The handle stays zero until the window has been shown once. The check keeps
                // SetForegroundWindow from being given a null handle.
                IntPtr handle = new WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero)
                {
                    SetForegroundWindow(handle);
                }
                // ExpandPill returns at once if the panel is already open, but this check also
                // skips the call.
                if (!_isExpanded)
                {
                    ExpandPill();
                }
            }
            catch (Exception ex)
            {
                App.LogError(StringTable.GetString474(), ex);
            }
        }

        /// <summary>
        /// Sets the window icon from the first candidate file that exists. Any exception leaves the
        /// default icon.
        /// </summary>
        private void InitializeCustomIcon()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Two paths under the application base directory come first, then one under the
                // current working directory, which may differ when launched from elsewhere.
                string[] candidates =
                {
                    Path.Combine(baseDir, StringTable.GetString97(), StringTable.GetString475()),
                    Path.Combine(baseDir, StringTable.GetString476(), StringTable.GetString475()),
                    Path.Combine(Directory.GetCurrentDirectory(), StringTable.GetString97(), StringTable.GetString475())
                };
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        // An absolute URI is required to load from a file path. The loop stops at
                        // the first match.
                        Icon = BitmapFrame.Create(new Uri(Path.GetFullPath(candidate), UriKind.Absolute));
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each property is assigned only if it differs by more than half a DIP. For example, Left
        /// 760.3 against a target of 760 is left alone, which avoids a move or layout pass for no
        /// visible change.
        /// </summary>
        private void SetPosition(double left, double top, double width, double height)
        {
            if (Math.Abs(Left - left) > 0.5) Left = left;
            if (Math.Abs(Top - top) > 0.5) Top = top;
            if (Math.Abs(Width - width) > 0.5) Width = width;
            if (Math.Abs(Height - height) > 0.5) Height = height;
        }

        /// <summary>
        /// Gets current cursor coordinates in physical Native Device Pixels, transformed to WPF logical pixels.
        /// </summary>
        private System.Windows.Point GetScreenCursorPosition()
        {
            // Converts the cursor from device pixels to DIPs using the window's composition
            // target. At 150% scaling, a physical X of 1500 becomes 1000. Before the window has a
            // presentation source, the raw pixels are returned.
            CursorPoint p;
            GetCursorPos(out p);
            
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                return source.CompositionTarget.TransformFromDevice.Transform(new System.Windows.Point(p.X, p.Y));
            }
            return new System.Windows.Point(p.X, p.Y);
        }

        // --- INTERACTIVITY & DRAGGABILITY ---

        private void OnNotchPillMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a possible drag or click. Press state is recorded, any running position
            // animation is stopped so it does not fight the cursor, and the mouse is captured so
            // moves outside the pill still arrive.
            if (e.ChangedButton == MouseButton.Left)
            {
                _isMouseDown = true;
                _isDragging = false;
                _animationTimer?.Stop();

                System.Windows.Point p = GetScreenCursorPosition();
                // Both the cursor and the window origin are stored in DIPs, so the move handler
                // can add the cursor offset directly to Left.
                _mouseDownPoint = p;
                _windowLeftAtMouseDown = this.Left;
                _windowTopAtMouseDown = this.Top;

                ((UIElement)sender).CaptureMouse();
                // Marking the event handled keeps it from bubbling to parent elements' handlers.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves only the collapsed pill and only horizontally. Top is pinned to 0 so the notch
        /// always hugs the screen's top edge.
        /// </summary>
        private void OnNotchPillMouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseDown && !_isExpanded)
            {
                System.Windows.Point p = GetScreenCursorPosition();
                double dx = p.X - _mouseDownPoint.X;
                double dy = p.Y - _mouseDownPoint.Y;

                // If moved beyond a small 4px threshold, treat it as a drag
                if (!_isDragging)
                {
                    // The 4 DIP dead zone lets a slightly shaky click still count as a click. Once
                    // crossed, dragging stays on until release.
                    if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4)
                    {
                        _isDragging = true;
                    }
                }

                if (_isDragging)
                {
                    // SystemParameters.PrimaryScreenWidth is in DIPs, the same units as Left and
                    // the cursor.
                    double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                    double centeredX = (screenWidth - this.Width) / 2;

                    // For example, a window at 300 dragged right by 120 gives a newLeft of 420.
                    double newLeft = _windowLeftAtMouseDown + dx;

                    // Magnet snap to center if dropping close to middle
                    if (Math.Abs(newLeft - centeredX) < 60)
                    {
                        // Within 60 DIPs of center, the window snaps exactly to center. On a
                        // 1920-wide screen with a 400-wide window, centeredX is 760, so any
                        // newLeft from 701 to 819 snaps to 760.
                        newLeft = centeredX;
                    }
                    else
                    {
                        // Outside the snap zone, a 10 DIP margin is kept from both edges. Here the
                        // range is 10..1510.
                        newLeft = Math.Clamp(newLeft, 10, screenWidth - this.Width - 10);
                    }

                    this.Left = newLeft;
                    this.Top = 0;
                }
            }
        }

        /// <summary>
        /// Finishes the gesture. A drag saves the new center, while a click toggles the panel, and
        /// opening it while unlicensed also shows the license dialog.
        /// </summary>
        private void OnNotchPillMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMouseDown)
            {
                // Cleared before releasing capture. The LostMouseCapture raised by
                // ReleaseMouseCapture then finds _isMouseDown false and does nothing.
                _isMouseDown = false;
                ((UIElement)sender).ReleaseMouseCapture();

                if (_isDragging)
                {
                    _isDragging = false;

                    // Save the new custom X location
                    double centerX = (System.Windows.SystemParameters.PrimaryScreenWidth - this.Width) / 2;
                    // Settings store the pill center, not Left, which is how GetStoredCenterX
                    // reads it back.
                    double actualPillCenterX = this.Left + (this.Width / 2);

                    // A centered drop stores -1, so the notch stays centered even if the screen
                    // width changes later. The animation only matters if Left was not exactly
                    // snapped.
                    if (Math.Abs(this.Left - centerX) < 60)
                    {
                        AnimateToPosition(centerX, 0);
                        _settings.NotchCustomX = -1;
                    }
                    else
                    {
                        // For example, Left 1200 with width 400 stores a center of 1400.
                        _settings.NotchCustomX = actualPillCenterX;
                    }
                    // The new position is saved right away, on every drag that ends.
                    _settings.SaveSettings();
                }
                else if (_isExpanded)
                {
                    // Normal single click
                    CollapsePill();
                }
                else
                {
                    // A plain click on the collapsed pill opens the panel.
                    ExpandPill();
                    if (IsUnlicensed())
                    {
                        ShowLicenseDialog();
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles capture taken away without a mouse-up, for example by another window. An active
        /// drag is committed just as on release, but a click is not treated as a toggle.
        /// </summary>
        private void OnNotchPillLostMouseCapture(object sender, MouseEventArgs e)
        {
            // After a normal release this is already false, so the commit here runs only when
            // capture was lost mid-gesture.
            if (_isMouseDown)
            {
                _isMouseDown = false;

                if (_isDragging)
                {
                    _isDragging = false;

                    // Save the new custom X location
                    double centerX = (System.Windows.SystemParameters.PrimaryScreenWidth - this.Width) / 2;
                    double actualPillCenterX = this.Left + (this.Width / 2);

                    if (Math.Abs(this.Left - centerX) < 60)
                    {
                        AnimateToPosition(centerX, 0);
                        _settings.NotchCustomX = -1;
                    }
                    else
                    {
                        _settings.NotchCustomX = actualPillCenterX;
                    }
                    _settings.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Returns the pill center to use. A negative stored value means screen center, and any
        /// other value is kept at least 40 DIPs from each edge.
        /// </summary>
        private double GetStoredCenterX()
        {
            double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            if (_settings == null || _settings.NotchCustomX < 0)
            {
                return screenWidth / 2;
            }
            // For example, on a 1920 screen a stored 1900 becomes 1880 and a stored 10 becomes 40.
            return Math.Clamp(_settings.NotchCustomX, 40, screenWidth - 40);
        }

        /// <summary>
        /// Turns a center into a window Left and keeps the window 10 DIPs inside the screen. For a
        /// width of 400 with center 1880, 1880 - 200 = 1680, which is clamped to 1510.
        /// </summary>
        private double ClampWindowLeft(double windowWidth, double? centerX = null)
        {
            double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            return Math.Clamp((centerX ?? GetStoredCenterX()) - windowWidth / 2, 10, screenWidth - windowWidth - 10);
        }

        /// <summary>
        /// Re-anchors the window at its current size to the stored center on the top edge.
        /// </summary>
        private void SnapToStoredPosition()
        {
            double left = ClampWindowLeft(this.Width);
            SetPosition(left, 0, this.Width, this.Height);
        }

        /// <summary>
        /// Applies the collapsed pill's shape and header layout for the active style. It then
        /// resizes the collapsed window to 400x56 around its current center. Expanded sizes are
        /// left to ExpandPill.
        /// </summary>
        private void ApplyStyleForState()
        {
            double windowWidth = 400;
            double windowHeight = 56;

            // Standard is the smallest pill, 58x28, with the compact texts collapsed and the
            // header centered across all three columns.
            if (_settings.NotchStyle == NotchStyle.Standard)
            {
                // While expanded, the border's size is owned by the expand animation, so only the
                // inner layout is changed here.
                if (!_isExpanded)
                {
                    NotchBorder.Width = 58;
                    NotchBorder.Height = 28;
                    NotchBorder.CornerRadius = new CornerRadius(0, 0, 20, 20);
                    NotchBorder.BorderThickness = new Thickness(1, 0, 1, 1);
                    NotchBorder.Margin = new Thickness(0, -4, 0, 0);
                }

                if (ExpandedGrid != null) ExpandedGrid.Margin = new Thickness(0, 4, 0, 0);
                if (CompactStatusPanel != null) CompactStatusPanel.Visibility = Visibility.Collapsed;
                if (CompactGrid != null) CompactGrid.Visibility = Visibility.Collapsed;
                if (HeaderGrid != null)
                {
                    HeaderGrid.Margin = new Thickness(0);
                    HeaderGrid.HorizontalAlignment = HorizontalAlignment.Center;
                    Grid.SetColumnSpan(HeaderGrid, 3);
                    Grid.SetColumn(HeaderGrid, 0);
                }
            }
            else if (_settings.NotchStyle == NotchStyle.Floating)
            {
                // Floating uses the same 230x38 shape as Compact but hides the window whenever the
                // panel is not open.
                if (!_isExpanded)
                {
                    NotchBorder.Width = 230;
                    NotchBorder.Height = 38;
                    NotchBorder.CornerRadius = new CornerRadius(0, 0, 18, 18);
                    NotchBorder.BorderThickness = new Thickness(1, 0, 1, 1);
                    NotchBorder.Margin = new Thickness(0, -4, 0, 0);
                }

                if (ExpandedGrid != null) ExpandedGrid.Margin = new Thickness(8, 4, 8, 0);
                if (CompactStatusPanel != null) CompactStatusPanel.Visibility = Visibility.Visible;
                if (CompactGrid != null) CompactGrid.Visibility = Visibility.Visible;
                if (HeaderGrid != null)
                {
                    HeaderGrid.Margin = new Thickness(2, 0, 8, 0);
                    HeaderGrid.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumnSpan(HeaderGrid, 1);
                    Grid.SetColumn(HeaderGrid, 0);
                }

                // Floating style stays hidden until expanded
                if (!_isExpanded)
                {
                    // A collapsed Floating notch is invisible until ShowNotch or a menu action
                    // shows and expands it.
                    Hide();
                }
            }
            else
            {
                // Compact, and any style value not handled above, gets the 230x38 pill with
                // left-aligned header and visible compact texts.
                if (!_isExpanded)
                {
                    NotchBorder.Width = 230;
                    NotchBorder.Height = 38;
                    NotchBorder.CornerRadius = new CornerRadius(0, 0, 18, 18);
                    NotchBorder.BorderThickness = new Thickness(1, 0, 1, 1);
                    NotchBorder.Margin = new Thickness(0, -4, 0, 0);
                }

                if (ExpandedGrid != null) ExpandedGrid.Margin = new Thickness(8, 4, 8, 0);
                if (CompactStatusPanel != null) CompactStatusPanel.Visibility = Visibility.Visible;
                if (CompactGrid != null) CompactGrid.Visibility = Visibility.Visible;
                if (HeaderGrid != null)
                {
                    HeaderGrid.Margin = new Thickness(2, 0, 8, 0);
                    HeaderGrid.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumnSpan(HeaderGrid, 1);
                    Grid.SetColumn(HeaderGrid, 0);
                }
            }

            if (!_isExpanded)
            {
                // Uses the window's current center, not the stored one, so reapplying a style does
                // not jump a window that was just dragged or animated.
                double currentCenter = this.Left + (this.Width / 2);
                double clampedX = ClampWindowLeft(windowWidth, currentCenter);

                SetPosition(clampedX, 0, windowWidth, windowHeight);
            }

            // Resets the shadow direction and chevron angle to their collapsed values.
            NotchShadow.Direction = 270;
            ChevronRotation.Angle = 0;
        }

        /// <summary>
        /// Closes the panel if open, clears the custom position and animates the window back to the
        /// middle of the top edge.
        /// </summary>
        public void ResetToCenter()
        {
            if (_isExpanded)
            {
                CollapsePill();
            }
            // The window stays 400 wide while the border animates, so on a 1920 screen the target
            // Left is 760.
            double centeredX = (System.Windows.SystemParameters.PrimaryScreenWidth - this.Width) / 2;
            double top = 0;
            _settings.NotchCustomX = -1;
            _settings.SaveSettings();
            AnimateToPosition(centeredX, top);
        }

        /// <summary>
        /// Starts a 200 ms ease-out slide to the given Left and Top, measured from the window's
        /// current position.
        /// </summary>
        private void AnimateToPosition(double left, double top)
        {
            _animationTimer?.Stop();
            _animStartLeft = this.Left;
            _animStartTop = this.Top;
            _animTargetLeft = left;
            _animTargetTop = top;
            _animElapsedMs = 0;
            _animMaxDurationMs = 200;
            // The timer runs at Render priority every 15 ms, so ticks line up with rendering work.
            _animationTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
            _animationTimer.Tick += OnAnimationTimerTick;
            _animationTimer.Start();
        }

        /// <summary>
        /// Progress is elapsed / 200 with a cubic ease-out. On the first tick, 15 / 200 = 0.075 and
        /// eased = 1 - 0.925^3 ≈ 0.21, so the window covers about a fifth of the distance. The 14th
        /// tick reaches 210, which clamps to 1.
        /// </summary>
        private void OnAnimationTimerTick(object sender, EventArgs e)
        {
            _animElapsedMs += 15;
            double progress = Math.Clamp(_animElapsedMs / _animMaxDurationMs, 0, 1);
            double eased = 1 - Math.Pow(1 - progress, 3);
            this.Left = _animStartLeft + (_animTargetLeft - _animStartLeft) * eased;
            this.Top = _animStartTop + (_animTargetTop - _animStartTop) * eased;
            // On completion the exact target is set to remove rounding, rotation is reset and the
            // style is reapplied. For a collapsed Floating notch this hides the window again.
            if (progress >= 1)
            {
                _animationTimer.Stop();
                this.Left = _animTargetLeft;
                this.Top = _animTargetTop;
                NotchRotation.Angle = 0;
                ApplyStyleForState();
            }
        }

        /// <summary>
        /// Public entry that opens the panel if needed and focuses the window.
        /// </summary>
        public void ActivateWindow()
        {
            if (!_isExpanded)
            {
                ExpandPill();
            }
            Activate();
        }

        /// <summary>
        /// Opens the panel. It settles the center and window size first, then fades the pill
        /// content out, fades the panel in and grows the border to 380x504 in parallel.
        /// </summary>
        private void ExpandPill()
        {
            // Guard so repeated clicks or menu actions do not restart the animation.
            if (_isExpanded) return;
            _isExpanded = true;

            double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            double targetWidth = 380;
            double targetHeight = 504;
            double windowWidth = 400;
            double windowHeight = 525;

            // A pill within 60 DIPs of screen center is treated as centered and stored as -1.
            // Otherwise its current center is saved.
            double centerX = this.Left + (this.Width / 2);
            double screenCenter = screenWidth / 2;
            if (Math.Abs(centerX - screenCenter) < 60)
            {
                centerX = screenCenter;
                _settings.NotchCustomX = -1;
            }
            else
            {
                _settings.NotchCustomX = centerX;
            }
            _settings.SaveSettings();

            // The 400x525 window is placed from the chosen center, then shown, because a collapsed
            // Floating notch is hidden.
            double left = ClampWindowLeft(windowWidth, centerX);
            SetPosition(left, 0, windowWidth, windowHeight);
            Show();

            NotchBorder.CornerRadius = new CornerRadius(0, 0, 22, 22);
            NotchBorder.BorderThickness = new Thickness(1, 0, 1, 1);
            NotchBorder.VerticalAlignment = VerticalAlignment.Top;
            NotchBorder.HorizontalAlignment = HorizontalAlignment.Center;
            NotchBorder.Margin = new Thickness(0, -4, 0, 0);

            // ActualWidth is 0 if the border has never been laid out, for example while hidden.
            // The style's collapsed size is then used as the start of the animation.
            double fromWidth = NotchBorder.ActualWidth > 0 ? NotchBorder.ActualWidth : (_settings.NotchStyle == NotchStyle.Standard ? 58 : 230);
            double fromHeight = NotchBorder.ActualHeight > 0 ? NotchBorder.ActualHeight : (_settings.NotchStyle == NotchStyle.Standard ? 28 : 38);

            // The pill content fades out in 50 ms. Its completion collapses the content only if
            // the panel is still expanding.
            DoubleAnimation pillFadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(50)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            pillFadeOut.Completed += (s, e) =>
            {
                if (_isExpanded) ExpandedGrid.Visibility = Visibility.Collapsed;
            };
            ExpandedGrid.BeginAnimation(UIElement.OpacityProperty, pillFadeOut);

            CollapsedGrid.Visibility = Visibility.Visible;
            CollapsedGrid.Opacity = 0;
            // The panel fade starts at 120 ms and lasts 130 ms, so it ends at 250 ms together with
            // the height animation.
            DoubleAnimation panelFadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130))
            {
                BeginTime = TimeSpan.FromMilliseconds(120),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            CollapsedGrid.BeginAnimation(UIElement.OpacityProperty, panelFadeIn);

            QuarticEase ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
            // Width finishes at 240 ms and height at 250 ms. Only the later height animation has
            // the completion that fixes the final values.
            DoubleAnimation widthAnim = new DoubleAnimation(fromWidth, targetWidth, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            DoubleAnimation heightAnim = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(250)) { EasingFunction = ease };
            // The final sizes are written as local values, then the animations are removed with
            // null. While an animation holds its end value it hides local values, so removing it
            // first would make the border jump.
            heightAnim.Completed += (s, e) =>
            {
                if (!_isExpanded) return;
                NotchBorder.Width = targetWidth;
                NotchBorder.Height = targetHeight;
                NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
                NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
                CollapsedGrid.BeginAnimation(UIElement.OpacityProperty, null);
                CollapsedGrid.Opacity = 1;
            };
            NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);
            NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);

            // Activates the window, then refreshes the license state, which also starts or stops
            // the engine.
            Activate();
            UpdateLicenseDisplay();
        }

        /// <summary>
        /// Reverses ExpandPill. The panel fades out at once, the border shrinks to the style's pill
        /// size after 35 ms, and the pill content fades back in at the end, except in Floating,
        /// which hides.
        /// </summary>
        private void CollapsePill()
        {
            if (!_isExpanded) return;
            _isExpanded = false;

            // Standard shrinks to 58x28. Compact, Floating and any other style shrink to 230x38.
            double targetWidth = _settings.NotchStyle == NotchStyle.Standard ? 58 : 230;
            double targetHeight = _settings.NotchStyle == NotchStyle.Standard ? 28 : 38;
            double fromWidth = NotchBorder.ActualWidth > 0 ? NotchBorder.ActualWidth : 380;
            double fromHeight = NotchBorder.ActualHeight > 0 ? NotchBorder.ActualHeight : 504;

            // Any unfinished fade-out from ExpandPill is cancelled so it cannot change the pill
            // content's opacity during the collapse.
            ExpandedGrid.BeginAnimation(UIElement.OpacityProperty, null);
            ExpandedGrid.Visibility = Visibility.Collapsed;
            ExpandedGrid.Opacity = 0;

            // The panel fades out in 50 ms. Its completion collapses it only if no expand started
            // in the meantime.
            DoubleAnimation panelFadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(50)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            panelFadeOut.Completed += (s, e) =>
            {
                if (!_isExpanded) CollapsedGrid.Visibility = Visibility.Collapsed;
            };
            CollapsedGrid.BeginAnimation(UIElement.OpacityProperty, panelFadeOut);

            QuarticEase ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
            // A 35 ms delay gives the panel time to mostly fade before the border starts
            // shrinking.
            DoubleAnimation widthAnim = new DoubleAnimation(fromWidth, targetWidth, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = TimeSpan.FromMilliseconds(35),
                EasingFunction = ease
            };
            DoubleAnimation heightAnim = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = TimeSpan.FromMilliseconds(35),
                EasingFunction = ease
            };
            // If a new expand began before this finished, the collapse stops here and the expand
            // owns the border.
            heightAnim.Completed += (s, e) =>
            {
                if (_isExpanded) return;

                NotchBorder.Width = targetWidth;
                NotchBorder.Height = targetHeight;
                NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
                NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
                CollapsedGrid.BeginAnimation(UIElement.OpacityProperty, null);
                CollapsedGrid.Visibility = Visibility.Collapsed;
                CollapsedGrid.Opacity = 0;
                // Reapplying the style resizes the window back to 400x56 around its current
                // center.
                ApplyStyleForState();

                // Floating ends hidden, with the pill content left at opacity 0. RefreshNotchState
                // or the next expand sets it again.
                if (_settings.NotchStyle == NotchStyle.Floating)
                {
                    Hide();
                    return;
                }

                // The pill content fades in over 100 ms. The animation is then removed and opacity
                // set to 1, unless an expand has started.
                ExpandedGrid.Opacity = 0;
                ExpandedGrid.Visibility = Visibility.Visible;
                DoubleAnimation pillFadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                pillFadeIn.Completed += (s2, e2) =>
                {
                    if (!_isExpanded)
                    {
                        ExpandedGrid.BeginAnimation(UIElement.OpacityProperty, null);
                        ExpandedGrid.Opacity = 1;
                    }
                };
                ExpandedGrid.BeginAnimation(UIElement.OpacityProperty, pillFadeIn);
            };
            NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);
            NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
        }

        /// <summary>
        /// Highlights the settings panel's button for the given style after clearing all three. It
        /// returns early if any of the three borders is missing.
        /// </summary>
        private void UpdateSettingsPillVisuals(NotchStyle style)
        {
            if (ModeBorderOne == null || ModeBorderTwo == null || ModeBorderThree == null) return;

            // These brushes are created on each call and not frozen, so each highlight gets its
            // own instances.
            var cyanBgBrush = new SolidColorBrush(Color.FromArgb(40, 34, 211, 238));
            var cyanBorderBrush = new SolidColorBrush(Color.FromArgb(96, 34, 211, 238));
            var greenBgBrush = new SolidColorBrush(Color.FromArgb(40, 34, 197, 94));
            var greenBorderBrush = new SolidColorBrush(Color.FromArgb(96, 34, 197, 94));
            var grayBgBrush = new SolidColorBrush(Color.FromArgb(40, 147, 152, 161));
            var grayBorderBrush = new SolidColorBrush(Color.FromArgb(96, 147, 152, 161));
            var transparent = Brushes.Transparent;
            // Each FindResource here throws if its key is missing, the same as elsewhere in the
            // window.
            Brush inactiveBrush = (Brush)FindResource(StringTable.GetString411());
            Brush floatingActiveBrush = (Brush)FindResource(StringTable.GetString477());
            Brush compactActiveBrush = (Brush)FindResource(StringTable.GetString415());
            Brush standardActiveBrush = (Brush)FindResource(StringTable.GetString410());

            ModeBorderOne.Background = transparent;
            ModeBorderOne.BorderBrush = transparent;
            ModeTextOne.Foreground = inactiveBrush;
            if (ModeIconOne != null) ModeIconOne.Fill = inactiveBrush;
            ModeBorderTwo.Background = transparent;
            ModeBorderTwo.BorderBrush = transparent;
            ModeTextTwo.Foreground = inactiveBrush;
            ModeBorderThree.Background = transparent;
            ModeBorderThree.BorderBrush = transparent;
            ModeTextThree.Foreground = inactiveBrush;
            if (ModeIconThree != null) ModeIconThree.Fill = inactiveBrush;

            // Buttons map as One for Compact, Two for Standard and Three for Floating. The
            // description text changes only when one of these matches.
            switch (style)
            {
                case NotchStyle.Compact:
                    ModeBorderOne.Background = cyanBgBrush;
                    ModeBorderOne.BorderBrush = cyanBorderBrush;
                    ModeTextOne.Foreground = compactActiveBrush;
                    if (ModeIconOne != null) ModeIconOne.Fill = compactActiveBrush;
                    if (ModeDescriptionText != null) ModeDescriptionText.Text = StringTable.GetString478();
                    break;
                case NotchStyle.Standard:
                    ModeBorderTwo.Background = greenBgBrush;
                    ModeBorderTwo.BorderBrush = greenBorderBrush;
                    ModeTextTwo.Foreground = standardActiveBrush;
                    if (ModeDescriptionText != null) ModeDescriptionText.Text = StringTable.GetString479();
                    break;
                case NotchStyle.Floating:
                    ModeBorderThree.Background = grayBgBrush;
                    ModeBorderThree.BorderBrush = grayBorderBrush;
                    ModeTextThree.Foreground = floatingActiveBrush;
                    if (ModeIconThree != null) ModeIconThree.Fill = floatingActiveBrush;
                    if (ModeDescriptionText != null) ModeDescriptionText.Text = StringTable.GetString480();
                    break;
            }
        }

        /// <summary>
        /// Changes the notch style choice from the settings panel and animates the collapsed pill.
        /// </summary>
        public void SetNotchStyle(NotchStyle style)
        {
            // Changes and saves the notch style, then morphs the collapsed pill. Unlicensed users
            // get the license dialog, and choosing the current style does nothing.
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            if (_settings == null) return;
            if (_settings.NotchStyle == style) return; // Prevent redundant triggering

            NotchStyle oldStyle = _settings.NotchStyle;
            _settings.NotchStyle = style;
            // The highlight is updated before saving so the panel reflects the choice even if
            // saving is slow.
            UpdateSettingsPillVisuals(style);
            _settings.SaveSettings();

            // While expanded, the panel stays as it is. The new style takes effect when
            // CollapsePill's completion reapplies it.
            if (!_isExpanded)
            {
                AnimateStyleMorph(oldStyle, style);
            }
        }

        /// <summary>
        /// Animates between collapsed styles. Floating fades out and hides, leaving Floating fades
        /// in, Standard shrinks the border and Compact grows it. Each completion re-checks the
        /// style so a quick second change wins.
        /// </summary>
        private void AnimateStyleMorph(NotchStyle oldStyle, NotchStyle newStyle)
        {
            if (_isExpanded) return;

            // Going to Floating fades the border out over 150 ms. OnFloatingFadeOutCompleted then
            // hides the window.
            if (newStyle == NotchStyle.Floating)
            {
                // Fade out the pill, then hide the window
                DoubleAnimation fadeOutAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                fadeOutAnim.Completed += OnFloatingFadeOutCompleted;
                NotchBorder.BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);
                return;
            }

            // Leaving Floating: the window was hidden, so it is styled and positioned before being
            // shown at opacity 0, then faded in over 180 ms.
            if (oldStyle == NotchStyle.Floating)
            {
                // Restore out of floating back into a pill anchored at the top
                ApplyStyleForState();
                SnapToStoredPosition();
                NotchBorder.Opacity = 0;
                Show();
                DoubleAnimation fadeInAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                fadeInAnim.Completed += OnFloatingFadeInCompleted;
                NotchBorder.BeginAnimation(UIElement.OpacityProperty, fadeInAnim);
                return;
            }

            // The current window center anchors both size morphs, so the pill changes shape in
            // place.
            double currentCenter = this.Left + (this.Width / 2);
            if (newStyle == NotchStyle.Standard)
            {
                // Shrink to Standard
                double targetWidth = 58;
                double targetHeight = 28;
                double windowWidth = 400;
                double windowHeight = 56;
                // The target Left is computed now and applied only after the shrink, so the window
                // does not move while it animates.
                double targetLeft = ClampWindowLeft(windowWidth, currentCenter);

                // One fade timeline drives both compact elements. OnCompactContentFadedOut
                // collapses them once they are invisible.
                DoubleAnimation contentFade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(90)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                contentFade.Completed += OnCompactContentFadedOut;
                if (CompactGrid != null) CompactGrid.BeginAnimation(UIElement.OpacityProperty, contentFade);
                if (CompactStatusPanel != null) CompactStatusPanel.BeginAnimation(UIElement.OpacityProperty, contentFade);

                // Both dimensions animate from the border's current rendered size, so a morph that
                // interrupts another starts where that one was.
                DoubleAnimation standardWidthAnim = new DoubleAnimation(NotchBorder.ActualWidth, targetWidth, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
                DoubleAnimation standardHeightAnim = new DoubleAnimation(NotchBorder.ActualHeight, targetHeight, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
                standardHeightAnim.Completed += (s, e) =>
                {
                    // If the style changed again during the 200 ms, these final values are skipped
                    // so they cannot overwrite the newer morph.
                    if (_settings.NotchStyle != NotchStyle.Standard) return;
                    NotchBorder.Width = targetWidth;
                    NotchBorder.Height = targetHeight;
                    NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
                    NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
                    ApplyStyleForState();
                    SetPosition(targetLeft, 0, windowWidth, windowHeight);
                };
                NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, standardWidthAnim);
                NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, standardHeightAnim);
                return;
            }

            // Grow to Compact
            double compactWidth = 230;
            double compactHeight = 38;
            double compactWindowWidth = 400;
            double compactWindowHeight = 56;
            // Growing to Compact sets the window position and header layout first, so the wider
            // pill has room from the start.
            double compactLeft = ClampWindowLeft(compactWindowWidth, currentCenter);
            SetPosition(compactLeft, 0, compactWindowWidth, compactWindowHeight);

            if (HeaderGrid != null)
            {
                HeaderGrid.Margin = new Thickness(2, 0, 8, 0);
                HeaderGrid.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumnSpan(HeaderGrid, 1);
                Grid.SetColumn(HeaderGrid, 0);
            }
            if (CompactStatusPanel != null)
            {
                CompactStatusPanel.Visibility = Visibility.Visible;
                CompactStatusPanel.Opacity = 0;
            }
            if (CompactGrid != null)
            {
                CompactGrid.Visibility = Visibility.Visible;
                CompactGrid.Opacity = 0;
            }

            // The compact texts fade in after a 60 ms delay for 150 ms, during the 220 ms growth.
            DoubleAnimation textFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                BeginTime = TimeSpan.FromMilliseconds(60),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            if (CompactGrid != null) CompactGrid.BeginAnimation(UIElement.OpacityProperty, textFade);
            if (CompactStatusPanel != null) CompactStatusPanel.BeginAnimation(UIElement.OpacityProperty, textFade);

            DoubleAnimation compactWidthAnim = new DoubleAnimation(NotchBorder.ActualWidth, compactWidth, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            DoubleAnimation compactHeightAnim = new DoubleAnimation(NotchBorder.ActualHeight, compactHeight, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            compactHeightAnim.Completed += (s, e) =>
            {
                // Final values are applied only if Compact is still the chosen style. The fade
                // animations are removed so later opacity changes take effect.
                if (_settings.NotchStyle != NotchStyle.Compact) return;
                NotchBorder.Width = compactWidth;
                NotchBorder.Height = compactHeight;
                NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
                NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
                if (CompactGrid != null)
                {
                    CompactGrid.BeginAnimation(UIElement.OpacityProperty, null);
                    CompactGrid.Opacity = 1;
                }
                if (CompactStatusPanel != null)
                {
                    CompactStatusPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    CompactStatusPanel.Opacity = 1;
                }
                ApplyStyleForState();
            };
            NotchBorder.BeginAnimation(FrameworkElement.WidthProperty, compactWidthAnim);
            NotchBorder.BeginAnimation(FrameworkElement.HeightProperty, compactHeightAnim);
        }

        /// <summary>
        /// Restores the border's opacity before hiding, so the next Show does not display an
        /// invisible pill.
        /// </summary>
        private void OnFloatingFadeOutCompleted(object sender, EventArgs e)
        {
            NotchBorder.BeginAnimation(UIElement.OpacityProperty, null);
            NotchBorder.Opacity = 1;
            Hide();
        }

        /// <summary>
        /// Removes the fade so the border's opacity is a plain local value again.
        /// </summary>
        private void OnFloatingFadeInCompleted(object sender, EventArgs e)
        {
            NotchBorder.BeginAnimation(UIElement.OpacityProperty, null);
            NotchBorder.Opacity = 1;
        }

        /// <summary>
        /// Collapses the compact texts and centers the header only if the style is still Standard
        /// when the fade finishes.
        /// </summary>
        private void OnCompactContentFadedOut(object sender, EventArgs e)
        {
            if (_settings.NotchStyle == NotchStyle.Standard)
            {
                if (CompactStatusPanel != null) CompactStatusPanel.Visibility = Visibility.Collapsed;
                if (CompactGrid != null) CompactGrid.Visibility = Visibility.Collapsed;
                if (HeaderGrid != null)
                {
                    HeaderGrid.Margin = new Thickness(0);
                    HeaderGrid.HorizontalAlignment = HorizontalAlignment.Center;
                    Grid.SetColumnSpan(HeaderGrid, 3);
                    Grid.SetColumn(HeaderGrid, 0);
                }
            }
        }

        /// <summary>
        /// The license check here repeats the one in SetNotchStyle. Either way a gated user sees
        /// the dialog once and nothing changes.
        /// </summary>
        private void OnNavigateCompactClick(object sender, MouseButtonEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            SetNotchStyle(NotchStyle.Compact);
        }

        private void OnNavigateMinimalistClick(object sender, MouseButtonEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            SetNotchStyle(NotchStyle.Standard);
        }

        private void OnNavigateFloatingClick(object sender, MouseButtonEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            SetNotchStyle(NotchStyle.Floating);
        }

        /// <summary>
        /// The panel's collapse button uses the same path as a click on the pill.
        /// </summary>
        private void OnCollapseButtonClick(object sender, RoutedEventArgs e)
        {
            CollapsePill();
        }

        /// <summary>
        /// Builds the notch's context menu; the flag switches the first entry's labels and action.
        /// </summary>
        public ContextMenu BuildContextMenu(bool useAlternateLabels)
        {
            // A new menu is built on every request, so labels reflect the state at that moment.
            // The lambdas capture that state too.
            var menu = new ContextMenu();
            
            // Uses a styled resource when present. The fallback gives a dark background with a
            // faint white border.
            var menuStyle = TryFindResource(StringTable.GetString481()) as Style;
            if (menuStyle != null)
            {
                menu.Style = menuStyle;
            }
            else
            {
                menu.Background = new SolidColorBrush(Color.FromRgb(20, 21, 24));
                menu.Foreground = _idleTextBrush;
                menu.BorderBrush = new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
                menu.BorderThickness = new Thickness(1);
            }

            // 1. Show / expand the notch
            string dashboardTitle = useAlternateLabels
                ? (_isExpanded ? StringTable.GetString483() : StringTable.GetString484())
                : (_isExpanded ? StringTable.GetString483() : StringTable.GetString482());
            // The label depends on whether the panel is open and on useAlternateLabels. The click
            // handler re-reads _isExpanded, so it acts on the current state.
            var dashboardItem = new MenuItem { Header = dashboardTitle, FontWeight = FontWeights.SemiBold };
            dashboardItem.Click += (s, e) =>
            {
                // Dispatcher.Invoke runs the action on the UI thread, and does so directly if the
                // click is already on it.
                this.Dispatcher.Invoke(() =>
                {
                    // A hidden window is shown first so the expand or collapse is visible.
                    if (!this.IsVisible) this.Show();
                    if (_isExpanded)
                    {
                        CollapsePill();
                        return;
                    }
                    // With alternate labels, the first item also activates the window after
                    // expanding, through ActivateWindow.
                    if (useAlternateLabels)
                    {
                        ActivateWindow();
                        return;
                    }
                    ExpandPill();
                });
            };
            menu.Items.Add(dashboardItem);

            // 2. Preview Camera
            var previewItem = new MenuItem { Header = StringTable.GetString485(), Foreground = _idleTextBrush };
            // These items call the public methods, which each run the license check themselves.
            previewItem.Click += (s, e) => ShowPreviewWindow();
            menu.Items.Add(previewItem);

            // 3. Advanced Settings
            var settingsItem = new MenuItem { Header = StringTable.GetString486(), Foreground = _idleTextBrush };
            settingsItem.Click += (s, e) => OpenAdvancedSettings();
            menu.Items.Add(settingsItem);

            // 4. Intrusion History
            var intrusionItem = new MenuItem { Header = StringTable.GetString487(), Foreground = _idleTextBrush };
            intrusionItem.Click += (s, e) => OpenIntrusionGallery();
            menu.Items.Add(intrusionItem);

            menu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromArgb(21, 255, 255, 255)) });

            // 5. Show / hide the notch
            bool wasVisible = this.IsVisible && this.Visibility == Visibility.Visible;
            // wasVisible is captured when the menu is built. The item offers hide or show based on
            // visibility at that time.
            var visibilityItem = new MenuItem 
            { 
                Header = wasVisible ? StringTable.GetString489() : StringTable.GetString488(),
                Foreground = (Brush)FindResource(StringTable.GetString411())
            };
            // Hiding collapses the panel first so it does not reappear expanded. Showing
            // re-anchors the window to the stored position.
            visibilityItem.Click += (s, e) =>
            {
                if (wasVisible)
                {
                    if (_isExpanded) CollapsePill();
                    Hide();
                    return;
                }
                Show();
                SnapToStoredPosition();
            };
            menu.Items.Add(visibilityItem);

            menu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromArgb(21, 255, 255, 255)) });

            // 6. Exit
            var exitItem = new MenuItem 
            { 
                Header = StringTable.GetString490(), 
                Foreground = _triggerBrush,
                FontWeight = FontWeights.Bold
            };
            // Exit shuts the whole application down, not just this window.
            exitItem.Click += (s, e) => App.ForceShutdown();
            menu.Items.Add(exitItem);

            return menu;
        }

        /// <summary>
        /// Right-click opens a freshly built menu anchored to the pill border.
        /// </summary>
        private void OnNotchPillContextMenu(object sender, MouseButtonEventArgs e)
        {
            var menu = BuildContextMenu(false);
            menu.PlacementTarget = NotchBorder;
            menu.IsOpen = true;
        }

        // --- UI BUTTON HANDLERS ---

        private void OnSensitivitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Saves a new sensitivity and its linked capture settings. Changes during
            // RefreshNotchState are ignored, and unlicensed users get the dialog without the
            // setting being saved.
            if (_settings == null || _isApplyingSettings) return;
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            // Math.Round uses banker's rounding by default, so a value exactly halfway between two
            // levels goes to the even one.
            int level = (int)Math.Round(e.NewValue);
            _settings.SensitivityLevel = (SensitivityLevel)level;
            UpdateEffectivenessDisplay(level);

            // With AutoDwellTime on, each level sets both dwell time and frame rate: Low 2.0 s at
            // 2.5 fps, Standard 1.5 s at 2.5 fps, High 1.3 s at 6 fps. Levels outside these three
            // change neither.
            if (_settings.AutoDwellTime)
            {
                switch ((SensitivityLevel)level)
                {
                    case SensitivityLevel.Low:
                        _settings.DwellThresholdSeconds = 2.0;
                        _settings.TargetFps = 2.5;
                        break;
                    case SensitivityLevel.Standard:
                        _settings.DwellThresholdSeconds = 1.5;
                        _settings.TargetFps = 2.5;
                        break;
                    case SensitivityLevel.High:
                        _settings.DwellThresholdSeconds = 1.3;
                        _settings.TargetFps = 6.0;
                        break;
                }
            }
            else
            {
                // With a manual dwell time, only the frame rate follows the level, and the user's
                // dwell threshold is kept.
                switch ((SensitivityLevel)level)
                {
                    case SensitivityLevel.Low:
                    case SensitivityLevel.Standard:
                        _settings.TargetFps = 2.5;
                        break;
                    case SensitivityLevel.High:
                        _settings.TargetFps = 6.0;
                        break;
                }
            }

            // Saved on every slider change, including intermediate values while dragging.
            _settings.SaveSettings();
        }

        /// <summary>
        /// Shows the label, icon and description for the level. The label and description are
        /// required, and the icon is optional.
        /// </summary>
        private void UpdateEffectivenessDisplay(int level)
        {
            if (SensitivityLabel == null || SensitivityDescription == null) return;

            switch ((SensitivityLevel)level)
            {
                case SensitivityLevel.Low:
                    SensitivityLabel.Text = StringTable.GetString418();
                    SensitivityLabel.Foreground = (Brush)FindResource(StringTable.GetString415());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (Geometry)FindResource(StringTable.GetString419());
                        SensitivityIcon.Fill = (Brush)FindResource(StringTable.GetString415());
                    }
                    SensitivityDescription.Text = StringTable.GetString420();
                    break;
                case SensitivityLevel.Standard:
                    SensitivityLabel.Text = StringTable.GetString421();
                    SensitivityLabel.Foreground = (Brush)FindResource(StringTable.GetString410());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (Geometry)FindResource(StringTable.GetString422());
                        SensitivityIcon.Fill = (Brush)FindResource(StringTable.GetString410());
                    }
                    SensitivityDescription.Text = StringTable.GetString423();
                    break;
                case SensitivityLevel.High:
                    SensitivityLabel.Text = StringTable.GetString424();
                    SensitivityLabel.Foreground = (Brush)FindResource(StringTable.GetString425());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (Geometry)FindResource(StringTable.GetString426());
                        SensitivityIcon.Fill = (Brush)FindResource(StringTable.GetString425());
                    }
                    SensitivityDescription.Text = StringTable.GetString427();
                    break;
            }
        }

        /// <summary>
        /// Shared handler for the four shield mode radios. It saves the mode of the first checked
        /// radio, checked in order 0 to 3.
        /// </summary>
        private void OnHardwareModeSelected(object sender, RoutedEventArgs e)
        {
            if (_settings == null || _isApplyingSettings) return;
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            if (ShieldMode0Radio != null && ShieldMode0Radio.IsChecked == true)
            {
                _settings.ShieldMode = ShieldMode.Privacy;
            }
            else if (ShieldMode1Radio != null && ShieldMode1Radio.IsChecked == true)
            {
                _settings.ShieldMode = ShieldMode.Mitigation;
            }
            else if (ShieldMode2Radio != null && ShieldMode2Radio.IsChecked == true)
            {
                _settings.ShieldMode = ShieldMode.Speed;
            }
            else if (ShieldMode3Radio != null && ShieldMode3Radio.IsChecked == true)
            {
                _settings.ShieldMode = ShieldMode.Instant;
            }
            // Settings are saved even if no radio matched. In that case the mode is unchanged.
            _settings.SaveSettings();
        }

        private void OnSoloTestStartClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            // Asks the license manager to start a solo test with a three-second argument. The
            // method's name says the manager decides whether one is needed.
            _licensingManager.BeginSoloTestingIfNeeded(TimeSpan.FromSeconds(3));
        }

        private void OnSoloTestPauseClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            // Pause and resume go to the license manager. Display updates come back through
            // SoloTestChanged.
            _licensingManager.PauseSoloTesting();
        }

        private void OnSoloTestResumeClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            _licensingManager.ResumeSoloTestIfAvailable();
        }

        /// <summary>
        /// Gives the status pill a pressed look. _isPillPressed blocks engine repaints, the mouse
        /// is captured so release is seen outside the pill, and the dots turn red with the pulse
        /// running.
        /// </summary>
        private void OnPillMouseDown(object? sender)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            // Set before the repaint so any handler already queued on the dispatcher skips its
            // update.
            _isPillPressed = true;
            
            UIElement? element = sender as UIElement;
            element?.CaptureMouse();
            
            if (StatusDot != null)
            {
                StatusDot.Fill = _triggerBrush;
            }

            if (StatusHalo != null)
            {
                StatusHalo.Fill = _triggerBgBrush;
                StatusHalo.Opacity = 0.8;
            }
            
            if (IndicatorDot != null)
            {
                IndicatorDot.Fill = _triggerBrush;
            }
            
            (FindResource(StringTable.GetString457()) as Storyboard)?.Begin();
        }

        /// <summary>
        /// Ends the pressed look and restores the display for the current threat state. The guard
        /// makes repeated calls harmless; releasing capture raises LostMouseCapture, which calls
        /// this again.
        /// </summary>
        private void OnPillMouseUp(object? sender = null)
        {
            if (!_isPillPressed) return;
            _isPillPressed = false;
            
            UIElement? element = sender as UIElement;
            // Capture is released only if this element holds it. Keyboard presses never captured
            // the mouse.
            if (element != null && element.IsMouseCaptured)
            {
                element.ReleaseMouseCapture();
            }

            Storyboard? storyboard = FindResource(StringTable.GetString457()) as Storyboard;
            storyboard?.Stop();

            // The press scale is reset to 1 in case the press animation left it shrunk.
            if (PressScale != null)
            {
                PressScale.ScaleX = 1.0;
                PressScale.ScaleY = 1.0;
            }

            // Staring and Confirmed restore their colors and restart the pulse directly. Safe goes
            // through UpdateLicenseDisplay, which also applies the license texts.
            var currentState = _engine?.StateMachine?.CurrentState ?? ThreatState.Safe;
            if (currentState == ThreatState.Staring)
            {
                if (StatusDot != null)
                {
                    StatusDot.Fill = _warnBrush;
                }
                if (StatusHalo != null)
                {
                    StatusHalo.Fill = _warnBgBrush;
                    StatusHalo.Opacity = 0.6;
                }
                if (IndicatorDot != null)
                {
                    IndicatorDot.Fill = _warnBrush;
                }
                storyboard?.Begin();
            }
            else if (currentState == ThreatState.Confirmed)
            {
                if (StatusDot != null)
                {
                    StatusDot.Fill = _triggerBrush;
                }
                if (StatusHalo != null)
                {
                    StatusHalo.Fill = _triggerBgBrush;
                    StatusHalo.Opacity = 0.8;
                }
                if (IndicatorDot != null)
                {
                    IndicatorDot.Fill = _triggerBrush;
                }
                storyboard?.Begin();
            }
            else
            {
                UpdateLicenseDisplay();
            }
        }

        /// <summary>
        /// Left button only. Right clicks still reach the context menu without a pressed look.
        /// </summary>
        private void OnPillPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            OnPillMouseDown(sender);
        }

        private void OnPillPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            OnPillMouseUp(sender);
        }

        /// <summary>
        /// Losing capture mid-press, for example to a dialog, still ends the pressed look.
        /// </summary>
        private void OnPillLostMouseCapture(object sender, MouseEventArgs e)
        {
            OnPillMouseUp(sender);
        }

        private void OnPillKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                // Held keys auto-repeat KeyDown. Ignoring repeats keeps the press from restarting
                // the pulse on each one.
                if (e.IsRepeat) return;
                OnPillMouseDown(sender);
            }
        }

        /// <summary>
        /// Space or Enter release ends the press. OnPillMouseUp ignores a release with no matching
        /// press.
        /// </summary>
        private void OnPillKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                OnPillMouseUp(sender);
            }
        }

        private void OnPreviewCameraClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            ShowPreviewWindow();
        }

        /// <summary>
        /// Shows the single preview window, creating it if it does not exist or has been unloaded,
        /// then brings it forward and focuses it.
        /// </summary>
        public void ShowPreviewWindow()
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            // IsLoaded is false once a window has closed, so a closed instance is replaced instead
            // of shown again.
            if (_previewWindow == null || !_previewWindow.IsLoaded)
            {
                _previewWindow = new CommercialPreviewWindow(_engine, _settings, _licenseAndTrialManager);
                // Closing the preview clears the field, which lets the next request build a new
                // window.
                _previewWindow.Closed += OnPreviewWindowClosed;
            }
            _previewWindow.Show();
            _previewWindow.Activate();
            _previewWindow.Focus();
        }

        private void OnPreviewWindowClosed(object sender, EventArgs e)
        {
            _previewWindow = null;
        }

        private void OnAdvancedSettingsClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            OpenAdvancedSettings();
        }

        /// <summary>
        /// Opens the settings dialog as a modal child, then calls RefreshNotchState to pull any
        /// changes into this window's controls and layout.
        /// </summary>
        public void OpenAdvancedSettings()
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            var advWindow = new CommercialAdvancedSettingsDialog(_settings, _engine, _licensingManager);
            advWindow.Owner = this;
            // ShowDialog blocks here until the dialog closes, so the refresh sees the final
            // settings.
            advWindow.ShowDialog();
            RefreshNotchState();
        }

        private void OnIntrusionGalleryClick(object sender, RoutedEventArgs e)
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }
            OpenIntrusionGallery();
        }

        /// <summary>
        /// Opens a new non-modal gallery over the engine's snapshot service on each call. Owner
        /// keeps it above this window.
        /// </summary>
        public void OpenIntrusionGallery()
        {
            if (IsUnlicensed())
            {
                ShowLicenseDialog();
                return;
            }

            // The gallery is built from the engine's snapshot service, so it depends on _engine
            // being present.
            var gallery = new ShoulderSurfingApp.UI.IntrusionGalleryWindow(_engine.SnapshotService);
            gallery.Owner = this;
            gallery.Show();
        }

        /// <summary>
        /// Modal license dialog with no license check of its own, since it is the way out of the
        /// gated state.
        /// </summary>
        public void ShowLicenseDialog()
        {
            var dlg = new ShoulderSurfingApp.UI.LicenseDialog(_licenseAndTrialManager);
            dlg.Owner = this;
            // After the dialog closes, the license display is re-evaluated, which may start the
            // engine if a license or trial became active.
            dlg.ShowDialog();
            UpdateLicenseDisplay();
        }

        private void OnLicenseActionClick(object sender, RoutedEventArgs e)
        {
            ShowLicenseDialog();
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            App.ForceShutdown();
        }

        /// <summary>
        /// Removes every subscription made in the constructor, so the engine and license manager
        /// stop calling into a closed window and no longer hold a reference to it.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            _engine.StateMachine.StateChanged -= HandleStateChanged;
            _engine.StateMachine.GraceCountdownTick -= HandleGraceCountdownTick;
            _engine.FrameProcessed -= HandleFrameProcessed;
            _licenseAndTrialManager.TrialTick -= HandleTrialTick;
            _licenseAndTrialManager.LicenseStatusChanged -= HandleLicenseStatusChanged;
            _licenseAndTrialManager.SoloTestChanged -= HandleSoloTestChanged;
        }
    }
}
