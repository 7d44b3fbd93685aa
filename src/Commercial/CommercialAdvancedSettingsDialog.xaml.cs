/*
 * Hosts a settings dialog that edits a shared ShieldSettings object in place and saves it through
 * SaveSettings as soon as a control changes. The constructor and ResetToDefaults_Click copy
 * settings into the sliders and checkboxes while _suppressEvents is set, so that ValueChanged and
 * Checked handlers ignore changes the code makes itself. User edits then flow from a handler into
 * _settings, into the matching Update…Label or UpdateDwellUi refresh, and finally into
 * SaveSettings. The sensitivity slider can also rewrite the FPS and dwell values and move the FPS
 * slider, and the dwell slider turns automatic dwell off. Calibration profiles, intrusion
 * snapshots and the shield preview are delegated to the capture engine and the optional shield
 * service.
 */
using App.Calibration;
using App2;
using ShoulderSurfingApp.UI;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ShoulderSurfingApp.Commercial
{
    public partial class CommercialAdvancedSettingsDialog : Window
    {
        // ─── Internal state ────────────────────────────────────────────────
        private readonly ShieldSettings _settings;
        /// <summary>
        /// Supplies the SnapshotService used by the gallery buttons and the CalibrationEngine used
        /// to load profiles.
        /// </summary>
        private readonly CameraCapture _engine;
        /// <summary>
        /// May be null when no service is passed, in which case the preview button does nothing.
        /// </summary>
        private readonly LicenseCommands _shieldService;
        // Flag to suppress event handlers during initial value population
        private bool _suppressEvents = true;

        /// <summary>Creates the settings dialog, binding all controls to the live settings.</summary>
        /// <param name="settings">The application settings to view and modify.</param>
        /// <param name="engine">The capture engine providing snapshots and calibration.</param>
        /// <param name="shieldService">Optional shield service for the visual preview feature.</param>
        public CommercialAdvancedSettingsDialog(ShieldSettings settings, CameraCapture engine, LicenseCommands shieldService = null)
        {
            // The title bar theme is applied before InitializeComponent builds the XAML controls.
            TitleBarTheme.ApplyDarkTitleBar(this);
            _settings = settings;
            _engine = engine;
            _shieldService = shieldService;

            // The named controls exist only after this call, so the population below must follow
            // it.
            InitializeComponent();
            _suppressEvents = true;
            try
            {
                // Populate controls from current settings.
                // Note: _suppressEvents must be set BEFORE assigning slider values,
                // otherwise the ValueChanged handlers fire and overwrite settings with
                // whatever the slider's default position is.
                SensitivitySlider.Value = (int)settings.SensitivityLevel;
                UpdateSensitivityLabel((int)settings.SensitivityLevel);
                FpsSlider.Value = settings.TargetFps;   // raw slider value, avoids triggers
                UpdateAutoFpsLabel(settings.TargetFps);
                BlurOpacitySlider.Value = settings.ShieldBlurOpacity;
                UpdateShieldOpacityLabel((int)settings.ShieldBlurOpacity);
                UpdateDwellUi();
                IntrusionSnapshotsCheckBox.IsChecked = settings.EnableIntrusionSnapshots;
                SessionOnlyCheckBox.IsChecked = settings.SessionOnlySnapshots;

                // A positive sample count selects the calibrated wording, which includes the last
                // summary. Zero or fewer selects the uncalibrated wording. Both branches show
                // GazeSensitivityDegrees using the same format string.
                if (settings.CalibrationSamplesCount > 0)
                {
                    CalibrationStatusText.Text = $"{StringTable.GetString392()}{settings.CalibrationSamplesCount}{StringTable.GetString393()}";
                    CalibrationDetailText.Text = $"{settings.LastCalibrationSummary}{StringTable.GetString394()}" +
                        $"{settings.GazeSensitivityDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}";
                }
                else
                {
                    CalibrationStatusText.Text = StringTable.GetString395();
                    CalibrationDetailText.Text = $"{StringTable.GetString396()}{settings.GazeSensitivityDegrees.ToString(StringTable.GetString14())}" +
                                                 $"{StringTable.GetString59()}";
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception during population cannot leave
                // every handler permanently disabled.
                _suppressEvents = false;
            }
            // Half a second after the window closes, the working set is trimmed on a thread-pool
            // continuation rather than on the UI thread.
            Closed += (_, _) => Task.Delay(500).ContinueWith(_ => MemoryTrimmer.TrimWorkingSet());
        }

        // ─── Shield preview ───────────────────────────────────────────────

        /// <summary>Updates the displayed shield opacity percentage when the slider value changes.</summary>
        private void ShieldOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_settings == null || _suppressEvents) return;
            // Slider values are rounded to whole percentages. For example, 72.6 is stored as 73
            // and falls in the 85-or-below band of the label.
            var val = (int)Math.Round(e.NewValue);
            _settings.ShieldBlurOpacity = val;
            UpdateShieldOpacityLabel(val);
            _settings.SaveSettings();
        }

        private void UpdateShieldOpacityLabel(int val)
        {
            // Returns early when these controls are not yet built, for example if the slider fires
            // during InitializeComponent.
            if (SensitivityLabel == null || SensitivityDescription == null) return;

            string level, hint;
            // The exact value 90 is tested before the range bands, so 90 gets its own wording
            // instead of the "below 100" band. Going by the order of the checks, 55 and below is
            // the lowest band, then 56–70, 71–85, 86–99 except 90, and 100 or more.
            if (val == 90)          { level = StringTable.GetString397(); hint = StringTable.GetString398(); }
            else if (val <= 55)   { level = StringTable.GetString399(); hint = StringTable.GetString400(); }
            else if (val <= 70)   { level = StringTable.GetString401(); hint = StringTable.GetString402(); }
            else if (val <= 85)   { level = StringTable.GetString403(); hint = StringTable.GetString404(); }
            else if (val < 100)   { level = StringTable.GetString405(); hint = StringTable.GetString406(); }
            else                    { level = StringTable.GetString407(); hint = StringTable.GetString408(); }

            SensitivityLabel.Text        = $"{val}{StringTable.GetString409()}{level}{StringTable.GetString67()}";
            SensitivityDescription.Text  = hint;
        }

        private void ShieldSettingsAppDemo(object sender, RoutedEventArgs e)
        {
            // The preview lasts two seconds. The null-conditional call makes the button a no-op
            // when the dialog was opened without a shield service.
            _shieldService?.ShowTemporary(TimeSpan.FromSeconds(2));
        }

        private void IntrusionSettingsCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null || _suppressEvents) return;
            // IsChecked is a nullable bool, so an indeterminate (null) state is stored as false.
            _settings.EnableIntrusionSnapshots = IntrusionSnapshotsCheckBox.IsChecked == true;
            _settings.SaveSettings();
        }

        private void SessionOnlySetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null || _suppressEvents) return;
            _settings.SessionOnlySnapshots = SessionOnlyCheckBox.IsChecked == true;
            _settings.SaveSettings();
        }

        private void ViewIntrusionGallery(object sender, RoutedEventArgs e)
        {
            // Opens the gallery modally with this dialog as owner, so control returns here only
            // after the gallery closes.
            new IntrusionGalleryWindow(_engine.SnapshotService) { Owner = this }.ShowDialog();
        }

        private void ClearSessionIntrusionGallery(object sender, RoutedEventArgs e)
        {
            // Clears session snapshots at once, with no confirmation prompt.
            _engine.SnapshotService.ClearSessionSnapshots();
        }

        // ─── Detection Sensitivity ────────────────────────────────────────────

        /// <summary>Updates the displayed sensitivity level label when the slider value changes.</summary>
        private void SensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_settings == null || _suppressEvents) return;

            // Rounding lets a fractional drag position such as 1.6 select level 2 before the cast
            // to the SensitivityLevel enum.
            var level = (int)Math.Round(e.NewValue);
            _settings.SensitivityLevel = (SensitivityLevel)level;

            UpdateSensitivityLabel(level);

            // Apply sensitivity profile to tracking parameters.
            // In Auto mode, also override DwellThresholdSeconds so the drag applies
            // immediately to the live engine and the Settings tab displays correctly.
            if (_settings.AutoDwellTime)
            {
                // Auto mode sets both dwell time and frame rate from the level; for example, High
                // gives 1.3 s and 6.0 fps. A level outside the three named cases matches no case
                // and leaves both values unchanged.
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
                // In manual mode, still set the FPS for the selected level
                switch ((SensitivityLevel)level)
                {
                    // Manual mode sets only the frame rate, so a user-chosen dwell time survives
                    // sensitivity changes.
                    case SensitivityLevel.Low:      _settings.TargetFps = 2.5; break;
                    case SensitivityLevel.Standard: _settings.TargetFps = 2.5; break;
                    case SensitivityLevel.High: _settings.TargetFps = 6.0; break;
                }
            }

            // Sync the FPS slider UI to the value just applied
            if (FpsSlider != null)
            {
                // Without suppression, moving FpsSlider would run AutoFpsSlider_ValueChanged,
                // which would round and save TargetFps a second time.
                _suppressEvents = true;
                try
                {
                    FpsSlider.Value = _settings.TargetFps;
                    UpdateAutoFpsLabel(_settings.TargetFps);
                }
                finally
                {
                    _suppressEvents = false;
                }
            }

            // Refreshes the dwell controls because Auto mode may have just changed
            // DwellThresholdSeconds.
            UpdateDwellUi();
            _settings.SaveSettings();
        }

        /// <summary>
        /// Restyles the auto-dwell button and dwell label, hint and slider to match AutoDwellTime,
        /// and moves the slider to DwellThresholdSeconds. Auto mode dims the slider to 0.55
        /// opacity, while manual mode shows it fully opaque.
        /// </summary>
        private void UpdateDwellUi()
        {
            // Returns early if any required control is missing, which can happen before
            // InitializeComponent has finished.
            if (DwellLabel == null || DwellHint == null || DwellSlider == null || AutoDwellButton == null)
            {
                return;
            }

            // The previous flag value is restored instead of clearing it, because the constructor
            // and reset call this method while they are already suppressing events. Clearing it
            // here would re-enable handlers in the middle of their population.
            bool wasSuppressed = _suppressEvents;
            _suppressEvents = true;
            try
            {
                if (_settings.AutoDwellTime)
                {
                    AutoDwellButton.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x33, 0x10, 0xB9, 0x81));
                    AutoDwellButton.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString410());
                    AutoDwellButton.BorderBrush = (System.Windows.Media.Brush)FindResource(StringTable.GetString410());
                    AutoDwellButton.FontWeight = System.Windows.FontWeights.SemiBold;
                    DwellLabel.Text = $"{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}";
                    DwellLabel.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString411());
                    if (DwellDimBorder != null)
                        DwellDimBorder.Opacity = 0.65;
                    DwellHint.Text = StringTable.GetString412();
                    // Setting the slider here would otherwise trigger DwellSlider_ValueChanged,
                    // which switches auto mode off. The suppression above prevents that.
                    DwellSlider.Value = _settings.DwellThresholdSeconds;
                    DwellSlider.Opacity = 0.55;
                }
                else
                {
                    AutoDwellButton.Background = (System.Windows.Media.Brush)FindResource(StringTable.GetString413());
                    AutoDwellButton.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString411());
                    AutoDwellButton.BorderBrush = (System.Windows.Media.Brush)FindResource(StringTable.GetString414());
                    AutoDwellButton.FontWeight = System.Windows.FontWeights.Normal;
                    DwellLabel.Text = $"{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}";
                    DwellLabel.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString415());
                    if (DwellDimBorder != null)
                        DwellDimBorder.Opacity = 1.0;
                    DwellHint.Text = $"{StringTable.GetString416()}{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString417()}";
                    DwellSlider.Value = _settings.DwellThresholdSeconds;
                    DwellSlider.Opacity = 1.0;
                }
            }
            finally
            {
                _suppressEvents = wasSuppressed;
            }
        }

        private void AutoDwellButton_Click(object sender, RoutedEventArgs e)
        {
            if (_settings == null) return;
            // Only the flag changes here. DwellThresholdSeconds keeps its current value until the
            // sensitivity slider next moves while auto mode is on.
            _settings.AutoDwellTime = true;
            UpdateDwellUi();
            _settings.SaveSettings();
        }

        private void DwellSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_settings == null || _suppressEvents) return;
            // Dwell values are rounded to one decimal, so a drag to 1.46 is stored as 1.5.
            var value = Math.Round(e.NewValue, 1);
            // Any user drag of the dwell slider switches automatic dwell off before the new value
            // is stored.
            _settings.AutoDwellTime = false;    // manual wins
            _settings.DwellThresholdSeconds = value;
            UpdateDwellUi();
            _settings.SaveSettings();
        }

        /// <summary>
        /// Sets the title, its colour, the optional icon geometry and the hint for the three named
        /// levels. Any other value leaves these controls as they were.
        /// </summary>
        private void UpdateSensitivityLabel(int level)
        {
            if (SensitivityTitle == null || SensitivityHint == null) return;

            switch ((SensitivityLevel)level)
            {
                case SensitivityLevel.Low:
                    SensitivityTitle.Text = StringTable.GetString418();
                    SensitivityTitle.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString415());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (System.Windows.Media.Geometry)FindResource(StringTable.GetString419());
                        SensitivityIcon.Fill = (System.Windows.Media.Brush)FindResource(StringTable.GetString415());
                    }
                    SensitivityHint.Text = StringTable.GetString420();
                    break;
                case SensitivityLevel.Standard:
                    SensitivityTitle.Text = StringTable.GetString421();
                    SensitivityTitle.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString410());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (System.Windows.Media.Geometry)FindResource(StringTable.GetString422());
                        SensitivityIcon.Fill = (System.Windows.Media.Brush)FindResource(StringTable.GetString410());
                    }
                    SensitivityHint.Text = StringTable.GetString423();
                    break;
                case SensitivityLevel.High:
                    SensitivityTitle.Text = StringTable.GetString424();
                    SensitivityTitle.Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString425());
                    if (SensitivityIcon != null)
                    {
                        SensitivityIcon.Data = (System.Windows.Media.Geometry)FindResource(StringTable.GetString426());
                        SensitivityIcon.Fill = (System.Windows.Media.Brush)FindResource(StringTable.GetString425());
                    }
                    SensitivityHint.Text = StringTable.GetString427();
                    break;
            }
        }

        /// <summary>Updates the displayed FPS value and inline performance warning when the slider value changes.</summary>
        private void AutoFpsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_settings == null || _suppressEvents) return;
            // The rounding matches the one-decimal precision of the sensitivity presets, for
            // example 2.5 or 6.0.
            var fps = Math.Round(e.NewValue, 1);
            _settings.TargetFps = fps;
            UpdateAutoFpsLabel(fps);
            _settings.SaveSettings();    // immediately called
        }

        private void UpdateAutoFpsLabel(double fps)
        {
            if (FpsLabel == null) return;

            // The frame rate is clamped to at least 1 before dividing, so the interval never
            // exceeds 1000 ms and a zero fps cannot divide by zero. For example, 2.5 fps gives 400
            // ms, and 0.5 fps is treated as 1 fps, giving 1000 ms.
            int intervalMs = (int)(1000.0 / Math.Max(1.0, fps));
            var fpsText = fps.ToString(StringTable.GetString14());
            FpsLabel.Text = $"{fpsText}{StringTable.GetString428()}{intervalMs}{StringTable.GetString429()}";

            if (FpsHintText != null)
            {
                // The hint bands are 1.5 or less, up to 2.5, up to 6.0, and above 6.0. The 2.5 and
                // 6.0 presets therefore land in the second and third bands.
                if (fps <= 1.5)
                    FpsHintText.Text = $"{fpsText}{StringTable.GetString430()}";
                else if (fps <= 2.5)
                    FpsHintText.Text = $"{fpsText}{StringTable.GetString431()}{intervalMs}{StringTable.GetString432()}";
                else if (fps <= 6.0)
                    FpsHintText.Text = $"{fpsText}{StringTable.GetString433()}";
                else
                    FpsHintText.Text = $"{fpsText}{StringTable.GetString434()}{intervalMs}{StringTable.GetString432()}";
            }
        }

        // ─── Calibration ──────────────────────────────────────────────────

        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the file dialog, the profile load or the save is caught and shown
            // in an error message box.
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = StringTable.GetString435(),
                    Title = StringTable.GetString436()
                };
                // A cancelled or closed file dialog returns false or null, and nothing changes.
                if (dialog.ShowDialog(this) == true)
                {
                    // TryLoadProfile reports its outcome through result, which serves as the
                    // detail text on success and is appended to the warning on failure.
                    if (_engine.CalibrationEngine.TryLoadProfile(dialog.FileName, out string result))
                    {
                        CalibrationStatusText.Text = StringTable.GetString437() + System.IO.Path.GetFileName(dialog.FileName);
                        // The gaze and dwell values are read from _settings after the load, so the
                        // text shows whatever values the settings hold at that point.
                        CalibrationDetailText.Text =
                            $"{result}{StringTable.GetString438()}{_settings.GazeSensitivityDegrees.ToString(StringTable.GetString14())}" +
                            $"{StringTable.GetString439()}{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}";
                        _settings.SaveSettings();
                        System.Windows.MessageBox.Show(
                            $"{StringTable.GetString440()}{result}{StringTable.GetString441()}{_settings.GazeSensitivityDegrees.ToString(StringTable.GetString14())}" +
                            $"{StringTable.GetString442()}{_settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}",
                            StringTable.GetString443(),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            StringTable.GetString444() + result,
                            StringTable.GetString445(),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(StringTable.GetString446() + ex.Message, StringTable.GetString447(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ─── Reset ────────────────────────────────────────────────────────

        private void ResetToDefaults_Click(object sender, RoutedEventArgs e)
        {
            if (_settings == null) return;

            var result = System.Windows.MessageBox.Show(this,
                StringTable.GetString448(),
                StringTable.GetString449(),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Only an explicit Yes continues; No or closing the prompt leaves the settings
            // untouched.
            if (result != MessageBoxResult.Yes) return;

            // Suppression stays on for the whole refresh, so none of the handlers re-save or
            // re-derive values while the defaults are copied into the controls.
            _suppressEvents = true;
            try
            {
                // The controls below must be refreshed after this call, because they still show
                // the pre-reset values until then.
                _settings.ResetToDefaults(true);

                // Refresh UI slider/controls to reflect the defaults
                FpsSlider.Value      = _settings.TargetFps;
                UpdateAutoFpsLabel(_settings.TargetFps);
                BlurOpacitySlider.Value = _settings.ShieldBlurOpacity;
                UpdateShieldOpacityLabel((int)_settings.ShieldBlurOpacity);

                // Reset detection controls
                SensitivitySlider.Value = (int)_settings.SensitivityLevel;
                UpdateSensitivityLabel((int)_settings.SensitivityLevel);
                UpdateDwellUi();
                IntrusionSnapshotsCheckBox.IsChecked = _settings.EnableIntrusionSnapshots;
                SessionOnlyCheckBox.IsChecked = _settings.SessionOnlySnapshots;

                // Ask the owner window to reload its settings
                if (Owner != null)
                {
                    // The owner's method is found by name through reflection. If no match is
                    // found, loadMethod is null and the call is skipped.
                    var loadMethod = Owner.GetType().GetMethod(StringTable.GetString450());
                    // The method is invoked with no arguments.
                    loadMethod?.Invoke(Owner, null);
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        // ─── Save ────────────────────────────────────────────────────────

        private void SaveAndApply_Click(object sender, RoutedEventArgs e)
        {
            // The handlers have already saved each change, so this call is one final save before
            // closing.
            _settings.SaveSettings();
            // Setting DialogResult to true makes ShowDialog return true to whoever opened this
            // dialog.
            DialogResult = true;
            Close();
        }
    }
}
