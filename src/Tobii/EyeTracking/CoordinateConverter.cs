using System;
using UnityEngine;

namespace Tobii.EyeTracking
{
    public static class CoordinateConverter
    {
        public static Vector2 WorldToScreenPoint(Vector3 worldPoint)
        {
            // Only x and y are kept; the depth from the game camera is dropped, so points behind
            // the camera still get a screen position.
            var point = GameStage.Ref.gameCamera.WorldToScreenPoint(worldPoint);
            return new Vector2(point.x, point.y);
        }

        public static Vector2 DisplaySpaceToUnityScreenSpace(Vector2 displayPoint)
        {
            var eye = EyeTrackingHostStub.GetInstance() as EyeTrackingHost;

            // Without a concrete EyeTrackingHost there is no game view info, so the origin is
            // returned.
            if (eye == null)
                return new Vector2(0, 0);
            var gameInfo = eye.GetGameViewInfo();
            return gameInfo.DisplaySpaceToUnityScreenSpace(displayPoint.x, displayPoint.y);
        }

        /// <summary>
        /// Convert screen space (window space with origin in the top left corner, units in pixels) to
        /// display space (configured monitor space as setup in the tray, units in pixels).
        /// </summary>
        /// <param name="screenPoint">point in screen space</param>
        /// <returns>point in display space</returns>
        public static Vector2 UnityScreenSpaceToDisplaySpace(Vector2 screenPoint)
        {
            var eye = EyeTrackingHostStub.GetInstance() as EyeTrackingHost;
            if (eye == null)
            {
                return new Vector2(0, 0);
            }
            var gameInfo = eye.GetGameViewInfo();

            // A zero scale would divide by zero below, so the origin is returned.
            if (Mathf.Abs(gameInfo.PixelsPerDesktopPixel.y) < float.Epsilon ||
                Mathf.Abs(gameInfo.PixelsPerDesktopPixel.x) < float.Epsilon)
            {
                return new Vector2(0, 0);
            }

            // Adjust 1 pixel higher in y position to include the "extra" border drawn by the border
            float y = screenPoint.y - (Screen.height - 1);
            float x = screenPoint.x / gameInfo.PixelsPerDesktopPixel.x + gameInfo.Position.x;
            // Flips y because Unity screen y grows upward and display y grows downward. With
            // Screen.height 1080 and y 1079, the top row maps to Position.y.
            y = -y / gameInfo.PixelsPerDesktopPixel.y + gameInfo.Position.y;

            return new Vector2(x, y);
        }
    }
}
