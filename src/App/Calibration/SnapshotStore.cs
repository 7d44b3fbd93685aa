/*
 * Saves JPEG snapshots of non-primary faces that come too close and keeps a JSON index of them,
 * newest first. CaptureIntrusion applies the settings, distance and cooldown checks and crops the
 * frame on the caller's thread. A thread-pool task then writes the file, updates the index and
 * raises IntrusionCaptured. Index reads and writes go through syncRoot; LoadSnapshots rebuilds the
 * index from the files when it is missing or unreadable, and SaveSnapshots writes it back.
 */
using App2;
using OpenCvSharp;

namespace App.Calibration
{
    public class SnapshotStore
    {
        /// <summary>
        /// Static, so every store instance uses the same folder and index file under the user's
        /// application-data folder.
        /// </summary>
        private static readonly string snapshotDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString27(), StringTable.GetString272());
        private static readonly string indexFilePath = Path.Combine(snapshotDirectory, StringTable.GetString273());

        private readonly ShieldSettings settings;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Drives the capture cooldown together with lastTrackId. Both are set before the snapshot
        /// is made, so a failed crop still starts a cooldown.
        /// </summary>
        private DateTime lastCaptureUtc = DateTime.MinValue;
        private int lastTrackId = -1;

        /// <summary>
        /// Raised once per saved snapshot, from the background task, after the index lock is
        /// released.
        /// </summary>
        public event Action<SnapshotRecord>? IntrusionCaptured;

        public SnapshotStore(ShieldSettings settings)
        {
            this.settings = settings;
        }

        public string StorageDirectory => snapshotDirectory;

        /// <summary>
        /// Returns without capturing when snapshots are disabled, the frame is unusable, the
        /// distance is above MaxThreatDistanceMeters or below 0.6 m, solo test mode is on, or the
        /// face belongs to the primary user. scaleX and scaleY map the face box from detection
        /// coordinates to this frame.
        /// </summary>
        public void CaptureIntrusion(Mat? frame, TrackedFace? threatFace, AttentionTracker? tracker, float scaleX = 1.0f, float scaleY = 1.0f)
        {
            if (!settings.EnableIntrusionSnapshots) return;
            if (frame == null || frame.IsDisposed || frame.Empty()) return;

            // The face's own distance is preferred; the tracker's value is used when no face is
            // given.
            double distance = threatFace?.EstimatedDistanceMeters ?? tracker.EstimatedDistanceMeters;
            if (distance > settings.MaxThreatDistanceMeters) return;
            if (settings.SoloTestMode) return;
            if (threatFace?.IsPrimaryUser == true) return;
            if (distance < 0.6) return;

            var now = DateTime.UtcNow;
            int trackId = threatFace?.TrackId ?? 0;

            // The same non-zero track waits 15 s between captures, anything else 8 s. Track 7
            // captured at t=0 and seen again at t=10 is skipped, but a different track at t=10 is
            // saved.
            double cooldownSeconds = (trackId != 0 && trackId == lastTrackId) ? 15.0 : 8.0;
            if ((now - lastCaptureUtc).TotalSeconds < cooldownSeconds) return;

            lastCaptureUtc = now;
            lastTrackId = trackId;

            Mat? snapshot = null;
            try {
                if (threatFace != null && threatFace.Box.Width > 15 && threatFace.Box.Height > 15) {
                    if (scaleX <= 0.01f) scaleX = 1.0f;
                    if (scaleY <= 0.01f) scaleY = 1.0f;

                    // For an unscaled call with a large frame, a box fitting inside 650x380 is
                    // assumed to come from a 640x360 detection frame; for example, a 1920x1080
                    // frame gives scale 3 on both axes.
                    if (Math.Abs(scaleX - 1.0f) < 0.01f && frame.Width > 700) {
                        if (threatFace.Box.Right <= 650 && threatFace.Box.Bottom <= 380) {
                            scaleX = (float)frame.Width / 640.0f;
                            scaleY = (float)frame.Height / 360.0f;
                        }
                    }

                    float left = threatFace.Box.X * scaleX;
                    float top = threatFace.Box.Y * scaleY;
                    float width = threatFace.Box.Width * scaleX;
                    float height = threatFace.Box.Height * scaleY;

                    // Pads 40% of the width on each side, 35% of the height above and 55% below. A
                    // 100x100 box at (500, 300) becomes a 180x190 crop at (460, 265), trimmed to
                    // the frame.
                    int padX = (int)(width * 0.4f);
                    int padTop = (int)(height * 0.35f);
                    int padBottom = (int)(height * 0.55f);

                    int cropX = Math.Max(0, (int)Math.Round(left - padX));
                    int cropY = Math.Max(0, (int)Math.Round(top - padTop));
                    int cropWidth = Math.Min(frame.Width - cropX, (int)Math.Round(width + padX * 2));
                    int cropHeight = Math.Min(frame.Height - cropY, (int)Math.Round(height + padTop + padBottom));

                    // Crops under 40 px on either side fall through to saving the whole frame.
                    // Clone copies the pixels, so the snapshot stays valid after the caller reuses
                    // or disposes the frame.
                    if (cropWidth >= 40 && cropHeight >= 40) {
                        using Mat crop = new Mat(frame, new Rect(cropX, cropY, cropWidth, cropHeight));
                        snapshot = crop.Clone();
                    }
                }

                if (snapshot == null) snapshot = frame.Clone();
            } catch (Exception ex) {
                Logger.LogException(StringTable.GetString264(), ex);
                snapshot?.Dispose();
                return;
            }

            // Read now, before the task starts, so later changes to the face or tracker don't
            // affect the record; distance defaults to 1.2 m when there is no face.
            double dwellSeconds = threatFace?.DwellSeconds ?? tracker.ActiveDwellSeconds;
            double distanceMeters = threatFace?.EstimatedDistanceMeters ?? 1.2;

            Task.Run(() => {
                try {
                    if (!Directory.Exists(snapshotDirectory)) {
                        Directory.CreateDirectory(snapshotDirectory);
                    }

                    string stamp = DateTime.Now.ToString(StringTable.GetString550());
                    // The first four characters of a new GUID distinguish files that share a
                    // timestamp and also become the record Id.
                    string shortId = Guid.NewGuid().ToString(StringTable.GetString62()).Substring(0, 4);
                    string fileName = $"{StringTable.GetString551()}{stamp}{StringTable.GetString552()}{shortId}{StringTable.GetString553()}";
                    string filePath = Path.Combine(snapshotDirectory, fileName);

                    Cv2.ImWrite(filePath, snapshot, new int[] { (int)ImwriteFlags.JpegQuality, 85 });

                    var record = new SnapshotRecord {
                        Id = shortId,
                        FileName = fileName,
                        FilePath = filePath,
                        Timestamp = DateTime.Now,
                        DwellSeconds = Math.Round(dwellSeconds, 1),
                        EstimatedDistanceMeters = Math.Round(distanceMeters, 2),
                        TrackId = trackId
                    };

                    // Load, update and save happen under one lock so concurrent captures and
                    // deletions don't overwrite each other's index changes. The new record goes
                    // first, then records are dropped from the end, deleting their files, until at
                    // most max(10, MaxIntrusionSnapshots) remain.
                    lock (syncRoot) {
                        var records = LoadSnapshots();
                        records.RemoveAll(t => t.FilePath == filePath);
                        records.Insert(0, record);

                        int maxCount = Math.Max(10, settings.MaxIntrusionSnapshots);
                        while (records.Count > maxCount) {
                            var oldest = records[records.Count - 1];
                            records.RemoveAt(records.Count - 1);
                            try {
                                if (File.Exists(oldest.FilePath)) File.Delete(oldest.FilePath);
                            } catch { }
                        }

                        // A failed index write is turned into an exception so it is logged below
                        // and the event is not raised.
                        if (!SaveSnapshots(records)) throw new IOException("The snapshot index could not be written: " + indexFilePath);
                    }

                    Logger.Log($"{StringTable.GetString554()}{fileName}{StringTable.GetString306()}{dwellSeconds.ToString(StringTable.GetString14())}{StringTable.GetString555()}{distanceMeters.ToString(StringTable.GetString14())}{StringTable.GetString556()}");
                    IntrusionCaptured?.Invoke(record);
                } catch (Exception ex) {
                    Logger.LogException(StringTable.GetString557(), ex);
                } finally {
                    // The task owns the snapshot and disposes it whether or not the write
                    // succeeded.
                    snapshot?.Dispose();
                }
            });
        }

        /// <summary>
        /// Returns a new list on each call; loading can rebuild and rewrite the index as a side
        /// effect.
        /// </summary>
        public List<SnapshotRecord> GetSnapshots()
        {
            lock (syncRoot) {
                return LoadSnapshots();
            }
        }

        /// <summary>
        /// Matches the first record whose Id, file name or full path equals query. The index is
        /// rewritten only when a match is found, and a failed file delete is ignored.
        /// </summary>
        public void DeleteSnapshot(string query)
        {
            lock (syncRoot) {
                var records = LoadSnapshots();
                var match = records.FirstOrDefault(t => t.Id == query || t.FileName == query || t.FilePath == query);
                if (match != null) {
                    records.Remove(match);
                    try {
                        if (File.Exists(match.FilePath)) File.Delete(match.FilePath);
                    } catch { }
                    SaveSnapshots(records);
                }
            }
        }

        /// <summary>
        /// Deletes every file in the folder that matches the pattern, then the index. Individual
        /// delete failures are skipped, so some files may remain.
        /// </summary>
        public void DeleteAllSnapshotFiles()
        {
            lock (syncRoot) {
                try {
                    if (!Directory.Exists(snapshotDirectory)) return;
                    var files = Directory.GetFiles(snapshotDirectory, StringTable.GetString265());
                    foreach (var file in files) {
                        try {
                            File.Delete(file);
                        } catch { }
                    }
                    if (File.Exists(indexFilePath)) {
                        try {
                            File.Delete(indexFilePath);
                        } catch { }
                    }
                } catch (Exception ex) {
                    Logger.LogException(StringTable.GetString266(), ex);
                }
            }
        }

        /// <summary>
        /// Clears everything only when snapshots are set to last for one session.
        /// </summary>
        public void ClearSessionSnapshots()
        {
            if (settings.SessionOnlySnapshots) {
                Logger.Log(StringTable.GetString267());
                DeleteAllSnapshotFiles();
            }
        }

        public void OpenSnapshotFolder()
        {
            try {
                if (!Directory.Exists(snapshotDirectory)) {
                    Directory.CreateDirectory(snapshotDirectory);
                }

                // UseShellExecute lets the shell resolve the program name read from StringTable;
                // the folder is created first so the launch has a target.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = StringTable.GetString268(),
                    Arguments = $"{StringTable.GetString269()}{snapshotDirectory}{StringTable.GetString269()}",
                    UseShellExecute = true
                });
            } catch (Exception ex) {
                Logger.LogException(StringTable.GetString270(), ex);
            }
        }

        /// <summary>
        /// Returns an empty list, without writing anything, when the folder doesn't exist or any
        /// error escapes. A parsed index is returned with entries whose files are gone filtered
        /// out, without saving that change.
        /// </summary>
        private List<SnapshotRecord> LoadSnapshots()
        {
            try {
                if (!Directory.Exists(snapshotDirectory)) return new List<SnapshotRecord>();

                if (File.Exists(indexFilePath)) {
                    List<SnapshotRecord>? stored = null;
                    try {
                        string json = File.ReadAllText(indexFilePath);
                        stored = System.Text.Json.JsonSerializer.Deserialize<List<SnapshotRecord>>(json);
                    } catch {
                        // A corrupt or unreadable index is rebuilt from the snapshot files below.
                    }
                    if (stored != null) {
                        stored.RemoveAll(t => !File.Exists(t.FilePath));
                        return stored;
                    }
                }

                // On the rebuild path, every matching file becomes a record, newest creation time
                // first, with its name as Id, default dwell and distance of 1.2 and track id 0.
                // The rebuilt index is then saved.
                var files = Directory.GetFiles(snapshotDirectory, StringTable.GetString271());
                var records = new List<SnapshotRecord>();

                foreach (var file in files.OrderByDescending(File.GetCreationTimeUtc)) {
                    var info = new FileInfo(file);
                    records.Add(new SnapshotRecord {
                        Id = Path.GetFileNameWithoutExtension(file),
                        FileName = Path.GetFileName(file),
                        FilePath = file,
                        Timestamp = info.CreationTime,
                        DwellSeconds = 1.20,
                        EstimatedDistanceMeters = 1.20
                    });
                }

                SaveSnapshots(records);
                return records;
            } catch {
                return new List<SnapshotRecord>();
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes indented JSON. It reports failure by returning
        /// false instead of throwing; only CaptureIntrusion checks the result.
        /// </summary>
        private bool SaveSnapshots(List<SnapshotRecord> records)
        {
            try {
                if (!Directory.Exists(snapshotDirectory)) {
                    Directory.CreateDirectory(snapshotDirectory);
                }

                string json = System.Text.Json.JsonSerializer.Serialize(records, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(indexFilePath, json);
                return true;
            } catch {
                return false;
            }
        }
    }
}
