/*
 * Finds faces in camera frames and returns them as TrackedFace objects, each with a box, a score,
 * five landmarks and a head pose. The constructor resolves the model files and prefers OpenCV's
 * YuNet detector. It builds an ONNX Runtime session only when that model is missing or fails to
 * load, trying DirectML first and then default options. Detect runs under one lock and uses YuNet
 * with geometric sanity checks, or the ONNX path when no YuNet detector exists.
 * ExecutionProviderName and IsDirectMLActive report which backend was loaded.
 */
using App2;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.Dnn;

namespace App.Calibration
{
    public class FaceDetector : IFaceDetector, IDisposable
    {
        private InferenceSession? onnxSession;
        private FaceDetectorYN? yunetDetector;
        private string onnxModelPath = string.Empty;
        private string yunetModelPath = string.Empty;
        /// <summary>
        /// Holds the size the YuNet detector was last created for. Detect compares it with each
        /// frame and rebuilds the detector when they differ, so 320x240 only lasts until the first
        /// frame of another size.
        /// </summary>
        private Size inputSize = new Size(320, 240);
        /// <summary>
        /// Guards detector state and lazy session creation. Monitor locks are reentrant, so
        /// EnsureOnnxSession can lock it again while Detect already holds it.
        /// </summary>
        private readonly object syncRoot = new object();
        private bool isDirectMLActive;
        private string executionProviderName = StringTable.GetString558();

        public string ExecutionProviderName { get => executionProviderName; private set => executionProviderName = value; }
        public bool IsDirectMLActive { get => isDirectMLActive; private set => isDirectMLActive = value; }

        public FaceDetector()
        {
            this.Initialize();
        }

        /// <summary>
        /// Both paths are resolved even when YuNet loads, because Detect reuses yunetModelPath when
        /// rebuilding and the ONNX path may fall back to the YuNet file. YuNet is created with
        /// score threshold 0.68, NMS threshold 0.3 and at most 5000 candidates.
        /// </summary>
        private void Initialize()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            yunetModelPath = ResolveModelPath(StringTable.GetString559(), baseDirectory);
            onnxModelPath = ResolveModelPath(StringTable.GetString560(), baseDirectory);

            if (File.Exists(yunetModelPath)) {
                try {
                    yunetDetector = FaceDetectorYN.Create(yunetModelPath, StringTable.GetString44(), inputSize, 0.68f, 0.3f, 5000);
                    ExecutionProviderName = StringTable.GetString561();
                    IsDirectMLActive = false;
                } catch {
                    yunetDetector = null;
                }
            }
            if (yunetDetector == null) {
                EnsureOnnxSession();
            }
        }

        /// <summary>
        /// Uses double-checked creation: the unlocked test skips the lock once a session exists,
        /// and the second test stops two threads from both building one. If neither model file
        /// exists it returns with the session still null, and Detect then yields no faces.
        /// </summary>
        private void EnsureOnnxSession()
        {
            if (onnxSession != null) return;

            lock (syncRoot) {
                if (onnxSession != null) return;

                try {
                    // When the ONNX file is absent, the YuNet file is tried as an ONNX model
                    // instead.
                    string modelPath = File.Exists(onnxModelPath) ? onnxModelPath : yunetModelPath;
                    if (!File.Exists(modelPath)) return;

                    using var options = new SessionOptions();

                    // 尝试 DirectML（显卡加速）
                    try {
                        // 尝试从显卡 0 开始使用 DirectML
                        options.AppendExecutionProvider_DML(0);
                        ExecutionProviderName = StringTable.GetString562();
                        IsDirectMLActive = true;
                    } catch (Exception ex) {
                        ExecutionProviderName = StringTable.GetString563() + ex.Message + StringTable.GetString67();
                        IsDirectMLActive = false;
                    }

                    onnxSession = new InferenceSession(modelPath, options);
                } catch {
                    try {
                        string fallbackPath = File.Exists(onnxModelPath) ? onnxModelPath : yunetModelPath;
                        using var fallbackOptions = new SessionOptions();
                        onnxSession = new InferenceSession(fallbackPath, fallbackOptions);
                        ExecutionProviderName = StringTable.GetString564();
                        IsDirectMLActive = false;
                    } catch (Exception ex) {
                        onnxSession = null;
                        Logger.LogException("ONNX face detector session could not be created", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the full path of the first candidate that exists, checked in the listed order: a
        /// subfolder of the given base, the base itself, a folder under the application base, then
        /// the subfolder under the current working directory. If none exists, the bare file name is
        /// returned, so later File.Exists checks resolve it against the current directory.
        /// </summary>
        private static string ResolveModelPath(string fileName, string baseDirectory)
        {
            var candidates = new[] {
                Path.Combine(baseDirectory, StringTable.GetString97(), StringTable.GetString565(), fileName),
                Path.Combine(baseDirectory, fileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString566(), fileName),
                Path.Combine(Directory.GetCurrentDirectory(), StringTable.GetString97(), StringTable.GetString565(), fileName)
            };

            foreach (var candidate in candidates) {
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }

            return fileName;
        }

        /// <summary>
        /// Returns an empty list for a null or empty frame. Any exception in either backend is
        /// swallowed, so callers get whatever faces were collected before it, possibly none.
        /// </summary>
        public List<TrackedFace> Detect(Mat frame, float scoreThreshold = 0.68f)
        {
            if (frame == null || frame.Empty()) return new List<TrackedFace>();

            lock (syncRoot) {
                int frameWidth = frame.Width;
                int frameHeight = frame.Height;
                var list = new List<TrackedFace>();

                // 优先尝试 OpenCV FaceDetectorYN
                if (yunetDetector != null) {
                    try {
                        // YuNet needs its input size to match the frame, so a size change rebuilds
                        // it. The caller's scoreThreshold is baked in only at that point, which is
                        // why scores are filtered again below.
                        if (yunetDetector == null || inputSize.Width != frameWidth || inputSize.Height != frameHeight) {
                            inputSize = new Size(frameWidth, frameHeight);
                            yunetDetector?.Dispose();
                            yunetDetector = FaceDetectorYN.Create(yunetModelPath, StringTable.GetString44(), inputSize, scoreThreshold, 0.3f, 5000);
                        }

                        using Mat faces = new Mat();
                        yunetDetector.Detect(frame, faces);

                        // Each row is one face. Columns 0-3 are x, y, width and height; columns
                        // 4-13 are five landmark x,y pairs (right eye, left eye, nose, right and
                        // left mouth corners); column 14 is the score.
                        if (!faces.Empty() && faces.Rows > 0) {
                            for (int i = 0; i < faces.Rows; i++) {
                                float x = faces.At<float>(i, 0);
                                float y = faces.At<float>(i, 1);
                                float w = faces.At<float>(i, 2);
                                float h = faces.At<float>(i, 3);
                                float score = faces.At<float>(i, 14);

                                // A score equal to the threshold is kept.
                                if (score < scoreThreshold) continue;

                                // Clamps the box to the frame's left and top edges and limits
                                // width and height to what remains inside the frame.
                                int left = Math.Max(0, (int)x);
                                int top = Math.Max(0, (int)y);
                                int width = Math.Min(frameWidth - left, (int)w);
                                int height = Math.Min(frameHeight - top, (int)h);

                                // Boxes of 14 px or less on either side are dropped.
                                if (width <= 14 || height <= 14) continue;

                                // The width/height ratio must lie in 0.52-1.38; for example, a
                                // 100x120 box gives 0.83 and passes.
                                float ratio = width / (float)Math.Max(1, height);
                                if (ratio < 0.52f || ratio > 1.38f) continue;

                                Point2f rightEye = new Point2f(faces.At<float>(i, 4), faces.At<float>(i, 5));
                                Point2f leftEye = new Point2f(faces.At<float>(i, 6), faces.At<float>(i, 7));
                                Point2f nose = new Point2f(faces.At<float>(i, 8), faces.At<float>(i, 9));
                                Point2f rightMouth = new Point2f(faces.At<float>(i, 10), faces.At<float>(i, 11));
                                Point2f leftMouth = new Point2f(faces.At<float>(i, 12), faces.At<float>(i, 13));

                                // Structural checks for a 100x120 box: eye distance must lie
                                // between 18 and 75 px, and the right-eye point must be left of
                                // the left-eye point in the image. The mouth midpoint must be at
                                // least 18 px below the eye midpoint, and the nose must sit
                                // between 12 px above the eyes and 18 px below the mouth.
                                float eyeDx = leftEye.X - rightEye.X;
                                float eyeDy = leftEye.Y - rightEye.Y;
                                float eyeDist = (float)Math.Sqrt((eyeDx * eyeDx) + (eyeDy * eyeDy));

                                if (eyeDist < width * 0.18f || eyeDist > width * 0.75f) continue;
                                if (rightEye.X >= leftEye.X) continue;

                                float eyesAvgY = (rightEye.Y + leftEye.Y) / 2.0f;
                                float mouthAvgY = (rightMouth.Y + leftMouth.Y) / 2.0f;

                                if (mouthAvgY - eyesAvgY < height * 0.15f) continue;
                                if (nose.Y < eyesAvgY - height * 0.1f || nose.Y > mouthAvgY + height * 0.15f) continue;

                                // This landmark order (right eye, left eye, nose, right mouth,
                                // left mouth) matches the synthetic landmarks built by
                                // DetectWithOnnx.
                                Point2f[] landmarks = new[] { rightEye, leftEye, nose, rightMouth, leftMouth };

                                var face = new TrackedFace {
                                    Box = new Rect(left, top, width, height),
                                    Confidence = score,
                                    Landmarks = landmarks,
                                    HasValidFaceStructure = true
                                };

                                // Both backends pass the same frame size and constants, so
                                // head-pose results are comparable whichever detector produced the
                                // face.
                                GazeEstimator.EstimateHeadPose(face, frameWidth, frameHeight, 22.0, -30.0, 15.0, 70.0);
                                list.Add(face);
                            }
                        }
                    } catch {
                    }
                }

                // The ONNX fallback runs only when no YuNet detector exists; an empty YuNet result
                // does not trigger it.
                if (list.Count == 0 && yunetDetector == null) {
                    EnsureOnnxSession();
                    if (onnxSession != null) {
                        try {
                            list = DetectWithOnnx(frame, scoreThreshold);
                        } catch {
                        }
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Feeds a fixed 320x240 RGB image, stretched without keeping aspect ratio, as a
        /// 1x3x240x320 NCHW float tensor, then reads two named outputs. If either output is
        /// missing, the list stays empty.
        /// </summary>
        private List<TrackedFace> DetectWithOnnx(Mat frame, float scoreThreshold)
        {
            var list = new List<TrackedFace>();
            if (onnxSession == null) return list;

            int inputW = 320;
            int inputH = 240;

            using Mat resized = new Mat();
            Cv2.Resize(frame, resized, new Size(inputW, inputH));

            using Mat rgb = new Mat();
            Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);

            var tensor = new DenseTensor<float>(new[] { 1, 3, inputH, inputW });
            for (int y = 0; y < inputH; y++) {
                for (int x = 0; x < inputW; x++) {
                    var pixel = rgb.At<Vec3b>(y, x);
                    // Maps each byte to roughly [-1, 1]: 0 becomes -0.992, 127 becomes 0 and 255
                    // becomes 1.0.
                    tensor[0, 0, y, x] = (pixel.Item0 - 127.0f) / 128.0f;
                    tensor[0, 1, y, x] = (pixel.Item1 - 127.0f) / 128.0f;
                    tensor[0, 2, y, x] = (pixel.Item2 - 127.0f) / 128.0f;
                }
            }

            var inputs = new List<NamedOnnxValue> {
                NamedOnnxValue.CreateFromTensor(StringTable.GetString567(), tensor)
            };

            using var results = onnxSession.Run(inputs);

            var boxesTensor = results.FirstOrDefault(v => v.Name == StringTable.GetString610())?.AsTensor<float>();
            var landmarksTensor = results.FirstOrDefault(v => v.Name == StringTable.GetString611())?.AsTensor<float>();

            if (boxesTensor != null && landmarksTensor != null) {
                // Dimension 1 is the candidate count. Each candidate's score is element 1 of its
                // row and must be strictly above the threshold.
                int count = boxesTensor.Dimensions[1];

                for (int i = 0; i < count; i++) {
                    float score = boxesTensor[0, i, 1];
                    if (score > scoreThreshold) {
                        // The four values are treated as fractions of the original frame, not of
                        // the 320x240 input; for example, 0.25 in a 640-wide frame becomes x =
                        // 160.
                        float x1 = landmarksTensor[0, i, 0] * frame.Width;
                        float y1 = landmarksTensor[0, i, 1] * frame.Height;
                        float x2 = landmarksTensor[0, i, 2] * frame.Width;
                        float y2 = landmarksTensor[0, i, 3] * frame.Height;

                        int left = Math.Max(0, (int)x1);
                        int top = Math.Max(0, (int)y1);
                        int width = Math.Min(frame.Width - left, (int)(x2 - x1));
                        int height = Math.Min(frame.Height - top, (int)(y2 - y1));

                        // Landmarks are not read from the model here; five points are placed at
                        // fixed fractions of the box. For example, a 100x100 box at (100, 50) puts
                        // the right eye at (130, 85) and the nose at (150, 105).
                        if (width > 15 && height > 15) {
                            Point2f[] landmarks = new[] {
                                new Point2f(left + width * 0.3f, top + height * 0.35f),
                                new Point2f(left + width * 0.7f, top + height * 0.35f),
                                new Point2f(left + width * 0.5f, top + height * 0.55f),
                                new Point2f(left + width * 0.35f, top + height * 0.75f),
                                new Point2f(left + width * 0.65f, top + height * 0.75f)
                            };

                            // HasValidFaceStructure keeps its default on this path; only YuNet
                            // faces that pass the structural checks set it.
                            var face = new TrackedFace {
                                Box = new Rect(left, top, width, height),
                                Confidence = score,
                                Landmarks = landmarks
                            };

                            GazeEstimator.EstimateHeadPose(face, frame.Width, frame.Height, 22.0, -30.0, 15.0, 70.0);
                            list.Add(face);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Releases both native detectors; either may be null.
        /// </summary>
        public void Dispose()
        {
            onnxSession?.Dispose();
            yunetDetector?.Dispose();
        }
    }
}
