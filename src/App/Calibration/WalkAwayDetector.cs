using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace App.Calibration
{
    /// <summary>
    /// Automatic workstation lock engine.
    /// Monitors primary owner departure and locks the OS when a different face appears after the owner has been away.
    /// </summary>
    public class WalkAwayDetector
    {
        private readonly ShieldSettings _settings;

        // Persistent template of the verified system owner (blended over up to 30 stable frames).
        private double[]? _ownerTemplate = null;
        /// <summary>
        /// Frames blended into _ownerTemplate so far. Enrollment counts as complete from 5, and
        /// blending stops at 30.
        /// </summary>
        private int _enrolledSamples = 0;

        // Departure tracking state
        private DateTime? _primaryFaceLostUtc;
        /// <summary>
        /// MinValue lets the first lock pass the 10 s cooldown unconditionally.
        /// </summary>
        private DateTime _lastLockTriggerUtc = DateTime.MinValue;

        /// <summary>
        /// Windows OS Native P/Invoke to lock the user session.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();

        /// <summary>
        /// Requires at least 5 samples, so a template seeded from a single frame never triggers a
        /// lock.
        /// </summary>
        public bool IsUserEnrolled => _ownerTemplate != null && _enrolledSamples >= 5;
        public int EnrolledSampleCount => _enrolledSamples;

        /// <summary>
        /// Indicates whether the primary owner is currently absent (beyond 3s grace period).
        /// </summary>
        public bool IsUserAway
        {
            get
            {
                if (_primaryFaceLostUtc == null) return false;
                // Same 3 s threshold Update uses before comparing a returning face. This reads the
                // wall clock rather than the frame time passed to Update.
                return (DateTime.UtcNow - _primaryFaceLostUtc.Value).TotalSeconds >= 3.0;
            }
        }

        public WalkAwayDetector(ShieldSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Clears enrollment of system owner.
        /// </summary>
        public void ResetEnrollment()
        {
            _ownerTemplate = null;
            _enrolledSamples = 0;
            _primaryFaceLostUtc = null;
        }

        /// <summary>
        /// Evaluates walk-away departure and owner enrollment for the current frame.
        /// </summary>
        public void Update(List<TrackedFace> faces, TrackedFace? primaryFace, AttentionTracker st, DateTime now)
        {
            // Status flags are published before the enabled check, so they stay current even while
            // the guard is off.
            st.IsWalkAwayGuardEnabled = _settings.EnableWalkAwayGuard;
            st.IsWalkAwayEnrolled = IsUserEnrolled;
            st.IsWalkAwayUserAway = IsUserAway;

            if (!_settings.EnableWalkAwayGuard)
            {
                return;
            }

            // 1. Track face presence state
            if (faces.Count == 0 || primaryFace == null)
            {
                // Only the first empty frame sets the timestamp, so absence is measured from the
                // start of the gap and not from the latest empty frame.
                if (_primaryFaceLostUtc == null)
                {
                    _primaryFaceLostUtc = now;
                }
                return;
            }
            else
            {
                if (_primaryFaceLostUtc != null)
                {
                    // Stays true unless features cannot be extracted from the returning face. In
                    // that case the departure is kept, so the next frame retries the comparison.
                    bool clearDeparture = true;
                    var absenceSec = (now - _primaryFaceLostUtc.Value).TotalSeconds;
                    if (absenceSec >= 3.0)
                    {
                        if (IsUserEnrolled)
                        {
                            var matchedBlob = ExtractLandmarkFeatures(primaryFace);
                            if (matchedBlob is not null)
                            {
                                var dist = ComputeDistance(_ownerTemplate!, matchedBlob);
                                // A distance above 0.17 means the returning face differs from the
                                // owner template. The same 0.17 limit decides which frames may be
                                // blended during enrollment.
                                if (dist > 0.17)
                                {
                                    Logger.Log($"[WALK-AWAY GUARD]: Owner has been absent for {Math.Round(absenceSec, 1)}s and has now returned! Distance: {dist:F4} => LOCKING WORKSTATION NOW!");
                                    // Inside the 10 s cooldown nothing is locked and the departure
                                    // is not cleared. The check therefore repeats on each frame
                                    // until the cooldown expires.
                                    if ((now - _lastLockTriggerUtc).TotalSeconds > 10.0)
                                    {
                                        _lastLockTriggerUtc = now;
                                        _primaryFaceLostUtc = null; // Reset departure timer on lock trigger to prevent continuous lock loop
                                        try
                                        {
                                            LockWorkStation();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.LogException("[WALK-AWAY GUARD ERROR]: Failed to lock workstation", ex);
                                        }
                                    }
                                    // Returning here also skips enrollment, so a face that differs
                                    // from the template is never blended into it.
                                    return;
                                }
                                else
                                {
                                    Logger.Log($"[WALK-AWAY GUARD]: Absence {absenceSec:F1}s but primary face DID NOT MATCH owner template! Distance: {dist:F4} (threshold 0.17)");
                                }
                            }
                            else
                            {
                                clearDeparture = false;
                            }
                        }
                    }
                    if (clearDeparture)
                    {
                        _primaryFaceLostUtc = null;
                    }
                }
            }

            // 2. Baseline enrollment collection (primary face looking roughly straight ahead)
            if (primaryFace != null && Math.Abs(primaryFace.Yaw) < 18.0 && Math.Abs(primaryFace.Pitch) < 18.0)
            {
                var blob = ExtractLandmarkFeatures(primaryFace);
                if (blob is not null)
                {
                    // The first frontal face seeds the template with no comparison. Later frames
                    // are blended only within 0.17 of it, so whoever is seen first after enabling
                    // or ResetEnrollment becomes the owner.
                    if (_ownerTemplate == null)
                    {
                        _ownerTemplate = (double[])blob.Clone();
                        _enrolledSamples = 1;
                    }
                    else if (_enrolledSamples < 30 && ComputeDistance(_ownerTemplate, blob) <= 0.17)
                    {
                        // Smoothly blend into living template
                        for (int i = 0; i < _ownerTemplate.Length; i++)
                        {
                            // Each accepted frame moves the template 15% toward the sample. For
                            // example, 1.00 and 1.20 give 1.03.
                            _ownerTemplate[i] = (_ownerTemplate[i] * 0.85) + (blob[i] * 0.15);
                        }
                        _enrolledSamples++;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts a geometric face signature from the five facial landmarks, normalized by the inter-pupil distance,
        /// plus the face box aspect ratio.
        /// </summary>
        public static double[]? ExtractLandmarkFeatures(TrackedFace f)
        {
            // Needs at least 5 landmarks, read in the fixed order below. A null result makes
            // callers skip the frame.
            if (f.Landmarks == null || f.Landmarks.Length < 5) return null;

            var re = f.Landmarks[0]; // Right Eye
            var le = f.Landmarks[1]; // Left Eye
            var nt = f.Landmarks[2]; // Nose Tip
            var rm = f.Landmarks[3]; // Right Mouth
            var lm = f.Landmarks[4]; // Left Mouth

            double ipd = Math.Sqrt(Math.Pow(le.X - re.X, 2) + Math.Pow(le.Y - re.Y, 2));
            // Below 10 units of eye distance the frame is rejected. Dividing by a tiny distance
            // would inflate every ratio.
            if (ipd < 10.0) return null;

            // Midpoints
            double ex = (re.X + le.X) / 2.0; double ey = (re.Y + le.Y) / 2.0;
            double mx = (rm.X + lm.X) / 2.0; double my = (rm.Y + lm.Y) / 2.0;

            // Mouth width ratio
            double horizontality = Math.Sqrt(Math.Pow(lm.X - rm.X, 2) + Math.Pow(lm.Y - rm.Y, 2)) / ipd;

            // Distances
            double d1 = Math.Sqrt(Math.Pow(nt.X - ex, 2) + Math.Pow(nt.Y - ey, 2)) / ipd;
            double d2 = Math.Sqrt(Math.Pow(mx - nt.X, 2) + Math.Pow(my - nt.Y, 2)) / ipd;
            double d3 = Math.Sqrt(Math.Pow(mx - ex, 2) + Math.Pow(my - ey, 2)) / ipd;
            double d4 = Math.Sqrt(Math.Pow(re.X - nt.X, 2) + Math.Pow(re.Y - nt.Y, 2)) / ipd;
            double d5 = Math.Sqrt(Math.Pow(le.X - nt.X, 2) + Math.Pow(le.Y - nt.Y, 2)) / ipd;
            double d6 = Math.Sqrt(Math.Pow(rm.X - nt.X, 2) + Math.Pow(rm.Y - nt.Y, 2)) / ipd;
            double d7 = Math.Sqrt(Math.Pow(lm.X - nt.X, 2) + Math.Pow(lm.Y - nt.Y, 2)) / ipd;

            // Aspect ratio of the face box
            double aspect = f.Box.Width / Math.Max(1.0, f.Box.Height);

            // The array order defines the vector, not the variable names: index 2 holds d3 and
            // index 3 holds d2. An existing template assumes this order, so reordering makes
            // distances meaningless.
            return new double[] { d1, horizontality, d3, d2, d4, d5, d6, d7, aspect };
        }

        /// <summary>
        /// Computes Euclidean L2-Norm distance between two geometric face feature vectors.
        /// </summary>
        public static double ComputeDistance(double[] a, double[] b)
        {
            // A length mismatch returns 1.0, which is above the 0.17 limit, so it counts as a
            // different face. As an example, two vectors differing by 0.1 in two elements give
            // sqrt(0.02) ≈ 0.141, which still matches.
            if (a.Length != b.Length) return 1.0;
            double sumSq = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                double diff = a[i] - b[i];
                sumSq += diff * diff;
            }
            return Math.Sqrt(sumSq);
        }
    }
}
