/*
 * Carries the per-frame state of one detected face, mostly as plain settable properties with
 * defaults: box, landmarks, raw and smoothed head pose, eye gaze, distance, screen-hit geometry
 * and threat state. Three computed points read landmark slots 0, 1 and 2 as left eye, right eye
 * and nose. When the array is too short, they fall back to fixed fractions of the box. Dispose
 * releases the OpenCV Mat held as the eye crop thumbnail.
 */
using System;
using OpenCvSharp;
using App2;

namespace App.Calibration;

public class TrackedFace : IDisposable
{
    public Rect Box { get; set; }
    public float Confidence { get; set; }
    public Point2f[] Landmarks { get; set; } = Array.Empty<Point2f>();
    public bool IsPrimaryUser { get; set; }
    public bool HasValidFaceStructure { get; set; } = true;
    public bool AreEyesVisible { get; set; }
    public double FacialAsymmetryIndex { get; set; }
    public double GeometricYaw { get; set; }
    public int TrackId { get; set; }
    public double Pitch { get; set; }
    public double Yaw { get; set; }
    public double Roll { get; set; }
    public double SmoothedYaw { get; set; }
    public double SmoothedPitch { get; set; }
    public double SmoothedRoll { get; set; }
    public double SmoothedCorrectedYaw { get; set; }
    public double RawYaw { get; set; }
    public double CorrectedYaw { get; set; }
    public double ParallaxOffset { get; set; }
    public double NormalizedX { get; set; }
    public double NormalizedVelocityX { get; set; }
    public bool IsInTransit { get; set; }
    public bool IsTooSmall { get; set; }
    public double AreaRatio { get; set; }
    public bool IsCloseRange { get; set; }
    public bool IsHeadFacingDisplay { get; set; }
    public bool EyeVerificationTriggered { get; set; }
    public double EyePitch { get; set; }
    public double EyeYaw { get; set; }
    public float EyeConfidence { get; set; }
    public double NormHorizontalPupilDisp { get; set; }
    public double NormVerticalPupilDisp { get; set; }
    public double TotalGazeYaw { get; set; }
    public double TotalGazePitch { get; set; }
    public double ScreenTargetYaw { get; set; }
    public double GazeErrorYaw { get; set; }
    public string ScreenRelativeEyeDirection { get; set; } = string.Empty;
    public Rect NativeEyeCropRect { get; set; }
    public Mat? EyeCropThumbnail { get; set; }
    public GateResult GateResult { get; set; }
    public string GateTag { get; set; } = string.Empty;
    /// <summary>
    /// Starting values that stay in effect until overwritten: a distance of 1.5, a yaw limit of 22
    /// and a pitch range from -28 to 15.
    /// </summary>
    public double EstimatedDistanceMeters { get; set; } = 1.5;
    public double DynamicMaxYaw { get; set; } = 22.0;
    public double DynamicMinPitch { get; set; } = -28.0;
    public double DynamicMaxPitch { get; set; } = 15.0;
    public double DwellSeconds { get; set; }
    public ThreatState ThreatLevel { get; set; }
    public bool IsLookingAtScreen { get; set; }
    public double LookingProbability { get; set; }
    public bool IsModelEstimated { get; set; } = true;
    public double HeadX_Mm { get; set; }
    public double HeadY_Mm { get; set; }
    public double HeadZ_Mm { get; set; }
    public double ScreenHitX_Mm { get; set; }
    public double ScreenHitY_Mm { get; set; }
    public bool IsRayHittingScreen { get; set; }
    public string ScreenHitZone { get; set; } = StringTable.GetString63();
    public Point GazeRayStart { get; set; }
    public Point GazeRayEnd { get; set; }
    public Point NosePoint
    {
        get
        {
            // The nose reads slot 2, so it needs at least three landmarks. Otherwise it uses the
            // box centre with integer halving; for example, a box at (100,40) of size 81x60 gives
            // (140,70).
            if (Landmarks.Length <= 2)
                return new Point(Box.X + Box.Width / 2, Box.Y + Box.Height / 2);
            return new Point((int)Landmarks[2].X, (int)Landmarks[2].Y);
        }
    }
    public Point LeftEyePoint
    {
        get
        {
            // Any landmark is enough for the left eye. With none, it sits 30% across and 35% down
            // the box, truncated; for example, width 81 gives an X offset of 24.
            if (Landmarks.Length == 0)
                return new Point(Box.X + (int)(Box.Width * 0.3), Box.Y + (int)(Box.Height * 0.35));
            return new Point((int)Landmarks[0].X, (int)Landmarks[0].Y);
        }
    }
    public Point RightEyePoint
    {
        get
        {
            // The right eye reads slot 1, so it needs two landmarks; its fallback mirrors the left
            // eye at 70% across.
            if (Landmarks.Length <= 1)
                return new Point(Box.X + (int)(Box.Width * 0.7), Box.Y + (int)(Box.Height * 0.35));
            return new Point((int)Landmarks[1].X, (int)Landmarks[1].Y);
        }
    }
    public void Dispose()
    {
        // The IsDisposed check and clearing the reference make repeated Dispose calls harmless,
        // and any exception thrown while disposing the Mat is swallowed.
        if (EyeCropThumbnail != null && !EyeCropThumbnail.IsDisposed)
        {
            try { EyeCropThumbnail.Dispose(); } catch { }
            EyeCropThumbnail = null;
        }
    }
}
