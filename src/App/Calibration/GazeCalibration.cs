/*
 * Keeps a persistent list of user-labelled gaze samples and uses each new label to nudge the
 * detection thresholds held in the shared ShieldSettings object. RecordSample takes the label and
 * the tracked face, turns them into a GazeSample, adjusts the settings by fixed rules for that
 * label, and forwards the sample to GazeCalibrator.Instance. It then saves the settings and the
 * sample list and raises CalibrationTuned. The same sample list, the calibrator and the settings
 * are rebuilt together from the JSON samples file on construction, from a profile file on load, or
 * from defaults on Reset. The list and all of its updates are guarded by syncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App2;

namespace App.Calibration
{
    public class GazeCalibration
    {
        /// <summary>
        /// Shared settings object that every calibration path mutates in place; SaveSettings is
        /// called on it to persist changes.
        /// </summary>
        private readonly ShieldSettings settings;
        /// <summary>
        /// Every recorded or loaded sample, kept in the same order as they were fed to
        /// GazeCalibrator.Instance; only read or changed under syncRoot outside the constructor.
        /// </summary>
        private readonly List<GazeSample> samples = new List<GazeSample>();
        /// <summary>
        /// Lock guarding samples and the sequence of settings changes, saves and event calls made
        /// with them; methods called while holding it rely on Monitor being re-entrant.
        /// </summary>
        private readonly object syncRoot = new object();
        private string lastSummary = StringTable.GetString70();

        /// <summary>
        /// Per-user folder under the roaming ApplicationData path where the samples file lives; it
        /// is created on first save.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString27());

        private static readonly string SamplesFilePath = Path.Combine(DataDirectory, StringTable.GetString110());

        /// <summary>
        /// Backing delegate for CalibrationTuned; the custom accessors below update it without a
        /// lock.
        /// </summary>
        private System.Action<GazeSample, string> calibrationTuned;

        public event System.Action<GazeSample, string> CalibrationTuned
        {
            // Reads the current delegate, builds the combined one and swaps it in only if no other
            // thread changed the field meanwhile; otherwise it loops and retries with the fresh
            // value.
            add
            {
                System.Action<GazeSample, string> current, combined;
                do
                {
                    current = calibrationTuned;
                    combined = (System.Action<GazeSample, string>)System.Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref calibrationTuned, combined, current) != current);
            }
            // Same compare-and-swap retry as add, so a concurrent add and remove cannot overwrite
            // each other's result.
            remove
            {
                System.Action<GazeSample, string> current, remaining;
                do
                {
                    current = calibrationTuned;
                    remaining = (System.Action<GazeSample, string>)System.Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref calibrationTuned, remaining, current) != current);
            }
        }

        public IReadOnlyList<GazeSample> Samples
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new samples
            // are being recorded.
            get { lock (syncRoot) return samples.ToList(); }
        }

        public int SampleCount
        {
            get { lock (syncRoot) return samples.Count; }
        }

        public string LastSummary
        {
            get => lastSummary;
            private set => lastSummary = value;
        }

        /// <summary>
        /// Starts from the summary stored in settings, or a fallback text when it is null or empty;
        /// LoadSamples then replaces it if the samples file holds any samples.
        /// </summary>
        public GazeCalibration(ShieldSettings s)
        {
            settings = s;
            LastSummary = string.IsNullOrEmpty(s.LastCalibrationSummary) ? StringTable.GetString53() : s.LastCalibrationSummary;
            // LoadSamples runs before any other thread can reach this instance, so it does not
            // take the lock.
            LoadSamples();
            // With no samples on disk, a default profile file, if one is found, seeds both samples
            // and settings.
            if (samples.Count == 0)
                TryLoadDefault();
        }

        /// <summary>
        /// Builds one labelled sample, applies the tuning rules for its type, and persists
        /// everything before returning; message receives a prefix plus the joined adjustment texts.
        /// The whole method, including the CalibrationTuned handlers, runs inside syncRoot.
        /// </summary>
        public GazeSample RecordSample(SampleType sampleType, TrackedFace face, int frameWidth, int frameHeight, out string message)
        {
            lock (syncRoot)
            {
                var sample = new GazeSample
                {
                    Type = sampleType,
                    Timestamp = DateTime.UtcNow
                };

                // Copies the tracker's measurements so the tuning rules below can read them from
                // the sample.
                if (face != null)
                {
                    sample.NormalizedX = face.NormalizedX;
                    sample.DistanceMeters = face.EstimatedDistanceMeters;
                    sample.HeadYaw = face.Yaw;
                    sample.HeadPitch = face.Pitch;
                    sample.FacialAsymmetryIndex = face.FacialAsymmetryIndex;
                    sample.CorrectedHeadYaw = face.CorrectedYaw;
                    sample.EyeYaw = face.EyeYaw;
                    sample.EyePitch = face.EyePitch;
                    sample.EyeConfidence = face.EyeConfidence;
                    sample.NormPupilX = face.NormHorizontalPupilDisp;
                    sample.NormPupilY = face.NormVerticalPupilDisp;
                    sample.TotalGazeYaw = face.TotalGazeYaw;
                    sample.TotalGazePitch = face.TotalGazePitch;
                    sample.ScreenTargetYaw = face.ScreenTargetYaw;
                    sample.GazeErrorYaw = face.GazeErrorYaw;
                    sample.ScreenRelativeEyeDirection = face.ScreenRelativeEyeDirection;
                    sample.GateResult = face.GateResult;
                    sample.GateTag = face.GateTag;
                    sample.WasLookingAtScreen = face.IsLookingAtScreen;
                    sample.DwellSeconds = face.DwellSeconds;
                }
                else
                {
                    // Without a face, only these fields are set explicitly; every other
                    // measurement keeps the value a new GazeSample has.
                    sample.NormalizedX = 0;
                    sample.DistanceMeters = 1;
                    sample.HeadYaw = 0;
                    sample.HeadPitch = 0;
                    sample.EyePitch = 0;
                    sample.GateTag = StringTable.GetString71();
                    sample.WasLookingAtScreen = false;
                }

                string adjustmentText;
                // A false alarm means a warning fired for someone not looking, so these rules only
                // tighten: lower the yaw threshold, raise the pitch phone threshold, lengthen
                // dwell.
                if (sampleType == SampleType.FalseAlarm)
                {
                    var adjustments = new List<string>();
                    // Uses the gaze error when the tracker supplied a nonzero one, otherwise the
                    // corrected head yaw. Example: GazeErrorYaw 0 and CorrectedHeadYaw -20 give
                    // yawError 20.
                    double yawError = Math.Abs(sample.GazeErrorYaw != 0 ? sample.GazeErrorYaw : sample.CorrectedHeadYaw);
                    // Only errors close to the current threshold (up to 4 degrees over it) move it
                    // to just under the error. Example: threshold 30, yawError 20 gives target
                    // round(18.5) = 18.5 within [12, 36], so the threshold becomes min(30, 18.5) =
                    // 18.5.
                    if (yawError > 0.1 && yawError <= settings.GazeYawThresholdDegrees + 4)
                    {
                        double target = Math.Clamp(Math.Round(yawError - 1.5, 1), 12, 36);
                        settings.GazeYawThresholdDegrees = Math.Min(settings.GazeYawThresholdDegrees, target);
                        adjustments.Add($"{StringTable.GetString72()}{settings.GazeYawThresholdDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }
                    else
                    {
                        // Otherwise the threshold steps down by one degree with a floor of 14; for
                        // example 30 becomes 29.
                        settings.GazeYawThresholdDegrees = Math.Max(14, Math.Round(settings.GazeYawThresholdDegrees - 1, 1));
                        adjustments.Add($"{StringTable.GetString72()}{settings.GazeYawThresholdDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }

                    // A strongly downward head pitch raises the phone threshold to 2 degrees above
                    // it. Example: HeadPitch -16 gives -14, which replaces a threshold of -18
                    // because Max keeps the larger value.
                    if (sample.HeadPitch <= -12)
                    {
                        settings.EyePitchPhoneThreshold = Math.Max(settings.EyePitchPhoneThreshold, Math.Round(sample.HeadPitch + 2, 1));
                        adjustments.Add($"{StringTable.GetString74()}{settings.EyePitchPhoneThreshold.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }

                    // Dwell grows by 0.2 s up to 3.0 s, only while it is below 2.8; for example
                    // 1.3 becomes 1.5.
                    if (settings.DwellThresholdSeconds < 2.8)
                    {
                        settings.DwellThresholdSeconds = Math.Min(3.0, Math.Round(settings.DwellThresholdSeconds + 0.2, 1));
                        adjustments.Add($"{StringTable.GetString75()}{settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}");
                    }

                    adjustmentText = string.Join(StringTable.GetString77(), adjustments);
                    message = StringTable.GetString78() + adjustmentText;
                }
                else if (sampleType == SampleType.EyeTrackingFalseAlarm)
                {
                    var adjustments = new List<string>();
                    // Example: EyePitch -10 gives phoneThreshold round(-7.5) = -7.5 within [-20,
                    // -4]; the phone threshold becomes at least -7.5 and the screen minimum at
                    // least -5.5. Both only ever rise here.
                    if (sample.EyePitch <= 2)
                    {
                        double phoneThreshold = Math.Clamp(Math.Round(sample.EyePitch + 2.5, 1), -20, -4);
                        settings.EyePitchPhoneThreshold = Math.Max(settings.EyePitchPhoneThreshold, phoneThreshold);
                        settings.EyePitchScreenMin = Math.Max(settings.EyePitchScreenMin, Math.Round(phoneThreshold + 2, 1));
                        adjustments.Add($"{StringTable.GetString79()}{settings.EyePitchScreenMin.ToString(StringTable.GetString14())}{StringTable.GetString80()}");
                    }

                    // Both slacks shrink by 2 degrees with a floor of 6, for example 28 to 26;
                    // only the yaw slack value is reported.
                    settings.EyeGazeSlackDegrees = Math.Max(6, Math.Round(settings.EyeGazeSlackDegrees - 2, 1));
                    settings.EyeYawSlackDegrees = Math.Max(6, Math.Round(settings.EyeYawSlackDegrees - 2, 1));
                    adjustments.Add($"{StringTable.GetString81()}{settings.EyeYawSlackDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");

                    // A low eye confidence raises the minimum interocular pixel distance by 2,
                    // capped at 24.
                    if (sample.EyeConfidence < 0.65f)
                    {
                        settings.MinEyeInterocularPixels720p = Math.Min(24, Math.Round(settings.MinEyeInterocularPixels720p + 2, 1));
                        adjustments.Add($"{StringTable.GetString82()}{settings.MinEyeInterocularPixels720p.ToString(StringTable.GetString57())}{StringTable.GetString83()}");
                    }

                    // Dwell grows by 0.25 s, rounded to one decimal and capped at 3.0, only while
                    // it is below 2.5; Math.Round's default to-even rounding makes 1.0 become 1.2.
                    if (settings.DwellThresholdSeconds < 2.5)
                    {
                        settings.DwellThresholdSeconds = Math.Min(3.0, Math.Round(settings.DwellThresholdSeconds + 0.25, 1));
                        adjustments.Add($"{StringTable.GetString84()}{settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}");
                    }

                    adjustmentText = string.Join(StringTable.GetString77(), adjustments);
                    message = StringTable.GetString85() + adjustmentText;
                }
                else if (sampleType == SampleType.MissedBystander)
                {
                    var adjustments = new List<string>();
                    double yawError = Math.Abs(sample.GazeErrorYaw != 0 ? sample.GazeErrorYaw : sample.CorrectedHeadYaw);
                    // An error at or above (threshold - 2) pushes the threshold to 3 degrees past
                    // the error. Example: threshold 20, yawError 25 gives target 28 within [16,
                    // 45], so the threshold becomes max(20, 28) = 28.
                    if (yawError >= settings.GazeYawThresholdDegrees - 2)
                    {
                        double target = Math.Clamp(Math.Round(yawError + 3, 1), 16, 45);
                        settings.GazeYawThresholdDegrees = Math.Max(settings.GazeYawThresholdDegrees, target);
                        adjustments.Add($"{StringTable.GetString86()}{settings.GazeYawThresholdDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }
                    else
                    {
                        // Otherwise the threshold widens by 2 degrees, capped at 42.
                        settings.GazeYawThresholdDegrees = Math.Min(42, Math.Round(settings.GazeYawThresholdDegrees + 2, 1));
                        adjustments.Add($"{StringTable.GetString86()}{settings.GazeYawThresholdDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }

                    // Dwell shortens by 0.2 s with a floor of 0.6, only while it is above 0.8; for
                    // example 1.3 becomes 1.1.
                    if (settings.DwellThresholdSeconds > 0.8)
                    {
                        settings.DwellThresholdSeconds = Math.Max(0.6, Math.Round(settings.DwellThresholdSeconds - 0.2, 1));
                        adjustments.Add($"{StringTable.GetString87()}{settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}");
                    }

                    adjustmentText = string.Join(StringTable.GetString77(), adjustments);
                    message = StringTable.GetString88() + adjustmentText;
                }
                else
                {
                    var adjustments = new List<string>();
                    // Slacks grow by 2.5 degrees and are clamped to [10, 28], so a slack already
                    // below 10 lands at 10 regardless of the step.
                    settings.EyeGazeSlackDegrees = Math.Clamp(Math.Round(settings.EyeGazeSlackDegrees + 2.5, 1), 10, 28);
                    settings.EyeYawSlackDegrees = Math.Clamp(Math.Round(settings.EyeYawSlackDegrees + 2.5, 1), 10, 28);
                    adjustments.Add($"{StringTable.GetString89()}{settings.EyeYawSlackDegrees.ToString(StringTable.GetString14())}{StringTable.GetString73()}");

                    // Example: screen minimum -8 and EyePitch -12 move the minimum to -14, and the
                    // phone threshold is pushed to at most -16 so it stays 2 degrees below the
                    // minimum.
                    if (sample.EyePitch < settings.EyePitchScreenMin)
                    {
                        settings.EyePitchScreenMin = Math.Min(settings.EyePitchScreenMin, Math.Round(sample.EyePitch - 2, 1));
                        settings.EyePitchPhoneThreshold = Math.Min(settings.EyePitchPhoneThreshold, settings.EyePitchScreenMin - 2);
                        adjustments.Add($"{StringTable.GetString90()}{settings.EyePitchScreenMin.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }

                    // The screen maximum only rises, to 2 degrees above the observed pitch; for
                    // example pitch 15 gives 17.
                    if (sample.EyePitch > settings.EyePitchScreenMax)
                    {
                        settings.EyePitchScreenMax = Math.Max(settings.EyePitchScreenMax, Math.Round(sample.EyePitch + 2, 1));
                        adjustments.Add($"{StringTable.GetString91()}{settings.EyePitchScreenMax.ToString(StringTable.GetString14())}{StringTable.GetString73()}");
                    }

                    // The minimum interocular distance drops by 2 pixels with a floor of 12.
                    if (settings.MinEyeInterocularPixels720p > 12)
                    {
                        settings.MinEyeInterocularPixels720p = Math.Max(12, Math.Round(settings.MinEyeInterocularPixels720p - 2, 1));
                        adjustments.Add($"{StringTable.GetString92()}{settings.MinEyeInterocularPixels720p.ToString(StringTable.GetString57())}{StringTable.GetString83()}");
                    }

                    if (settings.DwellThresholdSeconds > 0.8)
                    {
                        settings.DwellThresholdSeconds = Math.Max(0.6, Math.Round(settings.DwellThresholdSeconds - 0.2, 1));
                        adjustments.Add($"{StringTable.GetString87()}{settings.DwellThresholdSeconds.ToString(StringTable.GetString14())}{StringTable.GetString76()}");
                    }

                    adjustmentText = string.Join(StringTable.GetString77(), adjustments);
                    message = StringTable.GetString93() + adjustmentText;
                }

                // Storing the joined adjustment text on the sample keeps what the label changed
                // available in the samples file and in the calibrator.
                sample.AdjustmentDescription = adjustmentText;
                samples.Add(sample);
                // The calibrator receives samples in the same order as the list, which lets load
                // paths rebuild it by replaying the list.
                GazeCalibrator.Instance.AddSample(sample, sampleType);
                // The summary combines the local sample count with the calibrator's
                // TotalSamplesWithSymmetry, so it is built after AddSample.
                LastSummary = $"{StringTable.GetString94()}{SampleCount}{StringTable.GetString95()}" +
                              $"{GazeCalibrator.Instance.TotalSamplesWithSymmetry}{StringTable.GetString96()}{adjustmentText}";
                settings.LastCalibrationSummary = LastSummary;
                settings.CalibrationSamplesCount = samples.Count;
                // Settings are saved before the samples file; a failed sample write is swallowed,
                // so the new settings stay saved either way.
                settings.SaveSettings();
                SaveSamples();
                // Handlers run on the calling thread while syncRoot is still held.
                calibrationTuned?.Invoke(sample, LastSummary);

                return sample;
            }
        }

        /// <summary>
        /// Searches likely install/build roots for the calibration file.
        /// </summary>
        public static string FindCalibrationFile()
        {
            // Each candidate is joined onto the application base directory; the same segment is
            // repeated to reach further up the tree, then two standalone paths are tried last.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDirectory, StringTable.GetString97(), StringTable.GetString98()),
                Path.Combine(baseDirectory, StringTable.GetString98()),
                Path.Combine(baseDirectory, StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString97(), StringTable.GetString98()),
                Path.Combine(baseDirectory, StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString98()),
                Path.Combine(baseDirectory, StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString98()),
                Path.Combine(baseDirectory, StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString99(), StringTable.GetString98()),
                StringTable.GetString100(),
                StringTable.GetString101()
            };
            // The first existing candidate wins, so order sets priority; an exception on one
            // candidate is ignored and the search moves to the next.
            foreach (string candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate))
                        return Path.GetFullPath(candidate);
                }
                catch
                {
                }
            }

            // Null means no candidate exists, which callers treat as no default profile.
            return null;
        }

        /// <summary>
        /// Returns false both when no file is found and when the found file fails to load; the load
        /// message is discarded.
        /// </summary>
        public bool TryLoadDefault()
        {
            string path = FindCalibrationFile();
            if (path != null && TryLoadProfile(path, out _))
                return true;
            return false;
        }

        /// <summary>
        /// A default profile file takes precedence: if it loads, that load is the whole reset,
        /// including its own event.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
            {
                // TryLoadProfile locks syncRoot again, which works because the lock is re-entrant
                // on the same thread.
                if (TryLoadDefault())
                    return;
                samples.Clear();
                GazeCalibrator.Instance.Reset();
                // Hard-coded fallback values, applied only when no default profile could be
                // loaded.
                settings.GazeSensitivityDegrees = 42;
                settings.EyeYawSlackDegrees = 28;
                settings.EyeGazeSlackDegrees = 28;
                settings.EyePitchPhoneThreshold = -18;
                settings.ScreenMarginBufferMm = 40;
                settings.DwellThresholdSeconds = 1.3;
                settings.CalibrationSamplesCount = 36;
                settings.LastCalibrationSummary = StringTable.GetString53();
                LastSummary = settings.LastCalibrationSummary;
                settings.SaveSettings();
                // A samples file that cannot be deleted is left in place without any report.
                try
                {
                    if (File.Exists(SamplesFilePath))
                        File.Delete(SamplesFilePath);
                }
                catch
                {
                }

                // Listeners receive a synthetic FalseAlarm sample that carries only the reset
                // text, with no timestamp or measurements set here.
                var resetSample = new GazeSample
                {
                    Type = SampleType.FalseAlarm,
                    AdjustmentDescription = StringTable.GetString102()
                };
                calibrationTuned?.Invoke(resetSample, LastSummary);
            }
        }

        /// <summary>
        /// Takes a snapshot under the lock; Samples is a new list, so later recording does not
        /// change the profile's list. EyePitchSlackDegrees is filled from EyeGazeSlackDegrees, and
        /// TryLoadProfile maps it back the same way.
        /// </summary>
        public CalibrationProfile CreateProfile(string s = "Developer Trained Profile")
        {
            lock (syncRoot)
            {
                return new CalibrationProfile
                {
                    ProfileName = s,
                    ExportedAt = DateTime.UtcNow,
                    SampleCount = samples.Count,
                    GazeSensitivityDegrees = settings.GazeSensitivityDegrees,
                    EyeYawSlackDegrees = settings.EyeYawSlackDegrees,
                    EyePitchSlackDegrees = settings.EyeGazeSlackDegrees,
                    DwellThresholdSeconds = settings.DwellThresholdSeconds,
                    MaxStationarySpeedThreshold = settings.MaxStationarySpeedThreshold,
                    MinBystanderAreaRatio = settings.MinBystanderAreaRatio,
                    EyePitchPhoneThreshold = settings.EyePitchPhoneThreshold,
                    MaxEyeVerificationDistanceMeters = settings.MaxEyeVerificationDistanceMeters,
                    MaxThreatDistanceMeters = settings.MaxThreatDistanceMeters,
                    MinEyeInterocularPixels720p = settings.MinEyeInterocularPixels720p,
                    AngleSmoothingAlpha = settings.AngleSmoothingAlpha,
                    Samples = samples.ToList()
                };
            }
        }

        public string SaveProfile(string s)
        {
            // The profile name always comes from the string table, not from this method's
            // argument. Serialization and the write are not wrapped in try/catch, so I/O errors
            // reach the caller.
            var json = JsonSerializer.Serialize(CreateProfile(StringTable.GetString61()), new JsonSerializerOptions { WriteIndented = true });
            string directory = Path.GetDirectoryName(s);
            // A bare file name has no directory part, in which case nothing is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(s, json);
            return s;
        }

        /// <summary>
        /// Replaces settings, samples and calibrator state from a profile file and returns true, or
        /// sets message and returns false. An exception thrown after the settings copy has begun
        /// leaves the values already assigned in place.
        /// </summary>
        public bool TryLoadProfile(string s, out string message)
        {
            lock (syncRoot)
            {
                try
                {
                    if (!File.Exists(s))
                    {
                        message = StringTable.GetString103();
                        return false;
                    }

                    string json = File.ReadAllText(s);
                    var profile = JsonSerializer.Deserialize<CalibrationProfile>(json);
                    if (profile == null)
                    {
                        message = StringTable.GetString104();
                        return false;
                    }

                    settings.GazeSensitivityDegrees = profile.GazeSensitivityDegrees;
                    settings.EyeYawSlackDegrees = profile.EyeYawSlackDegrees;
                    settings.EyeGazeSlackDegrees = profile.EyePitchSlackDegrees;
                    settings.DwellThresholdSeconds = profile.DwellThresholdSeconds;
                    settings.MaxStationarySpeedThreshold = profile.MaxStationarySpeedThreshold;
                    settings.MinBystanderAreaRatio = profile.MinBystanderAreaRatio;
                    settings.EyePitchPhoneThreshold = profile.EyePitchPhoneThreshold;
                    // These three values are copied only above their limits, so a zero or
                    // too-small value in the file keeps the current setting; the other values are
                    // copied as they are.
                    if (profile.MaxEyeVerificationDistanceMeters > 0.5)
                        settings.MaxEyeVerificationDistanceMeters = profile.MaxEyeVerificationDistanceMeters;
                    if (profile.MaxThreatDistanceMeters > 1.0)
                        settings.MaxThreatDistanceMeters = profile.MaxThreatDistanceMeters;
                    if (profile.MinEyeInterocularPixels720p >= 8)
                        settings.MinEyeInterocularPixels720p = profile.MinEyeInterocularPixels720p;
                    settings.AngleSmoothingAlpha = profile.AngleSmoothingAlpha;
                    // The list and the calibrator are cleared and refilled together so the
                    // calibrator's totals match the loaded samples.
                    samples.Clear();
                    GazeCalibrator.Instance.Reset();
                    // A profile with no samples, or a null list, leaves both empty.
                    if (profile.Samples != null && profile.Samples.Count > 0)
                    {
                        samples.AddRange(profile.Samples);
                        foreach (GazeSample loaded in samples)
                        {
                            GazeCalibrator.Instance.AddSample(loaded, loaded.Type);
                        }
                    }
                    settings.CalibrationSamplesCount = samples.Count;
                    LastSummary = $"{StringTable.GetString105()}{profile.ProfileName}{StringTable.GetString106()}{samples.Count}{StringTable.GetString107()}" +
                                  $"{GazeCalibrator.Instance.TotalSamplesWithSymmetry}{StringTable.GetString108()}";
                    settings.LastCalibrationSummary = LastSummary;
                    settings.SaveSettings();
                    // Persists the loaded samples as the current samples file, so the next start
                    // loads them through LoadSamples.
                    SaveSamples();
                    message = LastSummary;
                    // Listeners receive the load summary inside a synthetic MissedBystander
                    // sample.
                    var notice = new GazeSample { Type = SampleType.MissedBystander, AdjustmentDescription = message };
                    calibrationTuned?.Invoke(notice, message);

                    return true;
                }
                catch (Exception ex)
                {
                    message = StringTable.GetString109() + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole list as indented JSON; callers hold syncRoot. Any failure, including
        /// the folder creation, is swallowed.
        /// </summary>
        private void SaveSamples()
        {
            try
            {
                if (!Directory.Exists(DataDirectory))
                    Directory.CreateDirectory(DataDirectory);
                string json = JsonSerializer.Serialize(samples, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SamplesFilePath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the list and calibrator state only when the file exists and holds at least one
        /// sample; otherwise samples stays empty and the constructor tries the default profile.
        /// </summary>
        private void LoadSamples()
        {
            try
            {
                if (File.Exists(SamplesFilePath))
                {
                    string json = File.ReadAllText(SamplesFilePath);
                    var loaded = JsonSerializer.Deserialize<List<GazeSample>>(json);
                    if (loaded != null && loaded.Count > 0)
                    {
                        samples.Clear();
                        samples.AddRange(loaded);
                        // The calibrator is reset before the replay so samples fed in earlier are
                        // not counted twice.
                        GazeCalibrator.Instance.Reset();
                        foreach (GazeSample sample in samples)
                        {
                            GazeCalibrator.Instance.AddSample(sample, sample.Type);
                        }
                        // Only the in-memory settings are updated here; SaveSettings is not
                        // called, so this summary is saved by the next save.
                        settings.CalibrationSamplesCount = samples.Count;
                        LastSummary = $"{StringTable.GetString94()}{samples.Count}{StringTable.GetString95()}" +
                                      $"{GazeCalibrator.Instance.TotalSamplesWithSymmetry}{StringTable.GetString108()}";
                        settings.LastCalibrationSummary = LastSummary;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
