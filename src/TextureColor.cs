/*
 * Serializable drawing settings: a texture, a tint, a rect defaulting to (0, 0, 1, 1), a center of
 * (0.5, 0.5) and an auto-scale flag.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class TextureColor {
    public Texture2D texture;
    public Color color = Color.white;
    public Rect rect = new Rect(0,0,1,1);
    public Vector2 center = new Vector2 (0.5f, 0.5f);
    public bool autoScale = true;
}
