/*
 * Runs a 30-minute trial countdown, a short solo test and a paid license for a WPF app, keeping
 * the state in two places: encrypted JSON in a per-user registry value and an encrypted backup
 * file. LoadLicenseState merges the two records, keeping the most restrictive values, and spots a
 * clock that was set back. It then starts a one-second DispatcherTimer that counts down either the
 * trial or the solo test and saves progress every five ticks. Activation, validation and
 * deactivation POST form data to the license server through one shared HttpClient. They rewrite
 * the registry record and raise LicenseStatusChanged. BindHost links a settings view model and a
 * presence monitor, whose guard asks HasActiveProtection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using App2;

namespace App.Calibration
{
    /// <summary>
    /// Trial timer and license tracking
    /// Stores all data in encrypted form to prevent hacking
    /// </summary>
    public class LicenseManager
    {
        #region Constants

        private const string REGISTRY_PATH = @"Software\ShoulderSurfingApp";
        private const string LICENSE_DATA_KEY = "LicenseBlob";
        /// <summary>
        /// Starting trial budget for a first run; LicenseRecord and TrialRecord also default their
        /// remaining seconds to 1800 when the JSON lacks that field.
        /// </summary>
        public const int TrialDurationSeconds = 1800; // 30 minutes
        public const int SoloTestDurationSeconds = 60; // 1 minute
        public const int RevalidationDays = 30;
        public const string StoreId = "1435692";
        public const string StoreVariantId = "1435736";

        /// <summary>
        /// ActivateLicenseAsync compares the product id string from the activation response against
        /// these entries; a response with no product id is not rejected by this check.
        /// </summary>
        public static readonly string[] AllowedProductIds = new string[]
        {
            StringTable.GetString25(),
            StringTable.GetString26()
        };

        // LemonSqueezy API endpoints
        private const string ACTIVATION_URL = "https://api.lemonsqueezy.com/v1/licenses/activate";
        private const string VALIDATION_URL = "https://api.lemonsqueezy.com/v1/licenses/validate";
        private const string DEACTIVATION_URL = "https://api.lemonsqueezy.com/v1/licenses/deactivate";

        /// <summary>
        /// One client is shared by all instances and requests. A request that runs past the
        /// 15-second timeout surfaces as TaskCanceledException, which ActivateLicenseAsync turns
        /// into its own failure message.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // Persistent backup storage (ProgramData)
        private static readonly string BACKUP_DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            StringTable.GetString27());

        /// <summary>
        /// The backup under CommonApplicationData is protected with LocalMachine scope, so any
        /// account on the machine can read it back. The LocalAppData fallback uses the same folder
        /// and file names but CurrentUser scope.
        /// </summary>
        private static readonly string BACKUP_FILE = Path.Combine(BACKUP_DIR, StringTable.GetString28());

        // Additional entropy for the backup encryption
        private static readonly byte[] BACKUP_SECRET = Encoding.UTF8.GetBytes(StringTable.GetString29());

        /// <summary>
        /// Default headers are set once, before any request can run, because headers on the shared
        /// client go out with every POST this class makes.
        /// </summary>
        static LicenseManager()
        {
            // Initialize HTTP client headers
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(StringTable.GetString30()));
            _httpClient.DefaultRequestHeaders.Add(StringTable.GetString31(), StringTable.GetString32());
        }

        #endregion

        #region Fields

        /// <summary>
        /// Created lazily by StartTrialTimer and set to null by Shutdown; a later StartTrialTimer
        /// then builds a new timer.
        /// </summary>
        private DispatcherTimer? _trialTimer;
        /// <summary>
        /// Counts trial ticks since the last PersistState; it is reset to 0 on reaching 5.
        /// </summary>
        private int _ticksSinceSave;
        /// <summary>
        /// Stays null until BindHost runs. LoadLicenseState first runs from the constructor, before
        /// any host is bound, so its view-model updates are skipped on that first call.
        /// </summary>
        private ShieldSettings? _viewModel;
        private PresenceMonitor? _stateMachine;

        #endregion

        #region Properties

        /// <summary>
        /// One mutable instance for the object's whole lifetime; every event passes this same
        /// object, so subscribers see changes made after the event fired.
        /// </summary>
        public LicenseState LicenseInfo { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the trial expires, after activation, after deactivation and when validation
        /// revokes the license.
        /// </summary>
        public event Action<LicenseState>? LicenseStatusChanged;
        /// <summary>
        /// Raised on every counted timer tick and also when a solo test starts or ends, so
        /// listeners can refresh countdown displays.
        /// </summary>
        public event Action<LicenseState>? TrialTick;
        public event Action<bool>? SoloTestChanged;

        #endregion

        /// <summary>
        /// The constructor loads state at once, which can start the DispatcherTimer. That timer
        /// binds to the current thread's dispatcher, so the object should be built on the UI
        /// thread.
        /// </summary>
        public LicenseManager()
        {
            LicenseInfo = new LicenseState();
            LoadLicenseState();
        }

        #region Test Mode (Internal)

        /// <summary>
        /// The monitor receives HasActiveProtection as a delegate, so each check reads the current
        /// license and trial flags rather than a copy. Calling this again replaces both references.
        /// </summary>
        public void BindHost(ShieldSettings vm, PresenceMonitor? stateMachine = null)
        {
            _viewModel = vm;
            _stateMachine = stateMachine;

            _stateMachine?.SetGuard(HasActiveProtection);
        }

        /// <summary>
        /// When unlicensed, the solo test gets 60 seconds, and those ticks replace trial ticks, so
        /// the trial countdown pauses meanwhile. When licensed, the value is 0, and OnTrialTick
        /// returns before the solo branch, so the test never ends by itself.
        /// </summary>
        public void StartSoloTest()
        {
            LicenseInfo.IsSoloTestingActive = true;
            // Unlimited if licensed, 60s limit in trial mode
            LicenseInfo.SoloTestSecondsRemaining = LicenseInfo.IsLicensed ? 0 : 60;

            if (_viewModel != null)
            {
                _viewModel.SoloTestMode = true;
            }

            // Monitoring is stopped when a solo test starts; EndSoloTest stops it as well.
            _stateMachine?.StopMonitoring();

            SoloTestChanged?.Invoke(true);
            TrialTick?.Invoke(LicenseInfo);
        }

        public void EndSoloTest()
        {
            LicenseInfo.IsSoloTestingActive = false;
            LicenseInfo.SoloTestSecondsRemaining = 0;

            if (_viewModel != null)
            {
                _viewModel.SoloTestMode = false;
            }

            _stateMachine?.StopMonitoring();

            SoloTestChanged?.Invoke(false);
            TrialTick?.Invoke(LicenseInfo);
        }

        /// <summary>
        /// Either flag counts as active, so a view model left in solo mode is switched off even
        /// when LicenseInfo disagrees.
        /// </summary>
        public void ToggleSoloTest()
        {
            if (LicenseInfo.IsSoloTestingActive || (_viewModel != null && _viewModel.SoloTestMode))
            {
                EndSoloTest();
            }
            else
            {
                StartSoloTest();
            }
        }

        #endregion

        #region Trial State

        /// <summary>
        /// Load the license and trial state from the registry and the backup file
        /// </summary>
        public void LoadLicenseState()
        {
            // When the checker reports tampering, the trial is marked inactive with no seconds
            // before the stored records are read.
            if (TamperChecker.IsTampered())
            {
                LicenseInfo.TamperDetected = true;
                LicenseInfo.IsTrialActive = false;
                LicenseInfo.TrialSecondsRemaining = 0;
            }

            // The HWID is recomputed on each load and written into both records when they are
            // saved.
            string hwid = GetMachineHWID();
            LicenseInfo.MachineHwid = hwid;

            LicenseRecord? record = LoadFromRegistry();
            TrialRecord? backup = LoadBackupData();
            DateTime now = DateTime.UtcNow;
            long nowUnix = new DateTimeOffset(now).ToUnixTimeSeconds();

            // These defaults apply only when neither store returns a record; they become the
            // first-run values.
            long installTimestamp = nowUnix;
            long lastSeenTimestamp = nowUnix;
            int secondsRemaining = TrialDurationSeconds;
            bool hasHistory = false;

            // Example of the merge: registry says 1200 seconds left and backup says 900, so 900 is
            // used. The earlier install time and the later last-seen time also win, so deleting
            // one store does not restore time.
            if (record != null && backup != null)
            {
                // Use the most restrictive values so that removing one store does not reset the trial
                installTimestamp = Math.Min(record.InstallTimestamp, backup.FirstInstallTimestamp);
                // The later of the two last-seen times feeds the clock-rollback check below.
                lastSeenTimestamp = Math.Max(record.LastRunTimestamp, backup.LastSeenTimestamp);
                secondsRemaining = Math.Min(record.TrialSecondsRemaining, backup.TrialSecondsRemaining);
                hasHistory = true;
            }
            else if (record != null)
            {
                installTimestamp = record.InstallTimestamp;
                lastSeenTimestamp = record.LastRunTimestamp;
                secondsRemaining = record.TrialSecondsRemaining;
                hasHistory = true;
            }
            else if (backup != null)
            {
                installTimestamp = backup.FirstInstallTimestamp;
                lastSeenTimestamp = backup.LastSeenTimestamp;
                secondsRemaining = backup.TrialSecondsRemaining;
                hasHistory = true;
            }

            // First-run path: both stores are written with a full trial, the timer starts, and the
            // method returns early.
            if (!hasHistory)
            {
                // First run on this machine
                record = new LicenseRecord
                {
                    InstallTimestamp = nowUnix,
                    LastRunTimestamp = nowUnix,
                    LastValidatedTimestamp = 0,
                    TrialSecondsRemaining = TrialDurationSeconds,
                    Hwid = hwid,
                    LicenseKey = string.Empty,
                    InstanceId = string.Empty,
                    CustomerEmail = string.Empty,
                    IsLicensed = false
                };
                SaveToRegistry(record);
                SaveBackupData(new TrialRecord
                {
                    FirstInstallTimestamp = nowUnix,
                    LastSeenTimestamp = nowUnix,
                    TrialSecondsRemaining = TrialDurationSeconds,
                    HwidHash = hwid
                });

                LicenseInfo.InstallationDate = now;
                LicenseInfo.LastRunDate = now;
                LicenseInfo.IsLicensed = false;
                LicenseInfo.IsTrialActive = true;
                LicenseInfo.TrialSecondsRemaining = TrialDurationSeconds;
                LicenseInfo.TamperDetected = false;
                StartTrialTimer();
                return;
            }

            // The record is null here only when the backup alone survived. The registry record is
            // rebuilt from the backup's values with empty license fields and is saved below.
            if (record == null)
            {
                record = new LicenseRecord
                {
                    InstallTimestamp = installTimestamp,
                    LastRunTimestamp = nowUnix,
                    LastValidatedTimestamp = 0,
                    TrialSecondsRemaining = secondsRemaining,
                    Hwid = hwid,
                    LicenseKey = string.Empty,
                    InstanceId = string.Empty,
                    CustomerEmail = string.Empty,
                    IsLicensed = false
                };
            }
            else
            {
                // The merged, earliest install time is written back so the registry cannot keep a
                // later one.
                record.InstallTimestamp = installTimestamp;
            }

            DateTime installDate = DateTimeOffset.FromUnixTimeSeconds(installTimestamp).UtcDateTime;
            DateTime lastRunDate = DateTimeOffset.FromUnixTimeSeconds(lastSeenTimestamp).UtcDateTime;

            LicenseInfo.InstallationDate = installDate;
            LicenseInfo.LastRunDate = lastRunDate;
            // The ?? guards cover JSON that carried explicit nulls, which deserialization assigns
            // despite the non-null property defaults.
            LicenseInfo.LicenseKey = record.LicenseKey ?? string.Empty;
            LicenseInfo.InstanceId = record.InstanceId ?? string.Empty;
            LicenseInfo.CustomerEmail = record.CustomerEmail ?? string.Empty;
            LicenseInfo.CustomerName = record.CustomerName ?? string.Empty;

            // A value of 0 means never validated, and LastValidatedDate is then left untouched.
            if (record.LastValidatedTimestamp > 0)
            {
                LicenseInfo.LastValidatedDate = DateTimeOffset.FromUnixTimeSeconds(record.LastValidatedTimestamp).UtcDateTime;
            }

            // A one-hour tolerance applies. Example: last seen 12:00 UTC and now 10:30 gives 10:30
            // < 11:00, so tampering is flagged. A time of 11:30 passes. This branch saves nothing,
            // so the stored last-seen time stays ahead and keeps tripping the check until the
            // clock catches up.
            if (now < lastRunDate.AddHours(-1))
            {
                // System clock was turned back
                LicenseInfo.TamperDetected = true;
                LicenseInfo.IsTrialActive = false;
                LicenseInfo.TrialSecondsRemaining = 0;
            }
            else
            {
                // Both stores get the current time and the merged remaining seconds, so the more
                // restrictive value is copied into each store.
                record.LastRunTimestamp = nowUnix;
                record.TrialSecondsRemaining = secondsRemaining;
                SaveToRegistry(record);
                SaveBackupData(new TrialRecord
                {
                    FirstInstallTimestamp = installTimestamp,
                    LastSeenTimestamp = nowUnix,
                    TrialSecondsRemaining = secondsRemaining,
                    HwidHash = hwid
                });

                // The value is clamped because a stored record could hold a negative count.
                LicenseInfo.TrialSecondsRemaining = Math.Max(0, secondsRemaining);

                // Licensed mode needs both the stored flag and a non-blank key; the flag alone is
                // not enough.
                if (record.IsLicensed && !string.IsNullOrWhiteSpace(record.LicenseKey))
                {
                    LicenseInfo.IsLicensed = true;
                    LicenseInfo.IsTrialActive = false;
                    LicenseInfo.IsSoloTestingActive = false;
                    LicenseInfo.SoloTestSecondsRemaining = 0;
                    if (_viewModel != null)
                    {
                        _viewModel.SoloTestMode = false;
                    }

                    // Revalidation is due after seven days. A missing date falls back to
                    // DateTime.MinValue, so a never-validated license is always due. The task is
                    // fire-and-forget, and ValidateLicenseAsync catches its own exceptions.
                    if ((now - (LicenseInfo.LastValidatedDate ?? DateTime.MinValue)).TotalDays >= 7)
                    {
                        _ = ValidateLicenseAsync();
                    }
                }
                else if (TryBypassValidationForDev(record.LicenseKey))
                {
                    LicenseInfo.IsLicensed = true;
                    LicenseInfo.IsTrialActive = false;
                    LicenseInfo.IsSoloTestingActive = false;
                    LicenseInfo.SoloTestSecondsRemaining = 0;
                    if (_viewModel != null)
                    {
                        _viewModel.SoloTestMode = false;
                    }
                }
                else
                {
                    LicenseInfo.IsLicensed = false;
                    // The trial stays active only while seconds remain; 0 leaves it expired.
                    LicenseInfo.IsTrialActive = secondsRemaining > 0;
                }
            }

            // StartTrialTimer returns at once when licensed. In the tamper branch the timer still
            // runs, but its ticks only matter for a solo test because the trial is inactive.
            StartTrialTimer();
        }

        /// <summary>
        /// Safe to call repeatedly: the timer is created once and only started when not already
        /// running. Background priority keeps ticks behind input and rendering work.
        /// </summary>
        private void StartTrialTimer()
        {
            if (LicenseInfo.IsLicensed)
                return;

            if (_trialTimer == null)
            {
                _trialTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _trialTimer.Tick += OnTrialTick;
            }

            if (!_trialTimer.IsEnabled)
            {
                _trialTimer.Start();
            }
        }

        /// <summary>
        /// Order of checks: a licensed state stops the timer, an active solo test consumes the
        /// tick, and otherwise the trial is counted down.
        /// </summary>
        private void OnTrialTick(object? sender, EventArgs e)
        {
            if (LicenseInfo.IsLicensed)
            {
                _trialTimer?.Stop();
                return;
            }

            if (LicenseInfo.IsSoloTestingActive)
            {
                if (LicenseInfo.SoloTestSecondsRemaining > 0)
                {
                    LicenseInfo.SoloTestSecondsRemaining--;
                }

                // Example: 1 second left is decremented to 0 on this tick, so EndSoloTest runs in
                // the same tick.
                if (LicenseInfo.SoloTestSecondsRemaining <= 0)
                {
                    EndSoloTest();
                }

                TrialTick?.Invoke(LicenseInfo);
                return;
            }

            if (LicenseInfo.IsTrialActive)
            {
                if (LicenseInfo.TrialSecondsRemaining > 0)
                {
                    LicenseInfo.TrialSecondsRemaining--;
                }

                // Expiry: the zero count is saved, the timer stops, and LicenseStatusChanged fires
                // once; later StartTrialTimer calls restart the timer.
                if (LicenseInfo.TrialSecondsRemaining <= 0)
                {
                    LicenseInfo.TrialSecondsRemaining = 0;
                    LicenseInfo.IsTrialActive = false;
                    PersistState();
                    _trialTimer?.Stop();
                    LicenseStatusChanged?.Invoke(LicenseInfo);
                }
                else
                {
                    // Save progress every 5 seconds
                    _ticksSinceSave++;
                    // With saves every fifth tick, at most about five seconds of trial use go
                    // unsaved if the process ends without Shutdown.
                    if (_ticksSinceSave >= 5)
                    {
                        _ticksSinceSave = 0;
                        PersistState();
                    }
                }

                // TrialTick fires only while the trial or a solo test is running.
                TrialTick?.Invoke(LicenseInfo);
            }
        }

        /// <summary>
        /// Save the current trial state to the registry and the backup file
        /// </summary>
        public void PersistState()
        {
            // Read-modify-write: only remaining seconds, last-run time and the licensed flag are
            // overwritten, so the stored key, instance and customer fields survive. A missing
            // record is rebuilt from LicenseInfo. Any failure is swallowed.
            try
            {
                var data = LoadFromRegistry();
                if (data == null)
                {
                    data = new LicenseRecord
                    {
                        InstallTimestamp = new DateTimeOffset(LicenseInfo.InstallationDate).ToUnixTimeSeconds(),
                        Hwid = LicenseInfo.MachineHwid
                    };
                }

                data.TrialSecondsRemaining = LicenseInfo.TrialSecondsRemaining;
                data.LastRunTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The licensed flag comes from memory, so a license revoked in memory is also
                // cleared on disk here.
                data.IsLicensed = LicenseInfo.IsLicensed;
                SaveToRegistry(data);

                // The backup gets the same remaining seconds, and a missing backup is recreated
                // from the in-memory install date and HWID.
                var backup = LoadBackupData();
                if (backup == null)
                {
                    backup = new TrialRecord
                    {
                        FirstInstallTimestamp = new DateTimeOffset(LicenseInfo.InstallationDate).ToUnixTimeSeconds(),
                        HwidHash = LicenseInfo.MachineHwid
                    };
                }

                backup.TrialSecondsRemaining = LicenseInfo.TrialSecondsRemaining;
                backup.LastSeenTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SaveBackupData(backup);
            }
            catch { }
        }

        /// <summary>
        /// Stops the timer and drops it before the final save, so no tick can run after the state
        /// is persisted.
        /// </summary>
        public void Shutdown()
        {
            _trialTimer?.Stop();
            _trialTimer = null;
            PersistState();
        }

        #endregion

        #region Public API - License Activation

        /// <summary>
        /// Activate license key with LemonSqueezy
        /// </summary>
        public async Task<(bool success, string message)> ActivateLicenseAsync(string licenseKey)
        {
            // A blank key fails at once, without any network call.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, StringTable.GetString520());

            // The trimmed key is used for every check and is the value stored.
            licenseKey = licenseKey.Trim();

            // A key matching the dev patterns is stored without contacting the server. Its
            // instance id is the same marker string that DeactivateLicenseAsync and
            // ValidateLicenseAsync test for to skip their server calls.
            if (TryBypassValidationForDev(licenseKey))
            {
                // Mark as licensed FIRST
                StoreLicenseKey(licenseKey, StringTable.GetString521(), StringTable.GetString522(), StringTable.GetString523());

                // Notify subscribers that license is now active
                LicenseStatusChanged?.Invoke(LicenseInfo);

                return (true, StringTable.GetString524());
            }

            try
            {
                // The instance name sent to the server combines the machine name and this
                // machine's HWID.
                var instanceName = Environment.MachineName + StringTable.GetString306() + LicenseInfo.MachineHwid + StringTable.GetString67();
                var parameters = new Dictionary<string, string>
                {
                    { StringTable.GetString525(), licenseKey },
                    { StringTable.GetString526(), instanceName }
                };

                using var content = new FormUrlEncodedContent(parameters);
                // The body is read whatever the HTTP status, so error replies in JSON can still be
                // parsed for their message.
                var response = await _httpClient.PostAsync(StringTable.GetString527(), content);
                var responseText = await response.Content.ReadAsStringAsync();

                LicenseResponse? activationResponse = null;
                try
                {
                    // A parse failure leaves the response null, which becomes the generic failure
                    // below.
                    activationResponse = JsonSerializer.Deserialize<LicenseResponse>(responseText);
                }
                catch { }

                if (activationResponse == null)
                    return (false, StringTable.GetString528());

                // Success needs both the activated flag and one exact license status string;
                // anything else goes to the error branch.
                if (activationResponse.Activated == true && activationResponse.LicenseKey?.Status == StringTable.GetString529())
                {
                    // Validate product ID matches our app
                    var productId = activationResponse.Meta?.ProductId?.ToString();

                    // A product id that is present but not in AllowedProductIds rejects the key;
                    // the license is then not stored locally.
                    if (!string.IsNullOrEmpty(productId) && !Array.Exists(AllowedProductIds, id => id == productId))
                    {
                        return (false, StringTable.GetString530() + productId + StringTable.GetString531() +
                                       StringTable.GetString25() + StringTable.GetString532() +
                                       StringTable.GetString26() + StringTable.GetString533());
                    }

                    // All validations passed - store license
                    var instanceId = activationResponse.Instance?.Id ?? string.Empty;
                    var email = activationResponse.Meta?.CustomerEmail ?? string.Empty;
                    var name = activationResponse.Meta?.CustomerName ?? string.Empty;

                    // The license is stored first, so subscribers to LicenseStatusChanged already
                    // see licensed state.
                    StoreLicenseKey(licenseKey, instanceId, email, name);
                    LicenseStatusChanged?.Invoke(LicenseInfo);

                    // The customer email is added to the message only when the server returned
                    // one.
                    var details = !string.IsNullOrEmpty(email) ? StringTable.GetString534() + email : string.Empty;
                    return (true, StringTable.GetString535() + details + StringTable.GetString536());
                }
                else
                {
                    // The server's own error text is passed through when present.
                    var errorMsg = activationResponse.Error ?? StringTable.GetString537();
                    return (false, errorMsg);
                }
            }
            catch (HttpRequestException)
            {
                // Exceptions are mapped in order: transport failure, timeout or cancellation, then
                // any other error with its message appended.
                return (false, StringTable.GetString538());
            }
            catch (TaskCanceledException)
            {
                return (false, StringTable.GetString539());
            }
            catch (Exception ex)
            {
                return (false, StringTable.GetString540() + ex.Message);
            }
        }

        /// <summary>
        /// Synchronous wrapper for ActivateLicenseAsync (for backward compatibility)
        /// </summary>
        public bool ActivateLicense(string licenseKey)
        {
            // Task.Run keeps the awaits off the caller's synchronization context, so blocking from
            // the UI thread does not deadlock on that context. Only the success flag survives; the
            // message and any exception are dropped.
            try
            {
                var result = Task.Run(() => ActivateLicenseAsync(licenseKey)).GetAwaiter().GetResult();
                return result.success;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Public API - License Deactivation

        /// <summary>
        /// Deactivate license key with LemonSqueezy (call this when uninstalling)
        /// </summary>
        public async Task<(bool success, string message)> DeactivateLicenseAsync()
        {
            // Only a licensed state with a key can be deactivated; otherwise failure is returned
            // and nothing changes.
            if (!LicenseInfo.IsLicensed || string.IsNullOrEmpty(LicenseInfo.LicenseKey))
                return (false, StringTable.GetString541());

            // Key and instance are captured first because the reload below replaces them in
            // LicenseInfo with the cleared values.
            var licenseKey = LicenseInfo.LicenseKey;
            var instanceId = LicenseInfo.InstanceId;

            // IMMEDIATELY clear the license locally - don't wait for API
            var data = LoadFromRegistry() ?? new LicenseRecord();
            // Local license fields are cleared before any network call, while the install and
            // trial fields are kept.
            data.IsLicensed = false;
            data.LicenseKey = string.Empty;
            data.InstanceId = string.Empty;
            data.CustomerEmail = string.Empty;
            data.CustomerName = string.Empty;
            data.LastValidatedTimestamp = 0;
            // Reloading restores trial mode with the seconds left before licensing, since those
            // were not consumed while licensed. It also restarts the timer when time remains.
            SaveToRegistry(data);

            // Reset to trial mode immediately
            LoadLicenseState();
            LicenseStatusChanged?.Invoke(LicenseInfo);

            // Only try to deactivate on server if real instance exists
            // Dev instances don't exist on server
            if (!string.IsNullOrEmpty(instanceId) && instanceId != StringTable.GetString521())
            {
                // The server call is made only for real instance ids, and its response is ignored;
                // a network error still ends in success.
                try
                {
                    var parameters = new Dictionary<string, string>
                    {
                        { StringTable.GetString525(), licenseKey },
                        { StringTable.GetString542(), instanceId }
                    };

                    using var content = new FormUrlEncodedContent(parameters);
                    await _httpClient.PostAsync(StringTable.GetString543(), content);
                }
                catch
                {
                    // Network error is OK - license already deactivated locally
                }
            }

            // Success is reported once the local license is cleared, whatever the server call did.
            return (true, StringTable.GetString544());
        }

        #endregion

        #region License Validation

        /// <summary>
        /// Validate license with LemonSqueezy in the background
        /// </summary>
        private async Task ValidateLicenseAsync()
        {
            try
            {
                // Validation is skipped when unlicensed, when the key or instance is missing, or
                // for dev instances.
                if (!LicenseInfo.IsLicensed || string.IsNullOrEmpty(LicenseInfo.LicenseKey) ||
                    string.IsNullOrEmpty(LicenseInfo.InstanceId) ||
                    LicenseInfo.InstanceId == StringTable.GetString521())
                    return;

                var parameters = new Dictionary<string, string>
                {
                    { StringTable.GetString525(), LicenseInfo.LicenseKey },
                    { StringTable.GetString542(), LicenseInfo.InstanceId }
                };

                using var content = new FormUrlEncodedContent(parameters);
                var response = await _httpClient.PostAsync(StringTable.GetString545(), content);

                // A non-success HTTP status leaves the license untouched, as an outage would.
                if (!response.IsSuccessStatusCode)
                    return;

                var responseText = await response.Content.ReadAsStringAsync();
                var validationResponse = JsonSerializer.Deserialize<LicenseResponse>(responseText);

                if (validationResponse != null)
                {
                    // A still-valid license gets a fresh validation timestamp in both registry and
                    // memory, restarting the seven-day window used by LoadLicenseState.
                    if (validationResponse.Valid == true && validationResponse.LicenseKey?.Status == StringTable.GetString529())
                    {
                        // License is still valid
                        var data = LoadFromRegistry();
                        if (data != null)
                        {
                            data.LastValidatedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            SaveToRegistry(data);
                            LicenseInfo.LastValidatedDate = DateTime.UtcNow;
                        }
                    }
                    else if (validationResponse.Valid == false &&
                            (validationResponse.LicenseKey?.Status == StringTable.GetString546() ||
                             validationResponse.LicenseKey?.Status == StringTable.GetString547()))
                    {
                        // License has expired or been cancelled
                        Logger.Log(StringTable.GetString548() + validationResponse.LicenseKey?.Status + StringTable.GetString549());

                        // The license is revoked only for two specific statuses; other invalid
                        // replies change nothing. Only the flag and key are cleared. The reload
                        // then finds no license, so it cannot start another validation.
                        var data = LoadFromRegistry();
                        if (data != null)
                        {
                            data.IsLicensed = false;
                            data.LicenseKey = string.Empty;
                            SaveToRegistry(data);
                        }

                        LoadLicenseState();
                        // Subscribers are told after the reload, so they see trial mode.
                        LicenseStatusChanged?.Invoke(LicenseInfo);
                    }
                }
            }
            catch
            {
                // Network error - don't revoke license due to temporary outage
            }
        }

        #endregion

        #region Private Methods - License Storage & Retrieval

        /// <summary>
        /// Store an activated license locally and switch to licensed mode
        /// </summary>
        private void StoreLicenseKey(string licenseKey, string instanceId, string email, string name)
        {
            // Trial counters and install time in an existing record are kept. A missing record
            // gets the current time as install time.
            var data = LoadFromRegistry();
            if (data == null)
            {
                data = new LicenseRecord
                {
                    InstallTimestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds(),
                    Hwid = LicenseInfo.MachineHwid
                };
            }

            long now = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            // The validation timestamp is set to now, so the seven-day revalidation counts from
            // activation.
            data.IsLicensed = true;
            data.LicenseKey = licenseKey;
            data.InstanceId = instanceId;
            data.CustomerEmail = email;
            data.CustomerName = name;
            data.LastValidatedTimestamp = now;
            data.LastRunTimestamp = now;
            SaveToRegistry(data);

            // Licensed mode ends the trial and any solo test in memory, matching the saved record.
            LicenseInfo.IsLicensed = true;
            LicenseInfo.IsTrialActive = false;
            LicenseInfo.IsSoloTestingActive = false;
            LicenseInfo.SoloTestSecondsRemaining = 0;

            if (_viewModel != null)
            {
                _viewModel.SoloTestMode = false;
                // The view model's settings are saved so its cleared solo flag persists.
                _viewModel.SaveSettings();
            }

            LicenseInfo.LicenseKey = licenseKey;
            LicenseInfo.InstanceId = instanceId;
            LicenseInfo.CustomerEmail = email;
            LicenseInfo.CustomerName = name;
            LicenseInfo.LastValidatedDate = DateTime.UtcNow;

            // The timer is stopped but kept; StartTrialTimer would restart it only in an
            // unlicensed state.
            _trialTimer?.Stop();
        }

        /// <summary>
        /// Check whether a license key is a development key
        /// </summary>
        private static bool TryBypassValidationForDev(string licenseKey)
        {
            // Blank keys never count as dev keys.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            licenseKey = licenseKey.Trim().ToUpperInvariant();

            // The key is upper-cased before matching. The two prefix checks ignore case, but the
            // last comparison is exact against the upper-cased key.
            return licenseKey.StartsWith(StringTable.GetString33(), StringComparison.OrdinalIgnoreCase) ||
                   licenseKey.StartsWith(StringTable.GetString34(), StringComparison.OrdinalIgnoreCase) ||
                   licenseKey == StringTable.GetString35();
        }

        /// <summary>
        /// Get machine-specific HWID (stable identifier for this computer)
        /// </summary>
        private static string GetMachineHWID()
        {
            // Reads the first result of each of two WMI queries, keeping a default when a query
            // returns nothing or a null property. The combined text is hashed with SHA-256, the
            // separator string is removed from the hex, and the first 16 characters are split into
            // four groups of four. Example: 0123456789ABCDEF gives 0123, 4567, 89AB and CDEF. Any
            // exception returns one fixed fallback string.
            try
            {
                var cpuId = StringTable.GetString36();
                var driveId = StringTable.GetString37();

                using (var cpuSearcher = new ManagementObjectSearcher(StringTable.GetString38()))
                using (var cpuResults = cpuSearcher.Get())
                {
                    foreach (var obj in cpuResults)
                    {
                        // Each management object is disposed, and the loop stops after the first
                        // entry.
                        using (obj)
                        {
                            cpuId = obj[StringTable.GetString39()]?.ToString()?.Trim() ?? cpuId;
                            break;
                        }
                    }
                }

                using (var driveSearcher = new ManagementObjectSearcher(StringTable.GetString40()))
                using (var driveResults = driveSearcher.Get())
                {
                    foreach (var obj in driveResults)
                    {
                        using (obj)
                        {
                            driveId = obj[StringTable.GetString41()]?.ToString()?.Trim() ?? driveId;
                            break;
                        }
                    }
                }

                var combined = cpuId + StringTable.GetString42() + driveId;
                using (var hash = SHA256.Create())
                {
                    var separator = StringTable.GetString43();
                    var hex = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(combined)))
                        .Replace(separator, StringTable.GetString44())
                        .Substring(0, 16);

                    return StringTable.GetString45() + hex.Substring(0, 4) + separator + hex.Substring(4, 4) +
                           separator + hex.Substring(8, 4) + separator + hex.Substring(12, 4);
                }
            }
            catch
            {
                return StringTable.GetString46();
            }
        }

        /// <summary>
        /// Load license data from registry (encrypted)
        /// </summary>
        private LicenseRecord? LoadFromRegistry()
        {
            // Any failure, whether a missing key, an empty value, a DPAPI error or bad JSON,
            // returns null. LoadLicenseState treats null as a missing store.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString47(), writable: false))
                {
                    if (key is null)
                    {
                        return null;
                    }

                    byte[]? encrypted = key.GetValue(StringTable.GetString48()) as byte[];

                    if (encrypted is null || encrypted.Length == 0)
                    {
                        return null;
                    }

                    // CurrentUser scope means only the same Windows account can decrypt the value;
                    // otherwise this throws and null is returned.
                    byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    return JsonSerializer.Deserialize<LicenseRecord>(Encoding.UTF8.GetString(decrypted));
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Save license data to registry (encrypted)
        /// </summary>
        private void SaveToRegistry(LicenseRecord data)
        {
            // Serialize, encrypt per user, then write as a binary value. Failures are swallowed,
            // so a failed write is silent.
            try
            {
                string json = JsonSerializer.Serialize(data);
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

                // CreateSubKey opens the key or creates it if absent.
                using (var key = Registry.CurrentUser.CreateSubKey(StringTable.GetString47(), writable: true))
                {
                    key?.SetValue(StringTable.GetString48(), encrypted, RegistryValueKind.Binary);
                }
            }
            catch { }
        }

        /// <summary>
        /// Load persistent data from ProgramData backup
        /// </summary>
        private TrialRecord? LoadBackupData()
        {
            try
            {
                // The LocalAppData copy is read only when the ProgramData file does not exist. A
                // ProgramData file that fails to decrypt or parse returns null without trying the
                // fallback.
                if (File.Exists(BACKUP_FILE))
                {
                    var encryptedData = File.ReadAllBytes(BACKUP_FILE);
                    // The entropy passed here must be the same BACKUP_SECRET used when saving, or
                    // decryption fails.
                    var decrypted = ProtectedData.Unprotect(encryptedData, BACKUP_SECRET, DataProtectionScope.LocalMachine);
                    var json = Encoding.UTF8.GetString(decrypted);
                    return JsonSerializer.Deserialize<TrialRecord>(json);
                }
                else
                {
                    // Fallback: check LocalAppData if ProgramData is locked/inaccessible
                    var localAppData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        StringTable.GetString27(),
                        StringTable.GetString28());

                    if (File.Exists(localAppData))
                    {
                        var encryptedData = File.ReadAllBytes(localAppData);
                        var decrypted = ProtectedData.Unprotect(encryptedData, BACKUP_SECRET, DataProtectionScope.CurrentUser);
                        var json = Encoding.UTF8.GetString(decrypted);
                        return JsonSerializer.Deserialize<TrialRecord>(json);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Save persistent data to ProgramData backup location
        /// </summary>
        private void SaveBackupData(TrialRecord data)
        {
            // The LocalAppData fallback runs only if any step of the ProgramData write throws. It
            // protects with CurrentUser scope, matching the fallback read.
            try
            {
                var json = JsonSerializer.Serialize(data);
                var bytes = Encoding.UTF8.GetBytes(json);

                // Ensure directory exists
                if (!Directory.Exists(BACKUP_DIR))
                    Directory.CreateDirectory(BACKUP_DIR);

                // Encrypt and save
                var encrypted = ProtectedData.Protect(bytes, BACKUP_SECRET, DataProtectionScope.LocalMachine);
                // The whole file is replaced, so each save holds exactly one record.
                File.WriteAllBytes(BACKUP_FILE, encrypted);

                // Make hidden
                try
                {
                    // Hidden and System attributes are best effort; a failure here does not
                    // trigger the fallback.
                    File.SetAttributes(BACKUP_FILE, FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
            }
            catch
            {
                // Fallback to LocalAppData if ProgramData is locked/inaccessible
                try
                {
                    var localBackupDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        StringTable.GetString27());

                    // CreateDirectory does nothing if the folder already exists, so no existence
                    // check is needed.
                    Directory.CreateDirectory(localBackupDir);
                    var localBackupFile = Path.Combine(localBackupDir, StringTable.GetString28());

                    var json = JsonSerializer.Serialize(data);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    var encrypted = ProtectedData.Protect(bytes, BACKUP_SECRET, DataProtectionScope.CurrentUser);

                    File.WriteAllBytes(localBackupFile, encrypted);

                    try
                    {
                        File.SetAttributes(localBackupFile, FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Whether protection may run (licensed or trial active)
        /// </summary>
        private bool HasActiveProtection()
        {
            // Protection is allowed while licensed or while trial time remains; an expired,
            // unlicensed trial returns false.
            return LicenseInfo.IsLicensed || LicenseInfo.IsTrialActive;
        }

        #endregion

        #region Classes

        /// <summary>
        /// License data stored encrypted in the registry
        /// </summary>
        public class LicenseRecord
        {
            /// <summary>
            /// All timestamps are Unix seconds in UTC; 0 for LastValidatedTimestamp means never
            /// validated.
            /// </summary>
            public long InstallTimestamp { get; set; }
            public long LastRunTimestamp { get; set; }
            public long LastValidatedTimestamp { get; set; }
            /// <summary>
            /// The 1800 default applies when the JSON has no such field or when a fresh record is
            /// built without setting it.
            /// </summary>
            public int TrialSecondsRemaining { get; set; } = 1800;
            public string LicenseKey { get; set; } = string.Empty;
            public string InstanceId { get; set; } = string.Empty;
            public string CustomerEmail { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string Hwid { get; set; } = string.Empty;
            /// <summary>
            /// LoadLicenseState grants licensed mode only when this is true and LicenseKey is
            /// non-blank.
            /// </summary>
            public bool IsLicensed { get; set; }
        }

        /// <summary>
        /// Backup data to prevent trial reset
        /// Stored in ProgramData as hidden encrypted file
        /// </summary>
        public class TrialRecord
        {
            /// <summary>
            /// Unix seconds in UTC, merged with the registry record by taking the minimum install
            /// time and maximum last-seen time.
            /// </summary>
            public long FirstInstallTimestamp { get; set; }
            public long LastSeenTimestamp { get; set; }
            public int TrialSecondsRemaining { get; set; } = 1800;
            /// <summary>
            /// Holds the string returned by GetMachineHWID as written by this class, with no extra
            /// hashing.
            /// </summary>
            public string HwidHash { get; set; } = string.Empty;
        }

        #endregion
    }
}
