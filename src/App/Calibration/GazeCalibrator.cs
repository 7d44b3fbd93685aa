/*
 * Scores how likely a tracked face is looking at the screen using a six-feature logistic model,
 * and refits the model's bias and weights from user corrections. PredictProbability turns a live
 * face into features and applies the current weights. AddSample turns a corrected GazeSample and
 * its left-right mirror into two training rows, reruns batch gradient descent over every stored
 * row, and writes the weights as JSON under the roaming application-data folder. The constructor
 * reads that file back, so weights survive restarts, but the training rows live only in memory.
 * AddSample and Reset share one static lock with the Instance getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace App.Calibration
{
    /// <summary>
    /// Logistic regression custom learner.
    /// Learns and fine-tunes the weights of the looking-probability equation from user feedback.
    /// </summary>
    public class GazeCalibrator
    {
        private static GazeCalibrator? _instance;
        public static GazeCalibrator Instance
        {
            get
            {
                // The first check skips locking once an instance exists. The second check, inside
                // the lock, stops two threads that both saw null from each constructing one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new GazeCalibrator();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Represents mathematical coefficients of our dynamic Logistic Regression model.
        /// </summary>
        public class CalibrationData
        {
            public double Bias { get; set; } = 2.4;
            /// <summary>
            /// Indices follow the feature vector: gaze, pitch, asymmetry, pupil/proximity, eye
            /// pitch, distance. With every feature at zero, z is the bias 2.4, which gives a
            /// probability of about 0.917.
            /// </summary>
            public double[] Weights { get; set; } = { -2.6, -2.0, -1.8, 1.5, -3.5, -0.3 };
            public int TrainedSamplesCount { get; set; }
            /// <summary>
            /// Defaults to construction time even when nothing has been trained.
            /// </summary>
            public DateTime LastTrainedUtc { get; set; } = DateTime.UtcNow;
            public bool IsCustomTrained { get; set; } = false;
        }

        private CalibrationData _currentWeights = new CalibrationData();
        public CalibrationData CurrentWeights => _currentWeights;

        /// <summary>
        /// Never serialized by Save, so rows are lost on restart. AddSample adds two rows per call
        /// and only Reset removes them.
        /// </summary>
        private readonly List<TrainingSample> _trainingSamples = new List<TrainingSample>();

        private static readonly string _storageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AI-Shoulder-Surfing");
        private static readonly string _storagePath = Path.Combine(_storageDir, "custom_weights.json");

        private class TrainingSample
        {
            public double[] Features { get; set; } = Array.Empty<double>();
            public double Label { get; set; } // 1.0 (Threat) or 0.0 (Safe)
            public bool IsMirroredTwin { get; set; }
        }

        /// <summary>
        /// Also guards lazy creation in Instance. Static initializers run before that getter can
        /// execute.
        /// </summary>
        private static readonly object _lock = new object();

        public GazeCalibrator()
        {
            // If the file is missing, unreadable or has the wrong weight count, the default
            // CalibrationData stays in place.
            LoadState();
        }

        /// <summary>
        /// Extracts a normalized feature vector from a tracked face
        /// relative to the calibrated neutral reference yaw.
        /// </summary>
        private double[] ExtractFeaturesVector(TrackedFace s, double maxYaw = 42.0)
        {
            // The yaw scale has a floor of 15 degrees, so a maxYaw of 10 still divides by 15.
            double effectiveCalib = Math.Max(15.0, maxYaw);
            // 1. Normalized Gaze Error Feature (f1) relative to neutral midpoint
            double absGazeErr = Math.Abs(s.GazeErrorYaw != 0 ? s.GazeErrorYaw : s.CorrectedYaw);
            // Uses CorrectedYaw only when GazeErrorYaw is exactly zero. For example, a 21 degree
            // error with the default 42 gives 0.5, and the value is capped at 2.5.
            double gazeF = Math.Clamp(absGazeErr / effectiveCalib, 0.0, 2.5);

            // 2. Normalized Head Pitch Feature (f2)
            double referencePitch = -5.0;
            double absPitchErr = Math.Abs(s.Pitch - referencePitch);
            // Measured from a -5 degree reference; a pitch of 15 is 20 degrees off and gives 1.0.
            double pitchF = Math.Clamp(absPitchErr / 20.0, 0.0, 2.5);

            // 3. Facial Asymmetry Feature (f3)
            double asymF = Math.Clamp(Math.Abs(s.FacialAsymmetryIndex) / 0.4, 0.0, 2.5);

            // 4. Proximity & Pupil / Eye Contact Geometry Feature (f4)
            double proxF = 0.0;
            // Without eye verification at confidence 0.45 or above, this feature stays 0.
            if (s.EyeVerificationTriggered && s.EyeConfidence >= 0.45f)
            {
                // For an off-center face, the feature is positive when the pupil displacement
                // points opposite to NormalizedX. For example, x=0.4 and displacement -0.2 give
                // +0.6, and a zero displacement gives 0.
                if (Math.Abs(s.NormalizedX) > 0.15)
                {
                    double signGaze = -Math.Sign(s.NormalizedX);
                    double signPupil = Math.Sign(s.NormHorizontalPupilDisp);
                    double pupilMag = Math.Min(1.0, Math.Abs(s.NormHorizontalPupilDisp) * 3.0);
                    proxF = (signGaze == signPupil) ? pupilMag : -pupilMag;
                }
                else
                {
                    // For a centered face, a smaller pupil displacement gives a larger value: 0.2
                    // gives 0.5, and 0.4 or more gives 0.
                    proxF = 1.0 - Math.Min(1.0, Math.Abs(s.NormHorizontalPupilDisp) * 2.5);
                }
            }

            // 5. Direct Eye Contact Vertical Pitch (f5)
            double vertPitch = s.EyeVerificationTriggered && s.EyeConfidence >= 0.50f ? s.EyePitch : s.Pitch;
            // Only pitch below -6 degrees counts; -16 gives 1.0. Eye pitch replaces head pitch
            // only at confidence 0.50 or above.
            double eyePitchF = vertPitch < -6.0 ? Math.Clamp((-6.0 - vertPitch) / 10.0, 0.0, 2.5) : 0.0;

            // 6. Distance Feature (f6)
            double distF = Math.Clamp((s.EstimatedDistanceMeters - 1.2) / 1.5, 0.0, 1.5);

            // Distance is 0 up to 1.2 m, 1.0 at 2.7 m and capped at 1.5. The order here must match
            // the Weights indices.
            return new double[] { gazeF, pitchF, asymF, proxF, eyePitchF, distF };
        }

        /// <summary>
        /// Evaluates a tracked face through the active customized Logistic Regression model weights.
        /// </summary>
        public double PredictProbability(TrackedFace s, double maxYaw = 42.0)
        {
            if (s == null) return 0.0;

            var w = _currentWeights.Weights;
            // A missing or short weight array yields a neutral 0.5 instead of an index error.
            if (w == null || w.Length < 6) return 0.5;

            double[] x = ExtractFeaturesVector(s, maxYaw);

            double z = _currentWeights.Bias +
                       (w[0] * x[0]) +
                       (w[1] * x[1]) +
                       (w[2] * x[2]) +
                       (w[3] * x[3]) +
                       (w[4] * x[4]) +
                       (w[5] * x[5]);

            // Logistic Sigmoid: 1 / (1 + e^-z)
            double prob = 1.0 / (1.0 + Math.Exp(-Math.Clamp(z, -15.0, 15.0)));
            // Clamping z to ±15 bounds the result to about 3e-7 to 1-3e-7 before rounding to three
            // decimals.
            return Math.Round(prob, 3);
        }

        /// <summary>
        /// Adds a user correction and its left-right mirrored twin, then updates the model weights by gradient descent.
        /// </summary>
        public void AddSample(GazeSample ev, SampleType feedback)
        {
            if (ev == null) return;

            // Only the two missed-detection feedback types label a threat; every other type,
            // including FalseAlarm, labels 0.
            double lbl = (feedback == SampleType.MissedBystander || feedback == SampleType.MissedEyeGlance) ? 1.0 : 0.0;

            // Holding the lock keeps the list, the training pass and the file write consistent
            // against a concurrent Reset.
            lock (_lock)
            {
                // 1. Add original sample
                var s1 = new GazeSample
                {
                    Type = ev.Type,
                    Timestamp = ev.Timestamp,
                    NormalizedX = ev.NormalizedX,
                    DistanceMeters = ev.DistanceMeters,
                    HeadYaw = feedback == SampleType.FalseAlarm ? 0.0 : ev.HeadYaw,
                    HeadPitch = ev.HeadPitch,
                    FacialAsymmetryIndex = ev.FacialAsymmetryIndex,
                    CorrectedHeadYaw = feedback == SampleType.FalseAlarm ? 0.0 : ev.CorrectedHeadYaw,
                    EyeYaw = ev.EyeYaw,
                    EyePitch = ev.EyePitch,
                    EyeConfidence = ev.EyeConfidence,
                    NormPupilX = ev.NormPupilX,
                    NormPupilY = ev.NormPupilY,
                    TotalGazeYaw = ev.TotalGazeYaw,
                    TotalGazePitch = ev.TotalGazePitch,
                    ScreenTargetYaw = ev.ScreenTargetYaw,
                    GazeErrorYaw = feedback == SampleType.FalseAlarm ? 0.0 : ev.GazeErrorYaw
                };

                // For FalseAlarm, the three yaw fields were zeroed above, so the gaze feature of
                // this row is 0.
                var feat = ExtractSampleFeatures(s1);
                _trainingSamples.Add(new TrainingSample { Features = feat, Label = lbl, IsMirroredTwin = false });

                // 2. Add mirror twin sample with left-right inverted
                var s2 = new GazeSample
                {
                    Type = s1.Type,
                    Timestamp = s1.Timestamp,
                    NormalizedX = -s1.NormalizedX,
                    HeadYaw = -s1.HeadYaw,
                    HeadPitch = s1.HeadPitch,
                    FacialAsymmetryIndex = -s1.FacialAsymmetryIndex,
                    CorrectedHeadYaw = -s1.CorrectedHeadYaw,
                    EyeYaw = -s1.EyeYaw,
                    EyePitch = s1.EyePitch,
                    EyeConfidence = s1.EyeConfidence,
                    NormPupilX = -s1.NormPupilX,
                    NormPupilY = s1.NormPupilY,
                    ScreenTargetYaw = -s1.ScreenTargetYaw,
                    GazeErrorYaw = -s1.GazeErrorYaw,
                    DistanceMeters = s1.DistanceMeters
                };

                // Each feature uses magnitudes, or whether NormalizedX and NormPupilX point
                // opposite ways. Negating both therefore yields the same vector as s1, so every
                // correction enters training as two equal rows.
                var featTwin = ExtractSampleFeatures(s2);
                _trainingSamples.Add(new TrainingSample { Features = featTwin, Label = lbl, IsMirroredTwin = true });

                // Trigger automated gradient descent update on window sample batch
                RunGradientDescent();
                // Runs even when training was skipped, so the first correction writes the
                // unchanged weights.
                Save();
            }
        }

        /// <summary>
        /// Extracts the normalized feature vector of a stored correction sample.
        /// </summary>
        private double[] ExtractSampleFeatures(GazeSample s)
        {
            // Mirrors ExtractFeaturesVector using the stored field names, a fixed 42 degree yaw
            // scale and no eye-verification flag. Only EyeConfidence gates the pupil and eye-pitch
            // terms.
            double gazeF = Math.Clamp(Math.Abs(s.GazeErrorYaw != 0 ? s.GazeErrorYaw : s.CorrectedHeadYaw) / 42.0, 0.0, 2.5);
            double pitchF = Math.Clamp(Math.Abs(s.HeadPitch - -5.0) / 20.0, 0.0, 2.5);
            double asymF = Math.Clamp(Math.Abs(s.FacialAsymmetryIndex) / 0.4, 0.0, 2.5);

            double proxF = 0.0;
            if (s.EyeConfidence >= 0.45f)
            {
                if (Math.Abs(s.NormalizedX) > 0.15)
                {
                    double signGaze = -Math.Sign(s.NormalizedX);
                    double signPupil = Math.Sign(s.NormPupilX);
                    double pupilMag = Math.Min(1.0, Math.Abs(s.NormPupilX) * 3.0);
                    proxF = (signGaze == signPupil) ? pupilMag : -pupilMag;
                }
                else
                {
                    proxF = 1.0 - Math.Min(1.0, Math.Abs(s.NormPupilX) * 2.5);
                }
            }

            double vertPitch = s.EyeConfidence >= 0.50f ? s.EyePitch : s.HeadPitch;
            double eyePitchF = vertPitch < -6.0 ? Math.Clamp((-6.0 - vertPitch) / 10.0, 0.0, 2.5) : 0.0;

            double distF = Math.Clamp((s.DistanceMeters - 1.2) / 1.5, 0.0, 1.5);

            return new double[] { gazeF, pitchF, asymF, proxF, eyePitchF, distF };
        }

        /// <summary>
        /// Core gradient descent optimization pass over accumulated past corrections window.
        /// </summary>
        private void RunGradientDescent()
        {
            // One AddSample adds only two rows, so weights change from the second correction
            // onward.
            if (_trainingSamples.Count < 4) return;

            double learningRate = 0.04;
            double lambdaRF = 0.01;
            // Each iteration is a full-batch step over all rows, with L2 shrinkage of 0.01 on the
            // weights but not on the bias.
            int iterations = 80;

            int dim = _currentWeights.Weights.Length;
            // Works on a copy seeded from the current fit, so each run continues from the last
            // result rather than from the defaults.
            double[] tempW = (double[])_currentWeights.Weights.Clone();
            double tempB = _currentWeights.Bias;

            for (int iter = 0; iter < iterations; iter++)
            {
                double[] gradW = new double[dim];
                double gradB = 0.0;

                for (int j = 0; j < _trainingSamples.Count; j++)
                {
                    var samp = _trainingSamples[j];
                    double z = tempB;
                    // The bound on Features.Length guards rows shorter than the weight array.
                    for (int k = 0; k < dim && k < samp.Features.Length; k++)
                        z += tempW[k] * samp.Features[k];

                    double prob = 1.0 / (1.0 + Math.Exp(-Math.Clamp(z, -15.0, 15.0)));
                    // Predicted probability minus label is the log-loss gradient with respect to
                    // z.
                    double error = prob - samp.Label;

                    for (int k = 0; k < dim && k < samp.Features.Length; k++)
                        gradW[k] += error * samp.Features[k];

                    gradB += error;
                }

                int n = _trainingSamples.Count;
                for (int k = 0; k < dim; k++)
                    tempW[k] -= learningRate * ((gradW[k] / n) + lambdaRF * tempW[k]);

                tempB -= learningRate * (gradB / n);

                // Safe dampened evidence constraint thresholds
                tempB = Math.Clamp(tempB, 2.0, 3.5);
                // Clamped every iteration, after the bias is held to 2.0–3.5, so signs never flip.
                // Weights 0, 1, 2, 4 and 5 can only lower the probability, and weight 3 can only
                // raise it.
                tempW[0] = Math.Clamp(tempW[0], -4.5, -1.5);
                tempW[1] = Math.Clamp(tempW[1], -3.5, -1.0);
                tempW[2] = Math.Clamp(tempW[2], -3.0, -0.8);
                tempW[3] = Math.Clamp(tempW[3], 0.8, 3.0);
                tempW[4] = Math.Clamp(tempW[4], -5.5, -2.0);
                tempW[5] = Math.Clamp(tempW[5], -1.5, 0.0);
            }

            _currentWeights.Weights = tempW;
            // Only the bias is rounded; weights keep full precision.
            _currentWeights.Bias = Math.Round(tempB, 3);
            // Counts mirrored twins, so it is twice the number of corrections.
            _currentWeights.TrainedSamplesCount = _trainingSamples.Count;
            _currentWeights.LastTrainedUtc = DateTime.UtcNow;
            _currentWeights.IsCustomTrained = true;
        }

        /// <summary>
        /// Any IO or serialization failure is silently ignored, and the in-memory weights stay in
        /// effect.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(_storageDir);
                var json = JsonSerializer.Serialize(_currentWeights, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_storagePath, json);
            }
            catch { }
        }

        private void LoadState()
        {
            try
            {
                if (File.Exists(_storagePath))
                {
                    var json = File.ReadAllText(_storagePath);
                    var data = JsonSerializer.Deserialize<CalibrationData>(json);
                    // Values are accepted as stored. Clamping applies only during the next
                    // training pass.
                    if (data != null && data.Weights != null && data.Weights.Length == 6)
                    {
                        _currentWeights = data;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears rows and restores defaults under the lock, then deletes the saved file so the
        /// defaults also apply after restart.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _trainingSamples.Clear();
                _currentWeights = new CalibrationData();
                try
                {
                    if (File.Exists(_storagePath)) File.Delete(_storagePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Includes mirrored twins and reads the list without taking the lock.
        /// </summary>
        public int TotalSamplesWithSymmetry => _trainingSamples.Count;
    }
}
