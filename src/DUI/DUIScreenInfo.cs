/*
 * Holds the fixed 1024x748 reference resolution that GUI layout is expressed in, a set of anchor
 * points on that reference screen, and a converter from real pixel coordinates into reference
 * units.
 */
using UnityEngine;

namespace DUI
{
    public static class DUIScreenInfo
    {
        public static Vector2 screenSize = new Vector2(1024, 748); //default WWS GUI screen resolution.

        public static Vector2 topLeft = new Vector2(0, 0);
        /// <summary>
        /// Anchors are computed once from screenSize when the class initializes, so later changes
        /// to screenSize do not move them.
        /// </summary>
        public static Vector2 topMid = new Vector2(screenSize.x * 0.5f, 0);
        public static Vector2 topRight = new Vector2(screenSize.x, 0);

        public static Vector2 bottomLeft = new Vector2(0, screenSize.y);
        public static Vector2 bottomMid = new Vector2(screenSize.x * 0.5f, screenSize.y);
        public static Vector2 bottomRight = new Vector2(screenSize.x, screenSize.y);

        public static Vector2 center = new Vector2(screenSize.x * 0.5f, screenSize.y * 0.5f);
        public static Vector2 leftMid = new Vector2(0, screenSize.y * 0.5f);
        public static Vector2 rightMid = new Vector2(screenSize.x, screenSize.y * 0.5f);

        /// <summary>
        /// Takes the actual screenSize Vecor and converts it to the 1024x748 (WWS ISO size) Vector
        /// </summary>
        /// <param name="screenPoint"></param>
        /// <returns></returns>
        public static Vector2 FixToScreenSize(Vector2 screenPoint)
        {
            // Scales by reference size over actual size per axis: on a 2048-pixel-wide screen, x
            // 512 becomes 512*1024/2048 = 256.
            float x = (screenPoint.x * screenSize.x) / Screen.width;
            float y = (screenPoint.y * screenSize.y) / Screen.height;
        
            return new Vector2(x, y);
        }

        public enum ScreenPoint
        {
            TOP_LEFT, TOP_MID, TOP_RIGHT,
            BOTTOM_LEFT, BOTTOM_MID, BOTTOM_RIGHT,
            CENTER, LEFT_MID, RIGHT_MID
        }
    }
}
