using System.Linq;
using UnityEngine;

/// <summary>
/// Sits beside a renderer and follows whether it is on screen, turning the listed behaviours off
/// while it is not. Counts as visible until the renderer first reports otherwise.
/// </summary>
public class OnVisibleProxy : MonoBehaviour
{
    public Behaviour[] scriptBehavioursToDisable = new Behaviour[0];

    public bool IsVisible { get; private set; }

    void Awake()
    {
        IsVisible = true;
    }

    public void AddScript(Behaviour script)
    {
        if (script == null)
            return;
        scriptBehavioursToDisable = scriptBehavioursToDisable.Concat(new[] { script }).ToArray();
        script.enabled = IsVisible;
    }

    void OnBecameVisible()
    {
        SetVisible(true);
    }

    void OnBecameInvisible()
    {
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        IsVisible = visible;
        foreach (Behaviour script in scriptBehavioursToDisable)
        {
            if (script != null)
                script.enabled = visible;
        }
    }
}
