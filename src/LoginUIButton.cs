/*
 * Passes the name given to OnButtonClicked to the assigned onButtonCallback, doing nothing when
 * none is set. Start looks up the sibling Button and applies the interactable field, and
 * SetInteractable works through that Button.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoginUIButton : MonoBehaviour
{
    public delegate void OnUIButtonClicked(string buttonName);

    public OnUIButtonClicked onButtonCallback;
    
    private Button button;
    public bool interactable = true;

    void Start()
    {
        button = this.gameObject.GetComponent<Button>();
        SetInteractable(interactable);
    }

    public void OnButtonClicked(string buttonName)
    {
        if (onButtonCallback != null)
        {
            onButtonCallback(buttonName);
        }
    }

    public void SetInteractable(bool interactable)
    {
        button.interactable = interactable;
    }
}
