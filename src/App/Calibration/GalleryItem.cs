/*
 * Holds one gallery entry built from a stored snapshot: its id and image path, a decoded
 * thumbnail, display-ready date and stats text, and the raw timestamp, dwell time and distance
 * values.
 */
using System;
using System.Windows.Media.Imaging;

namespace App.Calibration
{
    public class GalleryItem
    {
        public string Id { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public BitmapSource Thumbnail { get; set; } = null!;
        public string FormattedDate { get; set; } = string.Empty;
        public string FormattedStats { get; set; } = string.Empty;
        
        public DateTime Timestamp { get; set; }
        public double DwellSeconds { get; set; }
        public double EstimatedDistanceMeters { get; set; }
    }
}
