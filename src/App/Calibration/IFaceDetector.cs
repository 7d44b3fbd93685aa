/*
 * Face detector contract: Detect keeps faces scoring above the threshold, 0.68 by default.
 */
using System;
using OpenCvSharp;

namespace App.Calibration;

public interface IFaceDetector : IDisposable
{
    string ExecutionProviderName { get; }

    List<TrackedFace> Detect(Mat frame, float scoreThreshold = 0.68f);
}
