/*
 * Estimates head pose, viewing distance and whether a tracked face is looking at the display,
 * writing every result back onto the TrackedFace. EstimateHeadPose solves a 3D pose from five
 * landmarks, falls back to 2D landmark geometry when needed, and then calls
 * EstimateViewingDistance and ComputeScreenGaze. ClassifyEyeGaze reads the Yaw, Pitch,
 * ParallaxOffset, CorrectedYaw and EstimatedDistanceMeters those steps wrote, so it gives
 * meaningful results only after them. It locates both pupils in the frame, adds eye angles to head
 * angles and picks a gate result for the configured sensitivity level. IsGazeOnScreen and
 * ProjectGazeToScreen intersect a gaze ray with the screen plane in millimetres. Static state is
 * shared across calls and threads: intrinsics per frame size, per-track pupil state under a lock,
 * and per-thread scratch Mats.
 */
using System;
using System.Collections.Concurrent;
using App2;
using OpenCvSharp;

namespace App.Calibration
{
    /// <summary>
    /// Holds only static members, so every cache below is shared by all faces, frames and threads
    /// that call into it.
    /// </summary>
    public static class GazeEstimator
    {
        // Pre-baked 3D face model points shared by every pose solve
        private static readonly Point3f[] _optimizedModelPoints = {
            new Point3f(-35.0f,  30.0f, -25.0f), // Left Eye
            new Point3f( 35.0f,  30.0f, -25.0f), // Right Eye
            new Point3f(  0.0f,   0.0f,   0.0f), // Nose Tip
            new Point3f(-25.0f, -35.0f, -20.0f), // Left Mouth Corner
            new Point3f( 25.0f, -35.0f, -20.0f)  // Right Mouth Corner
        };

        // Lock-free cache for intrinsic matrices using ConcurrentDictionary
        private static readonly ConcurrentDictionary<(int Width, int Height), (Mat Camera, Mat Dist)> _intrinsicsCache
            = new ConcurrentDictionary<(int Width, int Height), (Mat Camera, Mat Dist)>();

        /// <summary>
        /// Holds the last valid pupil measurement for one track, so frames where both eye crops
        /// fail can reuse it for a short time.
        /// </summary>
        private class TrackedEyeState
        {
            public double LastNormDispX { get; set; }
            public double LastNormDispY { get; set; }
            public float LastConfidence { get; set; }
            public Rect LastCropRect { get; set; }
            /// <summary>
            /// Reset to 4 on each valid measurement and decremented once per reused frame, so at
            /// most four consecutive failed frames are bridged.
            /// </summary>
            public int GraceFramesRemaining { get; set; }
        }

        /// <summary>
        /// Keyed by TrackId and read or written only inside lock(_cacheLock); before each write it
        /// is cleared entirely once it holds more than 50 tracks.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, TrackedEyeState> _pupillaryCache
            = new System.Collections.Generic.Dictionary<int, TrackedEyeState>();
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// Gives each thread its own EyeBuffers, so concurrent ProcessEyeCropOptimized calls never
        /// write into the same scratch Mats; the buffers are reused for every later call on that
        /// thread.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<EyeBuffers> _tlsMatResources
            = new System.Threading.ThreadLocal<EyeBuffers>(() => new EyeBuffers());

        /// <summary>
        /// Scratch images for one eye crop: the grayscale crop, the blurred inner region and its
        /// inverted binary mask. OpenCV reallocates them as needed when crop sizes change.
        /// </summary>
        private class EyeBuffers : IDisposable
        {
            public Mat GrayCrop = new Mat();
            public Mat BlurredCrop = new Mat();
            public Mat ThresholdMask = new Mat();

            public void Dispose()
            {
                GrayCrop.Dispose();
                BlurredCrop.Dispose();
                ThresholdMask.Dispose();
            }
        }

        /// <summary>
        /// Result of analysing one eye crop; on a failed crop only CropRect and possibly Contrast
        /// are filled and IsValid stays false.
        /// </summary>
        private struct EyeRegion
        {
            public bool IsValid;
            /// <summary>
            /// Pupil offset from the crop centre, scaled so each crop edge is ±1 and clamped to
            /// that range.
            /// </summary>
            public double NormDispX;
            public double NormDispY;
            public int PupilX;
            public int PupilY;
            public double Contrast;
            /// <summary>
            /// Taken from contrast and clamped to 0.5–0.95 for valid crops; it stays 0 otherwise.
            /// </summary>
            public float Confidence;
            public Rect CropRect;
            /// <summary>
            /// Set only on valid crops; it is the crop view into the frame, and ClassifyEyeGaze
            /// disposes it in its finally block.
            /// </summary>
            public Mat Thumbnail;
        }

        /// <summary>
        /// Result of ProjectGazeToScreen: the face origin in millimetres relative to the camera,
        /// and, when HasHit is true, the point where the gaze ray meets the screen plane.
        /// </summary>
        public struct GazeTarget
        {
            public bool HasHit;
            public double OriginX;
            public double OriginY;
            public double OriginZ;
            public double HitX;
            public double HitY;
            public bool IsOnScreen;
            public string Reason;
        }

        /// <summary>
        /// Builds a pinhole camera matrix with focal length equal to the larger frame dimension and
        /// the principal point at the frame centre. For 1280×720 that gives fx = fy = 1280, cx =
        /// 640, cy = 360. Results are cached per size and handed to every caller, so callers must
        /// not dispose them.
        /// </summary>
        private static (Mat Camera, Mat Dist) GetOptimizedIntrinsics(int width, int height)
        {
            var key = (width, height);
            // ConcurrentDictionary.GetOrAdd may run this factory more than once if two threads ask
            // for a new size together, and only one result is kept.
            return _intrinsicsCache.GetOrAdd(key, k => {
                double fc = Math.Max(k.Width, k.Height); // Safe focal estimate for both landscape/portrait
                Point2d center = new Point2d(k.Width / 2.0, k.Height / 2.0);
                Mat camMatrix = new Mat(3, 3, MatType.CV_64FC1);
                camMatrix.Set(0, 0, fc); camMatrix.Set(0, 1, 0.0);  camMatrix.Set(0, 2, center.X);
                camMatrix.Set(1, 0, 0.0);  camMatrix.Set(1, 1, fc); camMatrix.Set(1, 2, center.Y);
                camMatrix.Set(2, 0, 0.0);  camMatrix.Set(2, 1, 0.0);  camMatrix.Set(2, 2, 1.0);

                // Four zero coefficients, so SolvePnP and ProjectPoints apply no lens distortion.
                Mat dist = new Mat(4, 1, MatType.CV_64FC1, Scalar.All(0));
                return (camMatrix, dist);
            });
        }

        /// <summary>
        /// Expects landmarks in the order eye, eye, nose, mouth corner, mouth corner in the same
        /// pixel space as width and height. It writes Pitch, Yaw, Roll, RawYaw, the gaze ray,
        /// distance and the screen-gaze fields. The max and min angle arguments are passed on to
        /// ComputeScreenGaze, and the HFOV goes to both distance and screen-gaze steps.
        /// </summary>
        public static void EstimateHeadPose(TrackedFace face, int width, int height, double maxYawDegrees = 22.0, double minPitchDegrees = -30.0, double maxPitchDegrees = 15.0, double cameraHFOVDegrees = 70.0)
        {
            if (face == null) return;

            var intrinsics = GetOptimizedIntrinsics(width, height);
            Mat camMatrix = intrinsics.Camera;
            Mat dist = intrinsics.Dist;

            bool poseSolved = false;
            double posePitch = 0, poseYaw = 0, poseRoll = 0;
            // Both ray ends start at the nose point and keep it if projection does not produce two
            // points.
            Point rayStart = face.NosePoint;
            Point rayEnd = face.NosePoint;

            // 1. Calculate Geometric Ear-Nose (Pythagorean) Yaw as fallback
            double geometricYaw = 0;
            // The geometric yaw needs only the two eyes and the nose, so it is available even when
            // the five-point solve is not. It is also used as the fallback and as a blend input.
            if (face.Landmarks != null && face.Landmarks.Length >= 3)
            {
                Point2f l = face.Landmarks[0]; // Right Eye (image-right)
                Point2f r = face.Landmarks[1]; // Left Eye (image-left)
                Point2f n = face.Landmarks[2]; // Nose

                // Unit vector along the eye line. The nose offset from the eye midpoint is
                // projected onto it and divided by half the eye span, so a centred nose gives 0
                // and a nose level with either eye gives ±1.
                double dx = r.X - l.X;
                double dy = r.Y - l.Y;
                double eyeSpan = Math.Sqrt(dx * dx + dy * dy);

                // Guards the divisions for near-coincident eyes; below this span geometricYaw
                // stays 0, and FacialAsymmetryIndex and GeometricYaw keep their previous values.
                if (eyeSpan > 2.0)
                {
                    double vecX = dx / eyeSpan;
                    double vecY = dy / eyeSpan;

                    double midX = (l.X + r.X) / 2.0;
                    double midY = (l.Y + r.Y) / 2.0;
                    double noseVecX = n.X - midX;
                    double noseVecY = n.Y - midY;

                    // Worked case: eyes (100,100) and (160,100), nose (115,130). The span is 60,
                    // the axis is (1,0), the midpoint is (130,100), the nose offset is (-15,30),
                    // the dot product is -15 and the ratio is -15/30 = -0.5.
                    double noseRatio = (noseVecX * vecX + noseVecY * vecY) / (eyeSpan / 2.0);

                    face.FacialAsymmetryIndex = Math.Round(noseRatio, 3);
                    // Continuing the example, atan(1.4 × -0.5) = atan(-0.7) gives about -35.0°.
                    // The 1.4 gain makes the curve steeper than a plain atan of the ratio.
                    geometricYaw = Math.Atan(1.4 * noseRatio) * 180.0 / Math.PI;
                    face.GeometricYaw = Math.Round(geometricYaw, 1);
                }
            }

            // 3. Robust 3D Head Pose Estimation using 5 facial keypoints via SolvePnP
            if (face.Landmarks != null && face.Landmarks.Length >= 5)
            {
                try
                {
                    // SolvePnP pairs points by index, so landmark i is matched to the i-th entry
                    // of _optimizedModelPoints. Reordering either array changes the solved pose.
                    Point2f[] imagePoints = new Point2f[] {
                        face.Landmarks[0], // Right Eye (Image-Right)
                        face.Landmarks[1], // Left Eye (Image-Left)
                        face.Landmarks[2], // Nose
                        face.Landmarks[3], // Right Mouth
                        face.Landmarks[4]  // Left Mouth
                    };

                    using (Mat rvec = new Mat())
                    using (Mat tvec = new Mat())
                    {
                        // Solves from scratch each call (no extrinsic guess), so no state carries
                        // between frames; rvec and tvec are then reused by ProjectPoints below.
                        Cv2.SolvePnP(
                            InputArray.Create(_optimizedModelPoints),
                            InputArray.Create(imagePoints),
                            camMatrix,
                            dist,
                            rvec,
                            tvec,
                            useExtrinsicGuess: false,
                            flags: SolvePnPMethod.Iterative
                        );

                        // Set only once SolvePnP returns. Any exception from SolvePnP, Rodrigues
                        // or ProjectPoints jumps to the catch, which clears it so the 2D fallback
                        // recomputes yaw and pitch.
                        poseSolved = true;

                        if (poseSolved)
                        {
                            using (Mat rmat = new Mat())
                            {
                                // Converts the rotation vector into the 3×3 rotation matrix that
                                // the Euler decomposition reads.
                                Cv2.Rodrigues(rvec, rmat);

                                // Euler decomposition of the rotation matrix
                                double m00 = rmat.At<double>(0, 0);
                                double m10 = rmat.At<double>(1, 0);
                                double m20 = rmat.At<double>(2, 0), m21 = rmat.At<double>(2, 1), m22 = rmat.At<double>(2, 2);

                                // sy is the length of the first column's x–y part. When it is near
                                // zero, yaw is near ±90° and the usual roll and pitch formulas
                                // become unstable, so the singular branch is used.
                                double sy = Math.Sqrt(m00 * m00 + m10 * m10);
                                bool singular = sy <= 1e-6;

                                if (!singular)
                                {
                                    // Pitch is negated relative to the raw x-axis angle from the
                                    // matrix.
                                    posePitch = -Math.Atan2(m21, m22) * 180.0 / Math.PI;
                                    poseYaw = Math.Atan2(-m20, sy) * 180.0 / Math.PI;
                                    poseRoll = Math.Atan2(m10, m00) * 180.0 / Math.PI;
                                }
                                else
                                {
                                    // Near the singularity roll is fixed at 0 and pitch is read
                                    // from the second column and third row instead.
                                    posePitch = -Math.Atan2(-rmat.At<double>(1, 2), rmat.At<double>(1, 1)) * 180.0 / Math.PI;
                                    poseYaw = Math.Atan2(-m20, sy) * 180.0 / Math.PI;
                                    poseRoll = 0;
                                }

                                // Blend the solved yaw with the geometric yaw
                                if (Math.Abs(geometricYaw) > 20.0 && Math.Abs(poseYaw) < Math.Abs(geometricYaw) * 0.75)
                                {
                                    poseYaw = geometricYaw;
                                }
                                else if (Math.Abs(geometricYaw) > 15.0)
                                {
                                    // Moderate geometric yaw weights it at 60%: geometric 18 and
                                    // solved 10 give 4 + 10.8 = 14.8.
                                    poseYaw = 0.4 * poseYaw + 0.6 * geometricYaw;
                                }
                                else
                                {
                                    // Small geometric yaw leaves the solve dominant: solved 10 and
                                    // geometric 5 give 7 + 1.5 = 8.5.
                                    poseYaw = 0.7 * poseYaw + 0.3 * geometricYaw;
                                }

                                // Project nose vector to determine visual orientation
                                Point3f[] noseVector3D = new Point3f[] {
                                    new Point3f(0.0f, 0.0f, 0.0f),    // Origin (Nose Tip)
                                    new Point3f(0.0f, 0.0f, 180.0f)   // Forward vector
                                };

                                // Projects the model nose tip and a point 180 model units along +Z
                                // into the image; the two pixel points become the drawn gaze ray.
                                using (Mat imgPoints = new Mat())
                                {
                                    Cv2.ProjectPoints(
                                        InputArray.Create(noseVector3D),
                                        rvec,
                                        tvec,
                                        camMatrix,
                                        dist,
                                        imgPoints
                                    );

                                    // Only replaces the ray when both projected points are
                                    // present, so otherwise the nose-point defaults stay.
                                    if (imgPoints.Rows >= 2)
                                    {
                                        Point2f origin2d = imgPoints.At<Point2f>(0, 0);
                                        Point2f forwardNose2d = imgPoints.At<Point2f>(1, 0);

                                        rayStart = new Point((int)origin2d.X, (int)origin2d.Y);
                                        rayEnd = new Point((int)forwardNose2d.X, (int)forwardNose2d.Y);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    poseSolved = false;
                }
            }

            // 4. Fallback angles when the pose could not be solved
            if (!poseSolved)
            {
                // Fallback yaw is the geometric yaw, which is still 0 when fewer than three
                // landmarks exist or the eyes nearly coincide.
                poseYaw = geometricYaw;

                // Relative pitch estimate from the nose drop below the eye line
                if (face.Landmarks != null && face.Landmarks.Length >= 3)
                {
                    Point2f relEyeR = face.Landmarks[0];
                    Point2f relEyeL = face.Landmarks[1];
                    Point2f relNose = face.Landmarks[2];

                    // Pitch comes from how far the nose sits below the eye line relative to
                    // horizontal eye spacing (at least 1 to avoid division by zero). A ratio of
                    // 0.55 gives 0°, and each 0.1 of difference gives 6°. Example: eyes at y=100,
                    // spacing 60, nose at y=145 gives 45/60 = 0.75, so pitch = -(0.2)×60 = -12.
                    double interocularW = Math.Max(1.0, Math.Abs(relEyeL.X - relEyeR.X));
                    double eyeMidY = (relEyeR.Y + relEyeL.Y) / 2.0;
                    posePitch = -((relNose.Y - eyeMidY) / interocularW - 0.55) * 60.0;
                }
                else
                {
                    // Without landmarks, angles come only from where the box centre sits in the
                    // frame: ±20° yaw and ±15° pitch at the frame edges. Example: width 1280 with
                    // centre x 960 gives (320/640)×20 = 10° yaw.
                    double centerX = face.Box.X + (face.Box.Width / 2.0);
                    double centerY = face.Box.Y + (face.Box.Height / 2.0);
                    poseYaw = ((centerX - width / 2.0) / (width / 2.0)) * 20.0;
                    posePitch = -(((centerY - height / 2.0) / (height / 2.0)) * 15.0);
                }

                rayStart = face.NosePoint;

                // Project a 2D gaze ray from the nose along yaw and pitch
                double projectionLength = Math.Max(30.0, face.Box.Width * 0.4);
                double yawRad = poseYaw * Math.PI / 180.0;
                double pitchRad = posePitch * Math.PI / 180.0;
                rayEnd = new Point(
                    (int)(rayStart.X + projectionLength * Math.Sin(yawRad)),
                    (int)(rayStart.Y - projectionLength * Math.Sin(pitchRad))
                );
            }

            // All angles are rounded to 0.1°, and later methods compare these rounded values
            // against their thresholds.
            face.Pitch = Math.Round(posePitch, 1);
            face.Yaw = Math.Round(poseYaw, 1);
            face.Roll = Math.Round(poseRoll, 1);
            // RawYaw keeps this head-only yaw. IsGazeOnScreen and the raw-angle path of
            // ProjectGazeToScreen read it.
            face.RawYaw = face.Yaw; // Initial raw yaw from head geometry
            face.GazeRayStart = rayStart;
            face.GazeRayEnd = rayEnd;

            // 5. Estimate Distance via Bio-Interocular Pupillary Distance
            face.EstimatedDistanceMeters = EstimateViewingDistance(face, width, height, cameraHFOVDegrees);

            // 6. Screen-relative gaze correction
            ComputeScreenGaze(face, width, cameraHFOVDegrees, maxYawDegrees, minPitchDegrees, maxPitchDegrees);
        }

        /// <summary>
        /// Uses a pinhole model with focal length (width/2)/tan(HFOV/2). An HFOV of 10° or less is
        /// replaced by 70°, then clamped to 45–110°. It returns 1.50 m when the face is null or
        /// neither size cue is usable.
        /// </summary>
        public static double EstimateViewingDistance(TrackedFace face, int width, int height, double cameraHFOVDegrees = 70.0)
        {
            if (face == null) return 1.50;

            double fovRad = Math.Clamp(cameraHFOVDegrees > 10 ? cameraHFOVDegrees : 70.0, 45.0, 110.0) * Math.PI / 180.0;
            // Example: width 1280 at 70° gives tan(35°) ≈ 0.700, so the focal length is about 914
            // px.
            double focalLength = (width / 2.0) / Math.Tan(fovRad / 2.0);

            double interocularDist = 0;
            if (face.Landmarks != null && face.Landmarks.Length >= 2)
            {
                Point2f p1 = face.Landmarks[0];
                Point2f p2 = face.Landmarks[1];
                interocularDist = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
            }

            // The eye spacing is preferred when above 8 px. Continuing the example, 100 px between
            // eyes gives 914×63/100 ≈ 576 mm, returned as 0.58 m. The result is always clamped to
            // 0.35–4.5 m.
            if (interocularDist > 8.0)
            {
                // Average human interocular distance is 63mm
                double realDistMm = (focalLength * 63.0) / interocularDist;
                // Rounds to centimetres before clamping, so the clamped bounds are returned
                // exactly.
                return Math.Clamp(Math.Round(realDistMm / 1000.0, 2), 0.35, 4.5);
            }
            else if (face.Box.Width > 15)
            {
                // Average human face width is 140mm
                double realDistMm = (focalLength * 140.0) / face.Box.Width;
                return Math.Clamp(Math.Round(realDistMm / 1000.0, 2), 0.35, 4.5);
            }

            return 1.50;
        }

        /// <summary>
        /// Converts head yaw into yaw relative to the line from the face to the camera. It does
        /// this by adding a parallax angle taken from where the face sits horizontally in the
        /// frame. It writes the parallax fields, CorrectedYaw and IsLookingAtScreen;
        /// ClassifyEyeGaze later overwrites several of these.
        /// </summary>
        public static void ComputeScreenGaze(TrackedFace face, int width, double cameraHFOVDegrees, double maxYawDegrees, double minPitchDegrees = -30.0, double maxPitchDegrees = 15.0)
        {
            if (face == null || width <= 0) return;

            // Box centre mapped to -1 at the left edge, 0 at the centre and +1 at the right edge.
            float normalizedX = ((face.Box.X + face.Box.Width / 2.0f) / width - 0.5f) * 2.0f;
            // A linear approximation of the face's angle off the optical axis. Example: centre x
            // 960 in a 1280 frame gives 0.5, and at 70° HFOV the offset is 17.5°.
            float parallaxOffset = normalizedX * ((float)cameraHFOVDegrees / 2.0f);
            // Continuing the example, a head yaw of -15 gives a corrected yaw of 2.5, inside a 22°
            // cone.
            float correctedYaw = (float)face.Yaw + parallaxOffset;

            face.NormalizedX = Math.Round(normalizedX, 3);
            face.ParallaxOffset = Math.Round(parallaxOffset, 1);
            face.CorrectedYaw = Math.Round(correctedYaw, 1);
            // Negated parallax is the head yaw that would make CorrectedYaw zero; ClassifyEyeGaze
            // measures its gaze error against this value.
            face.ScreenTargetYaw = Math.Round(-parallaxOffset, 1);
            face.TotalGazeYaw = face.Yaw;
            face.TotalGazePitch = face.Pitch;
            face.GazeErrorYaw = Math.Round(correctedYaw, 1);

            // Uses the already rounded CorrectedYaw; pitch must lie inside the inclusive min/max
            // bounds.
            bool withinCone = Math.Abs(face.CorrectedYaw) <= maxYawDegrees && face.Pitch >= minPitchDegrees && face.Pitch <= maxPitchDegrees;
            face.LookingProbability = GazeCalibrator.Instance.PredictProbability(face, maxYawDegrees);
            // Either the geometric cone or a calibrator probability of at least 0.7 is enough to
            // mark the face as looking.
            face.IsLookingAtScreen = withinCone || face.LookingProbability >= 0.7;
        }

        /// <summary>
        /// Landmarks are multiplied by scaleX/scaleY to reach frame pixels, so the frame may differ
        /// in resolution from the landmark space. The method applies early gates (missing data,
        /// distance, eye spacing) and then measures both pupils. It falls back to cached pupil
        /// state or head pose when needed, combines eye and head angles and sets GateResult,
        /// GateTag and IsLookingAtScreen according to config.SensitivityLevel.
        /// </summary>
        public static void ClassifyEyeGaze(TrackedFace face, Mat frame, float scaleX, float scaleY, ShieldSettings config)
        {
            if (face == null) return;
            // Set before any early return. ProjectGazeToScreen uses eye-based angles only when
            // this is set, eyes are visible and confidence is at least 0.4.
            face.EyeVerificationTriggered = true;

            // Needs both eye landmarks and a non-empty frame; otherwise the face is marked as
            // failing eye tracking without any crop.
            if (frame == null || frame.Empty() || face.Landmarks == null || face.Landmarks.Length < 2)
            {
                face.EyeConfidence = 0.0f;
                face.AreEyesVisible = false;
                face.GateResult = GateResult.FailedEyeTracking;
                face.GateTag = "FALLBACK_NO_CROP";
                face.IsLookingAtScreen = false;
                return;
            }

            try
            {
                // Faces beyond the configured threat distance are too blurred for pupil analysis
                if (face.EstimatedDistanceMeters > config.MaxThreatDistanceMeters)
                {
                    face.EyeConfidence = 0.0f;
                    face.AreEyesVisible = false;
                    face.GateResult = GateResult.TooDistant;
                    face.GateTag = $"DISTANT_BLUR ({face.EstimatedDistanceMeters:F2}m > {config.MaxThreatDistanceMeters:F2}m)";
                    face.IsLookingAtScreen = false;
                    return;
                }

                // Landmarks 0 and 1 become the two crop centres here; which one is called left or
                // right does not affect the averaging below.
                float eyeLX = face.Landmarks[0].X * scaleX;
                float eyeLY = face.Landmarks[0].Y * scaleY;
                float eyeRX = face.Landmarks[1].X * scaleX;
                float eyeRY = face.Landmarks[1].Y * scaleY;

                // Geometric verification using the Euclidean interocular distance
                float interocularDist = (float)Math.Sqrt(Math.Pow(eyeRX - eyeLX, 2) + Math.Pow(eyeRY - eyeLY, 2));

                // If the interocular distance is below the configured minimum, the face is too low quality
                float minInterocular720p = (float)config.MinEyeInterocularPixels720p;
                // The gate compares scaled frame pixels against the configured minimum. The tag
                // joins two table strings around the measured distance, printed without decimals.
                if (interocularDist < minInterocular720p)
                {
                    face.EyeConfidence = 0.2f;
                    face.AreEyesVisible = false;
                    face.GateResult = GateResult.FailedEyeTracking;
                    face.GateTag = $"{StringTable.GetString216()}{interocularDist:F0}{StringTable.GetString217()}";
                    face.IsLookingAtScreen = false;
                    return;
                }

                // Adaptive window scaling: Window scaled slightly wider/taller to compensate for head tilt/roll outside 5-point 2D PnP
                int windowWidth = Math.Max(28, (int)(interocularDist * 0.65f));
                int windowHeight = Math.Max(16, (int)(interocularDist * 0.36f));

                // Both crops are analysed every time. Each valid result carries a crop Mat that is
                // freed in the finally block below, after the thumbnail is drawn.
                var leftResult = ProcessEyeCropOptimized(frame, eyeLX, eyeLY, windowWidth, windowHeight);
                var rightResult = ProcessEyeCropOptimized(frame, eyeRX, eyeRY, windowWidth, windowHeight);

                try
                {

                    double finalNormDispX = 0;
                    double finalNormDispY = 0;
                    float finalConfidence = 0.0f;
                    // Default thumbnail source; in the both-failed case it is the right result,
                    // which has no Thumbnail.
                    EyeRegion activeEyeForThumbnail = leftResult.IsValid ? leftResult : rightResult;

                    // Averaging the two normalised offsets evens out differences between the eyes.
                    // Confidence takes the better eye, and the thumbnail uses the higher-contrast
                    // crop.
                    if (leftResult.IsValid && rightResult.IsValid)
                    {
                        // Average normalized vector of both pupils to inherently cancel individual biological strabismus
                        finalNormDispX = (leftResult.NormDispX + rightResult.NormDispX) / 2.0;
                        finalNormDispY = (leftResult.NormDispY + rightResult.NormDispY) / 2.0;
                        finalConfidence = Math.Max(leftResult.Confidence, rightResult.Confidence);
                        activeEyeForThumbnail = leftResult.Contrast >= rightResult.Contrast ? leftResult : rightResult;

                        // Update sequence cache with new valid parameters
                        lock (_cacheLock)
                        {
                            // Before every write, more than 50 cached tracks trigger a full clear.
                            // This also drops grace state for tracks still in view.
                            if (_pupillaryCache.Count > 50) _pupillaryCache.Clear();
                            _pupillaryCache[face.TrackId] = new TrackedEyeState
                            {
                                LastNormDispX = finalNormDispX,
                                LastNormDispY = finalNormDispY,
                                LastConfidence = finalConfidence,
                                LastCropRect = activeEyeForThumbnail.CropRect,
                                GraceFramesRemaining = 4
                            };
                        }
                    }
                    else if (leftResult.IsValid)
                    {
                        finalNormDispX = leftResult.NormDispX;
                        finalNormDispY = leftResult.NormDispY;
                        finalConfidence = leftResult.Confidence;
                        activeEyeForThumbnail = leftResult;

                        lock (_cacheLock)
                        {
                            if (_pupillaryCache.Count > 50) _pupillaryCache.Clear();
                            _pupillaryCache[face.TrackId] = new TrackedEyeState
                            {
                                LastNormDispX = finalNormDispX,
                                LastNormDispY = finalNormDispY,
                                LastConfidence = finalConfidence,
                                LastCropRect = activeEyeForThumbnail.CropRect,
                                GraceFramesRemaining = 4
                            };
                        }
                    }
                    else if (rightResult.IsValid)
                    {
                        finalNormDispX = rightResult.NormDispX;
                        finalNormDispY = rightResult.NormDispY;
                        finalConfidence = rightResult.Confidence;
                        activeEyeForThumbnail = rightResult;

                        lock (_cacheLock)
                        {
                            if (_pupillaryCache.Count > 50) _pupillaryCache.Clear();
                            _pupillaryCache[face.TrackId] = new TrackedEyeState
                            {
                                LastNormDispX = finalNormDispX,
                                LastNormDispY = finalNormDispY,
                                LastConfidence = finalConfidence,
                                LastCropRect = activeEyeForThumbnail.CropRect,
                                GraceFramesRemaining = 4
                            };
                        }
                    }
                    else
                    {
                        // Both crops failed. Up to four later frames reuse the last valid values
                        // for this track; each reused frame reports 0.9 × the stored confidence,
                        // because the stored value itself is not lowered.
                        TrackedEyeState cached = null;
                        lock (_cacheLock)
                        {
                            if (_pupillaryCache.TryGetValue(face.TrackId, out var c) && c.GraceFramesRemaining > 0)
                            {
                                c.GraceFramesRemaining--;
                                cached = c;
                            }
                        }

                        if (cached != null)
                        {
                            finalNormDispX = cached.LastNormDispX;
                            finalNormDispY = cached.LastNormDispY;
                            finalConfidence = cached.LastConfidence * 0.9f; // Smooth confidence decay
                            // Only the crop rectangle is restored. The Thumbnail stays null, so no
                            // diagnostic thumbnail is drawn for reused frames.
                            activeEyeForThumbnail.CropRect = cached.LastCropRect;
                            activeEyeForThumbnail.IsValid = true;
                        }
                        else
                        {
                            // No usable pupil data, so the decision uses head pose only. Eye
                            // angles are zeroed, and GazeErrorYaw becomes Yaw minus the screen
                            // target, which equals Yaw plus parallax after rounding.
                            face.EyeConfidence = 0.0f;
                            face.AreEyesVisible = false;
                            face.NormHorizontalPupilDisp = 0;
                            face.NormVerticalPupilDisp = 0;
                            face.EyeYaw = 0;
                            face.EyePitch = face.Pitch;
                            face.TotalGazeYaw = face.Yaw;
                            face.TotalGazePitch = face.Pitch;
                            face.ScreenTargetYaw = Math.Round(-face.ParallaxOffset, 1);
                            face.GazeErrorYaw = Math.Round(face.Yaw - face.ScreenTargetYaw, 1);
                            face.ScreenRelativeEyeDirection = "Eye cropping failed or obscured";
                            face.LookingProbability = 0.0;

                            // Head pitch below the phone threshold rejects the face first, before
                            // any identity or yaw check.
                            if (face.Pitch < config.EyePitchPhoneThreshold)
                            {
                                face.IsLookingAtScreen = false;
                                face.GateResult = GateResult.PhoneTilt;
                                face.GateTag = $"{StringTable.GetString219()}{face.Pitch:F1}{StringTable.GetString220()}";
                                return;
                            }

                            // Outside solo test mode, only the primary user may pass on head pose
                            // alone.
                            if (!face.IsPrimaryUser && !config.SoloTestMode)
                            {
                                face.IsLookingAtScreen = false;
                                face.GateResult = GateResult.FailedEyeTracking;
                                face.GateTag = StringTable.GetString221();
                                return;
                            }

                            // Uses the more lenient of the per-face dynamic limit and the
                            // configured yaw threshold.
                            double lenientMaxYaw = Math.Max(face.DynamicMaxYaw, config.GazeYawThresholdDegrees);
                            face.LookingProbability = GazeCalibrator.Instance.PredictProbability(face, lenientMaxYaw);

                            // Passes when the head is flagged as facing the display or the
                            // head-only gaze error fits inside the lenient limit.
                            bool cropHeadFacingOk = face.IsHeadFacingDisplay || Math.Abs(face.GazeErrorYaw) <= lenientMaxYaw;
                            face.IsLookingAtScreen = cropHeadFacingOk && face.Pitch >= config.EyePitchPhoneThreshold;
                            face.GateResult = face.IsLookingAtScreen ? GateResult.ConfirmedScreenGazeViaHead : GateResult.FailedEyeTracking;
                            face.GateTag = face.IsLookingAtScreen
                                ? $"{StringTable.GetString223()}{face.LookingProbability * 100.0:F0}%)"
                                : "CACHE_MISS_BLOCK";
                            return;
                        }
                    }

                    // Store results in the face object for debugging and UI dashboards
                    face.NativeEyeCropRect = activeEyeForThumbnail.CropRect;
                    face.EyeConfidence = finalConfidence;
                    face.NormHorizontalPupilDisp = Math.Round(finalNormDispX, 3);
                    face.NormVerticalPupilDisp = Math.Round(finalNormDispY, 3);

                    // Convert normalized pupil displacement into eye rotation angles
                    double physicsEyeYaw = Math.Round(finalNormDispX * 32.0, 1);
                    face.EyeYaw = physicsEyeYaw;

                    // Vertical offset maps to up to ±36°, with downward offsets becoming negative
                    // pitch, and is blended 70/30 with head pitch. Example: offset 0.2 with head
                    // pitch -10 gives -7.2×0.7 - 3 = -8.04, rounded to -8.0.
                    double physicsEyePitch = Math.Round((-(finalNormDispY * 36.0)) * 0.7 + face.Pitch * 0.3, 1);
                    face.EyePitch = physicsEyePitch;

                    // Integration: Linear superposition of head pose vectors and eye saccade vectors
                    double integratedTotalGazeYaw = Math.Round(face.Yaw + physicsEyeYaw, 1);
                    double integratedTotalGazePitch = Math.Round(face.Pitch * 0.5 + physicsEyePitch * 0.5, 1);
                    face.TotalGazeYaw = integratedTotalGazeYaw;
                    face.TotalGazePitch = integratedTotalGazePitch;

                    // 4. Gaze Cone Validator (Geometric vergence check with the Targeted Laptop Display)
                    double screenParallaxOffset = Math.Round(-face.ParallaxOffset, 1);
                    face.ScreenTargetYaw = screenParallaxOffset;
                    double physicsGazeError = Math.Round(integratedTotalGazeYaw - screenParallaxOffset, 1);
                    face.GazeErrorYaw = physicsGazeError;

                    // Classification of the eye direction relative to the face position
                    string eyeDir;
                    // Labels depend on which side of centre the face is, with a ±0.15 dead band.
                    // Off-centre faces use a ±3.5° eye threshold, and centred faces count as
                    // centred up to ±8°.
                    if (face.NormalizedX < -0.15)
                    {
                        if (physicsEyeYaw > 3.5) eyeDir = "Right temporal eye deviation";
                        else if (physicsEyeYaw < -3.5) eyeDir = "Left nasal eye deviation";
                        else eyeDir = "Eyes roughly center-looking";
                    }
                    else if (face.NormalizedX > 0.15)
                    {
                        if (physicsEyeYaw < -3.5) eyeDir = "Left temporal eye deviation";
                        else if (physicsEyeYaw > 3.5) eyeDir = "Right nasal eye deviation";
                        else eyeDir = "Eyes roughly center-looking";
                    }
                    else
                    {
                        if (Math.Abs(physicsEyeYaw) <= 8.0) eyeDir = "Directly centered (0.0 gaze cone)";
                        else eyeDir = physicsEyeYaw > 0 ? "Temporal outward deviation" : "Nasal inward deviation";
                    }
                    face.ScreenRelativeEyeDirection = eyeDir;

                    // Shared yaw limit for the cone test and the checks below: the larger of the
                    // per-face dynamic limit and the configured threshold.
                    double activeMaxYawThreshold = Math.Max(face.DynamicMaxYaw, config.GazeYawThresholdDegrees);
                    bool isWithinYawCone = Math.Abs(physicsGazeError) <= activeMaxYawThreshold;

                    // Pitch verification: eye pitch must fall inside the configured screen vertical boundaries
                    bool isWithinPitchBounds = physicsEyePitch >= config.EyePitchScreenMin && physicsEyePitch <= config.EyePitchScreenMax;

                    // Flags a face whose nose ratio from EstimateHeadPose exceeds 0.5, or whose
                    // head yaw overshoots the limit by more than 15%; the last sensitivity branch
                    // uses it to block passes.
                    bool hasStrabismusOrWeakTrajectory = Math.Abs(face.FacialAsymmetryIndex) > 0.50 || Math.Abs(face.CorrectedYaw) > activeMaxYawThreshold * 1.15;
                    bool isHeadPoseStrictlyWithinCone = Math.Abs(face.CorrectedYaw) <= activeMaxYawThreshold;

                    // The eye check passes when the eyes turn back toward centre more than 2.5°,
                    // with the direction set by which side of the frame the face is on. It also
                    // passes for a centred face whose eyes stay within ±8°, and whenever the
                    // combined gaze error fits the yaw limit.
                    bool eyeChecksPassed = false;
                    if (face.NormalizedX < -0.15 && physicsEyeYaw > 2.5) eyeChecksPassed = true;
                    else if (face.NormalizedX > 0.15 && physicsEyeYaw < -2.5) eyeChecksPassed = true;
                    else if (Math.Abs(face.NormalizedX) <= 0.15 && Math.Abs(physicsEyeYaw) <= 8.0) eyeChecksPassed = true;

                    if (Math.Abs(physicsGazeError) <= activeMaxYawThreshold) eyeChecksPassed = true;

                    // Recomputed with the active threshold after the combined angles are stored,
                    // replacing the value set by ComputeScreenGaze.
                    face.LookingProbability = GazeCalibrator.Instance.PredictProbability(face, activeMaxYawThreshold);
                    face.AreEyesVisible = true;

                    var level = config.SensitivityLevel;
                    if (level == SensitivityLevel.Standard)
                    {
                        // Standard level: the phone-tilt block also triggers for a steep head
                        // pitch below -35° combined with eye pitch below -10°. After that, the
                        // first of head cone, eye check or probability ≥ 0.45 confirms the gaze.
                        if (physicsEyePitch < config.EyePitchPhoneThreshold || (face.Pitch < -35.0 && physicsEyePitch < -10.0))
                        {
                            face.GateResult = GateResult.PhoneTilt;
                            face.GateTag = $"PHONE_TILT (Pitch: {physicsEyePitch:F1}°)";
                            face.IsLookingAtScreen = false;
                        }
                        else if (isHeadPoseStrictlyWithinCone)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"TEST_CONFIRMED_HEAD (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else if (eyeChecksPassed)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"TEST_CONFIRMED_EYE (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else if (face.LookingProbability >= 0.45)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"TEST_CONFIRMED_PROB (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else
                        {
                            face.GateResult = GateResult.GazeRejected;
                            face.GateTag = $"TEST_FAILED_HEAD (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = false;
                        }
                    }
                    else if (level == SensitivityLevel.Low)
                    {
                        // Low level passes on probability ≥ 0.80 alone, or when the yaw cone,
                        // pitch bounds, eye check and a clear asymmetry flag all hold.
                        if (physicsEyePitch < config.EyePitchPhoneThreshold)
                        {
                            face.GateResult = GateResult.PhoneTilt;
                            face.GateTag = $"L1_PHONE_PITCH_BLOCK (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = false;
                        }
                        else if (face.LookingProbability >= 0.80 || (isWithinYawCone && isWithinPitchBounds && !hasStrabismusOrWeakTrajectory && eyeChecksPassed))
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"L1_PASS_HEAD (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else
                        {
                            face.GateResult = GateResult.GazeRejected;
                            face.GateTag = $"L1_FAIL_HEAD_LOW_PROB (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = false;
                        }
                    }
                    else // Level 3 Ultra-High
                    {
                        // A strong outward eye turn means the eyes move further away from screen
                        // centre than the head: more than 4° outward for off-centre faces, or more
                        // than 14° either way for centred ones. It blocks the head-only pass in
                        // this branch.
                        bool isStrongOrbitalVecInL3 =
                            (face.NormalizedX < -0.15 && physicsEyeYaw < -4.0) ||
                            (face.NormalizedX > 0.15 && physicsEyeYaw > 4.0) ||
                            (Math.Abs(face.NormalizedX) <= 0.15 && Math.Abs(physicsEyeYaw) > 14.0);

                        // This branch handles every level that is neither Standard nor Low. Checks
                        // run from strictest to most lenient, and the last pass accepts a
                        // probability of 0.5 or more on its own.
                        if (physicsEyePitch < config.EyePitchPhoneThreshold)
                        {
                            face.GateResult = GateResult.PhoneTilt;
                            face.GateTag = $"L3_PHONE_BLOCK (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = false;
                        }
                        else if (isHeadPoseStrictlyWithinCone && !isStrongOrbitalVecInL3 && !hasStrabismusOrWeakTrajectory)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"L3_PASS_HEAD (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else if (eyeChecksPassed && isWithinPitchBounds && isWithinYawCone)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"L3_PASS_EYE (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else if ((isWithinYawCone && isWithinPitchBounds && !hasStrabismusOrWeakTrajectory) || face.LookingProbability >= 0.5)
                        {
                            face.GateResult = GateResult.ConfirmedScreenGazeViaEye;
                            face.GateTag = $"L3_PASS_HEAD (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = true;
                        }
                        else
                        {
                            face.GateResult = GateResult.GazeRejected;
                            face.GateTag = hasStrabismusOrWeakTrajectory
                                ? $"L3_FAIL_MERGED (Asym/Wide: {face.CorrectedYaw:F1}° Prob: {face.LookingProbability * 100.0:F0}%)"
                                : $"L3_FAIL_WIDE_MISS (Prob: {face.LookingProbability * 100.0:F0}%)";
                            face.IsLookingAtScreen = false;
                        }
                    }

                    // Generate diagnostic thumbnail from the eye crop
                    if (activeEyeForThumbnail.Thumbnail != null && !activeEyeForThumbnail.Thumbnail.IsDisposed)
                    {
                        GenerateDiagnosticThumbnail(face, activeEyeForThumbnail.Thumbnail, activeEyeForThumbnail.PupilX, activeEyeForThumbnail.PupilY, physicsEyePitch, physicsEyeYaw);
                    }
                }
                finally
                {
                    // Free both native eye crop Mats on all execution paths
                    leftResult.Thumbnail?.Dispose();
                    rightResult.Thumbnail?.Dispose();
                }
            }
            catch
            {
                // Any exception inside the eye analysis ends here. GateResult is set to the
                // head-confirmed value, and the looking flag follows IsHeadFacingDisplay.
                face.EyeConfidence = 0.2f;
                face.GateResult = GateResult.ConfirmedScreenGazeViaHead;
                face.GateTag = "FALLBACK_EXCEPTION";
                face.IsLookingAtScreen = face.IsHeadFacingDisplay;
            }
        }

        /// <summary>
        /// Clamps a window around the eye point and rejects crops that are too small or too flat.
        /// It then finds the dark pupil blob as the centroid of an inverted threshold mask inside
        /// an inner region, and reports its offset from the crop centre.
        /// </summary>
        private static EyeRegion ProcessEyeCropOptimized(Mat frame, float ex, float ey, int windowWidth, int windowHeight)
        {
            EyeRegion result = new EyeRegion { IsValid = false };
            // If the frame is narrower or shorter than the window, the clamp maximum falls below 0
            // and Math.Clamp throws; ClassifyEyeGaze then takes its exception fallback.
            int x = Math.Clamp((int)(ex - windowWidth / 2f), 0, frame.Width - windowWidth);
            int y = Math.Clamp((int)(ey - windowHeight / 2f), 0, frame.Height - windowHeight);

            // Trims the window at the right or bottom frame edge so the rectangle stays inside the
            // frame.
            Rect cropRect = new Rect(x, y, Math.Min(windowWidth, frame.Width - x), Math.Min(windowHeight, frame.Height - y));
            result.CropRect = cropRect;

            if (cropRect.Width < 10 || cropRect.Height < 8)
            {
                return result;
            }

            // A region view that shares the frame's pixel data. It is returned as Thumbnail on
            // success and disposed here when contrast fails; the too-small path returns before it
            // is created.
            Mat cropMat = new Mat(frame, cropRect);
            var resources = _tlsMatResources.Value;
            // Assumes a three-channel BGR frame; the grayscale result lands in this thread's
            // reusable buffer.
            Cv2.CvtColor(cropMat, resources.GrayCrop, ColorConversionCodes.BGR2GRAY);
            Cv2.MinMaxLoc(resources.GrayCrop, out double minContrast, out double maxContrast, out Point minContrastPoint, out Point maxContrastPoint);

            double contrastRange = maxContrast - minContrast;
            result.Contrast = contrastRange;
            // Crops whose brightness range is under 12 levels, or whose brightest pixel is under
            // 26, are treated as unusable; Contrast is still recorded for the caller's comparison.
            if (contrastRange < 12.0 || maxContrast < 26.0)
            {
                cropMat.Dispose();
                return result;
            }

            // Drops 10% on the left and 20% at the top and keeps 80% of the width and 70% of the
            // height, so the search ignores crop borders. Example: a 65×36 crop gives margins 6
            // and 7 and an inner area of 52×25.
            int innerMarginX = (int)(cropRect.Width * 0.10);
            int innerMarginY = (int)(cropRect.Height * 0.20);
            int innerWidth = Math.Max(8, (int)(cropRect.Width * 0.80));
            int innerHeight = Math.Max(8, (int)(cropRect.Height * 0.70));
            var innerRect = new Rect(innerMarginX, innerMarginY, innerWidth, innerHeight);
            
            using (var innerCrop = new Mat(resources.GrayCrop, innerRect))
            {
                // Blurring before thresholding removes single dark pixels that would pull the
                // centroid.
                Cv2.GaussianBlur(innerCrop, resources.BlurredCrop, new Size(5, 5), 1.0, 0.0, BorderTypes.Reflect101);
                
                Cv2.MinMaxLoc(resources.BlurredCrop, out double minVal, out double maxVal, out Point minPoint, out Point maxPoint);
                // Pixels at or below 28% of the way from darkest to brightest become 255 in the
                // mask. Example: range 20–120 gives a threshold of 48.
                double threshold = minVal + (maxVal - minVal) * 0.28;
                Cv2.Threshold(resources.BlurredCrop, resources.ThresholdMask, threshold, 255, ThresholdTypes.BinaryInv);

                // With binary mode every non-zero mask pixel counts as 1, so M00 is the number of
                // dark pixels.
                var moments = Cv2.Moments(resources.ThresholdMask, true);
                
                // Anchor on the darkest point when the dark blob is too small for a stable centroid
                double centerX = moments.M00 > 3.0 ? moments.M10 / moments.M00 : minPoint.X;
                double centerY = moments.M00 > 3.0 ? moments.M01 / moments.M00 : minPoint.Y;

                // Moves the centre from inner-region coordinates back into crop coordinates.
                int pupilX = innerMarginX + (int)centerX;
                int pupilY = innerMarginY + (int)centerY;

                // Example: a 65 px crop with the pupil at x=40 gives (40 - 32.5)/32.5 ≈ 0.23.
                double localDispX = (pupilX - cropRect.Width / 2.0) / (cropRect.Width / 2.0);
                double localDispY = (pupilY - cropRect.Height / 2.0) / (cropRect.Height / 2.0);

                result.IsValid = true;
                result.NormDispX = Math.Clamp(localDispX, -1.0, 1.0);
                result.NormDispY = Math.Clamp(localDispY, -1.0, 1.0);
                result.PupilX = pupilX;
                result.PupilY = pupilY;
                // Contrast is scaled by 70 and clamped, so any valid crop reports at least 0.5. A
                // range of 42 gives 0.6, and 70 or more is capped at 0.95.
                result.Confidence = (float)Math.Clamp(contrastRange / 70.0, 0.5, 0.95);
                result.Thumbnail = cropMat;
            }

            return result;
        }

        /// <summary>
        /// Replaces the face's previous thumbnail with a 140×70 image of the eye crop, adding a
        /// crosshair, the pupil dot, and a footer with eye yaw, pitch and confidence. Any exception
        /// leaves the thumbnail null.
        /// </summary>
        private static void GenerateDiagnosticThumbnail(TrackedFace face, Mat cropMat, int nativePupilX, int nativePupilY, double gazePitch, double gazeYaw)
        {
            try
            {
                // The previous thumbnail is disposed first, so the face never holds two of them.
                face.EyeCropThumbnail?.Dispose();
                face.EyeCropThumbnail = null;

                int targetWidth = 140;
                int targetHeight = 70;
                Mat displayMat = new Mat();
                Cv2.Resize(cropMat, displayMat, new Size(targetWidth, targetHeight), 0, 0, InterpolationFlags.Linear);

                // The pupil position is scaled with the same factors as the resize, so the dot
                // lands on the pupil in the enlarged image.
                float scaleX = (float)targetWidth / cropMat.Width;
                float scaleY = (float)targetHeight / cropMat.Height;
                int pupilX_scaled = (int)(nativePupilX * scaleX);
                int pupilY_scaled = (int)(nativePupilY * scaleY);

                // One of three colours chosen from GateResult; OpenCV treats Scalar values as BGR.
                Scalar dotColor = face.GateResult switch {
                    GateResult.ConfirmedScreenGazeViaEye => new Scalar(94, 197, 34),
                    GateResult.PhoneTilt => new Scalar(230, 80, 80),
                    _ => new Scalar(36, 165, 245)
                };

                // Grey lines mark the crop centre, the reference point for the pupil offsets.
                Cv2.Line(displayMat, new Point(0, targetHeight / 2), new Point(targetWidth, targetHeight / 2), new Scalar(80, 80, 80), 1, LineTypes.AntiAlias);
                Cv2.Line(displayMat, new Point(targetWidth / 2, 0), new Point(targetWidth / 2, targetHeight), new Scalar(80, 80, 80), 1, LineTypes.AntiAlias);
                Cv2.Circle(displayMat, new Point(pupilX_scaled, pupilY_scaled), 4, dotColor, -1, LineTypes.AntiAlias);
                Cv2.DrawMarker(displayMat, new Point(pupilX_scaled, pupilY_scaled), dotColor, MarkerTypes.Cross, 12, 1, LineTypes.AntiAlias);
                // A dark filled band 18 px high keeps the footer text readable.
                Cv2.Rectangle(displayMat, new Rect(0, targetHeight - 18, targetWidth, 18), new Scalar(12, 14, 18), -1);

                string gazeStr = $"Y:{gazeYaw:F1} P:{gazePitch:F1}";
                Cv2.PutText(displayMat, gazeStr, new Point(4, targetHeight - 5), HersheyFonts.HersheySimplex, 0.35, dotColor, 1, LineTypes.AntiAlias);

                string confStr = $"{face.EyeConfidence * 100.0f:F0}%";
                Cv2.PutText(displayMat, confStr, new Point(targetWidth - 34, targetHeight - 5), HersheyFonts.HersheySimplex, 0.33, new Scalar(200, 200, 200), 1, LineTypes.AntiAlias);

                face.EyeCropThumbnail = displayMat;
            }
            catch
            {
                face.EyeCropThumbnail = null;
            }
        }

        /// <summary>
        /// Returns true as soon as any of three tests passes. The first is an instant ray
        /// projection with raw angles. The second checks raw yaw against a yaw limit. The third
        /// repeats that check with smoothed yaw and pitch; both yaw tests widen the pitch bounds by
        /// 6°.
        /// </summary>
        public static bool IsGazeOnScreen(TrackedFace face, int width, int height, ShieldSettings config)
        {
            if (face == null || width <= 0 || height <= 0) return false;

            // 1. Instantaneous single-frame evaluation:
            // If current spatial/angular measurements are within safe cones, skip all multi-sample averaging.
            var instantEval = ProjectGazeToScreen(face, width, height, config, true);
            if (instantEval.IsOnScreen)
            {
                return true;
            }

            // 2. Calculate dynamic screen parallax compensation offset for sticky/averaged gaze
            float nx = ((face.Box.X + face.Box.Width / 2.0f) / width - 0.5f) * 2.0f;
            float parallaxOffset = nx * ((float)config.CameraHFOV / 2.0f);

            // 3. Evaluate raw yaw and the smoothed yaw/pitch from the multi-frame buffer
            double stickyYaw = face.RawYaw + parallaxOffset;
            // The yaw margin is the larger of the per-face dynamic limit and the configured
            // threshold.
            double absoluteMargin = Math.Max(face.DynamicMaxYaw, config.GazeYawThresholdDegrees);
            // Example: a dynamic pitch range of -20 to 10 is accepted here as -26 to 16.
            double pitchMinBound = face.DynamicMinPitch - 6.0;
            double pitchMaxBound = face.DynamicMaxPitch + 6.0;

            // Check against Raw target
            if (Math.Abs(stickyYaw) <= absoluteMargin && face.Pitch >= pitchMinBound && face.Pitch <= pitchMaxBound)
            {
                return true;
            }

            // Check against Smoothed target (from moving average buffer)
            double stableYaw = face.SmoothedYaw + parallaxOffset;
            double stablePitch = face.SmoothedPitch;
            if (Math.Abs(stableYaw) <= absoluteMargin && stablePitch >= pitchMinBound && stablePitch <= pitchMaxBound)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Places the face in millimetres relative to the camera. It then casts a ray along the
        /// chosen yaw and pitch (pitch plus screen tilt) to the camera plane z = 0 and tests the
        /// hit point against the configured screen rectangle plus a margin.
        /// </summary>
        public static GazeTarget ProjectGazeToScreen(TrackedFace face, int width, int height, ShieldSettings config, bool useRawInstantaneousAngles = false)
        {
            GazeTarget res = new GazeTarget { HasHit = false, Reason = "Invalid configuration" };
            if (face == null || width <= 0 || height <= 0) return res;

            // Dividing pixel offsets by the larger frame dimension matches the focal estimate in
            // GetOptimizedIntrinsics, so offset_mm = pixels/focal × distance. Example: 1280×720
            // with the face at x 960 and 600 mm gives 320/1280 × 600 = 150 mm.
            double physicalScale = Math.Max(width, height);
            // The distance is floored at 300 mm, which also keeps the ray length below positive.
            double targetDistanceMm = Math.Max(300.0, face.EstimatedDistanceMeters * 1000.0);

            // Extract 2D center coordinates of the detected face (eye midpoint when available)
            double faceCenterX;
            double faceCenterY;
            // Uses the eye midpoint when available, otherwise a point 35% down the face box.
            if (face.Landmarks != null && face.Landmarks.Length >= 2)
            {
                faceCenterX = (face.Landmarks[0].X + face.Landmarks[1].X) / 2.0;
                faceCenterY = (face.Landmarks[0].Y + face.Landmarks[1].Y) / 2.0;
            }
            else
            {
                faceCenterX = face.Box.X + face.Box.Width / 2.0;
                faceCenterY = face.Box.Y + face.Box.Height * 0.35;
            }

            // Convert 2D pixel coordinates to real-world physical millimeters in the camera optical plane
            double faceOffsetX_Mm = ((faceCenterX - (width / 2.0)) / physicalScale) * targetDistanceMm;
            double faceOffsetY_Mm = ((faceCenterY - (height / 2.0)) / physicalScale) * targetDistanceMm;
            double faceDistanceMm = targetDistanceMm;

            res.OriginX = Math.Round(faceOffsetX_Mm, 1);
            res.OriginY = Math.Round(faceOffsetY_Mm, 1);
            res.OriginZ = Math.Round(faceDistanceMm, 1);

            double gazeYaw;
            double gazePitch;

            // Angle sources, in priority: raw head angles when requested, then combined eye and
            // head angles when eye analysis succeeded with confidence ≥ 0.4, then smoothed angles.
            // A smoothed value within 0.01 of zero is treated as absent and the instantaneous
            // value is used.
            if (useRawInstantaneousAngles)
            {
                gazeYaw = face.RawYaw;
                gazePitch = face.Pitch;
            }
            else if (face.EyeVerificationTriggered && face.AreEyesVisible && face.EyeConfidence >= 0.4f)
            {
                gazeYaw = face.TotalGazeYaw;
                gazePitch = face.TotalGazePitch;
            }
            else
            {
                // Use stable multi-frame smoothed angles when available
                gazeYaw = Math.Abs(face.SmoothedYaw) > 0.01 ? face.SmoothedYaw : face.Yaw;
                gazePitch = Math.Abs(face.SmoothedPitch) > 0.01 ? face.SmoothedPitch : face.Pitch;
            }

            // Adds the screen tilt so pitch is measured against the screen plane.
            double totalPitch = gazePitch + config.ScreenTiltDegrees;

            // Gaze Direction Unit Vector projection
            double yawRad = gazeYaw * Math.PI / 180.0;
            double pitchRad = totalPitch * Math.PI / 180.0;

            // Base unit vector facing standard integrated camera orientation
            // X+ (Right), Y+ (Up), Z- (Forward toward screen)
            double vx = Math.Sin(yawRad) * Math.Cos(pitchRad);
            double vy = -Math.Sin(pitchRad);
            double vz = -Math.Cos(yawRad) * Math.Cos(pitchRad);

            // Rejects rays nearly parallel to or pointing away from the screen plane; at zero
            // pitch this happens beyond about 84° of yaw.
            if (vz >= -0.1)
            {
                // Looking distinctly away from display (parallel/backward)
                res.HasHit = false;
                res.Reason = "Invalid configuration";
                return res;
            }

            // Ray length to reach z = 0. Example: yaw 10°, pitch 0, 600 mm gives vz ≈ -0.985, t ≈
            // 609 and an x shift of about 106 mm.
            double t = -faceDistanceMm / vz;
            if (t <= 0)
            {
                res.HasHit = false;
                res.Reason = "Invalid configuration";
                return res;
            }

            // ScreenX/ScreenY = (0, 0) represents the camera point of origin on the bezel
            double screenX = faceOffsetX_Mm + (t * vx);
            double screenY = faceOffsetY_Mm + (t * vy);

            res.HasHit = true;
            res.HitX = Math.Round(screenX, 1);
            res.HitY = Math.Round(screenY, 1);

            // Bounding evaluation of the target coordinate point against the screen surface
            double halfWidth = config.ScreenWidthMm / 2.0;
            double buffer = Math.Max(10.0, config.ScreenMarginBufferMm);
            double minX = -halfWidth - buffer;
            double maxX = halfWidth + buffer;
            double minY = config.CameraOffsetY_Mm - buffer;
            double maxY = config.CameraOffsetY_Mm + config.ScreenHeightMm + buffer;

            bool xInside = screenX >= minX && screenX <= maxX;
            bool yInside = screenY >= minY && screenY <= maxY;

            if (xInside && yInside)
            {
                res.IsOnScreen = true;
                res.Reason = "Looking directly at display";
            }
            else
            {
                res.IsOnScreen = false;
                // Vertical misses are reported before horizontal ones, and a larger screenY is
                // reported as below the display.
                if (screenY > maxY)
                    res.Reason = "Looking below/off display";
                else if (screenY < minY)
                    res.Reason = "Looking above/off display";
                else if (screenX < minX)
                    res.Reason = "Looking left/off display";
                else
                    res.Reason = "Looking right/off display";
            }

            // The rounded hit coordinates are filled whether or not the point is on screen, so
            // callers can show the miss distance.
            return res;
        }
    }
}
