/*
 * Lets the user activate or deactivate a license key and shows the current license or trial state.
 * RefreshLicenseStatus reads LicenseManager.LicenseInfo and sets the controls for either the
 * licensed or the unlicensed layout. The activate and deactivate handlers call the manager
 * asynchronously, lock their controls while waiting, and refresh the layout once the call returns.
 * A successful activation closes the dialog shortly after.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using App.Calibration;
using App2;

namespace ShoulderSurfingApp.UI
{
    public partial class LicenseDialog : Window
    {
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Three fixed brushes colour MessageText by outcome: success, pending or warning, and
        /// error.
        /// </summary>
        private readonly System.Windows.Media.SolidColorBrush _successBrush =
            new(System.Windows.Media.Color.FromRgb(0x7E, 0xE7, 0x87));

        private readonly System.Windows.Media.SolidColorBrush _warningBrush =
            new(System.Windows.Media.Color.FromRgb(0xF5, 0xA5, 0x24));

        private readonly System.Windows.Media.SolidColorBrush _errorBrush =
            new(System.Windows.Media.Color.FromRgb(0xFF, 0x7B, 0x72));

        public LicenseDialog(LicenseManager licenseManager)
        {
            TitleBarTheme.ApplyDarkTitleBar(this);
            InitializeComponent();
            _licenseManager = licenseManager;
            // Runs after InitializeComponent because it writes to the named controls that call
            // creates.
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Rewrites the controls on each call, so it can follow any state change. Each branch sets
        /// its own message, which callers may overwrite afterwards.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            var info = _licenseManager.LicenseInfo;
            HwidText.Text = info.MachineHwid;
            StatusText.Text = info.StatusSummary;
            
            if (info.IsLicensed)
            {
                KeyTextBox.Text = info.LicenseKey;
                KeyTextBox.IsEnabled = false;
                KeyLabel.Text = StringTable.GetString0();

                KeyPanel.Visibility = Visibility.Visible;
                // Shows the email when present, else the name, else a fallback text from the
                // string table.
                CustomerText.Text = !string.IsNullOrEmpty(info.CustomerEmail) ? info.CustomerEmail : 
                                        (!string.IsNullOrEmpty(info.CustomerName) ? info.CustomerName : StringTable.GetString1());

                ActivateButton.Content = StringTable.GetString2();
                ActivateButton.IsEnabled = false;
                // TryFindResource returns null for a missing key, and the button then keeps its
                // current style.
                var activeStyle = TryFindResource(StringTable.GetString3()) as Style;
                if (activeStyle != null) ActivateButton.Style = activeStyle;
                ActivateButton.Visibility = Visibility.Visible;
                
                DeactivateButton.Visibility = Visibility.Visible;

                MessageText.Text = StringTable.GetString4();
                MessageText.Foreground = _successBrush;
            }
            else
            {
                KeyTextBox.Text = string.Empty;
                KeyTextBox.IsEnabled = true;
                KeyLabel.Text = StringTable.GetString5();

                KeyPanel.Visibility = Visibility.Collapsed;

                ActivateButton.Content = StringTable.GetString6();
                ActivateButton.IsEnabled = true;
                var primaryStyle = TryFindResource(StringTable.GetString7()) as Style;
                if (primaryStyle != null) ActivateButton.Style = primaryStyle;
                ActivateButton.Visibility = Visibility.Visible;

                DeactivateButton.Visibility = Visibility.Collapsed;

                if (info.IsTrialActive)
                {
                    // The trial message wraps the remaining time from TrialFormattedTime between
                    // two fixed texts.
                    MessageText.Text = StringTable.GetString8() + info.TrialFormattedTime + StringTable.GetString9();
                    MessageText.Foreground = _successBrush;
                }
                else
                {
                    MessageText.Text = StringTable.GetString10();
                    MessageText.Foreground = _warningBrush;
                }
            }
        }

        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string key = KeyTextBox.Text.Trim();
            // An empty or blank key stops here with the controls still enabled and no call made.
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageText.Text = StringTable.GetString512();
                MessageText.Foreground = _warningBrush;
                return;
            }

            // Input is locked while the request is awaited so the same key cannot be sent twice.
            ActivateButton.IsEnabled = false;
            KeyTextBox.IsEnabled = false;
            MessageText.Text = StringTable.GetString513();
            MessageText.Foreground = _warningBrush;

            try
            {
                var result = await _licenseManager.ActivateLicenseAsync(key);
                // The result is a pair: Item1 is the success flag and Item2 the message to show.
                var success = result.Item1;
                var message = result.Item2;

                if (success)
                {
                    // Refresh runs first so the licensed layout is in place; the returned message
                    // then replaces the one Refresh wrote.
                    RefreshLicenseStatus();
                    MessageText.Text = message;
                    MessageText.Foreground = _successBrush;
                    
                    if (CloseButton != null)
                        CloseButton.Content = StringTable.GetString514();
                        
                    await Task.Delay(1200);
                    // The dialog may have been closed during the 1200 ms pause, so Close is only
                    // called while it is still loaded.
                    if (this.IsLoaded) this.Close();
                }
                else
                {
                    MessageText.Text = message;
                    MessageText.Foreground = _errorBrush;
                    // Here and in the catch block below, input is unlocked so the user can correct
                    // the key and retry.
                    ActivateButton.IsEnabled = true;
                    KeyTextBox.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageText.Text = StringTable.GetString515() + ex.Message;
                MessageText.Foreground = _errorBrush;
                ActivateButton.IsEnabled = true;
                KeyTextBox.IsEnabled = true;
            }
        }

        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                StringTable.GetString516(), 
                StringTable.GetString517(), 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);
                
            if (result != MessageBoxResult.Yes) return;

            DeactivateButton.IsEnabled = false;
            MessageText.Text = StringTable.GetString518();
            MessageText.Foreground = _warningBrush;
            
            try
            {
                var deactResult = await _licenseManager.DeactivateLicenseAsync();
                // Item1 is not read here; the refreshed layout shows the resulting state, and
                // Item2 replaces its message.
                RefreshLicenseStatus();
                MessageText.Text = deactResult.Item2;
                MessageText.Foreground = _warningBrush;
            }
            catch (Exception ex)
            {
                MessageText.Text = StringTable.GetString519() + ex.Message;
                MessageText.Foreground = _errorBrush;
            }
            finally
            {
                // The finally block re-enables the button whether the call succeeded or threw.
                DeactivateButton.IsEnabled = true;
            }
        }

        private void PurchaseLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system open the target with its default handler; any
                // failure to launch is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = StringTable.GetString11(),
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
