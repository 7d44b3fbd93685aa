/*
 * Runs a background loop that holds one OpenCV webcam handle, grabs frames at a configurable rate,
 * detects faces on a 640x360 copy, passes each result to the presence monitor, and publishes
 * preview bitmaps, JPEG bytes and the latest face list. Devices are opened by three paths that
 * share one semaphore: a full search when the loop starts, a non-blocking retry every 500 ms while
 * no device is open, and a manual switch by index. Each path probes MSMF and DSHOW, asks for
 * 1280x720 and falls back to 640x480, and accepts a device only after a successful test read. The
 * handle is released when MediaUsageProbe reports another active app, after four near-black
 * frames, or after two failed reads. In any of those cases a drawn placeholder is processed
 * instead, so telemetry keeps flowing. Start must be called before frames arrive, and preview
 * encoding runs only while preview consumers are registered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using App2;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace App.Calibration
{
    /// <summary>
    /// Owns the capture device and the frame loop. FrameProcessed and JpegFrameReady are raised
    /// from the loop's worker thread. CameraChanged is raised from whichever thread opened the
    /// device.
    /// </summary>
    public class CameraCapture : IDisposable
    {
        /// <summary>
        /// The current device handle, or null when none is open or after a release. It is assigned
        /// and cleared under _lock, so a frame read made under that lock never overlaps a swap.
        /// </summary>
        private VideoCapture? _capture;
        private readonly IFaceDetector _detector;
        private readonly PresenceMonitor _stateMachine;
        private readonly ShieldSettings _settings;
        private readonly GazeCalibration _calibrationEngine;
        private readonly SnapshotStore _snapshotService;

        /// <summary>
        /// Created by Start and disposed by Stop. Its token ends the loop and cuts short the delay
        /// between frames.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set from Start until Stop clears it. Start treats a non-null value as "already running".
        /// </summary>
        private Task? _runTask;
        /// <summary>
        /// Guards _capture, the active-camera fields, the frame reads and the swap of the latest
        /// face list. It is never held across the delay between frames.
        /// </summary>
        private readonly object _lock = new object();
        private bool _disposed = false;
        /// <summary>
        /// Frames per second, measured over windows of at least one second and passed to the
        /// presence monitor with every frame.
        /// </summary>
        private double _currentFps = 0;
        private int _frameCount = 0;
        private DateTime _lastFpsUpdate = DateTime.UtcNow;

        /// <summary>
        /// Set when a probe names another camera app, when an open attempt fails, or when frames go
        /// dark. It is cleared only when a device opens or a good frame is read. The placeholder
        /// frame and EvaluateFrame both read it.
        /// </summary>
        private bool _isCameraBusy = false;
        public bool IsCameraBusy => _isCameraBusy;

        private string _cameraBusyAppName = string.Empty;
        public string CameraBusyAppName => _cameraBusyAppName;
        /// <summary>
        /// Becomes true once the no-frame message has been logged and false when a real frame
        /// arrives, so each change between placeholder and live video logs one line.
        /// </summary>
        private bool _firstFrameLogged = false;
        /// <summary>
        /// Limits the loop's reacquire attempts to one per 500 ms. MinValue lets the first attempt
        /// run at once.
        /// </summary>
        private DateTime _lastCameraRetryTime = DateTime.MinValue;
        /// <summary>
        /// Serialises all three open paths. EnumerateCamerasAndOpen waits up to 5 s, SwitchToCamera
        /// up to 4 s, and the loop's retry does not wait at all.
        /// </summary>
        private readonly SemaphoreSlim _cameraLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Counts consecutive frames whose three-channel mean is under 0.2. A brighter frame or a
        /// newly opened device resets it.
        /// </summary>
        private int _emptyFrameConsecutiveCount = 0;
        /// <summary>
        /// Counts consecutive loop iterations without a usable frame. When it reaches 2, the loop
        /// releases the device.
        /// </summary>
        private int _captureFailureConsecutiveCount = 0;

        /// <summary>
        /// False before Start, after Stop, and once the loop task has finished for any reason.
        /// </summary>
        public bool IsRunning => _runTask != null && !_runTask.IsCompleted;

        /// <summary>
        /// Raised once per loop iteration with a frozen bitmap, the presence telemetry and the
        /// detected faces. The same list becomes LatestFaces and is disposed when the next frame
        /// replaces it, so handlers must not keep faces beyond that.
        /// </summary>
        public event Action<BitmapSource, AttentionTracker, List<TrackedFace>?>? FrameProcessed;
        /// <summary>
        /// Raised with the annotated 640x360 frame as a quality-75 JPEG, only while preview
        /// consumers are registered.
        /// </summary>
        public event Action<byte[]>? JpegFrameReady;
        
        // Per-subscriber refcount for JPEG encoding. Incrementing this forces the
        // encoding cost on the pipeline; decrementing relaxes it when no UI is
        // currently rendering preview. Tracked separately from `JpegFrameReady`
        // so call sites can register/unregister without re-assigning the event.
        private int _previewSubscriberCount = 0;
        /// <summary>
        /// Pairs with RemovePreviewConsumer. Any count above zero turns on drawing, bitmap
        /// conversion and JPEG encoding in the loop.
        /// </summary>
        public void AddPreviewConsumer() => Interlocked.Increment(ref _previewSubscriberCount);
        public void RemovePreviewConsumer()
        {
            // An unmatched removal would push the count below zero, so it is clamped back to 0.
            // For example, a removal at 0 gives -1 and then 0, and a single later add still
            // enables preview.
            if (Interlocked.Decrement(ref _previewSubscriberCount) < 0)
            {
                Interlocked.Exchange(ref _previewSubscriberCount, 0);
            }
        }
        /// <summary>
        /// Read once per frame by the loop to choose between the preview path and the cheap path.
        /// </summary>
        public bool HasPreviewConsumers => Volatile.Read(ref _previewSubscriberCount) > 0;

        /// <summary>
        /// Carries the opened index and display name after every successful open.
        /// </summary>
        public event Action<int, string>? CameraChanged;
        /// <summary>
        /// A full enumeration replaces this list. The retry path refills it only when it is empty.
        /// </summary>
        public List<CameraDevice> AvailableCameras { get; private set; } = new List<CameraDevice>();
        public string ActiveCameraName { get; private set; } = string.Empty;
        public int ActiveCameraIndex { get; private set; } = 0;


        /// <summary>
        /// The annotated bitmap from the last frame processed while preview consumers were
        /// attached. The cheap path does not update it.
        /// </summary>
        private BitmapSource? _latestFrame;
        public BitmapSource? LatestFrame { get { return _latestFrame; } private set { _latestFrame = value; } }

        /// <summary>
        /// The last encoded JPEG. It keeps its previous value when encoding throws or no preview
        /// consumer is attached.
        /// </summary>
        private byte[]? _latestJpegBytes;
        public byte[]? LatestJpegBytes { get { return _latestJpegBytes; } private set { _latestJpegBytes = value; } }

        /// <summary>
        /// Telemetry of the most recent frame, updated on both the preview and cheap paths.
        /// </summary>
        private AttentionTracker? _latestTelemetry;
        public AttentionTracker? LatestTelemetry { get { return _latestTelemetry; } private set { _latestTelemetry = value; } }

        /// <summary>
        /// Faces of the most recent frame. The list is swapped under _lock each frame and the
        /// previous one is then disposed.
        /// </summary>
        private List<TrackedFace>? _latestFaces;
        public List<TrackedFace>? LatestFaces { get { return _latestFaces; } private set { _latestFaces = value; } }

        /// <summary>
        /// Disposes the face list, which releases OpenCvSharp native handles
        /// (Mat) owned by each face. Must be called on every replacement of
        /// LatestFaces.
        /// </summary>
        private static void DisposeFaces(List<TrackedFace>? faces)
        {
            if (faces == null) return;
            for (int i = 0; i < faces.Count; i++)
            {
                // Each face is disposed inside its own try, so one failing Dispose does not leave
                // the rest of the list holding native memory.
                try { faces[i]?.Dispose(); } catch { }
            }
        }

        // 1x1 black frame handed to subscribers when no preview is rendered
        private static readonly BitmapSource _emptyPlaceholderBitmap = CreateEmptyPlaceholderBitmap();
        /// <summary>
        /// A shared frozen 1x1 bitmap handed to FrameProcessed on the cheap path, so handlers
        /// always receive a non-null image.
        /// </summary>
        public static BitmapSource EmptyPlaceholderBitmap => _emptyPlaceholderBitmap;

        public PresenceMonitor StateMachine => _stateMachine;
        public IFaceDetector FaceDetector => _detector;
        public GazeCalibration CalibrationEngine => _calibrationEngine;
        public SnapshotStore SnapshotService => _snapshotService;

        /// <summary>
        /// Builds its own GazeCalibration and SnapshotStore over the shared settings. The detector
        /// and monitor are supplied by the caller, and Dispose disposes the detector.
        /// </summary>
        public CameraCapture(IFaceDetector detector, PresenceMonitor stateMachine, ShieldSettings settings)
        {
            _detector = detector;
            _stateMachine = stateMachine;
            _settings = settings;
            _calibrationEngine = new GazeCalibration(settings);
            _snapshotService = new SnapshotStore(settings);
        }

        public void ResetCalibration()
        {
            _calibrationEngine.Reset();
        }

        /// <summary>
        /// Records one calibration sample from the face list of the last processed frame. When no
        /// faces were seen, primaryFace stays null and is passed on as null.
        /// </summary>
        public GazeSample RunCalibration(SampleType option, out string? errorMessage)
        {
            TrackedFace? primaryFace = null;
            lock (_lock)
            {
                if (LatestFaces != null && LatestFaces.Count > 0)
                {
                    // In solo test mode the first face not flagged as primary user is chosen. If
                    // there is none, the first face of any kind is used.
                    if (_settings.SoloTestMode)
                    {
                        primaryFace = LatestFaces.FirstOrDefault(f => !f.IsPrimaryUser) ??
                                      LatestFaces.FirstOrDefault();
                    }
                    else
                    {
                        // Normal mode prefers any face whose threat level is not Safe, then any
                        // non-primary face, then the first face. For example, [primary Safe, other
                        // Safe] yields the second face.
                        primaryFace = LatestFaces.FirstOrDefault(f => f.ThreatLevel != ThreatState.Safe) ??
                                      LatestFaces.FirstOrDefault(f => !f.IsPrimaryUser) ??
                                      LatestFaces.FirstOrDefault();
                    }
                }
            }
            // 640x360 matches the fixed size every frame is resized to before Detect runs.
            return _calibrationEngine.RecordSample(option, primaryFace, 640, 360, out errorMessage);
        }

        /// <summary>
        /// Starts the frame loop on a thread-pool task. A second call while _runTask is set returns
        /// without effect.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_runTask != null) return;
                _cts = new CancellationTokenSource();
                _runTask = Task.Run(() => RunAsync(_cts.Token));
            }
        }

        /// <summary>
        /// Cancels the loop, waits up to one second for it, then clears the task, disposes the
        /// token source and releases the device. After that, Start can be called again.
        /// </summary>
        public void Stop()
        {
            Task? runTask;
            lock (_lock)
            {
                _cts?.Cancel();
                runTask = _runTask;
            }
            // The loop takes _lock to read frames, so wait for it outside the lock.
            runTask?.Wait(1000);
            lock (_lock)
            {
                _runTask = null;
                _cts?.Dispose();
                _cts = null;
                // The handle is released here as well as at the end of the loop, so it is freed
                // even when the loop did not finish within the wait.
                ReleaseCamera();
            }
        }

        /// <summary>
        /// Full, blocking acquisition, run once when the loop starts. It enumerates devices, walks
        /// an ordered list of candidates, keeps the first device that returns a valid frame, and
        /// saves its index. If nothing opens, the busy flag is set and the loop's 500 ms retry
        /// takes over.
        /// </summary>
        private void EnumerateCamerasAndOpen()
        {
            // Gives up silently after 5 s if another open path holds the semaphore. The loop's
            // retry then covers the missing device.
            if (!_cameraLock.Wait(5000))
            {
                return;
            }

            try
            {
                string blocker;
                // No device is touched while another app is reported active. The flag and the app
                // name feed the placeholder card and the telemetry.
                if (MediaUsageProbe.TryGetActiveApp(out blocker))
                {
                    _isCameraBusy = true;
                    _cameraBusyAppName = blocker;
                    Logger.Log("Camera acquisition deferred because another camera app is active: " + blocker);
                    return;
                }

                // Enumeration replaces the cached list, which supplies names and virtual flags for
                // the candidates below.
                AvailableCameras = VideoDeviceEnumerator.EnumerateDevices();
                foreach (var cam in AvailableCameras)
                {
                    Logger.Log($"Detected camera: Index {cam.Index} - {cam.Name} (Virtual: {cam.IsVirtual})");
                }

                // Selection strategy: prefer non-virtual devices, honor the saved CameraIndex
                // among them, and only fall back to virtual devices as a last resort.
                var physicalIndices = AvailableCameras.Where(c => !c.IsVirtual).Select(c => c.Index).ToList();
                var virtualIndices = AvailableCameras.Where(c => c.IsVirtual).Select(c => c.Index).ToList();

                // For example, physical [1, 2], virtual [3] and saved index 2 build 2, 1, 2, 0, 3,
                // which Distinct reduces to 2, 1, 0, 3.
                var tryOrder = new List<int>();
                if (physicalIndices.Contains(_settings.CameraIndex))
                {
                    tryOrder.Add(_settings.CameraIndex);
                }
                tryOrder.AddRange(physicalIndices);
                // Index 0 is tried even when enumeration did not list it, so a device the
                // enumerator misses can still be opened.
                if (!tryOrder.Contains(0))
                {
                    tryOrder.Add(0);
                }
                tryOrder.AddRange(virtualIndices);
                // Distinct keeps first occurrences, so the saved index stays at the front.
                tryOrder = tryOrder.Distinct().ToList();

                foreach (var i in tryOrder)
                {
                    var cam = AvailableCameras.FirstOrDefault(c => c.Index == i);
                    // Indices missing from the enumeration get a generic name and are treated as
                    // physical when choosing the API order.
                    string camName = cam?.Name ?? $"Camera {i}";

                    // Virtual devices try DSHOW first; physical devices try MSMF first.
                    VideoCaptureAPIs[] apis = cam != null && cam.IsVirtual
                        ? new[] { VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF }
                        : new[] { VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW };

                    // Each candidate is tried through both backends, in the order chosen above,
                    // before the search moves to the next index.
                    foreach (var api in apis)
                    {
                        try
                        {
                            Logger.Log($"Trying camera index {i} ({camName}) with API {api}...");
                            // Construction can throw or return an unopened capture. Both cases
                            // move on to the next API without ending the search.
                            var cap = new VideoCapture(i, api);
                            if (cap.IsOpened())
                            {
                                // Request HD resolution
                                cap.Set(VideoCaptureProperties.FrameWidth, 1280);
                                cap.Set(VideoCaptureProperties.FrameHeight, 720);

                                using (var testMat = new Mat())
                                {
                                    // A real read is required because a device can report itself
                                    // opened and still deliver no frame. The resolution set above
                                    // is only a request.
                                    bool readSuccess = cap.Read(testMat);
                                    bool validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;

                                    // If 1280x720 is unsupported or returned invalid size, fallback to 640x480
                                    if (!validSize)
                                    {
                                        // The second try at 640x480 reuses the same handle and
                                        // Mat. If it also fails, this API is rejected.
                                        cap.Set(VideoCaptureProperties.FrameWidth, 640);
                                        cap.Set(VideoCaptureProperties.FrameHeight, 480);
                                        readSuccess = cap.Read(testMat);
                                        validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;
                                    }

                                    // Dimensions are read back from the driver rather than taken
                                    // from the request, so the log shows the size actually in use,
                                    // and zero values reject the device.
                                    int w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                                    int h = (int)cap.Get(VideoCaptureProperties.FrameHeight);

                                    if (validSize && w > 0 && h > 0)
                                    {
                                        var meanScalar = Cv2.Mean(testMat);
                                        // Average of the B, G and R channel means. A value under
                                        // 0.2 means the test frame is essentially all zero.
                                        double avg = (meanScalar.Val0 + meanScalar.Val1 + meanScalar.Val2) / 3.0;
                                        // A dark frame on its own is accepted. A dark frame while
                                        // another app is reported active ends the whole search
                                        // instead of moving to the next index.
                                        if (avg < 0.2 && MediaUsageProbe.TryGetActiveApp(out string blackBlocker))
                                        {
                                            Logger.Log($"Camera index {i} ({camName}) produced black startup frames while {blackBlocker} holds the camera.");
                                            cap.Release();
                                            cap.Dispose();
                                            _isCameraBusy = true;
                                            _cameraBusyAppName = blackBlocker;
                                            return;
                                        }

                                        // All fields describing the active device change together
                                        // under _lock. The dark-frame and failure counters restart
                                        // so the old device's history does not count against the
                                        // new one.
                                        lock (_lock)
                                        {
                                            _capture = cap;
                                            ActiveCameraIndex = i;
                                            ActiveCameraName = camName;
                                            _isCameraBusy = false;
                                            _cameraBusyAppName = string.Empty;
                                            _emptyFrameConsecutiveCount = 0;
                                            _captureFailureConsecutiveCount = 0;
                                        }

                                        // The working index is saved, which makes it the first
                                        // candidate on the next full search.
                                        _settings.CameraIndex = i;
                                        _settings.SaveSettings();
                                        Logger.Log($"Opened camera index {i} ({camName}) via API {api} at {w}x{h}");
                                        // Raised while the semaphore is still held, on the loop
                                        // thread.
                                        CameraChanged?.Invoke(i, camName);
                                        return;
                                    }
                                    else
                                    {
                                        Logger.Log($"Camera index {i} ({camName}) via API {api} failed to supply valid dimensions ({w}x{h}).");
                                        cap.Release();
                                        cap.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                // Unopened handles are released at once so the next API starts
                                // without a leftover handle.
                                cap.Release();
                                cap.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception skips only this API, and the search moves on.
                            Logger.Log($"Camera index {i} ({camName}) via API {api} threw exception: {ex.Message}");
                        }
                    }
                }

                // Reached when every candidate and API has failed. Busy is set with or without a
                // named app, so the placeholder shows the busy card.
                _isCameraBusy = true;
                string finalBlocker;
                if (MediaUsageProbe.TryGetActiveApp(out finalBlocker))
                {
                    _cameraBusyAppName = finalBlocker;
                }
                Logger.Log("No cameras could be opened. Waiting for camera to become available.");
            }
            catch (Exception ex)
            {
                // An unexpected error, for example from enumeration, clears the handle so the
                // loop's retry path runs on the next iteration.
                Logger.LogException("EnumerateCamerasAndOpen error", ex);
                lock (_lock)
                {
                    _capture = null;
                }
                _isCameraBusy = true;
            }
            finally
            {
                // Released in finally so an exception cannot lock out the other open paths.
                _cameraLock.Release();
            }
        }

        /// <summary>
        /// Non-blocking reacquire, called by the loop at most every 500 ms while no device is open.
        /// Unlike the full search, it skips virtual devices other than index 0, always tries MSMF
        /// before DSHOW, reuses the cached device list, does not save the index, and returns
        /// whether a device was opened.
        /// </summary>
        private bool TryEnumerateAndOpenPhysical()
        {
            // Wait(0) returns false at once while another open path is running, so the loop never
            // stalls here.
            if (!_cameraLock.Wait(0))
            {
                return false;
            }

            try
            {
                string blocker;
                if (MediaUsageProbe.TryGetActiveApp(out blocker))
                {
                    _isCameraBusy = true;
                    _cameraBusyAppName = blocker;
                    return false;
                }

                // The cached list from the first search is reused. Only an empty list is
                // refreshed, and an enumeration error leaves it as it was.
                if (AvailableCameras == null || AvailableCameras.Count == 0)
                {
                    try { AvailableCameras = VideoDeviceEnumerator.EnumerateDevices(); } catch { }
                }

                // Null-safe because the list may still be empty after a failed refresh.
                var physicalIndices = AvailableCameras?.Where(c => !c.IsVirtual).Select(c => c.Index).ToList()
                                       ?? new List<int>();

                var tryOrder = new List<int>();
                // Same ordering as the full search, minus virtual devices: the saved physical
                // index, the other physical indices, then 0.
                if (physicalIndices.Contains(_settings.CameraIndex))
                {
                    tryOrder.Add(_settings.CameraIndex);
                }
                tryOrder.AddRange(physicalIndices);
                if (!tryOrder.Contains(0))
                {
                    tryOrder.Add(0);
                }

                var tryList = tryOrder.Distinct().ToList();
                // The same backend order is used for every candidate, since virtual devices are
                // not candidates here.
                var apis = new[] { VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW };

                foreach (var i in tryList)
                {
                    var cam = AvailableCameras?.FirstOrDefault(c => c.Index == i);
                    string camName = cam?.Name ?? $"Camera {i}";

                    foreach (var api in apis)
                    {
                        try
                        {
                            var cap = new VideoCapture(i, api);
                            if (cap.IsOpened())
                            {
                                cap.Set(VideoCaptureProperties.FrameWidth, 1280);
                                cap.Set(VideoCaptureProperties.FrameHeight, 720);

                                using (var testMat = new Mat())
                                {
                                    bool readSuccess = cap.Read(testMat);
                                    bool validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;

                                    if (!validSize)
                                    {
                                        cap.Set(VideoCaptureProperties.FrameWidth, 640);
                                        cap.Set(VideoCaptureProperties.FrameHeight, 480);
                                        readSuccess = cap.Read(testMat);
                                        validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;
                                    }

                                    int w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                                    int h = (int)cap.Get(VideoCaptureProperties.FrameHeight);

                                    if (validSize && w > 0 && h > 0)
                                    {
                                        var meanScalar = Cv2.Mean(testMat);
                                        double avg = (meanScalar.Val0 + meanScalar.Val1 + meanScalar.Val2) / 3.0;
                                        // Same dark-frame abort as the full search. Returning
                                        // false leaves the loop in its no-device branch.
                                        if (avg < 0.2 && MediaUsageProbe.TryGetActiveApp(out string blackBlocker))
                                        {
                                            cap.Release();
                                            cap.Dispose();
                                            _isCameraBusy = true;
                                            _cameraBusyAppName = blackBlocker;
                                            return false;
                                        }

                                        // Publishes the device exactly as the full search does,
                                        // but without saving CameraIndex.
                                        lock (_lock)
                                        {
                                            _capture = cap;
                                            ActiveCameraIndex = i;
                                            ActiveCameraName = camName;
                                            _isCameraBusy = false;
                                            _cameraBusyAppName = string.Empty;
                                            _emptyFrameConsecutiveCount = 0;
                                            _captureFailureConsecutiveCount = 0;
                                        }

                                        Logger.Log($"Camera enumerated and opened: index {i} ({camName}) via {api}");
                                        CameraChanged?.Invoke(i, camName);
                                        // True tells the loop to try reading a frame from the new
                                        // handle immediately.
                                        return true;
                                    }
                                    else
                                    {
                                        cap.Release();
                                        cap.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                cap.Release();
                                cap.Dispose();
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            finally
            {
                // Released in finally, including after the early busy return.
                _cameraLock.Release();
            }

            // Reached after every candidate failed or after an unexpected exception was swallowed.
            return false;
        }

        /// <summary>
        /// Opens one specific index on request, replacing any current device. Returns false if the
        /// semaphore is not free within 4 s, if another app is active, or if neither API yields a
        /// valid frame. In the last two cases the previous device has already been released.
        /// </summary>
        public bool SwitchToCamera(int index)
        {
            if (!_cameraLock.Wait(4000))
            {
                Logger.Log($"Failed to acquire camera lock within 4s for index {index} manual selection.");
                return false;
            }

            try
            {
                string blocker;
                // A busy report also drops the current handle, so the loop sees no device and goes
                // to its reacquire branch.
                if (MediaUsageProbe.TryGetActiveApp(out blocker))
                {
                    _isCameraBusy = true;
                    _cameraBusyAppName = blocker;
                    Logger.Log("Manual camera acquisition declined because another camera app is active: " + blocker);
                    ReleaseCamera();
                    return false;
                }

                // The index need not appear in AvailableCameras. Unknown indices are treated as
                // physical and given a generic name.
                var cam = AvailableCameras.FirstOrDefault(c => c.Index == index);
                string camName = cam?.Name ?? $"Camera {index}";
                Logger.Log($"Manual override: opening camera index {index} ({camName}) with preferred API...");

                // The old device is released before probing, so a failed switch leaves no device
                // open and the loop's retry path takes over.
                ReleaseCamera();

                // Virtual devices try DSHOW first; physical devices try MSMF first.
                VideoCaptureAPIs[] apis = cam != null && cam.IsVirtual
                    ? new[] { VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF }
                    : new[] { VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW };

                VideoCapture? capResult = null;
                string selectedApiName = string.Empty;

                // The loop stops at the first API that gives a valid frame. Rejected handles are
                // released inside the loop.
                foreach (var api in apis)
                {
                    try
                    {
                        var cap = new VideoCapture(index, api);
                        if (cap.IsOpened())
                        {
                            // HD resolution request
                            cap.Set(VideoCaptureProperties.FrameWidth, 1280);
                            cap.Set(VideoCaptureProperties.FrameHeight, 720);

                            using (var testMat = new Mat())
                            {
                                bool readSuccess = cap.Read(testMat);
                                bool validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;

                                // Fallback to 640x480 if 1280x720 failed
                                if (!validSize)
                                {
                                    cap.Set(VideoCaptureProperties.FrameWidth, 640);
                                    cap.Set(VideoCaptureProperties.FrameHeight, 480);
                                    readSuccess = cap.Read(testMat);
                                    validSize = readSuccess && !testMat.Empty() && testMat.Width > 0 && testMat.Height > 0;
                                }

                                int w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                                int h = (int)cap.Get(VideoCaptureProperties.FrameHeight);

                                // Unlike the automatic paths, no dark-frame check is made here.
                                // The first API giving a valid frame wins.
                                if (validSize && w > 0 && h > 0)
                                {
                                    capResult = cap;
                                    selectedApiName = api.ToString();
                                    break;
                                }
                                else
                                {
                                    cap.Release();
                                    cap.Dispose();
                                }
                            }
                        }
                        else
                        {
                            cap.Release();
                            cap.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Camera index {index} ({camName}) API {api} threw exception: {ex.Message}");
                    }
                }

                // Only a kept handle updates the shared state. A failure leaves _capture null
                // after the earlier release.
                if (capResult != null)
                {
                    lock (_lock)
                    {
                        _capture = capResult;
                        ActiveCameraIndex = index;
                        ActiveCameraName = camName;
                        _isCameraBusy = false;
                        _cameraBusyAppName = string.Empty;
                        _emptyFrameConsecutiveCount = 0;
                        _captureFailureConsecutiveCount = 0;
                    }
                    // Saved like the full search, so the manual choice becomes the first candidate
                    // next time.
                    _settings.CameraIndex = index;
                    _settings.SaveSettings();
                    // The size is read back from the kept handle only for the log line.
                    int w = (int)capResult.Get(VideoCaptureProperties.FrameWidth);
                    int h = (int)capResult.Get(VideoCaptureProperties.FrameHeight);
                    Logger.Log($"Camera successfully switched to index {index} ({camName}) via API {selectedApiName} at {w}x{h}");
                    CameraChanged?.Invoke(index, camName);
                    return true;
                }
                else
                {
                    Logger.Log($"Failed to open manual camera index {index} ({camName}).");
                    // Failure marks the camera busy even without a named app, so the preview shows
                    // the busy card.
                    _isCameraBusy = true;
                    string finalBlocker;
                    if (MediaUsageProbe.TryGetActiveApp(out finalBlocker))
                    {
                        _cameraBusyAppName = finalBlocker;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and fall through to return false. The semaphore is still
                // released in finally.
                Logger.LogException("OpenCamera error", ex);
            }
            finally
            {
                _cameraLock.Release();
            }
            return false;
        }

        /// <summary>
        /// Release errors are swallowed and the field is set to null in finally, so afterwards
        /// callers always see no device. With no device open, the call only sets the field to null.
        /// </summary>
        private void ReleaseCamera()
        {
            lock (_lock)
            {
                try
                {
                    if (_capture != null)
                    {
                        _capture.Release();
                        _capture.Dispose();
                    }
                }
                catch { }
                finally
                {
                    _capture = null;
                }
            }
        }


        /// <summary>
        /// Body of the frame loop. After one full search, each iteration checks for a competing
        /// app, reads a frame under _lock, releases the device after failures or dark frames, and
        /// retries opening every 500 ms. It then substitutes a placeholder if needed, resizes to
        /// 640x360, detects, evaluates, may take a snapshot, publishes, and sleeps for the rest of
        /// the frame period.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            Logger.Log("Camera service loop starting.");
            try
            {
                // The initial search may block for up to 5 s on the semaphore before the first
                // frame.
                EnumerateCamerasAndOpen();
            }
            catch (Exception ex)
            {
                Logger.LogException("Initial EnumerateCamerasAndOpen failed", ex);
            }

            var sw = new Stopwatch();
            // The loop also stops once Dispose has set _disposed, even if the token was never
            // cancelled.
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                sw.Restart();
                // The frame period comes from the clamped target rate. TargetFps 4 gives 250 ms,
                // 30 is clamped to 10 and gives 100 ms, and 0.5 is raised to 1 and gives 1000 ms.
                int delayMs = (int)(1000.0 / Math.Clamp(_settings.TargetFps, 1.0, 10.0));

                Mat? originalFrame = null;
                Mat? scaledFrame = null;
                bool usedPlaceholder = false;
                double extractTimeMs = 0;
                double detectionTimeMs = 0;

                try
                {
                    string blocker;
                    // Checked every iteration, so an app that takes the camera later causes the
                    // handle to be released on the next frame.
                    if (MediaUsageProbe.TryGetActiveApp(out blocker))
                    {
                        _isCameraBusy = true;
                        _cameraBusyAppName = blocker;
                        if (_capture != null)
                        {
                            Logger.Log($"Releasing camera handle because {blocker} is now the active camera app.");
                            ReleaseCamera();
                        }
                    }

                    var swExtract = Stopwatch.StartNew();
                    // The read happens under _lock so a concurrent SwitchToCamera cannot replace
                    // or release the handle mid-read.
                    lock (_lock)
                    {
                        if (_capture != null && _capture.IsOpened())
                        {
                            var frame = new Mat();
                            // Every check must pass. A rejected frame counts as one capture
                            // failure.
                            if (_capture.Read(frame) && !frame.Empty() && frame.Width > 0 && frame.Height > 0 && frame.Cols > 0 && frame.Rows > 0)
                            {
                                var meanScalar = Cv2.Mean(frame);
                                double avg = (meanScalar.Val0 + meanScalar.Val1 + meanScalar.Val2) / 3.0;
                                
                                // Near-black frames are counted; after 4 consecutive ones we
                                // assume another app has taken over the hardware and drop the frame.
                                if (avg < 0.2)
                                {
                                    _emptyFrameConsecutiveCount++;
                                }
                                else
                                {
                                    _emptyFrameConsecutiveCount = 0;
                                }

                                // For example, four frames in a row with mean 0.1 give counts 1,
                                // 2, 3, 4. The fourth is dropped and the camera is marked busy
                                // with the probe's app name or a generic label. The block below
                                // then releases the handle because busy is set.
                                if (_emptyFrameConsecutiveCount >= 4)
                                {
                                    string finalBlocker;
                                    MediaUsageProbe.TryGetActiveApp(out finalBlocker);
                                    _isCameraBusy = true;
                                    _cameraBusyAppName = !string.IsNullOrEmpty(finalBlocker) ? finalBlocker : "unknown camera app";
                                    frame.Dispose();
                                    _captureFailureConsecutiveCount++;
                                }
                                else
                                {
                                    // Ownership passes to originalFrame, which the finally block
                                    // disposes.
                                    originalFrame = frame;
                                    _captureFailureConsecutiveCount = 0;
                                    _isCameraBusy = false;
                                }
                            }
                            else
                            {
                                frame.Dispose();
                                _captureFailureConsecutiveCount++;
                            }
                        }
                    }

                    if (_capture != null)
                    {
                        // Two consecutive failed reads, or busy from any source above, drop the
                        // handle. A single bad read is tolerated.
                        if (_captureFailureConsecutiveCount >= 2 || _isCameraBusy)
                        {
                            _isCameraBusy = true;
                            Logger.Log($"Releasing camera handle {ActiveCameraIndex} due to failed frame or busy application.");
                            ReleaseCamera();
                        }
                    }

                    // With no device, either record the active app or, at most once every 500 ms,
                    // try the quick reacquire path.
                    if (_capture == null)
                    {
                        string finalBlocker;
                        if (MediaUsageProbe.TryGetActiveApp(out finalBlocker))
                        {
                            _isCameraBusy = true;
                            _cameraBusyAppName = finalBlocker;
                        }
                        else if ((DateTime.UtcNow - _lastCameraRetryTime).TotalMilliseconds >= 500.0)
                        {
                            _lastCameraRetryTime = DateTime.UtcNow;
                            // On success a frame is read at once, so the reacquired device
                            // supplies this iteration rather than the next one.
                            if (TryEnumerateAndOpenPhysical())
                            {
                                lock (_lock)
                                {
                                    if (_capture != null && _capture.IsOpened())
                                    {
                                        var frame = new Mat();
                                        // A failed first read is not counted. The next iteration
                                        // reads the device normally.
                                        if (_capture.Read(frame) && !frame.Empty() && frame.Width > 0 && frame.Height > 0)
                                        {
                                            originalFrame = frame;
                                            _captureFailureConsecutiveCount = 0;
                                            _isCameraBusy = false;
                                            _cameraBusyAppName = string.Empty;
                                            Logger.Log("Fast 500ms re-acquisition: Camera physical handle successfully captured actual frames.");
                                        }
                                        else
                                        {
                                            frame.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    swExtract.Stop();
                    // Extraction time includes any release and reacquire work done above, and it
                    // is passed to the monitor.
                    extractTimeMs = Math.Round(swExtract.Elapsed.TotalMilliseconds, 1);

                    // A missing or invalid frame is replaced by a drawn placeholder, so detection,
                    // telemetry and subscribers run every iteration.
                    if (originalFrame == null || originalFrame.Empty() || originalFrame.Width <= 0 || originalFrame.Height <= 0)
                    {
                        originalFrame?.Dispose();
                        if (!_firstFrameLogged)
                        {
                            Logger.Log("No frame received from OpenCV capture, rendering placeholder.");
                            _firstFrameLogged = true;
                        }
                        originalFrame = CreatePlaceholderFrame();
                        // usedPlaceholder suppresses box drawing on the preview.
                        usedPlaceholder = true;
                    }
                    else
                    {
                        // Logs once each time live video returns after the placeholder.
                        if (_firstFrameLogged)
                        {
                            Logger.Log("First camera frame received successfully from OpenCV.");
                            _firstFrameLogged = false;
                        }
                    }

                    // Resize for detection and output at 640x360.
                    scaledFrame = new Mat();
                    int targetWidth = 640;
                    int targetHeight = 360;
                    Cv2.Resize(originalFrame, scaledFrame, new OpenCvSharp.Size(targetWidth, targetHeight));

                    // Scale factors for detection crop mapping
                    float scaleX = (float)originalFrame.Width / scaledFrame.Width;
                    // These ratios map detection coordinates back to the full frame. 1280x720
                    // gives 2.0 and 2.0, 640x480 gives 1.0 and about 1.33, and the 1280x720
                    // placeholder gives 2.0 and 2.0.
                    float scaleY = (float)originalFrame.Height / scaledFrame.Height;

                    // Face Detection
                    var swDetect = Stopwatch.StartNew();
                    // Detection runs on the resized copy only, and its duration is measured
                    // separately for telemetry.
                    var faces = _detector.Detect(scaledFrame, 0.68f);
                    swDetect.Stop();
                    detectionTimeMs = Math.Round(swDetect.Elapsed.TotalMilliseconds, 1);

                    _frameCount++;
                    var now = DateTime.UtcNow;
                    if ((now - _lastFpsUpdate).TotalSeconds >= 1.0)
                    {
                        // For example, 7 frames counted over 1.4 s give 5.0, and then the count
                        // and window restart. Between updates the last value is reused.
                        _currentFps = Math.Round(_frameCount / (now - _lastFpsUpdate).TotalSeconds, 1);
                        _frameCount = 0;
                        _lastFpsUpdate = now;
                    }

                    // The monitor receives the detected faces together with the full-size frame
                    // and the scale ratios. It also gets the timings, the provider name, the fps
                    // and the busy state read in this iteration.
                    var telemetry = _stateMachine.EvaluateFrame(
                        faces,
                        originalFrame,
                        scaleX,
                        scaleY,
                        _settings,
                        scaledFrame.Width,
                        scaledFrame.Height,
                        detectionTimeMs,
                        _detector.ExecutionProviderName,
                        _currentFps,
                        extractTimeMs,
                        _isCameraBusy,
                        _cameraBusyAppName);

                    // Snapshots are taken only for a confirmed state, when the setting is on and
                    // solo test mode is off.
                    if (telemetry.State == ThreatState.Confirmed && _settings.EnableIntrusionSnapshots && !_settings.SoloTestMode)
                    {
                        // The face tracked as the threat is preferred, but only if it is within
                        // the distance limit and is not the primary user.
                        var selectedThreat = telemetry.ThreatTrackId > 0
                            ? faces.FirstOrDefault(f => f.TrackId == telemetry.ThreatTrackId && f.EstimatedDistanceMeters <= _settings.MaxThreatDistanceMeters && !f.IsPrimaryUser)
                            : null;
                        // The fallbacks, in order: a face meeting the dwell-or-confirmed rule,
                        // then a confirmed nearby face, then any nearby non-primary face looking
                        // at the screen.
                        selectedThreat ??= faces.FirstOrDefault(ShouldCaptureSnapshot) ??
                                           faces.FirstOrDefault(IsImmediateRedThreat) ??
                                           faces.FirstOrDefault(IsPreviewThreat);
                        var snapshotFace = selectedThreat;
                        // Faces closer than 0.6 m or beyond the configured limit are never
                        // captured, whichever rule selected them.
                        if (snapshotFace != null && !snapshotFace.IsPrimaryUser && snapshotFace.EstimatedDistanceMeters >= 0.6 && snapshotFace.EstimatedDistanceMeters <= _settings.MaxThreatDistanceMeters)
                        {
                            // The full-resolution frame is used here, so the face box is scaled
                            // back with scaleX and scaleY.
                            var frameForSnapshot = originalFrame ?? scaledFrame;
                            float snapshotScaleX = frameForSnapshot == originalFrame ? scaleX : 1f;
                            float snapshotScaleY = frameForSnapshot == originalFrame ? scaleY : 1f;
                            _snapshotService.CaptureIntrusion(frameForSnapshot, snapshotFace, telemetry, snapshotScaleX, snapshotScaleY);
                        }
                    }

                    // Convert to UI elements only when at least one subscriber is attached;
                    // bitmap conversion and JPEG encoding are skipped otherwise.
                    if (HasPreviewConsumers)
                    {
                        // Drawing errors are logged so the frame is still converted and published.
                        try
                        {
                            DrawBoxesOnFrame(scaledFrame, faces, telemetry, usedPlaceholder);
                        }
                        catch (Exception drawEx)
                        {
                            Logger.LogException("DrawBoxesOnFrame threw", drawEx);
                        }
                        var bmSource = BitmapSourceConverter.ToBitmapSource(scaledFrame);
                        bmSource.Freeze(); // Thread-safe for WPF dispatch

                        try
                        {
                            // The annotated frame is encoded at JPEG quality 75. An encoding error
                            // skips only the JPEG.
                            var jpegBytes = scaledFrame.ImEncode(".jpg", new int[] { (int)ImwriteFlags.JpegQuality, 75 });
                            _latestJpegBytes = jpegBytes;
                            JpegFrameReady?.Invoke(jpegBytes);
                        }
                        catch { }

                        // Bitmap and telemetry are stored before the faces swap and the event.
                        _latestFrame = bmSource;
                        _latestTelemetry = telemetry;

                        List<TrackedFace>? oldFaces = null;
                        lock (_lock)
                        {
                            // Swapped under _lock, the same lock RunCalibration reads under. The
                            // previous frame's faces are disposed after the lock is released.
                            oldFaces = _latestFaces;
                            _latestFaces = faces;
                        }
                        DisposeFaces(oldFaces);

                        // Handlers receive the same list that is now stored in LatestFaces.
                        FrameProcessed?.Invoke(bmSource, telemetry, faces);
                    }
                    else
                    {
                        // Cheap path: no drawing, bitmap or JPEG, so LatestFrame and
                        // LatestJpegBytes keep older values while telemetry and faces are still
                        // updated.
                        _latestTelemetry = telemetry;
                        List<TrackedFace>? oldFaces = null;
                        lock (_lock)
                        {
                            oldFaces = _latestFaces;
                            _latestFaces = faces;
                        }
                        DisposeFaces(oldFaces);
                        // Subscribers still receive telemetry every frame, with the shared 1x1
                        // bitmap in place of a preview.
                        FrameProcessed?.Invoke(_emptyPlaceholderBitmap, telemetry, faces);
                    }
                }
                catch (Exception ex)
                {
                    // An error ends only this iteration, and the delay below still applies.
                    Logger.LogException("RunAsync loop error", ex);
                }
                finally
                {
                    // Both Mats are disposed every iteration, including placeholders and frames
                    // whose processing failed. Faces are not disposed here because they live on in
                    // LatestFaces until replaced.
                    scaledFrame?.Dispose();
                    originalFrame?.Dispose();
                }

                sw.Stop();
                int elapsed = (int)sw.ElapsedMilliseconds;
                // The loop sleeps only for the rest of the period. At 250 ms with 180 ms of work
                // it waits 70 ms. Waits of 5 ms or less are skipped and the next frame starts at
                // once.
                int waitTime = delayMs - elapsed;
                if (waitTime > 5)
                {
                    try
                    {
                        // Cancellation during the wait leaves the loop immediately.
                        await Task.Delay(waitTime, cancellationToken);
                    }
                    catch (OperationCanceledException) { break; }
                }
            }
            Logger.Log("Camera service loop stopped.");
            // The handle is released when the loop ends, whether through cancellation or Dispose.
            ReleaseCamera();
        }

        /// <summary>
        /// Builds a 1280x720 BGR card that goes through the same resize and detection as a real
        /// frame. The busy flag chooses between the busy card and the no-camera card.
        /// </summary>
        private Mat CreatePlaceholderFrame()
        {
            var frame = new Mat(720, 1280, MatType.CV_8UC3, new Scalar(16, 18, 22)); // #101216 dark background

            if (_isCameraBusy)
            {
                // Busy card with amber accent
                Cv2.Rectangle(frame, new Rect(280, 210, 720, 240), new Scalar(24, 27, 34), -1);
                Cv2.Rectangle(frame, new Rect(280, 210, 720, 240), new Scalar(50, 56, 70), 1, LineTypes.AntiAlias);
                Cv2.Rectangle(frame, new Rect(280, 210, 720, 4), new Scalar(36, 165, 245), -1); // amber accent

                string line1 = "CAMERA IS BUSY";
                DrawText(frame, line1, new OpenCvSharp.Point(330, 275), HersheyFonts.HersheySimplex, 0.72, new Scalar(36, 165, 245), 2);

                // Names the app when one was recorded.
                string line2 = !string.IsNullOrEmpty(_cameraBusyAppName)
                    ? "Another app is using: " + _cameraBusyAppName
                    : "Another camera app is using the camera";
                DrawText(frame, line2, new OpenCvSharp.Point(330, 330), HersheyFonts.HersheySimplex, 0.65, new Scalar(240, 242, 246), 1);

                // SanitizeForHershey, called inside DrawText, turns the em-dash into a slash.
                string systemNote = "System stays safe — starts automatically when free";
                
                // Chip for subtitle to mimic UI chip layout
                Cv2.Rectangle(frame, new Rect(330, 365, 230, 34), new Scalar(32, 36, 46), -1);
                Cv2.Circle(frame, new OpenCvSharp.Point(350, 382), 5, new Scalar(34, 211, 238), -1, LineTypes.AntiAlias); // cyan dot
                DrawText(frame, systemNote, new OpenCvSharp.Point(366, 387), HersheyFonts.HersheySimplex, 0.44, new Scalar(34, 211, 238), 1);
            }
            else
            {
                Cv2.Rectangle(frame, new Rect(320, 230, 640, 260), new Scalar(24, 27, 34), -1);
                Cv2.Rectangle(frame, new Rect(320, 230, 640, 260), new Scalar(50, 56, 70), 1, LineTypes.AntiAlias);

                string statusLine = "NO CAMERA AVAILABLE";
                DrawText(frame, statusLine, new OpenCvSharp.Point(380, 310), HersheyFonts.HersheySimplex, 0.7, new Scalar(160, 165, 175), 2);

                string subLine = "Connect a webcam to enable eye detection";
                DrawText(frame, subLine, new OpenCvSharp.Point(410, 370), HersheyFonts.HersheySimplex, 0.55, new Scalar(120, 125, 135), 1);
            }
            
            return frame;
        }

        /// <summary>
        /// Snapshot rule: a non-primary face within range that is either confirmed, or looking at
        /// the screen for at least the distance-dependent dwell threshold.
        /// </summary>
        private bool ShouldCaptureSnapshot(TrackedFace face)
        {
            return !face.IsPrimaryUser &&
                   face.EstimatedDistanceMeters <= _settings.MaxThreatDistanceMeters &&
                   (face.ThreatLevel == ThreatState.Confirmed ||
                    (face.IsLookingAtScreen &&
                     face.DwellSeconds >= _settings.ComputeDwellThreshold(face.EstimatedDistanceMeters)));
        }

        /// <summary>
        /// Narrower fallback: confirmed and within range, regardless of gaze or dwell.
        /// </summary>
        private bool IsImmediateRedThreat(TrackedFace face)
        {
            return !face.IsPrimaryUser &&
                   face.ThreatLevel == ThreatState.Confirmed &&
                   face.EstimatedDistanceMeters <= _settings.MaxThreatDistanceMeters;
        }

        /// <summary>
        /// Widest fallback: within range and looking at the screen, regardless of dwell.
        /// </summary>
        private bool IsPreviewThreat(TrackedFace face)
        {
            return !face.IsPrimaryUser &&
                   face.IsLookingAtScreen &&
                   face.EstimatedDistanceMeters <= _settings.MaxThreatDistanceMeters;
        }

        /// <summary>
        /// Annotates the 640x360 frame in place with a box and label for each face, and an eye
        /// label when eye confidence exceeds 0.4. If the setting is on, it also adds the eye
        /// thumbnail of the first face that has one. Called only on the preview path.
        /// </summary>
        private void DrawBoxesOnFrame(Mat frame, List<TrackedFace> faces, AttentionTracker telemetry, bool isDeviceError)
        {
            // Placeholder frames get no annotation.
            if (isDeviceError) return;

            TrackedFace? primaryFace = null;
            foreach (var face in faces)
            {
                Scalar boxColor;
                string labelText;

                // The primary user's label is built from StringTable entries around the yaw and
                // pitch values.
                if (face.IsPrimaryUser)
                {
                    boxColor = new Scalar(238, 211, 34);
                    labelText = StringTable.GetString339() + face.Yaw.ToString(StringTable.GetString340()) +
                                StringTable.GetString341() + face.Pitch.ToString(StringTable.GetString340()) +
                                StringTable.GetString73();
                }
                else
                {
                    // The threshold appears next to the current dwell time in the intrusion and
                    // threaten labels.
                    double dwellThreshold = _settings.ComputeDwellThreshold(face.EstimatedDistanceMeters);
                    // Cases are checked in order, so a confirmed face looking at the screen shows
                    // as an intrusion even if a gate result is also set. Gate results apply only
                    // when neither threat case matched.
                    if (face.ThreatLevel == ThreatState.Confirmed && face.IsLookingAtScreen)
                    {
                        // Intrusion / privacy breach
                        boxColor = new Scalar(68, 68, 244);
                        labelText = $"{face.GateTag} INTRUSION · {face.DwellSeconds:0.0}s · {dwellThreshold:0.0}";
                    }
                    else if (face.ThreatLevel == ThreatState.Staring && face.IsLookingAtScreen)
                    {
                        boxColor = new Scalar(36, 165, 245);
                        labelText = $"{face.GateTag} THREATEN · {face.DwellSeconds:0.0}s · {dwellThreshold:0.0}";
                    }
                    else if (face.GateResult == GateResult.MotionBlocked)
                    {
                        boxColor = new Scalar(210, 140, 190); // soft purple
                        labelText = $"{face.GateTag} RAPID MOTION {face.NormalizedVelocityX * 100.0:0.0}%";
                    }
                    else if (face.GateResult == GateResult.GeometryRejected)
                    {
                        boxColor = new Scalar(130, 125, 120); // soft gray
                        labelText = $"{face.GateTag} ARTIFACT {face.AreaRatio * 100.0:0.0}%";
                    }
                    else if (face.GateResult == GateResult.EyeCenterBlocked)
                    {
                        boxColor = new Scalar(140, 110, 235); // soft coral
                        labelText = $"{face.GateTag} UPWARD GAZE {face.EyePitch:0.0}°";
                    }
                    else if (face.GateResult == GateResult.TooCloseForTracking)
                    {
                        boxColor = new Scalar(160, 160, 160);
                        labelText = face.GateTag;
                    }
                    else
                    {
                        boxColor = new Scalar(113, 209, 16); // soft green
                        // The fallback label uses the gate tag when present, otherwise the track
                        // id.
                        labelText = !string.IsNullOrEmpty(face.GateTag)
                            ? face.GateTag + " · "
                            : $"#{face.TrackId} · ";
                    }
                }

                // Keep the first face with an eye thumbnail for the top-right preview panel
                if (face.EyeCropThumbnail != null && !face.EyeCropThumbnail.IsDisposed && primaryFace == null)
                {
                    // Only the first qualifying face in list order is kept, whether or not it is
                    // the primary user.
                    primaryFace = face;
                }

                // Box and label are drawn per face, so later faces draw over earlier ones where
                // they overlap.
                DrawBox(frame, face.Box, boxColor);
                DrawLabel(frame, face.Box, labelText, boxColor);

                // Draw eye-tracking label below box (yaw and zone mapping) when confidence > 0.4
                if (!string.IsNullOrEmpty(face.ScreenRelativeEyeDirection) && face.EyeConfidence > 0.4f)
                {
                    // SanitizeForHershey turns the degree signs into 'o' and drops the arrow,
                    // because the Hershey font cannot draw them.
                    string eyeLabel = $"E:{face.EyeYaw:F0}°→S:{face.ScreenTargetYaw:F0}° ({face.ScreenRelativeEyeDirection})";
                    DrawEyeLabel(frame, face.Box, eyeLabel, new Scalar(238, 211, 34));
                }
            }

            // Composite Grayscale Thumbnail on top of frame if present
            if (_settings.ShowEyeCropThumbnail)
            {
                // Drawn only when the setting is on and the chosen thumbnail is still undisposed.
                if (primaryFace?.EyeCropThumbnail != null && !primaryFace.EyeCropThumbnail.IsDisposed)
                {
                    try
                    {
                        var thumb = primaryFace.EyeCropThumbnail;
                        // Right-aligned with a 10 px margin. For example, a 64-pixel-wide
                        // thumbnail on the 640-pixel frame starts at x 566.
                        int pasteX = frame.Width - thumb.Width - 10;
                        int pasteY = 46; // Directly below status indicator at top-right

                        // Draw background graphics box
                        Cv2.Rectangle(frame, new Rect(pasteX - 2, pasteY - 18, thumb.Width + 4, thumb.Height + 20), new Scalar(14, 16, 22), -1);
                        // The backdrop extends 18 px above the thumbnail to hold the caption, and
                        // 2 px beyond each side.
                        Cv2.Rectangle(frame, new Rect(pasteX - 2, pasteY - 18, thumb.Width + 4, thumb.Height + 20), new Scalar(34, 211, 238), 1);
                        DrawText(frame, "EYES (B&W 64x64)", new OpenCvSharp.Point(pasteX + 4, pasteY - 5), HersheyFonts.HersheySimplex, 0.32, new Scalar(34, 211, 238), 1);

                        var destRect = new Rect(pasteX, pasteY, thumb.Width, thumb.Height);
                        // The ROI is a view into frame, so copying into it writes straight into
                        // the preview. A thumbnail that does not fit inside frame makes the ROI
                        // throw, and the catch absorbs it.
                        using (var destRoi = new Mat(frame, destRect))
                        {
                            thumb.CopyTo(destRoi);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Draws a dim full outline plus bright 2 px corner brackets. Any drawing error is ignored.
        /// </summary>
        private void DrawBox(Mat frame, Rect rect, Scalar color)
        {
            try
            {
                // Restrained drawing: a faint outline instead of a heavy single-pixel
                // rectangle, plus 2px corner brackets carrying the colour accent.
                var dim = new Scalar(color.Val0 * 0.32, color.Val1 * 0.32, color.Val2 * 0.32);
                // The outline colour is each channel at 32 percent, so 244 becomes about 78.
                Cv2.Rectangle(frame, rect, dim, thickness: 1, lineType: LineTypes.AntiAlias);

                // Bracket length is a fifth of the shorter side, held between 12 and 28 px. A side
                // of 80 gives 16, 40 gives 12, and 200 gives 28.
                int corner = System.Math.Clamp(System.Math.Min(rect.Width, rect.Height) / 5, 12, 28);
                int x1 = rect.X;
                int y1 = rect.Y;
                // Right and Bottom are exclusive, so 1 is subtracted to land on the last pixel
                // column and row.
                int x2 = rect.Right - 1;
                int y2 = rect.Bottom - 1;

                // Top-left, top-right, bottom-left, bottom-right
                Cv2.Line(frame, new OpenCvSharp.Point(x1, y1), new OpenCvSharp.Point(x1 + corner, y1), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x1, y1), new OpenCvSharp.Point(x1, y1 + corner), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x2, y1), new OpenCvSharp.Point(x2 - corner, y1), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x2, y1), new OpenCvSharp.Point(x2, y1 + corner), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x1, y2), new OpenCvSharp.Point(x1 + corner, y2), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x1, y2), new OpenCvSharp.Point(x1, y2 - corner), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x2, y2), new OpenCvSharp.Point(x2 - corner, y2), color, 2, LineTypes.AntiAlias);
                Cv2.Line(frame, new OpenCvSharp.Point(x2, y2), new OpenCvSharp.Point(x2, y2 - corner), color, 2, LineTypes.AntiAlias);
            }
            catch { }
        }

        /// <summary>
        /// Draws sanitized text onto the frame; silently ignores a missing frame, empty
        /// text and drawing errors.
        /// </summary>
        private static void DrawText(
            Mat img,
            string text,
            OpenCvSharp.Point origin,
            HersheyFonts font,
            double fontScale,
            Scalar color,
            int thickness = 1,
            LineTypes lineType = LineTypes.AntiAlias)
        {
            // Disposed Mats and empty text are skipped before any native call.
            if (img == null || img.IsDisposed || string.IsNullOrEmpty(text)) return;
            try
            {
                Cv2.PutText(img, SanitizeForHershey(text), origin, font, fontScale, color, thickness, lineType);
            }
            catch { }
        }

        /// <summary>
        /// Replaces characters that the OpenCV Hershey stroke font cannot rasterise (em-dash,
        /// en-dash, curly quotes) with safe ASCII equivalents and drops everything else
        /// outside the printable ASCII range.
        /// </summary>
        private static string SanitizeForHershey(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Replacements run before the ASCII filter so common typographic characters keep a
            // readable form. For example, 'E:12°' becomes 'E:12o'.
            string s = text
                .Replace("—", "/")
                .Replace("–", "-")
                .Replace("‘", "'")
                .Replace("’", "'")
                .Replace("“", "\"")
                .Replace("”", "\"")
                .Replace("…", "...")
                .Replace("θ", "o")
                .Replace("°", "o")
                .Replace("×", "x");
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Printable ASCII, from space to tilde, passes through unchanged.
                if (c >= 0x20 && c <= 0x7E) { sb.Append(c); continue; }
                // Line breaks and tabs become spaces.
                if (c == '\n' || c == '\r' || c == '\t') { sb.Append(' '); continue; }
                // Drop everything else — avoids the OpenCV stroke font's "?" replacement glyph.
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rounded chip background with border stroke, accent dot and text, drawn above
        /// the face box (or below its top edge when there is no room).
        /// </summary>
        private void DrawChipBackground(
            Mat frame,
            Rect boundingBox,
            string content,
            Scalar topOnColor,
            double fontScale)
        {
            try
            {
                // Measured on the sanitized text so the chip width matches what is drawn.
                var label = SanitizeForHershey(content);
                var size = Cv2.GetTextSize(label, HersheyFonts.HersheySimplex, fontScale, 1, out _);
                int padX = 8;
                int padY = 5;
                int dotR = 3;
                int dotGap = 7;
                // The width adds padding, dot diameter, gap, text width and padding again. A 100
                // px label gives 8 + 6 + 7 + 100 + 8 = 129.
                int totalW = padX + dotR * 2 + dotGap + size.Width + padX;
                int totalH = size.Height + padY * 2 + 2;
                // X follows the box but stays at least 4 px inside both frame edges. A box at x
                // 600 with a 129 px chip on the 640 frame moves to 507.
                int x = System.Math.Clamp(boundingBox.X, 4, System.Math.Max(4, frame.Width - totalW - 4));
                // The chip sits 6 px above the box when its top would be at y 4 or lower down.
                // Otherwise it sits 6 px inside the box's top edge.
                int y = boundingBox.Y - totalH - 6 >= 4 ? boundingBox.Y - totalH - 6 : boundingBox.Y + 6;
                var chipRect = new Rect(x, y, totalW, totalH);

                // Chip backdrop — dark navy.
                Cv2.Rectangle(frame, chipRect, new Scalar(26, 20, 18), -1);

                // Subtle outline so the chip lifts off the underlying video.
                Cv2.Rectangle(frame, chipRect, new Scalar(58, 50, 44), 1, lineType: LineTypes.AntiAlias);

                // Accent dot centered vertically on the chip.
                int dotX = x + padX + dotR;
                // Integer halving centres the dot vertically, rounding down for odd heights.
                int dotY = y + totalH / 2;
                Cv2.Circle(frame, new OpenCvSharp.Point(dotX, dotY), dotR, topOnColor, -1, lineType: LineTypes.AntiAlias);

                // Text sits to the right of the accent dot.
                int textX = dotX + dotR + dotGap;
                // PutText takes the text baseline, so the origin sits near the chip bottom, minus
                // the padding.
                int textY = y + totalH - padY - 1;
                Cv2.PutText(frame, label, new OpenCvSharp.Point(textX, textY), HersheyFonts.HersheySimplex, fontScale, new Scalar(240, 243, 248), thickness: 1, lineType: LineTypes.AntiAlias);
            }
            catch { }
        }

        private void DrawLabel(Mat frame, Rect rect, string text, Scalar color)
        {
            // Face labels use the chip style at font scale 0.35.
            DrawChipBackground(frame, rect, text, color, 0.35);
        }

        private void DrawEyeLabel(Mat frame, Rect rect, string text, Scalar color)
        {
            try
            {
                // A chip without the dot, placed 6 px below the box in the given colour.
                var eyeText = SanitizeForHershey(text);
                var size = Cv2.GetTextSize(eyeText, HersheyFonts.HersheySimplex, 0.31, 1, out _);
                int padX = 8;
                int padY = 4;
                int totalW = padX * 2 + size.Width;
                int totalH = size.Height + padY * 2 + 2;
                int x = System.Math.Clamp(rect.X, 4, System.Math.Max(4, frame.Width - totalW - 4));
                // Min keeps the chip at least 4 px above the frame bottom. For a box that reaches
                // the bottom, the chip moves up over the box instead.
                int y = System.Math.Min(frame.Height - totalH - 4, rect.Bottom + 6);
                var chipRect = new Rect(x, y, totalW, totalH);

                Cv2.Rectangle(frame, chipRect, new Scalar(26, 20, 18), -1);
                Cv2.Rectangle(frame, chipRect, new Scalar(58, 50, 44), 1, lineType: LineTypes.AntiAlias);

                var textOrigin = new OpenCvSharp.Point(x + padX, y + totalH - padY - 1);
                Cv2.PutText(frame, eyeText, textOrigin, HersheyFonts.HersheySimplex, 0.31, color, thickness: 1, lineType: LineTypes.AntiAlias);
            }
            catch { }
        }

        /// <summary>
        /// Marks the instance disposed first, so the loop condition fails even if cancellation is
        /// missed. It then stops the loop, disposes the detector, releases the device, disposes the
        /// last face list and clears session snapshots. Repeated calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Stop runs before the detector is disposed, so the loop is asked to finish before its
            // detector goes away.
            Stop();
            _detector.Dispose();
            ReleaseCamera();
            // Final cleanup of any face thumbnails still held. Each one owns
            // native pixel buffers that would otherwise leak on shutdown.
            List<TrackedFace>? finalFaces = null;
            lock (_lock)
            {
                finalFaces = _latestFaces;
                _latestFaces = null;
            }
            // Disposed outside _lock, matching the loop's swap pattern.
            DisposeFaces(finalFaces);
            _snapshotService?.ClearSessionSnapshots();
        }

        /// <summary>
        /// Builds a 1x1 black Bgr24 bitmap. The 3-byte stride matches one pixel of three bytes.
        /// </summary>
        private static BitmapSource CreateEmptyPlaceholderBitmap()
        {
            var bmp = BitmapSource.Create(
                pixelWidth: 1,
                pixelHeight: 1,
                dpiX: 96,
                dpiY: 96,
                pixelFormat: System.Windows.Media.PixelFormats.Bgr24,
                palette: null,
                pixels: new byte[3],
                stride: 3);
            // Frozen so the single shared instance can be handed to handlers on any thread.
            bmp.Freeze();
            return bmp;
        }
    }
}
