using UnityEngine;

/// <summary>
/// Camera effect blurring the whole image behind modal screens: the frame is downsampled and the
/// blur material applied iterations times. Without a material the image passes unchanged.
/// </summary>
[RequireComponent(typeof(Camera))]
public class VelnotoBlur : MonoBehaviour
{
    public Material blurMaterial;
    public int downsample = 2;
    public int iterations = 2;

    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        if (blurMaterial == null)
        {
            Graphics.Blit(src, dest);
            return;
        }

        int width = src.width >> downsample;
        int height = src.height >> downsample;
        RenderTexture buffer = RenderTexture.GetTemporary(width, height, 0);
        Graphics.Blit(src, buffer);
        for (int i = 0; i < iterations; i++)
        {
            RenderTexture next = RenderTexture.GetTemporary(width, height, 0);
            Graphics.Blit(buffer, next, blurMaterial);
            RenderTexture.ReleaseTemporary(buffer);
            buffer = next;
        }
        Graphics.Blit(buffer, dest);
        RenderTexture.ReleaseTemporary(buffer);
    }
}
