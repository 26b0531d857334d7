/*
 * Wraps a gaze tracking status with a check for whether gaze is currently tracked, and adds an
 * extension that converts a gaze point's Unity screen position into display coordinates.
 */
using UnityEngine;

namespace Tobii.EyeTracking
{
    public class GazeTracking
    {
        public GazeTracking(GazeTrackingStatus gazeTrackingStatus)
        {
            Status = gazeTrackingStatus;
        }

        public GazeTrackingStatus Status { get; private set; }

        public bool IsTrackingEyeGaze
        {
            // True only for the GazeTracked status.
            get { return Status == GazeTrackingStatus.GazeTracked; }
        }
    }

    public static class GazePointExtensions
    {
        public static Vector2 CalculateDisplayCoordinates(this GazePoint gazePoint)
        {
            return CoordinateConverter.UnityScreenSpaceToDisplaySpace(gazePoint.Screen);
        }
    }
}
