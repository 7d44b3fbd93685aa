/*
 * Holds one saved intrusion snapshot's metadata as an entry of the JSON index; property defaults
 * fill any fields missing from stored JSON.
 */
namespace App.Calibration
{
    public class SnapshotRecord
    {
        public string Id { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string FilePath { get; set; } = string.Empty;

        public DateTime Timestamp { get; set; } = DateTime.Now;

        public double DwellSeconds { get; set; } = 1.0;

        public double EstimatedDistanceMeters { get; set; } = 1.2;

        public int TrackId { get; set; }
    }
}
