/*
 * Fades one colour property of a per-object material copy from InitialValue toward FinalValue
 * after Delay, carrying the value in the colour's alpha. SetColor restarts the effect with a new
 * colour and shows the renderer. Update eases the alpha and hides the renderer once it reaches
 * zero or below.
 */
using UnityEngine;

public class MaterialFader : MonoBehaviour 
{
    public string MatProperty = "_TintColor";	
	public float InitialValue = 1f;
	public float Speed = 3f;
	public float Delay = 2.5f;
	public float FinalValue = 0f;
    public Color color;

    float TempValue;
    float DelayTime;

    bool active = false;
	// Use this for initialization
	void Start () 
	{
        // Copying the material keeps alpha changes off other renderers that share it.
        GetComponent<Renderer>().material = new Material(GetComponent<Renderer>().material);
        Reset();
        SetActive(false);
	}

    void Reset()
    {
        TempValue = InitialValue;
        color.a = TempValue;
        GetComponent<Renderer>().material.SetColor(MatProperty, color);
    }
	
    public void SetColor(Color color)
    {
        this.color = color;
        Reset();
        DelayTime = Delay;
        SetActive();
    }

    public void SetActive(bool value = true)
    {
        GetComponent<Renderer>().enabled = value;
        active = value;
    }

	// Update is called once per frame
	void Update () 
	{
        if (!active)
        {
            return;
        }

		if(DelayTime <= 0f)
		{
			// Each frame covers deltaTime * Speed of the remaining gap: going from 1 toward 0 with
			// Speed 3 and a 0.02 s frame, the value becomes 0.94.
			float nextValue = Mathf.Lerp(TempValue, FinalValue, GameTime.deltaTime * Speed);
			// Once the easing step rounds away to nothing, settle on FinalValue.
			if (nextValue == TempValue && GameTime.deltaTime > 0f)
			{
				nextValue = FinalValue;
			}
			TempValue = nextValue;
            color.a = TempValue;
            GetComponent<Renderer>().material.SetColor(MatProperty, color);
            
			if(TempValue <= 0f)
			{                
                SetActive(false);
			}
		}
		else
		{
			DelayTime -= GameTime.deltaTime;
		}
	}
}
